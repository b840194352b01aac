/*
 * Sets up, once per process, the single booted game that every test shares, and puts it back into
 * the same state after each test. The static constructor moves into an empty folder, loads the
 * plug-in through the chainloader, boots the game and snapshots each ModConfig entry's serialized
 * text. Dispose writes that snapshot back and saves it. The helpers advance the game only through
 * Engine.Frame and Engine.Run, so every wait is in simulated time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using JupiterIncident;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Boots the game and the plug-in once, in a fresh folder; each test starts and ends in orbit on its own save.
[Collection("game")]
public abstract class GameTest : IDisposable
{
    /// <summary>
    /// Counts constructed tests and is never reset, so tests play on save1, save2 and so on, and a
    /// flag stored in one test's save is not seen by the next.
    /// </summary>
    static int runs;
    static readonly Dictionary<ConfigEntryBase, string> defaults;

    static GameTest()
    {
        // A new folder per run keeps relative paths, such as the plug-in's config file, from
        // finding files left by an earlier run.
        var dir = Path.Combine(Path.GetTempPath(), "ji-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Directory.SetCurrentDirectory(dir);
        Chainloader.Load(typeof(Plugin).Assembly);
        GameBoot.Boot();
        Engine.Run(0.5f);
        defaults = Entries.ToDictionary(e => e, e => e.GetSerializedValue());
    }

    protected static IEnumerable<ConfigEntryBase> Entries => typeof(ModConfig).GetFields().Select(f => f.GetValue(null)).OfType<ConfigEntryBase>();
    protected static StartOfRound Sor => StartOfRound.Instance;
    protected static RoundManager Rm => RoundManager.Instance;
    protected static PlayerControllerB Me => Sor.allPlayerScripts[0];
    protected static PlayerControllerB Mate => Sor.allPlayerScripts[1];
    protected static Terminal Term => Object.FindObjectOfType<Terminal>();
    protected static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();

    protected GameTest()
    {
        GameNetworkManager.Instance.currentSaveFileName = "save" + ++runs;
        // Reseeding with the same value makes random choices repeat no matter which tests ran
        // before.
        UnityEngine.Random.InitState(7);
    }

    public void Dispose()
    {
        // Waits up to 10 seconds for any trip to finish, because Leave only departs a ship that
        // has landed.
        Until(() => !Sor.travellingToNewLevel && (Sor.inShipPhase || Sor.shipHasLanded), 10f);
        Leave();
        foreach (var p in Sor.allPlayerScripts)
        {
            p.DiscardHeldObject();
            p.health = 100;
        }
        foreach (var g in All<GrabbableObject>())
            Object.Destroy(g.gameObject);
        JupiterEvent.DebugNoGrab = false;
        foreach (var e in Entries)
            e.SetSerializedValue(defaults[e]);
        ModConfig.BodyValue.ConfigFile.Save();
        Content.ApplyHoldOffsets();
        Engine.Frame();
    }

    protected static void Until(Func<bool> done, float seconds)
    {
        // Gives up silently once the time has passed; callers that need the condition assert it
        // afterwards.
        for (float t = 0f; t < seconds && !done(); t += Engine.Step)
            Engine.Frame();
    }

    protected static void Route(string moon)
    {
        // Matches by substring, so "Titan" finds "85 Titan"; First throws if no planet name
        // contains the text.
        var level = Sor.levels.First(l => l.PlanetName.Contains(moon));
        if (Sor.currentLevelID == level.levelID)
            return;
        Sor.ChangeLevelServerRpc(level.levelID, Term.groupCredits);
        Until(() => !Sor.travellingToNewLevel, 10f);
    }

    protected static void Land(string moon)
    {
        Route(moon);
        Sor.StartGameServerRpc();
        Until(() => Sor.shipHasLanded, 10f);
    }

    protected static void Leave()
    {
        if (Sor.shipHasLanded && !Sor.shipIsLeaving)
            Sor.ShipLeave();
        Until(() => Sor.inShipPhase, 15f);
    }

    protected static void Enter(bool into = true)
    {
        // Takes entrance 0, the main door: into true uses its outside side, which leads in, and
        // false uses its inside side, which leads out.
        All<EntranceTeleport>().First(e => e.entranceId == 0 && e.isEntranceToBuilding == into).TeleportPlayer();
        Engine.Frame();
    }

    protected static void Face(PlayerControllerB p, Vector3 at)
    {
        var cam = p.gameplayCamera.transform;
        cam.rotation = Quaternion.LookRotation(at - cam.position);
    }

    // Stands 1.2 m from the nearest free T, on a side where nothing is in the way, looks at it and grabs it the game's way.
    protected static T Grab<T>(PlayerControllerB p = null) where T : GrabbableObject
    {
        p ??= Me;
        var g = All<T>().Where(x => !x.isHeld).OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position)).First();
        var c = g.transform.position;
        // Tries 16 spots 22.5 degrees apart on a 1.2 m circle and keeps the first one from which a
        // ray cast from 1.6 m up toward the item, using the layer mask as given and ignoring
        // triggers, first hits this item; First throws if no spot works.
        var to = Enumerable.Range(0, 16).Select(i => c + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * 1.2f)
            .First(q => Physics.Raycast(q + Vector3.up * 1.6f, c - q - Vector3.up * 1.6f, out var hit, 4f, 1 << 6 | 2305, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<T>() == g);
        p.TeleportPlayer(to);
        p.isInsideFactory = to.y < -80f;
        Engine.Frame();
        Face(p, c);
        p.BeginGrabObject();
        Engine.Run(0.6f);
        Assert.Same(g, p.currentlyHeldObjectServer);
        return g;
    }

    protected static KeysAI SpawnKeys(Vector3 at)
    {
        JupiterEvent.SpawnOneKeys(Rm, at);
        Engine.Frame();
        // Relies on the new Keys being the last entry in SpawnedEnemies.
        return (KeysAI)Rm.SpawnedEnemies.Last();
    }

    protected static string Log(Action a)
    {
        var old = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        try
        {
            a();
        }
        finally
        {
            Console.SetOut(old);
        }
        return w.ToString();
    }

    protected static string[] Texts(string part) => All<TMPro.TextMeshProUGUI>().Where(t => t.enabled && t.text.Contains(part)).Select(t => t.text).ToArray();
}

/// <summary>
/// Shares the name "game" with GameTest's Collection attribute, so every test class falls into one
/// collection and, with parallelization off, the tests run one after another.
/// </summary>
[CollectionDefinition("game")]
public class GameCollection
{
}
