// Stand-in for the host game's world: moons, round flow, ship save, facility, enemies' hearing, HUD scan, terminal, entrances.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class StartOfRound : NetworkBehaviour
{
    const string IdsKey = "shipItemIds", PosKey = "shipItemPos", ValuesKey = "shipItemValues", DataKey = "shipItemData";
    public static StartOfRound Instance;
    public AllItemsList allItemsList;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public bool inShipPhase = true;
    public bool travellingToNewLevel, shipHasLanded, shipIsLeaving, allPlayersDead;
    public PlayerControllerB[] allPlayerScripts;
    public int collidersAndRoomMaskAndDefault = 2305;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public Collider shipBounds, shipInnerRoomBounds;
    public Transform shipDoorNode, middleOfShipNode;

    void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        if (!ES3.KeyExists(IdsKey, file))
            return;
        int[] ids = ES3.Load<int[]>(IdsKey, file);
        float[] pos = ES3.Load<float[]>(PosKey, file);
        int[] values = ES3.Load<int[]>(ValuesKey, file);
        int[] data = ES3.Load<int[]>(DataKey, file);
        for (int i = 0; i < ids.Length; i++)
        {
            Item item = allItemsList.itemsList[ids[i]];
            var p = new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
            var g = Instantiate(item.spawnPrefab, p, Quaternion.Euler(item.restingRotation)).GetComponent<GrabbableObject>();
            g.isInShipRoom = true;
            g.scrapPersistedThroughRounds = true;
            g.GetComponent<NetworkObject>().Spawn();
            RoundManager.SetValue(g, values[i]);
            if (item.saveItemVariable)
                g.LoadItemSaveData(data[i]);
        }
    }

    void Update()
    {
        allPlayersDead = allPlayerScripts.All(p => p.isPlayerDead);
        if (allPlayersDead && shipHasLanded && !shipIsLeaving)
            ShipLeave();
    }

    /// <summary>
    /// Runs directly on the caller in this stub; in the game this ServerRpc is sent to the host
    /// through Netcode.
    /// </summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        if (!inShipPhase || travellingToNewLevel)
            return;
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        StartCoroutine(Travel(levelID));
    }

    IEnumerator Travel(int levelID)
    {
        travellingToNewLevel = true;
        yield return new WaitForSeconds(2f);
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        travellingToNewLevel = false;
    }

    /// <summary>
    /// Called directly in this stub, like the other ServerRpc methods here, instead of being sent
    /// to the host.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGameServerRpc()
    {
        if (!inShipPhase || travellingToNewLevel)
            return;
        inShipPhase = false;
        var rm = RoundManager.Instance;
        rm.currentLevel = currentLevel;
        rm.BuildFacility();
        rm.SpawnScrapInLevel();
        StartCoroutine(Land());
    }

    IEnumerator Land()
    {
        yield return new WaitForSeconds(1f);
        shipHasLanded = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving)
            return;
        shipIsLeaving = true;
        StartCoroutine(Leave());
    }

    IEnumerator Leave()
    {
        yield return new WaitForSeconds(3f);
        EndOfGame();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndOfGame()
    {
        // Whoever is still inside the facility is left behind.
        foreach (var p in allPlayerScripts.Where(p => !p.isPlayerDead && p.isInsideFactory))
            p.KillPlayer(Vector3.zero, false, CauseOfDeath.Abandoned);
        var kept = new List<GrabbableObject>();
        foreach (var g in FindObjectsOfType<GrabbableObject>())
        {
            if (g.isHeld ? g.playerHeldBy.isInHangarShipRoom : g.isInShipRoom)
                kept.Add(g);
            else
                Destroy(g.gameObject);
        }
        kept.ForEach(g => g.scrapPersistedThroughRounds = true);
        kept.RemoveAll(g => !allItemsList.itemsList.Contains(g.itemProperties));
        string file = GameNetworkManager.Instance.currentSaveFileName;
        ES3.Save(IdsKey, kept.Select(g => allItemsList.itemsList.IndexOf(g.itemProperties)).ToArray(), file);
        ES3.Save(PosKey, kept.SelectMany(g => new[] { g.transform.position.x, g.transform.position.y, g.transform.position.z }).ToArray(), file);
        ES3.Save(ValuesKey, kept.Select(g => g.scrapValue).ToArray(), file);
        ES3.Save(DataKey, kept.Select(g => g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0).ToArray(), file);
        RoundManager.Instance.UnloadLevel();
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            var p = allPlayerScripts[i];
            if (p.isPlayerDead)
                p.Revive();
            if (!shipInnerRoomBounds.bounds.Contains(p.transform.position + Vector3.up))
                p.TeleportPlayer(middleOfShipNode.position + Vector3.right * (i * 2 - 1));
            p.isInsideFactory = false;
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes;
    public GameObject keyPrefab;
    public Transform spawnedScrapContainer;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    GameObject facility;
    EnemyType vanillaEnemy;

    void Awake()
    {
        Instance = this;
        spawnedScrapContainer = new GameObject("SpawnedScrap").transform;
    }

    /// <summary>
    /// Always builds the same boxes, 36 nodes, four doors and one enemy; the game generates its
    /// facility layout for each landing.
    /// </summary>
    public void BuildFacility()
    {
        const float y = -120f;
        facility = new GameObject("Facility");
        var f = facility.transform;
        GameBoot.Box("Floor", new Vector3(0, y - 0.5f, 0), new Vector3(80, 1, 80), f);
        // Outer walls stand 3.3 m beyond the outermost nodes, so a body laid by a node reaches one.
        for (int s = -1; s <= 1; s += 2)
        {
            GameBoot.Box("Wall", new Vector3(38.5f * s, y + 2, 0), new Vector3(0.4f, 4, 77), f);
            GameBoot.Box("Wall", new Vector3(0, y + 2, 38.5f * s), new Vector3(77, 4, 0.4f), f);
            GameBoot.Box("InnerWall", new Vector3(17.5f * s, y + 2, 14 * s), new Vector3(0.4f, 4, 24), f);
            GameBoot.Box("InnerWall", new Vector3(-28 * s, y + 2, 3.5f * s), new Vector3(14, 4, 0.4f), f);
        }
        var nodes = new List<GameObject>();
        for (int i = 0; i < 36; i++)
            nodes.Add(GameBoot.Node("AINode", new Vector3(i % 6 * 14 - 35, y, i / 6 * 14 - 35), f).gameObject);
        insideAINodes = nodes.ToArray();
        Door(0, true, new Vector3(0, 0, -59.8f), Vector3.forward);
        Door(0, false, new Vector3(0, y, -38.2f), Vector3.forward);
        Door(1, true, new Vector3(40, 0, -39.9f), Vector3.forward);
        Door(1, false, new Vector3(38.2f, y, 0), Vector3.left);
        if (vanillaEnemy == null)
            vanillaEnemy = GameActors.MakeVanillaEnemy();
        var enemy = Instantiate(vanillaEnemy.enemyPrefab, insideAINodes[Random.Range(0, 36)].transform.position, Quaternion.identity);
        enemy.GetComponentInChildren<NetworkObject>().Spawn();
        SpawnedEnemies.Add(enemy.GetComponent<EnemyAI>());
    }

    void Door(int id, bool outside, Vector3 pos, Vector3 facing)
    {
        var door = GameBoot.Node(outside ? "EntranceOutside" : "EntranceInside", pos, facility.transform);
        door.rotation = Quaternion.LookRotation(facing);
        door.gameObject.AddComponent<AudioSource>();
        var e = door.gameObject.AddComponent<EntranceTeleport>();
        e.entranceId = id;
        e.isEntranceToBuilding = outside;
        e.entrancePoint = GameBoot.Node("EntrancePoint", pos + facing * 1.5f, door);
    }

    public void UnloadLevel()
    {
        foreach (var e in SpawnedEnemies.Where(e => e != null))
            Destroy(e.gameObject);
        SpawnedEnemies.Clear();
        Destroy(facility);
        insideAINodes = new GameObject[0];
    }

    /// <summary>
    /// Spawns 2 or 3 items, since Random.Range with ints leaves out its upper bound, drawn from
    /// every scrap item with a spawn position type; the game draws from the current level's own
    /// scrap list.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var pool = StartOfRound.Instance.allItemsList.itemsList.Where(i => i.isScrap && i.spawnPositionTypes.Count > 0).ToList();
        int n = Random.Range(2, 4);
        var refs = new NetworkObjectReference[n];
        var values = new int[n];
        for (int i = 0; i < n; i++)
        {
            Item item = pool[Random.Range(0, pool.Count)];
            var p = insideAINodes[Random.Range(0, insideAINodes.Length)].transform.position;
            p += new Vector3(Random.Range(-2f, 2f), item.verticalOffset, Random.Range(-2f, 2f));
            var go = Instantiate(item.spawnPrefab, p, Quaternion.Euler(item.restingRotation), spawnedScrapContainer);
            go.GetComponent<GrabbableObject>().isInFactory = true;
            var no = go.GetComponent<NetworkObject>();
            no.Spawn();
            refs[i] = no;
            values[i] = Random.Range(item.minValue, item.maxValue);
        }
        SyncScrapValuesClientRpc(refs, values);
    }

    /// <summary>
    /// Applied only on this side in this stub; in the game a ClientRpc runs on every client.
    /// </summary>
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
        {
            if (spawnedScrap[i].TryGet(out var no))
                SetValue(no.GetComponent<GrabbableObject>(), allScrapValue[i]);
        }
    }

    public static void SetValue(GrabbableObject g, int value)
    {
        g.scrapValue = value;
        var node = g.GetComponentInChildren<ScanNodeProperties>();
        if (node == null)
            return;
        node.scrapValue = value;
        node.subText = "Value: $" + value;
    }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip)
            noiseRange /= 2f;
        foreach (var e in FindObjectsOfType<EnemyAI>().Where(e => !e.isEnemyDead))
        {
            float d = Vector3.Distance(noisePosition, e.transform.position);
            // The noise fades to half its loudness at the edge of its range.
            if (d <= noiseRange)
                e.DetectNoise(noisePosition, noiseLoudness * (1f - 0.5f * d / noiseRange), timesPlayedInSameSpot, noiseID);
        }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "SaveFile1";

    void Awake()
    {
        Instance = this;
    }

    // The network session has started by now; patches hook here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public AudioSource UIAudio;
    public TextMeshProUGUI chatText;
    public ScreenShakeType lastShake;
    public List<ScanNodeProperties> scannedNodes = new List<ScanNodeProperties>();
    float playerPingingScan;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Only records the shake type in this stub; the game plays a camera shake.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType)
    {
        lastShake = shakeType;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (playerPingingScan <= 0f)
            return;
        playerPingingScan -= Time.deltaTime;
        scannedNodes = ScanNodes();
    }

    public List<ScanNodeProperties> ScanNodes()
    {
        var me = GameNetworkManager.Instance.localPlayerController;
        Vector3 eye = me.gameplayCamera.transform.position;
        float Dist(ScanNodeProperties n) => Vector3.Distance(me.transform.position, n.transform.position);
        bool Blocked(Vector3 to) => Physics.Raycast(eye, to - eye, Vector3.Distance(eye, to), 256, QueryTriggerInteraction.Ignore);
        return FindObjectsOfType<ScanNodeProperties>()
            .Where(n => Dist(n) >= n.minRange && Dist(n) <= n.maxRange && !(n.requiresLineOfSight && Blocked(n.transform.position)))
            .OrderBy(Dist).ToList();
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    public int textAdded;
    public int groupCredits = 60;
    public TerminalNode currentNode;

    /// <summary>
    /// Recognises only help, moons and a moon name of at least 3 letters, and naming a moon only
    /// prints a line without routing; the game's terminal matches keywords to nodes and asks for
    /// confirmation before it routes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text;
        string word = text.Substring(text.Length - textAdded).Trim().ToLowerInvariant();
        var levels = StartOfRound.Instance.levels;
        var moon = word.Length < 3 ? null : levels.FirstOrDefault(l => l.PlanetName.ToLowerInvariant().Contains(word));
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.clearPreviousText = true;
        if (word == "help")
            node.displayText = "Commands:\n* moons: the moons the autopilot can route to\n* help: this list\n";
        else if (word == "moons")
            node.displayText = "Moons:\n" + string.Join("\n", levels.Select(l => "* " + l.PlanetName)) + "\n";
        else if (moon != null)
            node.displayText = "Routing to " + moon.PlanetName + "...\n";
        else
            node.displayText = "Unknown command.\n";
        node.displayText = "\n\n" + node.displayText + "\n";
        return node;
    }

    public string Submit(string typed)
    {
        screenText.text += typed;
        textAdded = typed.Length;
        currentNode = ParsePlayerSentence();
        screenText.text = currentNode.clearPreviousText ? currentNode.displayText : screenText.text + currentNode.displayText;
        return currentNode.displayText;
    }
}

