// Stand-in for the host game's start scene: host session, managers, moons, ship, surface, terminal and the crew.
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

public static class GameBoot
{
    static bool booted;

    public static void Boot()
    {
        if (booted)
            return;
        booted = true;
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.UIAudio = hud.gameObject.AddComponent<AudioSource>();
        hud.UIAudio.outputAudioMixerGroup = ScriptableObject.CreateInstance<AudioMixerGroup>();
        hud.chatText = new GameObject("ChatText").AddComponent<TextMeshProUGUI>();
        hud.chatText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();

        // The ground's top is y = 0; the ship room (12 x 6 m, floor top y = 0.2) opens to -z, toward the main entrance 60 m away.
        Box("Ground", new Vector3(0, -0.5f, -30), new Vector3(160, 1, 160));
        Box("ShipFloor", new Vector3(0, 0.1f, 0), new Vector3(12, 0.2f, 6));
        Box("ShipWall", new Vector3(0, 1.7f, 3.1f), new Vector3(12.4f, 3, 0.2f));
        for (int s = -1; s <= 1; s += 2)
        {
            Box("ShipWall", new Vector3(6.1f * s, 1.7f, 0), new Vector3(0.2f, 3, 6));
            Box("ShipWall", new Vector3(3.85f * s, 1.7f, -3.1f), new Vector3(4.7f, 3, 0.2f));
        }
        Box("MainBuilding", new Vector3(0, 4, -65), new Vector3(16, 8, 10));
        Box("FireExitShed", new Vector3(40, 1.5f, -41), new Vector3(3, 3, 2));

        var sor = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        string[] moons = { "12 Basalt", "30 Ember", "47 Marsh", "63 Tundra", "85 Titan" };
        sor.levels = moons.Select((m, i) =>
        {
            var l = ScriptableObject.CreateInstance<SelectableLevel>();
            l.name = l.PlanetName = m;
            l.levelID = i;
            return l;
        }).ToArray();
        sor.currentLevel = sor.levels[0];
        sor.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        sor.allItemsList.itemsList = GameActors.MakeVanillaItems();
        sor.playerRagdolls.Add(GameActors.MakeRagdollPrefab());
        sor.shipBounds = Trigger("ShipBounds", new Vector3(0, 2, 0), new Vector3(14, 4.5f, 8));
        sor.shipInnerRoomBounds = Trigger("ShipInnerRoom", new Vector3(0, 1.7f, 0), new Vector3(12, 3, 6));
        sor.middleOfShipNode = Node("MiddleOfShip", new Vector3(0, 0.2f, 0), null);
        sor.shipDoorNode = Node("ShipDoor", new Vector3(0, 0.2f, -3), null);

        var rm = new GameObject("RoundManager").AddComponent<RoundManager>();
        rm.outsideAINodes = Enumerable.Range(0, 16).Select(i => Node("OutsideAINode", new Vector3(i % 4 * 25 - 37.5f, 0, i / 4 * 25 - 50), null).gameObject).ToArray();
        rm.keyPrefab = GameActors.MakeKeyPrefab();
        sor.allItemsList.itemsList.Add(rm.keyPrefab.GetComponent<GrabbableObject>().itemProperties);

        var term = new GameObject("Terminal") { tag = "InteractTrigger" };
        term.transform.position = new Vector3(5, 0.2f, 2.3f);
        term.AddComponent<InteractTrigger>();
        term.AddComponent<Terminal>().screenText = new GameObject("ScreenText").AddComponent<TMP_InputField>();

        var me = GameActors.MakePlayer("Player", new Vector3(-2, 0.2f, 0));
        sor.allPlayerScripts = new[] { me, GameActors.MakePlayer("Teammate", new Vector3(2, 0.2f, 1)) };
        gnm.localPlayerController = me;
    }

    public static GameObject Box(string name, Vector3 center, Vector3 size, Transform parent = null)
    {
        var box = Node(name, center, parent).gameObject;
        box.layer = 8;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    // Layer 2 keeps the bounds out of every ray and overlap the plug-in casts.
    static Collider Trigger(string name, Vector3 center, Vector3 size)
    {
        var box = Node(name, center, null).gameObject;
        box.layer = 2;
        var c = box.AddComponent<BoxCollider>();
        c.size = size;
        c.isTrigger = true;
        return c;
    }

    public static Transform Node(string name, Vector3 pos, Transform parent)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.position = pos;
        return t;
    }
}
