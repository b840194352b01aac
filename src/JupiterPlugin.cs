/*
 * Adds scripted scrap items and a custom enemy type to the game through a BepInEx plug-in, and
 * draws a distress-signal overlay for bodies lying inside the facility. Plugin.Awake binds config,
 * loads assets, then has Content build the item and enemy templates in code and patches the game
 * with Harmony. Content keeps the templates under one hidden holder and gives each a name-derived
 * network id, so peers can match them; other code must later push them into the NetworkManager and
 * the item list. MaterialBinder puts each model's materials back on spawned copies. DistressSignal
 * keeps static timing state that is advanced by Tick and cleared by Reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JupiterIncident
{
    /// <summary>
    /// Awake's order matters: Register reads ModConfig values and ModAssets models, so Bind and
    /// Load must run first, and the log line reads KeysType, which only Register sets.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "JupiterIncident";
        public const string Name = "Jupiter Incident";
        public const string Version = "1.0.0";

        /// <summary>
        /// Shared logger, assigned in Awake; Content and DistressSignal write through it, so it is
        /// null before the plug-in wakes.
        /// </summary>
        public static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);
            // The models and sounds ship in an assets folder beside the plug-in's dll.
            ModAssets.Load(Path.Combine(Path.GetDirectoryName(Info.Location), "assets"), this);
            Content.Register();
            // Patches every Harmony-annotated class in this assembly, using the plug-in id as the
            // Harmony id.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{Name} {Version} loaded: {Content.AllItems.Count} items and the {Content.KeysType.enemyName} registered, config {Config.ConfigFilePath}");
        }
    }

    /// <summary>
    /// Builds every item and enemy template in code at load time, with no prefab files, and holds
    /// the lists that later registration steps read.
    /// </summary>
    public static class Content
    {
        public static Item BodyWatkins, BodyOAlgo, BodyWaldron, BlackBoxItem, LaserGunItem;
        public static EnemyType KeysType;
        /// <summary>
        /// Filled by MakeItem in creation order; AddItemsToGame, BorrowVanillaItemBits and the log
        /// count all read it.
        /// </summary>
        public static readonly List<Item> AllItems = new List<Item>();

        /// <summary>
        /// One inactive holder shared by every template, so components added to a template don't
        /// wake while it sits under the holder.
        /// </summary>
        static GameObject prefabParent;
        public static readonly List<GameObject> NetworkPrefabList = new List<GameObject>();

        public const int LayerProps = 6;
        public const int LayerEnemies = 19;
        public const int LayerScanNode = 22;

        /// <summary>
        /// Each call adds a new template to NetworkPrefabList, so calling it twice with one name
        /// gives two templates with the same id.
        /// </summary>
        static GameObject CreateNetworkPrefab(string name)
        {
            if (prefabParent == null)
            {
                // HideAndDontSave plus DontDestroyOnLoad keep the holder out of the hierarchy view
                // and alive across scene loads.
                prefabParent = new GameObject("JupiterIncidentPrefabs") { hideFlags = HideFlags.HideAndDontSave };
                prefabParent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefabParent);
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(prefabParent.transform);
            NetworkObject no = go.AddComponent<NetworkObject>();
            // Stops Netcode from syncing parent changes for spawned copies of this object.
            no.AutoObjectParentSync = false;
            // Force a stable per-prefab GlobalObjectIdHash
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // The id is the first four bytes of an MD5 of a fixed prefix plus the prefab name.
                // Every peer running this code derives the same value for the same name, so names
                // must stay unique and unchanged.
                byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("JupiterIncident" + name));
                uint h = BitConverter.ToUInt32(hash, 0);
                // GlobalObjectIdHash is set through reflection because it is not publicly
                // writable.
                typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(no, h);
            }
            NetworkPrefabList.Add(go);
            return go;
        }

        /// <summary>
        /// Does nothing when no NetworkManager exists yet. The Contains check lets it run more than
        /// once without adding a template twice.
        /// </summary>
        public static void RegisterNetworkPrefabs()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null) { return; }
            foreach (GameObject p in NetworkPrefabList)
            {
                if (!nm.NetworkConfig.Prefabs.Contains(p))
                {
                    nm.AddNetworkPrefab(p);
                }
            }
            Plugin.Log.LogInfo($"Registered {NetworkPrefabList.Count} network prefabs");
        }

        /// <summary>
        /// Appends each item only if absent, so repeated calls don't duplicate entries.
        /// </summary>
        public static void AddItemsToGame(StartOfRound sor)
        {
            foreach (Item item in AllItems)
            {
                if (!sor.allItemsList.itemsList.Contains(item))
                {
                    sor.allItemsList.itemsList.Add(item);
                }
            }
        }

        // ----------------------------------------------------------------
        // ITEM DEFINITIONS
        // ----------------------------------------------------------------
        public static void Register()
        {
            // Scrap value is read from config once, here. MakeItem bakes it into minValue,
            // maxValue and the scan text, so config edits after load don't change these items.
            BodyWatkins = MakeItem<AstronautBodyItem>("Darren Watkins Jr.", "JI_BodyWatkins", ModAssets.BodyWatkins, 7101, ModConfig.BodyValue.Value, 1.35f, true, "HoldLung", "Drop : [G]");
            BodyOAlgo = MakeItem<AstronautBodyItem>("Mateo O Algo", "JI_BodyOAlgo", ModAssets.BodyOAlgo, 7102, ModConfig.BodyValue.Value, 1.35f, true, "HoldLung", "Drop : [G]");
            BodyWaldron = MakeItem<AstronautBodyItem>("Forrest Waldron", "JI_BodyWaldron", ModAssets.BodyWaldron, 7103, ModConfig.BodyValue.Value, 1.35f, true, "HoldLung", "Drop : [G]");

            BlackBoxItem = MakeItem<BlackBoxItem>("Mission Black Box", "JI_BlackBox", ModAssets.BlackBox, 7104, ModConfig.BlackBoxValue.Value, 1.12f, false, null, "Drop : [G]");
            // Flags the box to store per-item data in saves.
            BlackBoxItem.saveItemVariable = true;
            BlackBoxItem.isConductiveMetal = true;

            // Tool tips follow the params order, so "Fire" is shown above "Drop".
            LaserGunItem = MakeItem<LaserGunItem>("Case Oh's Laser Gun", "JI_LaserGun", ModAssets.LaserGun, 7105, ModConfig.LaserGunValue.Value, 1.18f, false, null, "Fire : [LMB]", "Drop : [G]");
            LaserGunItem.requiresBattery = true;
            LaserGunItem.batteryUsage = 1000f;
            LaserGunItem.automaticallySetUsingPower = false;
            LaserGunItem.isConductiveMetal = true;
            LaserGunItem.isDefensiveWeapon = true;
            LaserGunItem.holdButtonUse = false;
            LaserGunItem.itemIsTrigger = false;

            // Bodies don't spawn on the ground as regular scrap
            foreach (Item b in new[] { BodyWatkins, BodyOAlgo, BodyWaldron })
            {
                // Overrides the true that MakeItem sets for every item, so only the box and gun
                // stay ground-spawnable.
                b.itemSpawnsOnGround = false;
            }

            KeysType = MakeKeys();
            // Runs last because it needs the items to exist. It null-checks each item, so a call
            // before Register does nothing harmful.
            ApplyHoldOffsets();
        }

        public static void ApplyHoldOffsets()
        {
            foreach (Item b in new[] { BodyWatkins, BodyOAlgo, BodyWaldron })
            {
                if (b == null) { continue; }
                b.positionOffset = V3(ModConfig.BodyHoldPos.Value);
                b.rotationOffset = V3(ModConfig.BodyHoldRot.Value);
            }
            if (BlackBoxItem != null)
            {
                BlackBoxItem.positionOffset = V3(ModConfig.BoxHoldPos.Value);
                BlackBoxItem.rotationOffset = V3(ModConfig.BoxHoldRot.Value);
            }
            if (LaserGunItem != null)
            {
                LaserGunItem.positionOffset = V3(ModConfig.GunHoldPos.Value);
                LaserGunItem.rotationOffset = V3(ModConfig.GunHoldRot.Value);
            }
        }

        /// <summary>
        /// Parses "x,y,z" with invariant culture, so the comma is only ever a separator. Missing or
        /// unparsable parts become 0: "0.1, -0.2" gives (0.1, -0.2, 0), "a,1,2" gives (0, 1, 2),
        /// and null gives zero.
        /// </summary>
        static Vector3 V3(string s)
        {
            string[] p = (s ?? "").Split(',');
            float F(int i)
            {
                return p.Length > i && float.TryParse(p[i].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0f;
            }
            return new Vector3(F(0), F(1), F(2));
        }

        /// <summary>
        /// Builds both halves of a scrap item: the Item asset with fixed defaults, and a network
        /// template carrying a kinematic body, an audio source, a mesh child, a collider sized from
        /// the mesh, the grab component T and a scan node. It links them through spawnPrefab and
        /// adds the asset to AllItems.
        /// </summary>
        static Item MakeItem<T>(string displayName, string prefabName, JimModel model, int id, int value, float weight, bool twoHanded, string grabAnim, params string[] tips) where T : GrabbableObject
        {
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = prefabName + "_Item";
            item.itemName = displayName;
            item.itemId = id;
            item.isScrap = true;
            item.requiresBattery = false;
            // Equal min and max give the item a fixed value instead of a random range.
            item.minValue = value;
            item.maxValue = value;
            item.weight = weight;
            item.twoHanded = twoHanded;
            item.twoHandedAnimation = twoHanded;
            item.grabAnim = grabAnim;
            item.toolTips = tips;
            item.canBeGrabbedBeforeGameStart = true;
            item.itemSpawnsOnGround = true;
            // An empty list means no spawn-position group matches this item.
            item.spawnPositionTypes = new List<ItemGroup>();
            item.highestSalePercentage = 80;
            item.syncGrabFunction = false;
            item.syncUseFunction = false;
            item.allowDroppingAheadOfPlayer = true;
            item.canBeInspected = false;
            item.restingRotation = Vector3.zero;
            item.rotationOffset = Vector3.zero;
            item.positionOffset = Vector3.zero;
            item.meshVariants = new Mesh[0];
            item.materialVariants = new Material[0];
            item.clinkAudios = new AudioClip[0];

            GameObject prefab = CreateNetworkPrefab(prefabName);
            prefab.tag = "PhysicsProp";
            prefab.layer = LayerProps;
            Rigidbody rb = prefab.AddComponent<Rigidbody>();
            // Kinematic with no gravity, so the template has no physics of its own and movement is
            // left to the grab component.
            rb.isKinematic = true;
            rb.useGravity = false;
            prefab.AddComponent<AudioSource>().playOnAwake = false;

            GameObject visual = new GameObject("Mesh");
            visual.layer = LayerProps;
            visual.transform.SetParent(prefab.transform, false);
            MeshFilter mf = visual.AddComponent<MeshFilter>();
            MeshRenderer mr = visual.AddComponent<MeshRenderer>();
            // Used for collider and scan sizing when the model is null, so an item whose asset
            // failed to load still gets a 0.3 m box.
            Bounds b = new Bounds(Vector3.zero, Vector3.one * 0.3f);
            if (model != null)
            {
                mf.sharedMesh = model.Mesh;
                b = model.Mesh.bounds;
                // Only the model's name is stored here; materials are resolved when each copy
                // wakes.
                visual.AddComponent<MaterialBinder>().Init(model, 0.25f);
            }

            BoxCollider bc = prefab.AddComponent<BoxCollider>();
            bc.center = b.center;
            // Each axis is at least 0.15 m: mesh bounds of (0.1, 0.5, 0.05) give a collider of
            // (0.15, 0.5, 0.15).
            bc.size = Vector3.Max(b.size, Vector3.one * 0.15f);
            // Distance from the pivot down to the bottom of the bounds plus 0.02 m of clearance.
            // Center y 0.2 with extents y 0.5 gives 0.5 - 0.2 + 0.02 = 0.32.
            item.verticalOffset = b.extents.y - b.center.y + 0.02f;

            T grab = prefab.AddComponent<T>();
            grab.itemProperties = item;
            grab.grabbable = true;
            grab.mainObjectRenderer = mr;
            grab.grabbableToEnemies = true;

            // Node type 2 with a 20 m range. Height is at least 0.3, and AddScanNode puts the node
            // at half of it, so at least 0.15 m up.
            AddScanNode(prefab.transform, displayName, $"Value: ${value}", 2, value, Mathf.Max(b.extents.y, 0.3f));

            item.spawnPrefab = prefab;
            AllItems.Add(item);
            return item;
        }

        /// <summary>
        /// Builds a trigger box with a kinematic rigidbody and ScanNodeProperties, placed halfway
        /// up the given height. Type 1 gets a 30 m max range, any other type 20 m.
        /// </summary>
        public static ScanNodeProperties AddScanNode(Transform parent, string header, string sub, int type, int value, float height)
        {
            GameObject node = new GameObject("ScanNode");
            node.layer = LayerScanNode;
            node.transform.SetParent(parent, false);
            node.transform.localPosition = Vector3.up * height * 0.5f;
            // Setting an undefined tag throws in Unity, so a failure is ignored and the node keeps
            // its default tag.
            try { node.tag = "DoNotSet"; } catch { }
            BoxCollider bc = node.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.size = Vector3.one * 0.6f;
            Rigidbody rb = node.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            ScanNodeProperties sn = node.AddComponent<ScanNodeProperties>();
            sn.headerText = header;
            sn.subText = sub;
            sn.nodeType = type;
            sn.scrapValue = value;
            sn.minRange = 1;
            sn.maxRange = type == 1 ? 30 : 20;
            sn.requiresLineOfSight = true;
            // -1 means the node is linked to no creature-scan entry.
            sn.creatureScanID = -1;
            return sn;
        }

        // Borrow vanilla icon/SFX sets for the modded items
        public static void BorrowVanillaItemBits(StartOfRound sor)
        {
            // Donors are the non-null entries that this mod didn't add.
            List<Item> vanilla = new List<Item>(sor.allItemsList.itemsList.Where(i => i != null && !AllItems.Contains(i)));
            // Prefers two-handed scrap with an icon, else the first item with any icon. One-handed
            // items prefer conductive one-handed scrap with an icon, else fall back to the
            // two-handed donor.
            Item twoHandedDonor = vanilla.FirstOrDefault(i => i.isScrap && i.twoHanded && i.itemIcon != null) ?? vanilla.FirstOrDefault(i => i.itemIcon != null);
            Item oneHandedDonor = vanilla.FirstOrDefault(i => i.isScrap && !i.twoHanded && i.isConductiveMetal && i.itemIcon != null) ?? twoHandedDonor;
            foreach (Item item in AllItems)
            {
                Item donor = item.twoHanded ? twoHandedDonor : oneHandedDonor;
                // With no donor found, the item keeps null icon and sounds.
                if (donor == null) { continue; }
                // Only null fields are filled, so values set earlier are kept and repeated calls
                // change nothing.
                if (item.itemIcon == null) { item.itemIcon = donor.itemIcon; }
                if (item.grabSFX == null) { item.grabSFX = donor.grabSFX; }
                if (item.dropSFX == null) { item.dropSFX = donor.dropSFX; }
                if (item.pocketSFX == null) { item.pocketSFX = donor.pocketSFX; }
                if (item.throwSFX == null) { item.throwSFX = donor.throwSFX; }
            }
        }

        // ----------------------------------------------------------------
        // KEYS ENEMY TYPE
        // ----------------------------------------------------------------
        static EnemyType MakeKeys()
        {
            // Builds the Keys enemy asset and its network template. The root holds the nav agent,
            // voice, AI and rigidbody; children hold the sound source, animated model, eye, hold
            // point, collision trigger and scan node.
            EnemyType t = ScriptableObject.CreateInstance<EnemyType>();
            t.name = "JI_KeysType";
            t.enemyName = "Keys";
            t.canDie = true;
            t.canBeDestroyed = true;
            t.destroyOnDeath = false;
            t.canBeStunned = true;
            t.stunTimeMultiplier = 0.6f;
            t.doorSpeedMultiplier = 2f;
            t.MaxCount = 20;
            t.PowerLevel = 0f;
            t.isOutsideEnemy = false;
            t.disableAnimatorWhenFar = false;
            t.canSeeThroughFog = true;
            // Both curves return 1 across the 0 to 1 range.
            t.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            t.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
            t.pushPlayerForce = 0.4f;
            t.pushPlayerDistance = 1.2f;
            t.loudnessMultiplier = 1f;
            t.timeToPlayAudio = 0.5f;

            GameObject root = CreateNetworkPrefab("JI_Keys");
            root.tag = "Enemy";
            root.layer = LayerEnemies;

            Rigidbody rb = root.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;

            UnityEngine.AI.NavMeshAgent agent = root.AddComponent<UnityEngine.AI.NavMeshAgent>();
            agent.speed = 3.0f;
            agent.angularSpeed = 420f;
            agent.acceleration = 22f;
            agent.stoppingDistance = 0.2f;
            agent.radius = 0.7f;
            agent.height = 2.4f;
            agent.autoBraking = true;
            agent.obstacleAvoidanceType = UnityEngine.AI.ObstacleAvoidanceType.LowQualityObstacleAvoidance;

            // Voice sits on the root and SFX on a child with its own source, so both can play at
            // once; ranges are 45 m and 30 m.
            AudioSource voice = root.AddComponent<AudioSource>();
            Setup3D(voice, 45f);

            GameObject sfxObj = new GameObject("SFX");
            sfxObj.transform.SetParent(root.transform, false);
            AudioSource sfx = sfxObj.AddComponent<AudioSource>();
            Setup3D(sfx, 30f);

            GameObject model = new GameObject("Model");
            model.layer = LayerEnemies;
            model.transform.SetParent(root.transform, false);
            KeysAnimator anim = model.AddComponent<KeysAnimator>();
            // The animator builds its rig from ModAssets.Keys, which must already be loaded.
            anim.Build(ModAssets.Keys);

            Transform eye = new GameObject("Eye").transform;
            eye.SetParent(root.transform, false);
            eye.localPosition = new Vector3(0f, 2.05f, 0.35f);

            Transform hold = new GameObject("HoldPoint").transform;
            hold.SetParent(root.transform, false);
            hold.localPosition = new Vector3(0f, 0.1f, 1.15f);
            // Turned 180 degrees so anything held at this point faces back toward the creature.
            hold.localRotation = Quaternion.Euler(0f, 180f, 0f);

            GameObject collider = new GameObject("Collision");
            collider.tag = "Enemy";
            collider.layer = LayerEnemies;
            collider.transform.SetParent(root.transform, false);
            CapsuleCollider col = collider.AddComponent<CapsuleCollider>();
            col.isTrigger = true;
            col.radius = 1f;
            col.height = 2.6f;
            col.center = new Vector3(0f, 1.3f, 0.15f);
            // Its mainScript is set below, once the AI component exists.
            EnemyAICollisionDetect coll = collider.AddComponent<EnemyAICollisionDetect>();

            AddScanNode(root.transform, "Keys", "Jupiter native species", 1, 0, 3.6f);

            KeysAI ai = root.AddComponent<KeysAI>();
            ai.enemyType = t;
            ai.agent = agent;
            ai.eye = eye;
            ai.holdPoint = hold;
            ai.creatureVoice = voice;
            ai.creatureSFX = sfx;
            ai.keysAnimator = anim;
            // Health is read from config once, at registration.
            ai.enemyHP = ModConfig.KeysHealth.Value;
            ai.AIIntervalTime = 0.2f;
            ai.updatePositionThreshold = 0.25f;
            ai.syncMovementSpeed = 0.2f;
            ai.exitVentAnimationTime = 0f;
            // A single behaviour state; currentBehaviourState must point at that same instance.
            ai.enemyBehaviourStates = new EnemyBehaviourState[] { new EnemyBehaviourState() { name = "Default" } };
            ai.currentBehaviourState = ai.enemyBehaviourStates[0];
            ai.currentSearch = new AISearchRoutine();
            coll.mainScript = ai;

            t.enemyPrefab = root;
            return t;
        }

        /// <summary>
        /// Linear rolloff, full volume out to 3 m and silent at range, with no Doppler pitch shift.
        /// </summary>
        static void Setup3D(AudioSource s, float range)
        {
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 3f;
            s.maxDistance = range;
            s.dopplerLevel = 0f;
        }
    }

    // Assigns the model's materials to this renderer on awake.
    public class MaterialBinder : MonoBehaviour
    {
        public string modelName;
        public float smoothness = 0.3f;

        public void Init(JimModel model, float smooth)
        {
            modelName = model.Name;
            smoothness = smooth;
        }

        void Awake()
        {
            Apply();
        }

        public void Apply()
        {
            // An unknown name or an unloaded model leaves the renderer untouched.
            JimModel model = ModelByName(modelName);
            if (model == null) { return; }
            Material[] mats = ModAssets.MaterialsFor(model, smoothness);
            var r = GetComponent<Renderer>();
            // Materials are only replaced when a renderer exists and at least one material came
            // back.
            if (r != null && mats.Length > 0)
            {
                r.sharedMaterials = mats;
            }
        }

        static JimModel ModelByName(string n)
        {
            // Searches the six known models by Name; the first match wins.
            foreach (JimModel m in new[] { ModAssets.Keys, ModAssets.BodyWatkins, ModAssets.BodyOAlgo, ModAssets.BodyWaldron, ModAssets.BlackBox, ModAssets.LaserGun })
            {
                if (m != null && m.Name == n) { return m; }
            }
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Distress signal: every 60s while the local player is inside, the
    // unrecovered bodies ping for 10s. Each gets a screen marker (pinned
    // to the screen edge when off-screen) with its distance, plus a 3D beep.
    public static class DistressSignal
    {
        /// <summary>
        /// One on-screen marker. Markers are reused by index across pings, so the body and audio
        /// links are reset every draw.
        /// </summary>
        class Marker
        {
            public AstronautBodyItem body;
            public RectTransform rt;
            public TMPro.TextMeshProUGUI label;
            public CanvasGroup group;
            public AudioSource audio;
        }

        const float Interval = 60f;
        const float Duration = 10f;
        const float BeepEvery = 2f;

        static bool wasInside;
        /// <summary>
        /// MaxValue means no repeat ping is scheduled; that holds until the player enters.
        /// </summary>
        static float nextPing = float.MaxValue;
        /// <summary>
        /// A value in the past means no ping is showing.
        /// </summary>
        static float pingEnds = -1f;
        static float nextBeep;
        static GameObject root;
        static readonly List<Marker> markers = new List<Marker>();
        static TMPro.TMP_FontAsset font;

        /// <summary>
        /// Each call works out whether the local player is alive, inside the facility and the ship
        /// has landed, starts or repeats pings, then draws or hides the overlay.
        /// </summary>
        public static void Tick()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool inside = local != null && !local.isPlayerDead && local.isInsideFactory && StartOfRound.Instance.shipHasLanded;
            float now = Time.time;

            // Entering starts a ping at once. After that one repeats every Interval: entering at
            // t=100 shows markers until 110, with the next ping at 160.
            if (inside && !wasInside)
            {
                StartPing(now);
            }
            else if (inside && now >= nextPing)
            {
                StartPing(now);
            }
            if (!inside)
            {
                // Leaving clears the schedule, so the next entry pings immediately again.
                nextPing = float.MaxValue;
            }
            wasInside = inside;

            // Hidden both when outside and once the 10 s window has passed.
            if (!inside || now >= pingEnds)
            {
                Hide();
                return;
            }
            Draw(local, now);
        }

        /// <summary>
        /// The next ping is scheduled even when no bodies qualify. Then pingEnds is set to -1, so
        /// Tick hides the overlay straight away.
        /// </summary>
        static void StartPing(float now)
        {
            nextPing = now + Interval;
            if (!Bodies().Any())
            {
                pingEnds = -1f;
                return;
            }
            pingEnds = now + Duration;
            nextBeep = now;
            if (JupiterEvent.VerboseKeys)
            {
                Plugin.Log.LogInfo($"[distress] ping ({Bodies().Count()} bodies)");
            }
        }

        // Unrecovered bodies down inside the facility
        static IEnumerable<AstronautBodyItem> Bodies()
        {
            // Only bodies never picked up, outside the ship and elevator, and below y = -50 count.
            return UnityEngine.Object.FindObjectsOfType<AstronautBodyItem>().Where(b =>
                b != null && !b.hasBeenHeld && !b.isHeld && !b.isInShipRoom && !b.isInElevator && b.transform.position.y < -50f);
        }

        /// <summary>
        /// Matches markers to live bodies by index, places each one, updates its text and fade, and
        /// plays a beep from each body every BeepEvery seconds.
        /// </summary>
        static void Draw(PlayerControllerB local, float now)
        {
            Build();
            root.SetActive(true);
            var live = Bodies().ToList();
            // The pool only grows; surplus markers are switched off below.
            while (markers.Count < live.Count)
            {
                markers.Add(NewMarker());
            }
            Camera cam = local.gameplayCamera;
            bool beep = now >= nextBeep;
            if (beep) { nextBeep = now + BeepEvery; }
            float left = pingEnds - now;
            // Pulse swings between 0.3 and 1.0 at 9 radians per second.
            float pulse = 0.65f + 0.35f * Mathf.Sin(now * 9f);
            // Ring/label fade over the final 1.2s
            float fade = Mathf.Clamp01(left / 1.2f);

            for (int i = 0; i < markers.Count; i++)
            {
                Marker m = markers[i];
                if (i >= live.Count)
                {
                    m.rt.gameObject.SetActive(false);
                    continue;
                }
                AstronautBodyItem body = live[i];
                m.body = body;
                m.rt.gameObject.SetActive(true);
                Vector3 world = body.transform.position + Vector3.up * 0.6f;
                Vector3 p = cam.WorldToViewportPoint(world);
                bool behind = p.z < 0f;
                Vector2 vp = new Vector2(p.x, p.y);
                // A point behind the camera projects mirrored, so it is flipped to point the edge
                // marker the right way.
                if (behind) { vp = new Vector2(1f - vp.x, 1f - vp.y); }
                // Off-screen: pin the ring to the screen edge
                bool offscreen = behind || vp.x < 0.04f || vp.x > 0.96f || vp.y < 0.06f || vp.y > 0.94f;
                if (offscreen)
                {
                    Vector2 d = vp - new Vector2(0.5f, 0.5f);
                    // A body exactly behind the view center has no direction, so the marker goes
                    // to the bottom edge.
                    if (behind && d.sqrMagnitude < 0.0001f) { d = Vector2.down; }
                    // Scales the offset from center until it meets a box spanning 0.06 to 0.94
                    // across and 0.08 to 0.92 up. An offset of (0.6, 0.1) scales by min(0.733,
                    // 4.2) and lands at (0.94, 0.573).
                    float scale = Mathf.Min(0.44f / Mathf.Max(Mathf.Abs(d.x), 0.0001f), 0.42f / Mathf.Max(Mathf.Abs(d.y), 0.0001f));
                    vp = new Vector2(0.5f, 0.5f) + d * scale;
                }
                // Equal anchors pin the marker's center to that viewport fraction.
                m.rt.anchorMin = m.rt.anchorMax = vp;
                float dist = Vector3.Distance(local.transform.position, body.transform.position);
                m.label.text = $"DISTRESS SIGNAL\n{dist:F0}m";

                m.group.alpha = pulse * fade;
                // The source is rebound whenever this marker's index now maps to another body.
                if (m.audio == null || m.audio.transform.parent != body.transform)
                {
                    m.audio = BeepSource(body);
                }
                if (beep && ModAssets.DistressBeep != null)
                {
                    m.audio.PlayOneShot(ModAssets.DistressBeep);
                }
            }
        }

        // Lazy per-body 3D beacon, routed through the UI audio mixer group.
        static AudioSource BeepSource(AstronautBodyItem b)
        {
            // Reuses a beacon already under the body, so each body gets at most one.
            var existing = b.transform.Find("JI_DistressBeacon");
            if (existing != null)
            {
                return existing.GetComponent<AudioSource>();
            }
            var beacon = new GameObject("JI_DistressBeacon");
            beacon.transform.SetParent(b.transform, false);
            // Beacon sits just above the body
            beacon.transform.localPosition = Vector3.up * 0.6f;
            var s = beacon.AddComponent<AudioSource>();
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 4f;
            s.maxDistance = 70f;
            s.dopplerLevel = 0f;
            s.playOnAwake = false;
            // When the HUD exists, the beep goes through the same mixer group as UI sounds.
            if (HUDManager.Instance != null && HUDManager.Instance.UIAudio != null)
            {
                s.outputAudioMixerGroup = HUDManager.Instance.UIAudio.outputAudioMixerGroup;
            }
            // Slightly muffle the beep
            var lpf = beacon.AddComponent<AudioLowPassFilter>();
            // A 4200 Hz cutoff softens the beep.
            lpf.cutoffFrequency = 4200f;
            return s;
        }

        static void Hide()
        {
            if (root != null && root.activeSelf) { root.SetActive(false); }
        }

        /// <summary>
        /// Clears all timing state, so the next entry into the facility pings at once.
        /// </summary>
        public static void Reset()
        {
            wasInside = false;
            nextPing = float.MaxValue;
            pingEnds = -1f;
            Hide();
        }

        /// <summary>
        /// Built once and kept across scenes. The font comes from the HUD chat text if it exists,
        /// and stays null otherwise.
        /// </summary>
        static void Build()
        {
            if (root != null) { return; }
            root = new GameObject("JI_DistressHud");
            UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 55;
            var scaler = root.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // UI sizes below are in 1920x1080 units and scale with the screen.
            scaler.referenceResolution = new Vector2(1920, 1080);
            font = HUDManager.Instance != null && HUDManager.Instance.chatText != null ? HUDManager.Instance.chatText.font : null;
        }

        /// <summary>
        /// A 200x90 marker with a 30 px square turned 45 degrees into a diamond halo, a 14 px core
        /// inside it, and a bold outlined label beneath.
        /// </summary>
        static Marker NewMarker()
        {
            Color red = new Color(1f, 0.12f, 0.08f);
            var go = new GameObject("Marker", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(root.transform, false);
            rt.sizeDelta = new Vector2(200, 90);
            rt.pivot = new Vector2(0.5f, 0.5f);
            var cg = go.AddComponent<CanvasGroup>();
            // The overlay doesn't block UI clicks or raycasts.
            cg.blocksRaycasts = false;

            // Ring = soft halo + bright core
            var ring = new GameObject("Ring", typeof(RectTransform));
            var ringRt = (RectTransform)ring.transform;
            ringRt.SetParent(rt, false);
            ringRt.sizeDelta = new Vector2(30, 30);
            ringRt.anchoredPosition = new Vector2(0, 14);
            ringRt.localRotation = Quaternion.Euler(0, 0, 45f);
            var halo = ring.AddComponent<UnityEngine.UI.Image>();
            halo.color = new Color(red.r, red.g, red.b, 0.35f);

            var dot = new GameObject("Dot", typeof(RectTransform));
            var dotRt = (RectTransform)dot.transform;
            dotRt.SetParent(ringRt, false);
            dotRt.sizeDelta = new Vector2(14, 14);
            var core = dot.AddComponent<UnityEngine.UI.Image>();
            core.color = red;

            var labelObj = new GameObject("Label", typeof(RectTransform));
            var labelRt = (RectTransform)labelObj.transform;
            labelRt.SetParent(rt, false);
            labelRt.sizeDelta = new Vector2(220, 44);
            labelRt.anchoredPosition = new Vector2(0, -22);
            var text = labelObj.AddComponent<TMPro.TextMeshProUGUI>();
            if (font != null) { text.font = font; }
            text.fontSize = 22;
            text.fontStyle = TMPro.FontStyles.Bold;
            text.color = new Color(1f, 0.25f, 0.2f);
            text.outlineWidth = 0.2f;
            text.outlineColor = new Color32(0, 0, 0, 255);
            text.alignment = TMPro.TextAlignmentOptions.Center;
            text.enableWordWrapping = false;

            // body and audio stay unset until Draw assigns them.
            return new Marker { rt = rt, label = text, group = cg };
        }
    }
}