public class InteractTrigger : MonoBehaviour
{
    /// <summary>
    /// Only marks the player as in the terminal when a Terminal sits on the same object; the game's
    /// trigger invokes the events set on it.
    /// </summary>
    public void Interact(Transform playerTransform)
    {
        if (GetComponent<Terminal>() != null)
            playerTransform.GetComponent<PlayerControllerB>().inTerminalMenu = true;
    }
}

public class EntranceTeleport : MonoBehaviour
{
    static AudioClip doorSound;
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public Transform exitPoint;

    public bool FindExitPoint()
    {
        var partner = FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);
        exitPoint = partner == null ? null : partner.entrancePoint;
        return exitPoint != null;
    }

    public void TeleportPlayer()
    {
        if (!FindExitPoint())
            return;
        var p = GameNetworkManager.Instance.localPlayerController;
        p.TeleportPlayer(exitPoint.position, true, exitPoint.eulerAngles.y);
        p.isInsideFactory = isEntranceToBuilding;
        PlayAudioAtTeleportPositions();
    }

    public void PlayAudioAtTeleportPositions()
    {
        // A short silent clip stands in for the door sound.
        if (doorSound == null)
            doorSound = AudioClip.Create("Door", 4410, 1, 44100, false);
        GetComponent<AudioSource>().PlayOneShot(doorSound);
        exitPoint.GetComponentInParent<AudioSource>().PlayOneShot(doorSound);
    }
}

public class WalkieTalkie : GrabbableObject
{
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (var w in FindObjectsOfType<WalkieTalkie>().Where(w => w.isBeingUsed))
            w.GetComponent<AudioSource>().PlayOneShot(clip, vol);
    }
}
