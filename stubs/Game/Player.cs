// Stand-in for the host game's player: the grab as the game does it, drop, use, teleport, damage and death with a body.
using System.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

public enum CauseOfDeath { Unknown, Abandoned, Mauling, Burning }

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts;
    public GameObject[] bodyBloodDecals;
    public GameNetcodeStuff.PlayerControllerB playerScript;

    public void MakeCorpseBloody()
    {
        foreach (var d in bodyBloodDecals)
            d.SetActive(true);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory, isInHangarShipRoom, isInElevator;
        public bool inTerminalMenu, inSpecialInteractAnimation, twoHanded;
        public EnemyAI inAnimationWithEnemy;
        /// <summary>
        /// Only one object is carried in this stub; the game's player also keeps items in inventory
        /// slots.
        /// </summary>
        public GrabbableObject currentlyHeldObjectServer;
        public float carryWeight = 1f, grabDistance = 5f;
        public int health = 100;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public AudioSource movementAudio;
        public Transform itemHolder;
        public DeadBodyInfo deadBody;
        public CauseOfDeath causeOfDeath;

        private GrabbableObject currentlyGrabbingObject;
        private bool grabInvalidated;
        private bool isGrabbingObjectAnimation;
        private float grabObjectAnimationTime;
        private Coroutine grabObjectCoroutine;

        void Update()
        {
            // Tested 1 m above the feet, as the plug-in tests its Keys against the same bounds.
            var room = StartOfRound.Instance.shipInnerRoomBounds;
            if (room != null)
                isInHangarShipRoom = room.bounds.Contains(transform.position + Vector3.up);
        }

        public void BeginGrabObject()
        {
            if (isPlayerDead || currentlyHeldObjectServer != null || isGrabbingObjectAnimation)
                return;
            var cam = gameplayCamera.transform;
            // Props (layer 6) and everything solid that would block the reach.
            if (!Physics.Raycast(cam.position, cam.forward, out var hit, grabDistance, 1 << 6 | 2305, QueryTriggerInteraction.Ignore))
                return;
            var g = hit.collider.GetComponentInParent<GrabbableObject>();
            if (g == null || !g.grabbable || g.isHeld)
                return;
            currentlyGrabbingObject = g;
            grabInvalidated = false;
            g.InteractItem();
            SetSpecialGrabAnimationBool(true);
            isGrabbingObjectAnimation = true;
            twoHanded = g.itemProperties.twoHanded;
            carryWeight = Mathf.Clamp(carryWeight + (g.itemProperties.weight - 1f), 1f, 10f);
            grabObjectAnimationTime = 0.4f;
            GrabObjectServerRpc(g.NetworkObject);
            grabObjectCoroutine = StartCoroutine(GrabObject());
        }

        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null)
        {
            var g = currentItem != null ? currentItem : currentlyGrabbingObject;
            playerBodyAnimator.SetBool("Grab", setTrue);
            if (g != null && !string.IsNullOrEmpty(g.itemProperties.grabAnim))
                playerBodyAnimator.SetBool(g.itemProperties.grabAnim, setTrue);
        }

        /// <summary>
        /// Runs at once on the caller in this stub, so grabInvalidated is settled before GrabObject
        /// starts waiting; in the game the request goes to the host through Netcode and its answer
        /// arrives later.
        /// </summary>
        private void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            // The host refuses an object that is not spawned or that someone already holds.
            grabInvalidated = !grabbedObject.TryGet(out var no) || no.GetComponent<GrabbableObject>().isHeld;
        }

        private IEnumerator GrabObject()
        {
            yield return new WaitForSeconds(grabObjectAnimationTime);
            var g = currentlyGrabbingObject;
            if (grabInvalidated)
            {
                SetSpecialGrabAnimationBool(false, g);
                twoHanded = false;
                carryWeight = Mathf.Clamp(carryWeight - (g.itemProperties.weight - 1f), 1f, 10f);
                isGrabbingObjectAnimation = false;
                yield break;
            }
            currentlyHeldObjectServer = g;
            g.parentObject = itemHolder;
            g.isHeld = true;
            g.playerHeldBy = this;
            g.hasBeenHeld = true;
            g.isInShipRoom = isInHangarShipRoom;
            g.isInFactory = isInsideFactory;
            g.GrabItem();
            isGrabbingObjectAnimation = false;
            movementAudio.PlayOneShot(g.itemProperties.grabSFX);
        }

        public void DiscardHeldObject()
        {
            var g = currentlyHeldObjectServer;
            if (g == null)
                return;
            var at = transform.position;
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit, 10f, 2305, QueryTriggerInteraction.Ignore))
                at = hit.point;
            g.parentObject = null;
            g.transform.position = at + Vector3.up * g.itemProperties.verticalOffset;
            g.transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * Quaternion.Euler(g.itemProperties.restingRotation);
            g.isHeld = false;
            g.playerHeldBy = null;
            g.Place();
            currentlyHeldObjectServer = null;
            SetSpecialGrabAnimationBool(false, g);
            twoHanded = false;
            carryWeight = Mathf.Clamp(carryWeight - (g.itemProperties.weight - 1f), 1f, 10f);
            g.DiscardItem();
            movementAudio.PlayOneShot(g.itemProperties.dropSFX);
        }

        public void ActivateItem()
        {
            if (currentlyHeldObjectServer != null && !isGrabbingObjectAnimation)
                currentlyHeldObjectServer.UseItemOnClient(true);
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation)
                transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        /// <summary>
        /// hasDamageSFX and callRPC are ignored in this stub; in the game they decide whether a
        /// hurt sound plays and whether the damage is sent over the network.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead)
                return;
            health -= damageNumber;
            if (health <= 0)
                KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        /// <summary>
        /// bodyVelocity and deathAnimation are ignored here, and the body always comes from
        /// playerRagdolls[0]; the game pushes the body with that velocity and picks the ragdoll by
        /// deathAnimation.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead)
                return;
            DiscardHeldObject();
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            if (spawnBody)
                StartCoroutine(SpawnDeadBody(transform.position + positionOffset, transform.rotation));
        }

        private IEnumerator SpawnDeadBody(Vector3 pos, Quaternion rot)
        {
            // The body appears a moment after the death, as the game's ragdoll does.
            yield return new WaitForSeconds(0.2f);
            deadBody = Instantiate(StartOfRound.Instance.playerRagdolls[0], pos, rot).GetComponent<DeadBodyInfo>();
            deadBody.playerScript = this;
        }

        public void Revive()
        {
            if (deadBody != null)
                Destroy(deadBody.gameObject);
            deadBody = null;
            isPlayerDead = false;
            isPlayerControlled = true;
            health = 100;
            causeOfDeath = CauseOfDeath.Unknown;
            inSpecialInteractAnimation = false;
            inAnimationWithEnemy = null;
        }
    }
}

