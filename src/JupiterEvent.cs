/*
 * Runs a one-off staged incident for a round and its debug tools, keeping the shared state in
 * static fields. On the host, HostAfterScrapSpawned decides whether the incident happens, marks
 * the save and stages the scene: extra keys, three bodies set against walls, a black box by the
 * middle body and a gun some way from the main entrance. Picking up the box makes the host
 * broadcast BoxPlay with a server timestamp. After the recording it broadcasts KeysPhase and
 * spawns Keys one at a time, while KeysInsideSpeed ramps their speed. HostEndPhase or ResetRound
 * ends the phase, and ResetRound must run between rounds so Active lets the next round stage
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace JupiterIncident
{
    public static class JupiterEvent
    {
        /// <summary>
        /// ES3 key written into the current save file; once it reads true, later rounds skip the
        /// incident unless IgnoreSaveFlag is set.
        /// </summary>
        private const string SaveKey = "JupiterIncident_Done";

        /// <summary>
        /// Set by the host when it stages the incident or presses F6; it blocks a second staging
        /// until ResetRound clears it.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// Set on each peer in OnBoxPlay; HostOnBoxPickedUp and the F6 key both refuse to start the
        /// recording again while it is true.
        /// </summary>
        public static bool BoxPlayed;
        /// <summary>
        /// True from OnKeysPhase until OnPhaseEnd or ResetRound; SpawnKeysTrickle stops spawning
        /// once it goes false, and the speed ramp only advances while it is set.
        /// </summary>
        public static bool KeysPhase;
        /// <summary>
        /// Local Time.time taken when the phase message is handled; it is not synced, so each peer
        /// ramps from its own start.
        /// </summary>
        public static float KeysPhaseStartTime;

        /// <summary>
        /// Cleared by ResetRound; the readers here skip null entries before using one.
        /// </summary>
        public static readonly List<KeysAI> LiveKeys = new List<KeysAI>();

        public static bool VerboseKeys => ModConfig.DebugKeys.Value;
        /// <summary>
        /// The ReleaseKeysAfter coroutine, kept so ResetRound can stop it; starting a new run with
        /// F6 overwrites it.
        /// </summary>
        private static Coroutine hostRoutine;
        /// <summary>
        /// Cycling indexes for the F3/F4 and F1 keys, taken modulo the target count and never
        /// reset, so the cycle carries over between rounds.
        /// </summary>
        private static int debugTeleportIndex;
        /// <summary>
        /// The F5 light; null means it is off.
        /// </summary>
        private static GameObject debugLight;
        private static int debugGrabIndex;

        /// <summary>Debug: toggled with Insert or F12; when set, the Keys cannot grab you.</summary>
        public static bool DebugNoGrab;

        /// <summary>Debug: makes the player pick up an item the way a normal grab does.</summary>
        private static void DebugGrab(PlayerControllerB p, GrabbableObject g)
        {
            // Reproduces the player's own grab steps through reflection on private members: mark
            // the object being grabbed, call InteractItem, reset the animator flags, tell the
            // server, then start the player's GrabObject coroutine. Any reflection or runtime
            // error is caught and only logged.
            try
            {
                var t = typeof(PlayerControllerB);
                Plugin.Log.LogInfo($"[debug] grabbing {g.itemProperties.itemName}");
                AccessTools.Field(t, "currentlyGrabbingObject").SetValue(p, g);
                AccessTools.Field(t, "grabInvalidated").SetValue(p, false);
                g.InteractItem();
                p.playerBodyAnimator.SetBool("GrabInvalidated", false);
                p.playerBodyAnimator.SetBool("GrabValidated", false);
                p.playerBodyAnimator.SetBool("cancelHolding", false);
                p.playerBodyAnimator.ResetTrigger("Throw");
                AccessTools.Method(t, "SetSpecialGrabAnimationBool")
                    .Invoke(p, new object[] { true, null });
                AccessTools.Field(t, "isGrabbingObjectAnimation").SetValue(p, true);
                p.twoHanded = g.itemProperties.twoHanded;
                // Adds the item's weight above 1 to the load and keeps the total between 1 and 10;
                // with carryWeight 1.2 and an item weight of 1.15 the result is 1.35.
                p.carryWeight = Mathf.Clamp(p.carryWeight + (g.itemProperties.weight - 1f), 1f, 10f);
                AccessTools.Field(t, "grabObjectAnimationTime").SetValue(p, 0.4f);
                AccessTools.Method(t, "GrabObjectServerRpc")
                    .Invoke(p, new object[] { (NetworkObjectReference)g.NetworkObject });
                // GrabObject is invoked as a method returning an IEnumerator, run on the player
                // and stored in grabObjectCoroutine.
                var routine = (IEnumerator)AccessTools.Method(t, "GrabObject").Invoke(p, null);
                AccessTools.Field(t, "grabObjectCoroutine").SetValue(p, p.StartCoroutine(routine));
            }
            catch (Exception e) { Plugin.Log.LogError("[debug] grab failed: " + e); }
        }

        /// <summary>
        /// Case-insensitive substring test, so any planet name containing "titan" matches; a null
        /// level or name gives false.
        /// </summary>
        public static bool IsTitan(SelectableLevel level)
        {
            return level != null && level.PlanetName != null &&
                   level.PlanetName.ToLowerInvariant().Contains("titan");
        }

        public static bool AlreadyHappenedOnThisSave()
        {
            // A missing key, a false value or a load that throws all count as not yet happened, so
            // a broken save lets the incident run again.
            if (ModConfig.IgnoreSaveFlag.Value) return false;
            string file = GameNetworkManager.Instance.currentSaveFileName;
            try { return ES3.KeyExists(SaveKey, file) && ES3.Load<bool>(SaveKey, file); }
            catch { return false; }
        }

        private static void MarkSave()
        {
            // A failed write is only logged; the incident still goes ahead this round.
            try { ES3.Save(SaveKey, true, GameNetworkManager.Instance.currentSaveFileName); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write save flag: " + e.Message); }
        }

        /// <summary>
        /// Clears every per-round flag and stops the HUD, the staged scene, the distress signal and
        /// the pending host coroutine.
        /// </summary>
        public static void ResetRound()
        {
            Active = false;
            BoxPlayed = false;
            KeysPhase = false;
            LiveKeys.Clear();
            BlackBoxHud.Stop();
            BloodScene.Clear();
            DistressSignal.Reset();
            Runner.Stop(hostRoutine);
            hostRoutine = null;
        }

        // --- spawning (host, inside RoundManager.SpawnScrapInLevel) ---

        public static void HostAfterScrapSpawned(RoundManager rm)
        {
            // Host only, and at most once per round while Active stays set.
            if (!Net.IsHost || Active) return;

            // The terminal flag is read and cleared first, so it covers exactly one landing; a
            // forced landing skips the moon, save and chance checks.
            bool forced = Code2011.ForceNextLanding;
            Code2011.ForceNextLanding = false;

            if (forced)
            {
                Plugin.Log.LogInfo("*** THE 2011 JUPITER INCIDENT (terminal code) ***");
            }
            else
            {
                // Without AnyMoon, only Titan qualifies.
                if (!IsTitan(rm.currentLevel) && !ModConfig.AnyMoon.Value) return;
                if (AlreadyHappenedOnThisSave())
                {
                    Plugin.Log.LogInfo("Jupiter Incident already happened on this save.");
                    return;
                }

                // The roll falls in 0 to 100; with EventChance 25, a roll of 24.9 stages the
                // incident and 25.0 does not. ForceEvent skips only the roll, not the moon or save
                // checks.
                float roll = Random.value * 100f;
                if (!ModConfig.ForceEvent.Value && roll >= ModConfig.EventChance.Value) return;
                Plugin.Log.LogInfo($"*** THE 2011 JUPITER INCIDENT (roll {roll:F1}) ***");
            }

            // Active and the save flag are set before staging, so a throw inside SpawnScene still
            // counts as having happened on this save.
            Active = true;
            MarkSave();
            try { SpawnScene(rm); }
            catch (Exception e) { Plugin.Log.LogError("Failed to spawn the incident: " + e); }
        }

        /// <summary>
        /// Spawns extra keys, the crew's remains, the black box and the gun.
        /// </summary>
        private static void SpawnScene(RoundManager rm)
        {
            // open, walkable spots

            var spots = rm.insideAINodes.Where(n => n != null)
                .Select(n => n.transform.position).ToList();
            // Staging needs at least four inside nodes; with fewer nothing is spawned, although
            // Active and the save flag are already set.
            if (spots.Count < 4)
            {
                Plugin.Log.LogWarning("Not enough AI nodes to stage the incident.");
                return;
            }

            // Parallel lists, one entry per SpawnScrap call, later sent together to clients; the
            // extra keys are not added to them.
            var refs = new List<NetworkObjectReference>();
            var values = new List<int>();

            // extra keys scattered across the facility

            int extraKeys = Random.Range(ModConfig.ExtraKeysMin.Value,
                                                        ModConfig.ExtraKeysMax.Value + 1);
            // Integer Random.Range excludes its upper bound, hence the +1: with min 2 and max 4
            // there are 2, 3 or 4 keys, each near a random node.
            for (int i = 0; i < extraKeys; i++)
            {
                var p = NavPos(spots[Random.Range(0, spots.Count)], 6f);
                Object.Instantiate(rm.keyPrefab, p, Quaternion.identity,
                    rm.spawnedScrapContainer).GetComponent<NetworkObject>().Spawn();
            }

            // Index 1 is the middle body, and the black box is placed against it.
            var bodies = new[] { Content.BodyWatkins, Content.BodyOAlgo, Content.BodyWaldron };
            // Three well-separated node positions, one per body.
            var bodySpots = SpreadOut(spots, 3);
            var placed = new List<Vector3>();
            // Both are replaced when i is 1, which the loop always reaches; these values only give
            // them a definite starting value.
            Vector3 boxNear = bodySpots[1];
            Vector3 boxFacing = Vector3.forward;

            for (int i = 0; i < 3; i++)
            {
                // each body is laid against a wall where one is found;
                // otherwise it rests on the floor at its spot.

                var size = bodies[i].spawnPrefab.GetComponentInChildren<MeshFilter>(true)
                                    .sharedMesh.bounds;
                // Fallback pose, kept if no wall is found: a navmesh point near the spot, raised
                // by half the mesh height, with a random yaw.
                Vector3 pos = NavPos(bodySpots[i], 2f) + Vector3.up * size.extents.y;
                Quaternion rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                // The spot itself, then the 20 nearest nodes; the spot's own node is usually first
                // in that sorted list, so it is tried twice.
                var candidates = new[] { bodySpots[i] }.Concat(spots
                    .OrderBy(n => Vector3.Distance(n, bodySpots[i])).Take(20));
                foreach (var c in candidates)
                {
                    // Candidates within 8 units of a body already placed are skipped, but the
                    // fallback pose above is not checked against them.
                    if (placed.Any(p => Vector3.Distance(p, c) < 8f)) continue;
                    if (AgainstWall(NavPos(c, 1f), size, out var wallPos, out var wallRot))
                    {
                        pos = wallPos; rot = wallRot;
                        break;
                    }
                }

                // Records the final position, wall or fallback, for the 8-unit spacing test of
                // later bodies.
                placed.Add(pos);
                SpawnScrap(bodies[i], pos, ModConfig.BodyValue.Value, refs, values, rot);
                // For a wall placement, rot looks along the wall normal, so boxFacing points away
                // from the wall and the box lands 0.35 units out into the room.
                if (i == 1) { boxNear = pos; boxFacing = rot * Vector3.forward; }
            }

            // black box in front of the middle body

            SpawnScrap(Content.BlackBoxItem,
                       boxNear + boxFacing * 0.35f + Vector3.up * 0.3f,
                       ModConfig.BlackBoxValue.Value, refs, values);

            // gun somewhere on the way out

            var main = Object.FindObjectsOfType<EntranceTeleport>()
                .FirstOrDefault(e => !e.isEntranceToBuilding && e.entranceId == 0);
            // Prefers the entrance with isEntranceToBuilding false and entranceId 0; without one,
            // the first node serves as the reference point.
            Vector3 from = main != null ? main.entrancePoint.position : spots[0];
            // Gun candidates lie between 18 and 45 units from that point.
            var gunSpots = spots.Where(n =>
            {
                float d = Vector3.Distance(n, from);
                return d > 18f && d < 45f;
            }).ToList();
            // With no node in that band, the node whose distance is closest to 30 wins: one at 10
            // units (off by 20) beats one at 60 (off by 30), and ties keep list order.
            Vector3 gunNear = gunSpots.Count > 0
                ? gunSpots[Random.Range(0, gunSpots.Count)]
                : spots.OrderBy(n => Mathf.Abs(Vector3.Distance(n, from) - 30f)).First();
            SpawnScrap(Content.LaserGunItem, NavPos(gunNear, 3f) + Vector3.up * 0.3f,
                       ModConfig.LaserGunValue.Value, refs, values);

            // Values are sent to clients in one RPC 11 seconds later, in a coroutine run on the
            // RoundManager.
            rm.StartCoroutine(SyncValuesLater(rm, refs.ToArray(), values.ToArray()));
            Plugin.Log.LogInfo($"Incident staged: {extraKeys} extra keys, bodies at {string.Join(", ", bodySpots)}, gun at {gunNear}");
        }

        /// <summary>
        /// Finds a wall within reach. Returns a position to put the body
        /// with its flat face on the wall, and the rotation to face away from it.
        /// </summary>
        private static bool AgainstWall(Vector3 around, Bounds bounds,
                                        out Vector3 pos, out Quaternion rot)
        {
            // These outputs stand unchanged whenever the method returns false.
            pos = around; rot = Quaternion.identity;
            int layers = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

            float best = float.MaxValue;
            var hit = new RaycastHit();
            // 24 horizontal rays at 15-degree steps cover a full circle, each 5 units long and
            // cast from 0.6 above the point; the nearest hit with a near-flat normal (|y| below
            // 0.3) counts as a wall, so floors and steep slopes are ignored.
            for (int i = 0; i < 24; i++)
            {
                var dir = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
                if (Physics.Raycast(around + Vector3.up * 0.6f, dir, out var h, 5f, layers,
                                    QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(h.normal.y) < 0.3f && h.distance < best)
                { best = h.distance; hit = h; }
            }
            // best stays at float.MaxValue only when no ray found a wall.
            if (best > 5f) return false;

            // Puts the mesh's back face 3 cm off the wall once it faces along the normal: with
            // extents.z 0.2 and center.z 0.05 the offset is 0.18, and the back face sits at 0.18 -
            // 0.15 = 0.03.
            var normal = hit.normal; normal.y = 0f; normal.Normalize();
            var p = hit.point + normal * (bounds.extents.z - bounds.center.z + 0.03f);
            // Finds the floor by casting down from 1.2 above, up to 4 units; without floor the
            // spot is rejected.
            if (!Physics.Raycast(p + Vector3.up * 1.2f, Vector3.down, out var ground, 4f,
                                 layers, QueryTriggerInteraction.Ignore))
                return false;
            // A hit within 1.2 times the depth in front of the wall means more geometry is in the
            // way.
            if (Physics.Raycast(ground.point + Vector3.up * 0.3f, normal,
                                bounds.extents.z * 1.2f, layers, QueryTriggerInteraction.Ignore))
                return false; // wall is too close or this is a corner

            // Sets the mesh bottom 1 cm above the floor: with extents.y 0.3 and center.y 0.1, p.y
            // is floor + 0.21 and the bottom lands at 0.21 + 0.1 - 0.3 = 0.01.
            p.y = ground.point.y + bounds.extents.y - bounds.center.y + 0.01f;
            pos = p;
            rot = Quaternion.LookRotation(normal);
            return true;
        }

        /// <summary>
        /// Unlike the extra keys, this scrap has no parent; the rotation defaults to the item's
        /// resting rotation, and the fields are set before Spawn. Each call appends one entry to
        /// both lists, keeping them aligned.
        /// </summary>
        private static void SpawnScrap(Item item, Vector3 pos, int value,
                                       List<NetworkObjectReference> refs, List<int> values,
                                       Quaternion? rotation = null)
        {
            var go = Object.Instantiate(item.spawnPrefab, pos,
                rotation ?? Quaternion.Euler(item.restingRotation), null);
            var grab = go.GetComponent<GrabbableObject>();
            grab.fallTime = 0f;
            grab.scrapValue = value;
            grab.isInFactory = true;
            var net = go.GetComponent<NetworkObject>();
            net.Spawn();
            refs.Add(net);
            values.Add(value);
        }

        private static IEnumerator SyncValuesLater(RoundManager rm,
                                                   NetworkObjectReference[] refs, int[] values)
        {
            yield return new WaitForSeconds(11f);
            rm.SyncScrapValuesClientRpc(refs, values);
        }

        /// <summary>
        /// Greedy farthest-point pick: a random first node, then each next node has the largest
        /// distance to its nearest picked node. With nodes at 0, 10, 20 and 50 and a start at 10,
        /// it adds 50, then ties 0 and 20 at 10 and takes 0.
        /// </summary>
        private static List<Vector3> SpreadOut(List<Vector3> candidates, int count)
        {
            // a few points widely separated
            var picked = new List<Vector3> { candidates[Random.Range(0, candidates.Count)] };
            while (picked.Count < count)
            {
                picked.Add(candidates
                    .OrderByDescending(c => picked.Min(p => Vector3.Distance(p, c)))
                    .First());
            }
            return picked;
        }

        /// <summary>
        /// Tries a random horizontal offset of up to radius on each axis, searching radius + 3;
        /// failing that, searches 5 units around the point itself; failing that, returns the point
        /// unchanged. For radius 2 the first search reaches 5 units.
        /// </summary>
        public static Vector3 NavPos(Vector3 around, float radius)
        {
            if (NavMesh.SamplePosition(around + new Vector3(Random.Range(-radius, radius), 0,
                                                            Random.Range(-radius, radius)),
                                       out var hit, radius + 3f, NavMesh.AllAreas))
                return hit.position;
            return NavMesh.SamplePosition(around, out hit, 5f, NavMesh.AllAreas)
                ? hit.position : around;
        }

        // --- the black box run and the feeding-in ---

        /// <summary>Host: the box is opened. Night comes and the Keys wake.</summary>
        public static void HostOnBoxPickedUp(ulong boxId)
        {
            // BoxPlayed is set in OnBoxPlay, not here; this check and box.played stop a second
            // start.
            if (BoxPlayed) return;
            var box = Net.Find<BlackBoxItem>(boxId);
            if (box == null || box.played) return;

            // The host's server time goes along, so each peer can tell how far into the recording
            // it already is.
            var w = Net.Begin(Op.BoxPlay);
            double t = Net.ServerTime;
            w.WriteValueSafe(t);
            Net.SendToAll(w);

            // The phase starts 0.5 s after the recording's length, or after 58.5 s when the clip
            // is missing.
            hostRoutine = Runner.Run(ReleaseKeysAfter(
                (ModAssets.BlackBoxRecording != null ? ModAssets.BlackBoxRecording.length : 58f) + 0.5f));
        }

        /// <summary>Everyone: the recording has started.</summary>
        public static void OnBoxPlay(double serverStartTime)
        {
            // Every box is marked played, so picking one up again does nothing. If the message was
            // sent at 100.0 and handled at 100.4, the HUD starts 0.4 s into the recording.
            BoxPlayed = true;
            foreach (var box in Object.FindObjectsOfType<BlackBoxItem>()) box.played = true;
            BlackBoxHud.Play((float)(Net.ServerTime - serverStartTime));
        }

        private static IEnumerator ReleaseKeysAfter(float seconds)
        {
            // The ship check runs only after the wait; if the ship has left or is leaving, the
            // phase never starts.
            yield return new WaitForSeconds(seconds);

            // the ship may have left before the recording finished
            if (StartOfRound.Instance == null
                || !StartOfRound.Instance.shipHasLanded
                || StartOfRound.Instance.shipIsLeaving)
                yield break;

            // The broadcast comes first, then the trickle runs inside this coroutine.
            Net.SendToAll(Net.Begin(Op.KeysPhase));
            yield return SpawnKeysTrickle();
        }

        /// <summary>Everyone: the Keys phase begins.</summary>
        public static void OnKeysPhase()
        {
            KeysPhase = true;
            KeysPhaseStartTime = Time.time;
            Plugin.Log.LogInfo("The Keys are awake.");
        }

        /// <summary>
        /// The Keys arrive one at a time, spread over the trickle window.
        /// The host spawns them; NetworkObjects replicate on their own.
        /// </summary>
        private static IEnumerator SpawnKeysTrickle()
        {
            var rm = RoundManager.Instance;
            // Inclusive count, as with the extra keys. With a 120 s window and 4 Keys the gap is
            // 30 s, and each wait is 18 to 42 s; the first Keys appears at once. Max(1, count)
            // avoids dividing by zero when count is 0.
            int count = Random.Range(ModConfig.KeysMin.Value, ModConfig.KeysMax.Value + 1);
            float gap = ModConfig.KeysTrickleSeconds.Value / Mathf.Max(1, count);
            for (int i = 0; i < count; i++)
            {
                // Stops early if the phase ended or the ship is leaving.
                if (!KeysPhase || StartOfRound.Instance.shipIsLeaving) yield break;
                SpawnOneKeys(rm, null);
                yield return new WaitForSeconds(gap * Random.Range(0.6f, 1.4f));
            }
        }

        /// <summary>
        /// One Keys, at a point, or at an inside node away from the players.
        /// </summary>
        public static void SpawnOneKeys(RoundManager rm, Vector3? at)
        {
            // With a point given, the Keys spawns near it; otherwise it uses a node more than 18
            // units from every living, controlled player, or any node when none is that far.
            Vector3 pos;
            if (at.HasValue)
            {
                pos = NavPos(at.Value, 2f);
            }
            else
            {
                var players = StartOfRound.Instance.allPlayerScripts
                    .Where(p => p.isPlayerControlled && !p.isPlayerDead).ToList();
                var spots = rm.insideAINodes.Where(n => n != null)
                    .Select(n => n.transform.position).ToList();
                var far = spots.Where(n => players.All(p =>
                    Vector3.Distance(p.transform.position, n) > 18f)).ToList();
                var pool = far.Count > 0 ? far : spots;
                pos = NavPos(pool[Random.Range(0, pool.Count)], 2f);
            }
            var go = Object.Instantiate(Content.KeysType.enemyPrefab, pos,
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            // Spawn(true) also gives the object destroy-with-scene behaviour; the enemy is added
            // to SpawnedEnemies with the round's other enemies.
            go.GetComponentInChildren<NetworkObject>().Spawn(true);
            rm.SpawnedEnemies.Add(go.GetComponent<EnemyAI>());
        }

        /// <summary>Host: the phase ends and the Keys are removed.</summary>
        public static void HostEndPhase()
        {
            // Clients are told first, then every spawned Keys is despawned from a snapshot of
            // LiveKeys, skipping nulls and unspawned objects.
            if (!Net.IsHost) return;
            Net.SendToAll(Net.Begin(Op.PhaseEnd));
            // despawn them explicitly
            foreach (var k in LiveKeys.ToList())
                if (k != null && k.NetworkObject != null && k.NetworkObject.IsSpawned)
                    k.NetworkObject.Despawn();
        }

        public static void OnPhaseEnd()
        {
            // Active and BoxPlayed stay set, so the box cannot replay and no new staging happens
            // before ResetRound.
            KeysPhase = false;
            BlackBoxHud.Stop();
        }

        public static float KeysInsideSpeed()
        {
            // Linear ramp over KeysSpeedRampSeconds, floored at 1 s. With start 3, max 8 and a 60
            // s ramp, 30 s in gives t 0.5 and speed 5.5; outside the phase it stays at the start
            // speed.
            float t = KeysPhase ? (Time.time - KeysPhaseStartTime)
                                  / Mathf.Max(1f, ModConfig.KeysSpeedRampSeconds.Value) : 0f;
            return Mathf.Lerp(ModConfig.KeysInsideStartSpeed.Value,
                              ModConfig.KeysInsideMaxSpeed.Value, Mathf.Clamp01(t));
        }

        // --- debug (host only, needs config DebugKeys = true) ---

        public static void DebugUpdate()
        {
            // Runs only on the host with DebugKeys on, and needs a keyboard and a StartOfRound.
            if (!ModConfig.DebugKeys.Value || !Net.IsHost) return;
            var kb = Keyboard.current;
            if (kb == null || StartOfRound.Instance == null) return;

            // F6 does what HostOnBoxPickedUp does without a box; it sets Active but writes no save
            // flag.
            if (kb.f6Key.wasPressedThisFrame && !BoxPlayed)
            {
                Active = true; // skip the chance roll, but keep everything else real
                var w = Net.Begin(Op.BoxPlay);
                double t = Net.ServerTime;
                w.WriteValueSafe(t);
                Net.SendToAll(w);
                hostRoutine = Runner.Run(ReleaseKeysAfter(
                    (ModAssets.BlackBoxRecording != null ? ModAssets.BlackBoxRecording.length : 58f) + 0.5f));
            }

            // F7 opens the phase if needed and puts one Keys 10 units ahead of the local player,
            // without starting the trickle.
            if (kb.f7Key.wasPressedThisFrame && RoundManager.Instance != null
                && StartOfRound.Instance.shipHasLanded)
            {
                if (!KeysPhase) Net.SendToAll(Net.Begin(Op.KeysPhase));
                var self = GameNetworkManager.Instance.localPlayerController;
                SpawnOneKeys(RoundManager.Instance, self.transform.position + self.transform.forward * 10f);
            }

            // aim at the nearest Keys and fire the held gun at it

            var shooter = GameNetworkManager.Instance.localPlayerController;
            // Home fires the held gun at the nearest living Keys, aiming 1.3 units above its
            // origin; it does nothing unless a LaserGunItem is held.
            if (kb.homeKey.wasPressedThisFrame && shooter != null)
            {
                var held = shooter.currentlyHeldObjectServer as LaserGunItem;
                if (held != null)
                {
                    var target = LiveKeys.Where(k => k != null && !k.isEnemyDead)
                        .OrderBy(k => Vector3.Distance(k.transform.position, shooter.transform.position))
                        .FirstOrDefault();
                    if (target != null)
                    {
                        Plugin.Log.LogInfo($"[debug] auto-firing at Keys {target.NetworkObjectId} (HP {target.enemyHP})");
                        held.DebugFireAt(target.transform.position + Vector3.up * 1.3f);
                    }
                }
            }

            // land here, or move to the other ground (ship <-> facility)

            var ship = StartOfRound.Instance;
            var me = GameNetworkManager.Instance.localPlayerController;
            // F9 works only while the ship is in orbit.
            if (kb.f9Key.wasPressedThisFrame && ship.inShipPhase)
            {
                Plugin.Log.LogInfo("[debug] landing the ship");
                ship.StartGameServerRpc();
            }
            // F10 uses the main entrance (id 0) on whichever side leads to the other ground from
            // where the player is now.
            if (kb.f10Key.wasPressedThisFrame && ship.shipHasLanded && me != null)
            {
                bool goIn = !me.isInsideFactory;
                var anyDoor = Object.FindObjectsOfType<EntranceTeleport>()
                    .FirstOrDefault(e => e.isEntranceToBuilding == goIn && e.entranceId == 0);
                if (anyDoor != null)
                {
                    Plugin.Log.LogInfo(goIn ? "[debug] entering the facility" : "[debug] leaving the facility");
                    anyDoor.TeleportPlayer();
                }
            }
            // End teleports into the ship and clears the inside-factory flag so the player counts
            // as outside.
            if (kb.endKey.wasPressedThisFrame && me != null && ship.shipHasLanded)
            {
                Plugin.Log.LogInfo("[debug] teleporting into the ship");
                me.TeleportPlayer(ship.middleOfShipNode.position, false, 0f, false, true);
                me.isInsideFactory = false;
            }
            if (kb.insertKey.wasPressedThisFrame || kb.f12Key.wasPressedThisFrame)
            {
                DebugNoGrab = !DebugNoGrab;
                Plugin.Log.LogInfo($"[debug] Keys can grab you: {!DebugNoGrab}");
            }
            // PageUp sets the private scan timer, then sphere-casts 20 units wide for 80 units
            // from a point 20 ahead of the camera on the scan-node layer. It logs only hits whose
            // root or collider parent name starts with "JI_".
            if (kb.pageUpKey.wasPressedThisFrame && me != null && HUDManager.Instance != null)
            {
                // force a scan of whatever is under the crosshair
                AccessTools.Field(typeof(HUDManager), "playerPingingScan")
                    .SetValue(HUDManager.Instance, 0.3f);
                var cam = me.gameplayCamera.transform;
                foreach (var h in Physics.SphereCastAll(new Ray(cam.position + cam.forward * 20f, cam.forward),
                                                        20f, 80f, 1 << Content.LayerScanNode))
                {
                    var node = h.transform.GetComponent<ScanNodeProperties>();
                    if ((node != null && node.transform.root.name.StartsWith("JI_")) ||
                        (h.collider.transform.parent != null &&
                         h.collider.transform.parent.name.StartsWith("JI_")))
                        Plugin.Log.LogInfo($"[debug] scan sees {h.collider.transform.parent?.name}: node={(node != null ? node.headerText : "NONE (hit " + h.transform.name + ")")}, dist {Vector3.Distance(me.transform.position, h.collider.transform.position):F1}");
                }
            }
            // PageDown opens the terminal through its own interact trigger, unless the player is
            // already in it.
            if (kb.pageDownKey.wasPressedThisFrame && me != null && !me.inTerminalMenu)
            {
                var term = Object.FindObjectOfType<Terminal>();
                var trigger = term != null ? term.GetComponent<InteractTrigger>() : null;
                if (trigger != null)
                {
                    Plugin.Log.LogInfo("[debug] opening the terminal");
                    trigger.Interact(me.transform);
                }
            }

            // F3 or F4 steps through the staged items: box, then bodies, then gun. With five
            // targets, presses go to indexes 0 through 4 and then wrap to 0.
            if (kb.f4Key.wasPressedThisFrame || kb.f3Key.wasPressedThisFrame)
            {
                if (me != null)
                {
                    Plugin.Log.LogInfo($"[debug] teleport key; grabbables in scene: {Object.FindObjectsOfType<GrabbableObject>().Length}, " +
                        $"ours: {Object.FindObjectsOfType<GrabbableObject>().Count(g => g is BlackBoxItem || g is AstronautBodyItem || g is LaserGunItem)}");
                    // box first, then the bodies, then the gun
                    var targets = Object.FindObjectsOfType<GrabbableObject>()
                        .Where(g => g is BlackBoxItem || g is AstronautBodyItem || g is LaserGunItem)
                        .OrderBy(g => g is BlackBoxItem ? 0 : g is AstronautBodyItem ? 1 : 2)
                        .ToList();
                    if (targets.Count > 0)
                    {
                        var target = targets[debugTeleportIndex++ % targets.Count];
                        Plugin.Log.LogInfo($"[debug] teleporting to {target.itemProperties.itemName} at {target.transform.position}");
                        var back = target.transform.forward; back.y = 0f;
                        // Stands 2.5 units along the target's flattened forward axis, then copies
                        // its inside-factory flag.
                        var pos = NavPos(target.transform.position + back.normalized * 2.5f, 0.3f);
                        me.TeleportPlayer(pos, false, 0f, false, true);
                        me.isInsideFactory = target.isInFactory;
                        var look = target.transform.position - pos; look.y = 0f;
                        // Skips turning when the target is within about 0.1 units horizontally,
                        // where the look vector is too short to give a direction.
                        if (look.sqrMagnitude > 0.01f)
                            me.transform.rotation = Quaternion.LookRotation(look);
                    }
                }
            }
            // F5 toggles a camera-mounted point light, 0.5 up and 0.5 forward, using HDRP light
            // data for its intensity and range.
            if (kb.f5Key.wasPressedThisFrame && me != null)
            {
                if (debugLight == null)
                {
                    var go = new GameObject("JI_DebugLight");
                    go.transform.SetParent(me.gameplayCamera.transform, false);
                    go.transform.localPosition = new Vector3(0f, 0.5f, 0.5f);
                    go.AddComponent<Light>().type = LightType.Point;
                    var lightData = go.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>()
                                    ?? go.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
                    lightData.intensity = 700f;
                    lightData.range = 25f;
                    debugLight = go;
                }
                else
                {
                    Object.Destroy(debugLight);
                    debugLight = null;
                }
            }
            // F1 works only with empty hands and cycles through unheld items: gun first, then box,
            // then bodies.
            if (kb.f1Key.wasPressedThisFrame && me != null
                && me.currentlyHeldObjectServer == null)
            {
                var grabTargets = Object.FindObjectsOfType<GrabbableObject>()
                    .Where(g => (g is BlackBoxItem || g is AstronautBodyItem || g is LaserGunItem) && !g.isHeld)
                    .OrderBy(g => g is LaserGunItem ? 0 : g is BlackBoxItem ? 1 : 2)
                    .ToList();
                if (grabTargets.Count > 0)
                    DebugGrab(me, grabTargets[debugGrabIndex++ % grabTargets.Count]);
            }
            // F2 rereads the config and logs the hold offsets, so they can be tuned in play.
            if (kb.f2Key.wasPressedThisFrame)
            {
                ModConfig.Reload();
                Plugin.Log.LogInfo($"[debug] config reloaded: body {ModConfig.BodyHoldPos.Value} / {ModConfig.BodyHoldRot.Value}, gun {ModConfig.GunHoldPos.Value} / {ModConfig.GunHoldRot.Value}");
            }
            // F8 logs the event flags and each living Keys, with its mode, speed and distance (-1
            // when there is no local player).
            if (kb.f8Key.wasPressedThisFrame)
            {
                Plugin.Log.LogInfo($"Event active={Active} boxPlayed={BoxPlayed} keysPhase={KeysPhase} keys alive={LiveKeys.Count(k => k != null && !k.isEnemyDead)}");
                foreach (var k in LiveKeys.Where(k => k != null && !k.isEnemyDead))
                    Plugin.Log.LogInfo($"  Keys {k.NetworkObjectId}: {k.CurrentMode} outside={k.isOutside} speed={k.agent.speed:F1} " +
                        $"dist={(me != null ? Vector3.Distance(me.transform.position, k.transform.position) : -1f):F1} pos={k.transform.position}");
                if (me != null)
                    Plugin.Log.LogInfo($"  me: inside={me.isInsideFactory} inShip={me.isInHangarShipRoom} pos={me.transform.position}");
            }
        }
    }
}
