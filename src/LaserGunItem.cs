/*
 * Battery-powered hitscan gun. The owning client spends charge, traces the shot itself and sends
 * the result over the mod's message channel. Each receiver then plays the sound, draws a fading
 * beam and, only on the victim's own client, applies damage. Enemies are hit directly by the
 * shooter. A player hit travels only as an index in the message.
 */
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using static UnityEngine.Mathf;

namespace JupiterIncident;

public class LaserGunItem : GrabbableObject
{
    public const int HitId = 2011777;
    private const float Range = 100f;

    private static Material beamMaterial;

    public override void Start()
    {
        // A missing battery, or a flat one not flagged empty, is reset to full before base setup
        // runs.
        if (insertedBattery == null || (insertedBattery.charge <= 0 && !insertedBattery.empty))
            insertedBattery = new Battery(false, 1f);
        base.Start();
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // Only the owner's button press fires, so one shot is traced and sent once.
        if (!buttonDown || !IsOwner || playerHeldBy == null) return;

        // With LaserShots = 5, cost is 0.2. A setting of 0 or less is clamped to 1, giving a
        // single full-battery shot instead of a division by zero.
        float cost = 1f / Max(1, ModConfig.LaserShots.Value);
        // Requiring only half a shot's cost absorbs float drift. After four 0.2 shots the charge
        // may read slightly under 0.2 and still fire.
        if (insertedBattery == null || insertedBattery.empty || insertedBattery.charge < cost * 0.5f)
        {
            if (ModAssets.LaserEmpty != null)
                AudioSource.PlayClipAtPoint(ModAssets.LaserEmpty, transform.position, 0.8f);
            return;
        }

        insertedBattery.charge = Max(0, insertedBattery.charge - cost);
        // A remainder under half a shot is snapped to an empty battery, so the last shot drains it
        // fully.
        if (insertedBattery.charge < cost * 0.5f)
        {
            insertedBattery.charge = 0;
            insertedBattery.empty = true;
        }
        // Charge is sent as a truncated percentage. For example, 0.6 is sent as 60.
        SyncBatteryServerRpc((int)(insertedBattery.charge * 100f));
        Fire();
    }

    /// <summary>
    /// Skips the owner check and the half-cost check on firing, and aims from the camera toward the
    /// given point instead of along the view.
    /// </summary>
    public void DebugFireAt(Vector3 target)
    {
        if (playerHeldBy == null || insertedBattery == null || insertedBattery.empty) return;
        float cost = 1f / Max(1, ModConfig.LaserShots.Value);
        insertedBattery.charge = Max(0, insertedBattery.charge - cost);
        // Empties and syncs the battery the same way a normal shot does.
        if (insertedBattery.charge < cost * 0.5f)
        {
            insertedBattery.charge = 0;
            insertedBattery.empty = true;
        }
        SyncBatteryServerRpc((int)(insertedBattery.charge * 100f));
        var dir = (target - playerHeldBy.gameplayCamera.transform.position).normalized;
        Fire(dir);
    }

