/*
 * Implements a hunting monster on top of the game's EnemyAI base. DoAIInterval runs a mode state
 * machine (roam, chase, travel through paired entrance doors, hunt other enemies), while Update
 * drives looping animations and random calls from a smoothed speed estimate. Effects every client
 * must see go out as Net messages: screeches, door snaps and enemy meals are sent to all clients,
 * and grabs are first requested from the host, which checks them and sends a start that each
 * client plays out as a hold, bite and kill coroutine. Instances join JupiterEvent.LiveKeys on
 * Start and leave it on destroy. Hits scale damage by weapon, break any grip and turn the owner's
 * chase onto the attacker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace JupiterIncident
{
    /// <summary>
    /// Mode normally changes through SetMode, which also starts or stops the roam search. The two
    /// eat coroutines and KillEnemy write the field directly instead.
    /// </summary>
    public class KeysAI : EnemyAI
    {
        /// <summary>
        /// Eating has no case in DoAIInterval. It ends only when an eat coroutine finishes or
        /// KillEnemy resets the mode.
        /// </summary>
        public enum Mode { Roam, Chase, Travel, Hunt, Eating }

        // ---------------------------------------------------------- fields
        public KeysAnimator keysAnimator;
        /// <summary>
        /// LateUpdate pins a held player to this transform every frame. If it is null, a grabbed
        /// player is not moved.
        /// </summary>
        public Transform holdPoint;

        private const float OutsideSpeed = 4.5f;
        /// <summary>
        /// Used for both meals. Eating an enemy waits this long, and a player meal splits it into
        /// four bites of 0.85 s each.
        /// </summary>
        private const float EatSeconds = 3.4f;
        private const float GrabSeconds = 0.9f;
        /// <summary>
        /// Compared against doorWait, which grows by AIIntervalTime while standing within 2.5 m of
        /// the door.
        /// </summary>
        private const float DoorPause = 2.0f;      // waits at a door before teleporting

        private Mode mode = Mode.Roam;
        private PlayerControllerB chaseTarget;
        private EnemyAI prey;
        private EntranceTeleport travelDoor;
        /// <summary>
        /// The timers here are advanced in AIIntervalTime steps by the AI tick. callTimer and the
        /// two cooldowns below are advanced by frame time in Update instead.
        /// </summary>
        private float lostSightTimer;
        private float doorWait;
        private float noPlayersTimer;
        private float shipPatience;               // how long we've prowled outside the ship
        private float shipOrbitAngle;
        private float orbitRepath;
        private const float ShipPatienceSeconds = 45f;
        private float callTimer;
        private float grabCooldown;
        private float screechCooldown;

        /// <summary>
        /// Speed is measured from transform deltas rather than the agent, so the animation follows
        /// whatever moved the body, including snaps received from the network.
        /// </summary>
        private Vector3 lastPos;
        private float smoothedSpeed;

        /// <summary>
        /// Non-null only while EatPlayerRoutine holds someone. ReleaseHeldPlayer is the only place
        /// that clears it.
        /// </summary>
        private PlayerControllerB heldPlayer;
        /// <summary>
        /// One slot is shared by both eat coroutines, so starting either meal stops the other.
        /// </summary>
        private Coroutine eatRoutine;

        /// <summary>
        /// Kept apart from the base currentSearch so roaming always uses a wide, randomized search,
        /// whatever other searches set.
        /// </summary>
        private AISearchRoutine roamSearch;

        /// <summary>
        /// Static, so every instance shares one material, which is built on first use by
        /// GoreMaterial.
        /// </summary>
        private static Material goreMat;

        public Mode CurrentMode => mode;

        // ============================================================= lifecycle

        public override void Start()
        {
            // Guarantees a search object exists before the base start runs. SetMode, DetectNoise
            // and ResumeSearchLater read currentSearch.inProgress.
            if (currentSearch == null) currentSearch = new AISearchRoutine();
            base.Start();
            roamSearch = new AISearchRoutine { searchWidth = 120f, randomized = true };

            if (keysAnimator == null) keysAnimator = GetComponentInChildren<KeysAnimator>();
            // Spawn height decides the side: above y = -80 counts as outside.
            if (transform.position.y > -80f) SetEnemyOutside(true);

            JupiterEvent.LiveKeys.Add(this);
            // The first call comes 1–6 s after spawning. Update then picks 4–10 s gaps.
            callTimer = UnityEngine.Random.Range(1f, 6f);
            lastPos = transform.position;

            // Routes both the voice and SFX sources to the local player's movement mixer group,
            // but only when the HUD's UI audio exists and that group is found.
            if (creatureVoice != null && HUDManager.Instance != null && HUDManager.Instance.UIAudio != null)
            {
                var mix = GameNetworkManager.Instance.localPlayerController?.movementAudio
                    ?.outputAudioMixerGroup;
                if (mix != null) { creatureVoice.outputAudioMixerGroup = mix; creatureSFX.outputAudioMixerGroup = mix; }
            }

            // Only the owner drives navigation, so only the owner starts roaming.
            if (IsOwner) StartSearch(transform.position, roamSearch);
        }

        public override void OnDestroy()
        {
            // Releases first so a held player is not left frozen in a special animation when this
            // object goes away.
            ReleaseHeldPlayer();
            JupiterEvent.LiveKeys.Remove(this);
            base.OnDestroy();
        }

        // ============================================================= visuals

        public override void Update()
        {
            base.Update();
            if (keysAnimator == null) return;

            // Clamped so a zero-length frame cannot divide by zero.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            Vector3 delta = transform.position - lastPos;
            delta.y = 0f;
            // Horizontal speed only. At 60 fps the blend factor is about 0.1: moving 0.1 m in one
            // frame reads as 6 m/s raw, and the smoothed value moves a tenth of the way toward it.
            smoothedSpeed = Mathf.Lerp(smoothedSpeed, delta.magnitude / dt, dt * 6f);
            lastPos = transform.position;

            // Speed tracking keeps lastPos current even after death, but animation and calls stop.
            if (isEnemyDead) return;

            // A held player forces the eat loop even if the mode was changed elsewhere.
            if (mode == Mode.Eating || heldPlayer != null)
            {
                keysAnimator.SetLoop("Eat", 1f);
            }
            else if (smoothedSpeed > 4f)
            {
                // Above 4 m/s it runs. At the 4.5 outside speed the rate is 4.5/6 = 0.75.
                keysAnimator.SetLoop("Run", Mathf.Clamp(smoothedSpeed / 6f, 0.7f, 1.6f));
            }
            else if (smoothedSpeed > 0.25f)
            {
                // Between 0.25 and 4 m/s it walks. For example, 3 m/s gives rate 1.5, and 1 m/s
                // clamps up to 0.6.
                keysAnimator.SetLoop("Walk", Mathf.Clamp(smoothedSpeed / 2f, 0.6f, 2.2f));
            }
            else
            {
                keysAnimator.SetLoop("Idle", 1f);
            }

            // Each client rolls its own timer, so calls are not in sync across clients.
            callTimer -= Time.deltaTime;
            if (callTimer <= 0f)
            {
                callTimer = UnityEngine.Random.Range(4f, 10f);
                PlayCall(0.75f, UnityEngine.Random.Range(0.85f, 1.12f));
            }

            // The cooldowns keep going negative. Their checks only test the sign.
            grabCooldown -= Time.deltaTime;
            screechCooldown -= Time.deltaTime;
        }

        private void LateUpdate()
        {
            if (heldPlayer == null || holdPoint == null) return;
            // LateUpdate runs after all Update calls, so this overrides whatever the player's own
            // controller did this frame.
            heldPlayer.transform.position = holdPoint.position;
            heldPlayer.transform.rotation = holdPoint.rotation;
        }

        private void PlayCall(float volume, float pitch)
        {
            // Needs both the voice source and the clip. The same call is also sent through
            // walkie-talkies.
            if (creatureVoice == null || ModAssets.KeysCall == null) return;
            creatureVoice.pitch = pitch;
            creatureVoice.PlayOneShot(ModAssets.KeysCall, volume);
            WalkieTalkie.TransmitOneShotAudio(creatureVoice, ModAssets.KeysCall, volume);
        }

        // ============================================================= AI

        public override void DoAIInterval()
        {
            // While eating or dead, only the base tick runs, and the eat coroutine owns the
            // movement.
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead || mode == Mode.Eating)
            {
                base.DoAIInterval();
                return;
            }

            // Reassigned every tick so a side change from a door warp takes effect on the next
            // interval.
            agent.speed = isOutside ? OutsideSpeed : JupiterEvent.KeysInsideSpeed();

            // Outside it must stay on the terrain - never re-enter the ship.
            if (isOutside) KeepOutOfShip();

            switch (mode)
            {
                case Mode.Roam: Roam(); break;
                case Mode.Chase: Chase(); break;
                case Mode.Travel: Travel(); break;
                case Mode.Hunt: Hunt(); break;
            }

            base.DoAIInterval();
        }

        private void SetMode(Mode m)
        {
            // Returns early when the mode is unchanged, so repeated SetMode(Roam) calls do not
            // restart the search.
            if (mode == m) return;
            if (JupiterEvent.VerboseKeys)
                Plugin.Log.LogInfo($"Keys {NetworkObjectId}: {mode} -> {m} (outside={isOutside})");
            mode = m;
            // Leaving roam stops the active search so it cannot override chase or travel
            // destinations. Entering roam drops player following and restarts roamSearch from the
            // current spot.
            if (m != Mode.Roam && currentSearch != null && currentSearch.inProgress) StopSearch(currentSearch);
            if (m == Mode.Roam)
            {
                movingTowardsTargetPlayer = false;
                StartSearch(transform.position, roamSearch);
            }
        }

        // ------------------------------------------------------------- roam

        private void Roam()
        {
            // Players come first, then prey. With no players on this
            // side at all, someone on the other side getting hunted must pull
            // the Keys through the nearest door - the whole point is that it
            // won't let a player run clear by stepping outside the plant.
            var player = LookForPlayer();
            if (player != null)
            {
                BeginChase(player);
                return;
            }

            prey = FindPrey();
            if (prey != null)
            {
                SetMode(Mode.Hunt);
                return;
            }

            // Counts players that the base targeting test accepts, with the same flags
            // LookForPlayer uses.
            bool anyone = StartOfRound.Instance.allPlayerScripts.Any(p => PlayerIsTargetable(p, false, false, true));
            // Any targetable player resets the count. Otherwise it grows by one AI interval per
            // tick.
            noPlayersTimer = anyone ? 0f : noPlayersTimer + AIIntervalTime;
            if (noPlayersTimer > 25f)
            {
                // isInsideFactory == isOutside selects players on the other side. The nearest one
                // is picked by straight-line distance, ignoring where the doors are.
                var target = StartOfRound.Instance.allPlayerScripts
                    .Where(p => p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory == isOutside)
                    .OrderBy(p => Vector3.Distance(p.transform.position, transform.position))
                    .FirstOrDefault();
                if (target != null)
                {
                    // Reset so the pull does not retrigger on the next tick. chaseTarget is kept
                    // so Travel can resume the chase after the door.
                    noPlayersTimer = 0f;
                    chaseTarget = target;
                    StartTravel();
                }
            }
        }

        private PlayerControllerB LookForPlayer()
        {
            // Returns the nearest qualifying player within 40 m, or null when none qualifies.
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (!PlayerIsTargetable(p, false, false, true)) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                // Skips anyone farther than the current best. A later player at the same distance
                // replaces the earlier one.
                if (d > 40f || d > bestDist) continue;
                // Close quarters let it smell you; otherwise it needs line of sight.
                if (d > 4f && !CheckLineOfSightForPosition(p.gameplayCamera.transform.position, 140f, 40, 5f, eye)) continue;
                best = p;
                bestDist = d;
            }
            return best;
        }

        private void BeginChase(PlayerControllerB p)
        {
            // Fresh means a new target, or the same one picked up again after another mode. Only a
            // fresh chase may screech.
            bool fresh = chaseTarget != p || mode != Mode.Chase;
            chaseTarget = p;
            targetPlayer = p;
            lostSightTimer = 0f;
            SetMode(Mode.Chase);
            if (fresh && screechCooldown <= 0f)
            {
                // The 12 s cooldown also covers switching between players in the middle of a
                // chase.
                screechCooldown = 12f;
                // The message carries only this NetworkObjectId, so receivers identify which
                // instance screeched.
                var w = Net.Begin(Op.Screech);
                w.WriteValueSafe(NetworkObjectId);
                Net.SendToAll(w);
            }
        }

        // ------------------------------------------------------------- chase

        private void Chase()
        {
            var t = chaseTarget;
            // A target that has disconnected or died ends the chase.
            if (t == null || !t.isPlayerControlled || t.isPlayerDead)
            {
                chaseTarget = null;
                SetMode(Mode.Roam);
                return;
            }

            // Target is on the other side - travel towards a door.
            if (t.isInsideFactory == isOutside)
            {
                // chaseTarget is kept, so Travel can call BeginChase on the same player after
                // warping.
                StartTravel();
                return;
            }

            // Outside its prey is on the ship: all it can do is stand off and
            // wait. Running out of patience, or the ship not being down,
            // breaks the stalemate.
            if (isOutside && t.isInHangarShipRoom)
            {
                movingTowardsTargetPlayer = false;
                // Circles the ship instead of pathing to the player. OrbitShip also advances
                // shipPatience.
                OrbitShip();
                // Gives up when the ship is not down, is leaving, or after more than 45 s of
                // prowling.
                if (!StartOfRound.Instance.shipHasLanded
                    || StartOfRound.Instance.shipIsLeaving
                    || shipPatience > ShipPatienceSeconds)
                {
                    shipPatience = 0f;
                    chaseTarget = null;
                    SetMode(Mode.Roam);
                }
                return;
            }
            // Patience only counts continuous time spent outside the ship, so it resets once the
            // target leaves the ship room.
            shipPatience = 0f;

            targetPlayer = t;
            movingTowardsTargetPlayer = true;
            moveTowardsDestination = true;

            // Keeping sight uses a wider check than first detection: width 160, range 50 and
            // proximity 6, versus 140, 40 and 5.
            bool seen = CheckLineOfSightForPosition(t.gameplayCamera.transform.position, 160f, 50, 6f, eye);
            lostSightTimer = seen ? 0f : lostSightTimer + AIIntervalTime;
            // Needs both conditions to give up: unseen for more than 12 s and farther than 20 m. A
            // close target stays chased even without sight.
            if (lostSightTimer > 12f && Vector3.Distance(t.transform.position, transform.position) > 20f)
            {
                chaseTarget = null;
                SetMode(Mode.Roam);
            }

            // A closer player may interrupt.
            var other = LookForPlayer();
            // Switches only if the other player is at least 6 m closer. With the target at 15 m, a
            // player at 8 m wins (8 + 6 = 14 < 15), but one at 10 m does not (16).
            if (other != null && other != t &&
                Vector3.Distance(other.transform.position, transform.position) + 6f <
                Vector3.Distance(t.transform.position, transform.position))
                BeginChase(other);
        }

        // ------------------------------------------------------------- travel

        private void StartTravel()
        {
            travelDoor = NearestDoorOnMySide();
            if (JupiterEvent.VerboseKeys)
                Plugin.Log.LogInfo($"Keys {NetworkObjectId}: heading for door {(travelDoor != null ? travelDoor.entranceId.ToString() : "none")} (outside={isOutside})");
            // With no usable door it falls back to roaming, while chaseTarget stays set.
            if (travelDoor == null)
            {
                SetMode(Mode.Roam);
                return;
            }
            SetMode(Mode.Travel);
            // Cleared so the base does not steer toward the target player instead of the door.
            movingTowardsTargetPlayer = false;
            SetDestinationToPosition(travelDoor.entrancePoint.position, false);
        }

        private EntranceTeleport NearestDoorOnMySide()
        {
            // Doors whose isEntranceToBuilding matches the current side, with an entrance point
            // and a partner on the other side. The nearest one is chosen by straight-line
            // distance.
            return UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                .Where(e => e.isEntranceToBuilding == isOutside && e.entrancePoint != null && Partner(e) != null)
                .OrderBy(e => Vector3.Distance(e.entrancePoint.position, transform.position))
                .FirstOrDefault();
        }

        /// <summary>
        /// The partner has the same entranceId and the opposite isEntranceToBuilding. The first
        /// match is returned, or null when there is none.
        /// </summary>
        private static EntranceTeleport Partner(EntranceTeleport e)
        {
            return UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                .FirstOrDefault(o => o != e && o.entranceId == e.entranceId && o.isEntranceToBuilding != e.isEntranceToBuilding);
        }

        private void Travel()
        {
            if (travelDoor == null) { SetMode(Mode.Roam); return; }
            moveTowardsDestination = true;
            // The destination is reapplied every tick so other steering cannot keep it off the
            // door.
            SetDestinationToPosition(travelDoor.entrancePoint.position, false);

            if (Vector3.Distance(transform.position, travelDoor.entrancePoint.position) > 2.5f)
            {
                // Pushed farther than 2.5 m away, the wait starts over.
                doorWait = 0f;
                return;
            }

            doorWait += AIIntervalTime;
            // With DoorPause 2.0 the accumulated interval time must reach 2 s before warping.
            if (doorWait < DoorPause) return;

            doorWait = 0f;
            var partner = Partner(travelDoor);
            if (partner == null) { SetMode(Mode.Roam); return; }

            // Warp through the door - the same pairing the vanilla teleporter
            // uses, minus the trigger gymnastics.
            Vector3 dest = partner.entrancePoint.position +
                           partner.entrancePoint.forward * 1.5f;
            if (NavMesh.SamplePosition(dest, out var hit, 6f, NavMesh.AllAreas)) dest = hit.position;
            agent.Warp(dest);
            // The side flips after the warp, and serverPosition is set to the new spot to keep the
            // synced position in step.
            SetEnemyOutside(!isOutside);
            Plugin.Log.LogInfo($"Keys {NetworkObjectId} went through door {partner.entranceId}, now outside={isOutside} at {transform.position}");
            serverPosition = transform.position;

            // Everyone needs the new position and side.
            var w = Net.Begin(Op.KeysSnap);
            w.WriteValueSafe(NetworkObjectId);
            w.WriteValueSafe(transform.position);
            w.WriteValueSafe(isOutside);
            Net.SendToAll(w);

            // Cleared before deciding the next mode. A valid chaseTarget resumes the chase, and
            // anything else roams.
            travelDoor = null;
            // The chase carries on after the same target on this side.
            if (chaseTarget != null && chaseTarget.isPlayerControlled && !chaseTarget.isPlayerDead)
                BeginChase(chaseTarget);
            else SetMode(Mode.Roam);
        }

        /// <summary>
        /// The owner already moved itself, so only other clients copy the position and side.
        /// </summary>
        public void OnSnap(Vector3 pos, bool outside)
        {
            if (!IsOwner)
            {
                transform.position = pos;
                serverPosition = pos;
                isOutside = outside;
            }
            // Set on every client so the jump is not read as one huge frame of movement, which
            // would spike smoothedSpeed into the run animation.
            lastPos = pos;
            // Play the door sound at the nearest entrance.
            try
            {
                // Picks the entrance whose transform is nearest the new position. Any exception is
                // swallowed so a sound failure cannot break the snap.
                var door = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .OrderBy(e => Vector3.Distance(e.transform.position, pos)).FirstOrDefault();
                if (door != null && door.FindExitPoint()) door.PlayAudioAtTeleportPositions();
            }
            catch { }
        }

        // ------------------------------------------------------------- outside

        // Outside the ship must mean outside: if it ends up in the ship room,
        // warp it to a reachable point on a ring around the hull.
        private void KeepOutOfShip()
        {
            var roomBounds = StartOfRound.Instance.shipInnerRoomBounds;
            // Tests a point 1 m above the feet against the inner room bounds and does nothing
            // while outside them.
            if (roomBounds == null || !roomBounds.bounds.Contains(transform.position + Vector3.up)) return;
            // Uses the angle from world forward to the direction away from the room's center, so
            // it exits on the side it was already facing out from.
            Vector3 p = ShipRingPoint(Vector3.SignedAngle(Vector3.forward, transform.position - roomBounds.bounds.center, Vector3.up));
            agent.Warp(p);
            serverPosition = transform.position;
        }

        private void OrbitShip()
        {
            // Patience grows on every orbit tick, including ticks that only count down the repath
            // timer.
            shipPatience += AIIntervalTime;
            moveTowardsDestination = true;
            // Repaths at once when on the navmesh and either without a path or within 2 m of its
            // end. Otherwise it waits for the 4 s repath timer to run out.
            if (agent.isOnNavMesh && (!agent.hasPath || agent.remainingDistance < 2f)) { }
            else if (orbitRepath > 0f) { orbitRepath -= AIIntervalTime; return; }

            orbitRepath = 4f;
            var bounds = StartOfRound.Instance.shipBounds.bounds;
            // Current angle around the ship. Candidates step 25° at a time in orbitDir, up to 8
            // steps (200°), and the first reachable ring point wins.
            float a0 = Vector3.SignedAngle(Vector3.forward, transform.position - bounds.center, Vector3.up);
            for (int step = 1; step <= 8; step++)
            {
                float a = a0 + orbitDir * 25f * step;
                if (TryShipRingPoint(a, out var p))
                {
                    SetDestinationToPosition(p, false);
                    if (JupiterEvent.VerboseKeys)
                        Plugin.Log.LogInfo($"Keys {NetworkObjectId}: prowling the ship -> {p}");
                    return;
                }
            }
            // Nothing was reachable this way, so the next repath tries the other direction.
            orbitDir = -orbitDir;
        }

        private bool TryShipRingPoint(float angle, out Vector3 point)
        {
            var bounds = StartOfRound.Instance.shipBounds.bounds;
            for (float extra = 3f; extra <= 9f; extra += 3f)
            {
                // The radius is the larger horizontal extent plus 3, 6 or 9 m. Extents of x 10 and
                // z 4 give radii 13, 16 and 19.
                float r = Mathf.Max(bounds.extents.x, bounds.extents.z) + extra;
                Vector3 q = bounds.center + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * r;
                // Samples within 6 m on the agent's own area mask and rejects hits inside the
                // inner room.
                if (!NavMesh.SamplePosition(q, out var hit, 6f, agent.areaMask)) continue;
                if (StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(hit.position + Vector3.up)) continue;
                // Only accept a point the agent can actually reach.
                if (agent.isOnNavMesh && agent.CalculatePath(hit.position, path1) && path1.status == NavMeshPathStatus.PathComplete)
                { point = hit.position; return true; }
            }
            // On failure it reports the current position together with false.
            point = transform.position;
            return false;
        }

        private Vector3 ShipRingPoint(float angle)
        {
            if (TryShipRingPoint(angle, out var p)) return p;
            // No reachable point at this angle: fall back to just off the ship door.
            return StartOfRound.Instance.shipDoorNode.position + Vector3.back * 6f;
        }

        private EnemyAI FindPrey()
        {
            // Another Keys never counts as food.
            return RoundManager.Instance.SpawnedEnemies
                .Where(e =>
                {
                    // Excludes itself, any KeysAI, dead enemies, and any enemy on the other side
                    // of a door.
                    if (e == null || e == this || e is KeysAI || e.isEnemyDead) return false;
                    if (e.isOutside != isOutside) return false; // it won't go through a door for this
                    // Only enemies whose type can die or be destroyed count.
                    if (!(e.enemyType.canDie || e.enemyType.canBeDestroyed)) return false;
                    // Substring match on the enemy name, so any name containing one of the entries
                    // is skipped.
                    if (Inedible.Any(n => e.enemyType.enemyName.Contains(n))) return false;
                    // Must be within 25 m to start a hunt, while Hunt keeps the prey up to 35 m,
                    // so a hunt does not flicker at the edge.
                    return Vector3.Distance(e.transform.position, transform.position) < 25f;
                })
                .OrderBy(e => Vector3.Distance(e.transform.position, transform.position))
                .FirstOrDefault();
        }

        private static readonly string[] Inedible =
        {
            "Jester", "Spring", "Girl", "Earth Leviathan", "RadMech", "Blob",
            "Red Locust Bees", "Docile Locust Bees", "Lasso", "Keys"
        };

        private void Hunt()
        {
            // Bolt for a player if one wanders in.
            var player = LookForPlayer();
            if (player != null) { BeginChase(player); return; }

            // Drops the prey when it is dead, has changed side or has escaped beyond 35 m.
            if (prey == null || prey.isEnemyDead ||
                prey.isOutside != isOutside ||
                Vector3.Distance(prey.transform.position, transform.position) > 35f)
            {
                prey = null;
                SetMode(Mode.Roam);
                return;
            }

            moveTowardsDestination = true;
            SetDestinationToPosition(prey.transform.position, false);

            // Within 2.8 m it kills. The prey is cleared first so the next tick cannot kill it
            // twice.
            if (Vector3.Distance(prey.transform.position, transform.position) < 2.8f)
            {
                var meal = prey;
                prey = null;
                // The victim's owner kills it directly; otherwise ask the server.
                if (meal.IsOwner) meal.KillEnemyOnOwnerClient(true);
                else meal.KillEnemyServerRpc(true);
                // The broadcast only names this eater. Receivers run OnEatEnemy to play the meal.
                var w = Net.Begin(Op.EatEnemy);
                w.WriteValueSafe(NetworkObjectId);
                Net.SendToAll(w);
            }
        }

        public void OnEatEnemy()
        {
            // A newer meal restarts the coroutine rather than running two at once.
            if (eatRoutine != null) StopCoroutine(eatRoutine);
            eatRoutine = StartCoroutine(EatMonsterRoutine());
        }

        private IEnumerator EatMonsterRoutine()
        {
            // The mode is written directly, not through SetMode, so no search starts during the
            // meal.
            mode = Mode.Eating;
            inSpecialAnimation = true;
            // Only the owner moves the agent, so only the owner clears its path.
            if (IsOwner && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
            keysAnimator.PlayOneShot("Grab");
            PlayCall(1f, 0.8f);
            yield return new WaitForSeconds(EatSeconds);
            inSpecialAnimation = false;
            if (isEnemyDead) yield break;
            mode = Mode.Hunt;
            // The owner goes through SetMode to restart roamSearch. Other clients only set the
            // field.
            if (IsOwner) SetMode(Mode.Roam);
            else mode = Mode.Roam;
        }

        public void OnScreech()
        {
            // Ignored while dead or in the middle of a meal, so it cannot cut into the grab
            // animation.
            if (isEnemyDead || mode == Mode.Eating) return;
            keysAnimator.PlayOneShot("Screech");
            PlayCall(1f, 0.92f);
        }

        // ----------------------------------------------------------- collide

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // Bails out when dead, already holding someone or eating.
            if (isEnemyDead || heldPlayer != null || mode == Mode.Eating) return;
            if (grabCooldown > 0f) return;
            // The base collision test receives inSpecialAnimation. A player already tied to any
            // enemy animation is skipped.
            var player = MeetsStandardPlayerCollisionConditions(other, inSpecialAnimation);
            if (player == null || player.inAnimationWithEnemy != null) return;
            if (JupiterEvent.DebugNoGrab) return;
            if (StartOfRound.Instance.shipIsLeaving) return;

            // A 1 s cooldown stops a lingering collision from flooding the host with requests.
            grabCooldown = 1f;
            var w = Net.Begin(Op.GrabRequest);
            w.WriteValueSafe(NetworkObjectId);
            w.WriteValueSafe(Net.PlayerIndex(player));
            // Only the host decides whether a grab happens.
            Net.SendToHost(w);
        }

        /// <summary>
        /// Rechecks the state on the host, since several clients may request grabs at once. The
        /// broadcast includes the host's pose so every client places the monster the same way.
        /// </summary>
        public void HostOnGrabRequest(int playerIndex)
        {
            var p = Net.Player(playerIndex);
            if (isEnemyDead || heldPlayer != null || mode == Mode.Eating || p == null || p.isPlayerDead) return;
            var w = Net.Begin(Op.GrabStart);
            w.WriteValueSafe(NetworkObjectId);
            w.WriteValueSafe(playerIndex);
            w.WriteValueSafe(transform.position);
            w.WriteValueSafe(transform.eulerAngles.y);
            Net.SendToAll(w);
        }

        public void OnGrabStart(int playerIndex, Vector3 pos, float yRot)
        {
            var p = Net.Player(playerIndex);
            if (p == null || isEnemyDead) return;
            // A player grab replaces any meal in progress.
            if (eatRoutine != null) StopCoroutine(eatRoutine);
            eatRoutine = StartCoroutine(EatPlayerRoutine(p, pos, yRot));
        }

        private IEnumerator EatPlayerRoutine(PlayerControllerB p, Vector3 pos, float yRot)
        {
            mode = Mode.Eating;
            inSpecialAnimation = true;
            heldPlayer = p;
            // Locks the player into this enemy's animation and clears the elevator and ship-room
            // flags.
            p.inSpecialInteractAnimation = true;
            p.inAnimationWithEnemy = this;
            p.isInElevator = false;
            p.isInHangarShipRoom = false;

            if (IsOwner && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
            // Every client snaps to the host's pose before the grab plays.
            transform.position = pos;
            transform.rotation = Quaternion.Euler(0f, yRot, 0f);
            keysAnimator.PlayOneShot("Grab");
            PlayCall(1f, 0.8f);

            yield return new WaitForSeconds(GrabSeconds);

            // Only the victim's own client shakes its camera.
            bool local = p == GameNetworkManager.Instance.localPlayerController;
            const int bites = 4;
            // Four bites of 0.85 s each, after the 0.9 s grab pause, make about 4.3 s held before
            // the kill.
            for (int i = 0; i < bites; i++)
            {
                // A hit clears heldPlayer through ReleaseOnHit, which ends the biting early.
                if (heldPlayer == null) break; // released when hit
                if (local) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                if (creatureSFX != null && ModAssets.KeysCall != null)
                    creatureSFX.PlayOneShot(ModAssets.KeysCall, 0.35f);
                yield return new WaitForSeconds(EatSeconds / bites);
            }

            // Kills only if this enemy still holds the player and they are alive. The player is
            // released first so they are not left in the animation state.
            if (heldPlayer == p && p.inAnimationWithEnemy == this && !p.isPlayerDead)
            {
                ReleaseHeldPlayer();
                p.KillPlayer(Vector3.up * 2f, true, CauseOfDeath.Mauling);
                // Real corpse-gore: wait for the vanilla spawner to build the
                // body, then bloody it and add bite wounds.
                Runner.Run(ChewBody(p));
            }
            // Lingers 1.2 s after the kill before the mode moves on.
            yield return new WaitForSeconds(1.2f);

            inSpecialAnimation = false;
            if (isEnemyDead) yield break;
            mode = Mode.Hunt;
            if (IsOwner) SetMode(Mode.Roam);
            else mode = Mode.Roam;
        }

        private void ReleaseHeldPlayer()
        {
            var p = heldPlayer;
            if (p == null) return;
            // The player's flags are cleared only if they still point at this enemy, so another
            // enemy's grab is not undone.
            if (p.inAnimationWithEnemy == this)
            {
                p.inSpecialInteractAnimation = false;
                p.inAnimationWithEnemy = null;
            }
            heldPlayer = null;
        }

        // ------------------------------------------------------------ gore

        private static IEnumerator ChewBody(PlayerControllerB p)
        {
            // The death spawns a body object on the client; wait for it, then
            // add bite wounds to a few random body parts.
            for (float t = 0f; t < 3f && p.deadBody == null; t += 0.1f) yield return new WaitForSeconds(0.1f);
            var body = p.deadBody;
            if (body == null) yield break;

            body.MakeCorpseBloody();
            var mat = GoreMaterial();
            // Sorting by a random key picks up to 4 distinct non-null body parts.
            var parts = body.bodyParts.Where(b => b != null)
                .OrderBy(_ => UnityEngine.Random.value).Take(4).ToList();
            foreach (var part in parts)
            {
                var wound = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so the wound sphere does not affect physics.
                UnityEngine.Object.Destroy(wound.GetComponent<Collider>());
                wound.name = "JI_BiteWound";
                // Parenting with worldPositionStays false keeps the wound within 0.05 m of the
                // part's origin, and it moves with the body.
                wound.transform.SetParent(part.transform, false);
                wound.transform.localPosition = UnityEngine.Random.insideUnitSphere * 0.05f;
                // With factor 1.0 the wound measures 0.16 × 0.10 × 0.14. The factor ranges from
                // 0.8 to 1.3.
                wound.transform.localScale = new Vector3(0.16f, 0.10f, 0.14f) * UnityEngine.Random.Range(0.8f, 1.3f);
                wound.GetComponent<Renderer>().sharedMaterial = mat;
            }
        }

        private static Material GoreMaterial()
        {
            if (goreMat != null) return goreMat;
            // Dark red HDRP Lit material. Validation runs inside a try, so a failure there is
            // ignored.
            goreMat = new Material(Shader.Find("HDRP/Lit")) { name = "JI_Gore" };
            goreMat.SetColor("_BaseColor", new Color(0.25f, 0.01f, 0.01f));
            goreMat.SetFloat("_Smoothness", 0.75f);
            try { UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(goreMat); } catch { }
            return goreMat;
        }

        // ------------------------------------------------------------ damage

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            // The base hit runs first, and this stops if the enemy is already dead.
            if (isEnemyDead) return;

            // Laser hits use the configured damage, and a hitter holding a shotgun deals 999.
            // Anything else deals the raw force.
            int dmg = force;
            if (hitID == LaserGunItem.HitId)
                dmg = ModConfig.LaserDamageToKeys.Value;
            else if (playerWhoHit != null && playerWhoHit.currentlyHeldObjectServer is ShotgunItem)
                dmg = 999;

            enemyHP -= dmg;
            Plugin.Log.LogInfo($"Keys {NetworkObjectId} hit for {dmg} (force {force}, id {hitID}) -> HP {enemyHP}");
            // The null-conditional skips the hit animation when no animator was found.
            keysAnimator?.PlayOneShot("Hit");
            // A hit breaks the grip - the prey isn't reeled back to it.
            ReleaseOnHit();
            // Only the owner issues the kill.
            if (enemyHP <= 0)
            {
                if (IsOwner) KillEnemyOnOwnerClient();
                return;
            }

            // Only the owner retargets, and only onto a targetable attacker while it is not
            // eating.
            if (IsOwner && playerWhoHit != null && mode != Mode.Eating && PlayerIsTargetable(playerWhoHit, false, false, true))
                BeginChase(playerWhoHit);
        }

        private bool ReleaseOnHit()
        {
            if (heldPlayer == null) return false;
            ReleaseHeldPlayer();
            return true;
        }

        // ------------------------------------------------------------ death

        public override void KillEnemy(bool destroy = false)
        {
            // Releases the player and stops the meal before the base kill, so nobody stays frozen.
            ReleaseHeldPlayer();
            if (eatRoutine != null) StopCoroutine(eatRoutine);
            base.KillEnemy(destroy);
            // A destroy skips the death visuals.
            if (destroy) return;

            mode = Mode.Roam;
            inSpecialAnimation = false;
            keysAnimator?.PlayOneShot("Death", loop: true);
            if (creatureVoice != null && ModAssets.KeysCall != null)
            {
                creatureVoice.pitch = 0.6f;
                creatureVoice.PlayOneShot(ModAssets.KeysCall, 1f);
            }
            // Pushes the next call past any reachable time, silencing the periodic calls for good.
            callTimer = float.MaxValue;
        }

        // ------------------------------------------------------------ noises

        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
            // Reacts only on the owner, while roaming, and to noises with loudness of at least
            // 0.4.
            if (!IsOwner || isEnemyDead || mode != Mode.Roam || noiseLoudness < 0.4f) return;
            // Noises farther than 25 m are ignored.
            if (Vector3.Distance(noisePosition, transform.position) > 25f) return;
            // Stop the search before giving it a destination, or it just
            // overwrites us.
            if (currentSearch != null && currentSearch.inProgress) StopSearch(currentSearch);
            moveTowardsDestination = true;
            SetDestinationToPosition(noisePosition, false);
            // Roaming resumes after 6 s only if it is still roaming, alive, the owner, and no
            // search is running. Each noise starts its own timer.
            StartCoroutine(ResumeSearchLater(6f));
        }

        private IEnumerator ResumeSearchLater(float s)
        {
            yield return new WaitForSeconds(s);
            if (mode == Mode.Roam && !isEnemyDead && IsOwner &&
                (currentSearch == null || !currentSearch.inProgress))
                StartSearch(transform.position, roamSearch);
        }

        /// <summary>
        /// Either +1 or −1. OrbitShip flips it when no reachable ring point lies that way.
        /// </summary>
        private float orbitDir = 1f;
    }
}