public static partial class GameActors
{
    public static GameNetcodeStuff.PlayerControllerB MakePlayer(string name, Vector3 pos)
    {
        var go = new GameObject(name) { tag = "Player", layer = 3 };
        go.transform.position = pos;
        var body = go.AddComponent<CapsuleCollider>();
        body.center = Vector3.up;
        body.height = 2f;
        body.radius = 0.4f;
        go.AddComponent<NetworkObject>();
        var p = go.AddComponent<GameNetcodeStuff.PlayerControllerB>();
        p.playerBodyAnimator = go.AddComponent<Animator>();
        p.movementAudio = go.AddComponent<AudioSource>();
        p.movementAudio.outputAudioMixerGroup = ScriptableObject.CreateInstance<AudioMixerGroup>();
        var cam = new GameObject("Camera");
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = Vector3.up * 1.6f;
        p.gameplayCamera = cam.AddComponent<Camera>();
        p.itemHolder = new GameObject("HoldPoint").transform;
        p.itemHolder.SetParent(cam.transform, false);
        p.itemHolder.localPosition = new Vector3(0.2f, -0.3f, 0.5f);
        return p;
    }

    public static GameObject MakeRagdollPrefab()
    {
        var go = Template("PlayerRagdoll");
        var info = go.AddComponent<DeadBodyInfo>();
        var mat = new Material(Shader.Find("HDRP/Decal")) { name = "BloodDecal" };
        Vector3[] parts = { new Vector3(0f, 0.2f, 0f), new Vector3(0f, 0.2f, 0.7f), new Vector3(0.3f, 0.15f, -0.6f), new Vector3(-0.3f, 0.15f, -0.6f) };
        info.bodyParts = new Rigidbody[parts.Length];
        info.bodyBloodDecals = new GameObject[2];
        for (int i = 0; i < parts.Length; i++)
        {
            var part = new GameObject("BodyPart" + i);
            part.transform.SetParent(go.transform, false);
            part.transform.localPosition = parts[i];
            info.bodyParts[i] = part.AddComponent<Rigidbody>();
        }
        for (int i = 0; i < 2; i++)
        {
            var decal = new GameObject("BloodDecal");
            decal.transform.SetParent(info.bodyParts[i].transform, false);
            decal.AddComponent<UnityEngine.Rendering.HighDefinition.DecalProjector>().material = mat;
            decal.SetActive(false);
            info.bodyBloodDecals[i] = decal;
        }
        return go;
    }
}