    private void Fire(Vector3? aim = null)
    {
        var shooter = playerHeldBy;
        var cam = shooter.gameplayCamera.transform;
        var origin = cam.position;
        var fwd = aim ?? cam.forward;
        // The muzzle offset only positions the beam start. All hit tests start from the camera.
        var muzzle = origin + fwd * 0.7f - cam.up * 0.18f + cam.right * 0.12f;
        Vector3 end = origin + fwd * Range;
        int hitPlayer = -1;

        const int enemyMask = 1 << Content.LayerEnemies;
        // Bit 8 adds layer 3, the layer that the player check below requires.
        int worldMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | enemyMask | 8;

        // Catches living enemies within about 1.8 m in front of the camera. Sweep hits at distance
        // 0, dropped below, belong to colliders already overlapping the start, so close enemies
        // are handled here and end the shot.
        foreach (var c in Physics.OverlapSphere(origin + fwd * 0.9f, 0.9f, enemyMask, QueryTriggerInteraction.Collide))
        {
            var det = c.GetComponent<EnemyAICollisionDetect>();
            if (det == null || det.mainScript == null || det.mainScript.isEnemyDead) continue;
            ((IHittable)det).Hit(3, fwd, shooter, true, HitId);
            SendShot(muzzle, c.ClosestPoint(origin), shooter, -1);
            return;
        }

        // Hits are walked nearest first. The first living enemy, valid other player or solid
        // collider stops the beam. Triggers that match none of these are passed through. With no
        // stop, the beam runs the full 100 m.
        foreach (var h in Physics.SphereCastAll(origin, 0.25f, fwd, Range, worldMask, QueryTriggerInteraction.Collide).Where(h => h.distance > 0).OrderBy(h => h.distance))
        {
            if (h.collider.transform.IsChildOf(shooter.transform)) continue;
            var det = h.collider.GetComponent<EnemyAICollisionDetect>();
            if (det != null && det.mainScript != null && !det.mainScript.isEnemyDead)
            {
                ((IHittable)det).Hit(3, fwd, shooter, true, HitId);
                end = h.point;
                break;
            }
            var pl = h.collider.GetComponentInParent<PlayerControllerB>();
            if (pl != null && pl != shooter && h.collider.gameObject.layer == 3 && pl.isPlayerControlled && !pl.isPlayerDead)
            {
                hitPlayer = Net.PlayerIndex(pl);
                end = h.point;
                break;
            }
            if (!h.collider.isTrigger)
            {
                end = h.point;
                break;
            }
        }

        SendShot(muzzle, end, shooter, hitPlayer);
    }

    private void SendShot(Vector3 muzzle, Vector3 end, PlayerControllerB shooter, int hitPlayer)
    {
        // Shots left is charge × LaserShots. For example, 0.6 × 5 prints 3.
        Plugin.Log.LogInfo($"Laser fired ({insertedBattery.charge * ModConfig.LaserShots.Value:F0} shots left), hit player {hitPlayer}, end {end}");
        var w = Net.Begin(Op.LaserFire);
        w.WriteValueSafe(ref muzzle);
        w.WriteValueSafe(ref end);
        int idx = Net.PlayerIndex(shooter);
        w.WriteValueSafe(ref idx);
        w.WriteValueSafe(ref hitPlayer);
        // The host broadcasts the shot directly. A client sends it to the host instead.
        if (Net.IsHost) Net.SendToAll(w); else Net.SendToHost(w);
    }

    /// <summary>
    /// Runs for each received shot. Every client plays the sound and beam, but only the client
    /// whose local player matches hitPlayer takes damage, with a push of 12 along the beam.
    /// </summary>
    public static void OnLaserFired(Vector3 from, Vector3 to, int shooter, int hitPlayer)
    {
        if (ModAssets.LaserFire != null) AudioSource.PlayClipAtPoint(ModAssets.LaserFire, from, 1f);
        Runner.Run(Beam(from, to));

        var me = GameNetworkManager.Instance.localPlayerController;
        if (hitPlayer >= 0 && me != null && Net.Player(hitPlayer) == me && !me.isPlayerDead)
            me.DamagePlayer(ModConfig.LaserDamageToPlayers.Value, true, true, CauseOfDeath.Burning, 0, false, (to - from).normalized * 12f);
    }

    private static IEnumerator Beam(Vector3 from, Vector3 to)
    {
        // The material is created once and shared by every beam.
        if (beamMaterial == null)
            beamMaterial = ModAssets.EmissiveUnlit(new Color(0.1f, 1f, 0.85f), 40f);

        var go = new GameObject("JI_LaserBeam");
        var lr = go.AddComponent<LineRenderer>();
        lr.positionCount = 2;
        lr.SetPosition(0, from);
        lr.SetPosition(1, to);
        lr.material = beamMaterial;
        lr.numCapVertices = 4;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var flashGo = new GameObject("JI_LaserImpact");
        flashGo.transform.position = to;
        var flash = flashGo.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = new Color(0.2f, 1f, 0.9f);
        flash.range = 4f;

        float t = 0f;
        while (t < 0.28f)
        {
            // Width and light fade linearly over 0.28 s. At t = 0.14, k = 0.5 gives width 0.035
            // and intensity 20.
            float k = 1f - t / 0.28f;
            lr.startWidth = lr.endWidth = 0.07f * k;
            flash.intensity = 40f * k;
            t += Time.deltaTime;
            yield return null;
        }
        Object.Destroy(go);
        Object.Destroy(flashGo);
    }
}
