// Stand-in for the host game's items: item data, a grabbable that follows its holder and knows where it lies, vanilla items.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class ItemGroup : ScriptableObject
{
}

public class Item : ScriptableObject
{
    public string itemName, grabAnim;
    public int itemId, minValue, maxValue, highestSalePercentage;
    public bool isScrap, requiresBattery, twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, itemSpawnsOnGround;
    public bool syncGrabFunction, syncUseFunction, allowDroppingAheadOfPlayer, canBeInspected, saveItemVariable;
    public bool isConductiveMetal, automaticallySetUsingPower, isDefensiveWeapon, holdButtonUse, itemIsTrigger;
    public float weight = 1f, verticalOffset, batteryUsage;
    public string[] toolTips;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public GameObject spawnPrefab;
    public Texture2D itemIcon;
    public AudioClip grabSFX, dropSFX, pocketSFX, throwSFX;
}

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, scrapValue, minRange, maxRange, creatureScanID;
    public bool requiresLineOfSight;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isHeld, isPocketed, hasBeenHeld, isBeingUsed;
    public bool isInShipRoom, isInFactory, isInElevator, scrapPersistedThroughRounds;
    public Renderer mainObjectRenderer;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public int scrapValue;
    public float fallTime = 1f;
    public Battery insertedBattery;

    public virtual void Start()
    {
        // Lands on a floor up to 3 m below where it was put.
        if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out var hit, 3.5f, 2305, QueryTriggerInteraction.Ignore))
            transform.position = hit.point + Vector3.up * itemProperties.verticalOffset;
        // A fallTime of 1 marks the fall as over; the game counts it up from 0 and moves the
        // object down to the floor over that time, while this stub only snaps it there in the
        // raycast above.
        fallTime = 1f;
        Place();
    }

    public virtual void Update()
    {
        if (!isHeld)
            Place();
    }

    public virtual void LateUpdate()
    {
        if (parentObject == null)
            return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + transform.rotation * itemProperties.positionOffset;
    }

    // The facility lies below y -80.
    internal void Place()
    {
        var sor = StartOfRound.Instance;
        isInShipRoom = sor.shipInnerRoomBounds != null && sor.shipInnerRoomBounds.bounds.Contains(transform.position);
        isInElevator = sor.shipBounds != null && sor.shipBounds.bounds.Contains(transform.position);
        isInFactory = transform.position.y < -80f;
    }

    public virtual void InteractItem()
    {
    }

    public virtual void GrabItem()
    {
    }

    public virtual void DiscardItem()
    {
    }

    public virtual void UseItemOnClient(bool buttonDown = true)
    {
        // The item is told whether it has power; it decides what an empty use does.
        bool powered = !itemProperties.requiresBattery || (insertedBattery != null && !insertedBattery.empty && insertedBattery.charge > 0f);
        if (powered && itemProperties.automaticallySetUsingPower)
            isBeingUsed = !isBeingUsed;
        ItemActivate(powered, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public virtual int GetItemDataToSave()
    {
        return 0;
    }

    public virtual void LoadItemSaveData(int saveData)
    {
    }

    /// <summary>
    /// Sets the charge at once on the calling side in this stub; in the game this is a ServerRpc
    /// that Netcode sends to the host to run.
    /// </summary>
    public void SyncBatteryServerRpc(int charge)
    {
        insertedBattery.charge = charge / 100f;
        insertedBattery.empty = charge <= 0;
    }
}

/// <summary>
/// An empty body in this stub; the game's shotgun holds shells and fires them.
/// </summary>
public class ShotgunItem : GrabbableObject
{
}

public static partial class GameActors
{
    static GameObject prefabRoot;
    static ItemGroup anywhere;

    // Templates live under one inactive parent, so they never run; their clones do.
    static GameObject Template(string name)
    {
        if (prefabRoot == null)
        {
            prefabRoot = new GameObject("GamePrefabs");
            prefabRoot.SetActive(false);
            Object.DontDestroyOnLoad(prefabRoot);
        }
        var go = new GameObject(name);
        go.transform.SetParent(prefabRoot.transform, false);
        return go;
    }

    static AudioClip Clip(string name)
    {
        return AudioClip.Create(name, 4410, 1, 44100, false);
    }

    static Item MakeItem<T>(string name, int id, float weight, bool twoHanded, bool metal, bool scrap) where T : GrabbableObject
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.itemId = id;
        item.weight = weight;
        item.twoHanded = item.twoHandedAnimation = twoHanded;
        item.isConductiveMetal = metal;
        item.isScrap = scrap;
        item.minValue = 20;
        item.maxValue = 90;
        item.verticalOffset = 0.15f;
        if (scrap)
            item.spawnPositionTypes.Add(anywhere ??= ScriptableObject.CreateInstance<ItemGroup>());
        item.itemIcon = new Texture2D(64, 64);
        item.grabSFX = Clip(name + "Grab");
        item.dropSFX = Clip(name + "Drop");
        item.pocketSFX = Clip(name + "Pocket");
        item.throwSFX = Clip(name + "Throw");

        var go = Template(name);
        go.tag = "PhysicsProp";
        go.layer = 6;
        go.AddComponent<NetworkObject>();
        go.AddComponent<AudioSource>();
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        var g = go.AddComponent<T>();
        g.itemProperties = item;
        var node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(go.transform, false);
        node.AddComponent<BoxCollider>().isTrigger = true;
        var sn = node.AddComponent<ScanNodeProperties>();
        sn.headerText = name;
        sn.subText = scrap ? "Value: " : "";
        sn.nodeType = scrap ? 2 : 0;
        sn.minRange = 1;
        sn.maxRange = 13;
        sn.requiresLineOfSight = true;
        sn.creatureScanID = -1;
        item.spawnPrefab = go;
        return item;
    }

    public static List<Item> MakeVanillaItems()
    {
        return new List<Item>
        {
            MakeItem<GrabbableObject>("Engine block", 1, 1.4f, true, false, true),
            MakeItem<GrabbableObject>("Tin can", 2, 1.05f, false, true, true),
            MakeItem<ShotgunItem>("Shotgun", 3, 1.16f, false, true, false),
        };
    }

    public static GameObject MakeKeyPrefab()
    {
        return MakeItem<GrabbableObject>("Key", 4, 1f, false, true, false).spawnPrefab;
    }
}
