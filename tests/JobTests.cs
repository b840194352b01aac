/*
 * Exercises the plug-in inside the booted game from GameTest. Each test sets ModConfig values,
 * drives rounds through the real landing and leaving flow, and checks what the event stages and
 * how its bodies, black box, laser gun and Keys behave. GameTest.Dispose undoes the settings
 * changed here and saves them back over the config file, which one test edits on disk. Timings are
 * checked in simulated seconds through Engine.Run and Until.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JupiterIncident;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

public class JobTests : GameTest
{
    const string Cfg = "BepInEx/config/JupiterIncident.cfg";

    static Transform[] Named(string name) => All<Transform>().Where(t => t.name == name).ToArray();

    /// <summary>
    /// After the press, runs 0.04 simulated seconds so that the frames reading input see it before
    /// the test checks the effect.
    /// </summary>
    static void Press(string key)
    {
        Keyboard.current.Press(key);
        Engine.Run(0.04f);
    }

    static KeysAI KeysAhead(float metres)
    {
        // Steps into the way of a Keys roaming 12 m in from the main door; no wall stands within 11 m of it.
        var k = SpawnKeys(Me.transform.position + Vector3.forward * 12f);
        // The direction toward the Keys' destination is flattened to the ground, so with metres 8
        // the player stands 8 m ahead on its path, at the Keys' own height.
        var ahead = k.destination - k.transform.position;
        ahead.y = 0f;
        Me.TeleportPlayer(k.transform.position + ahead.normalized * metres);
        return k;
    }

    [Fact]
    public void Start_BindsConfigRegistersItemsKeysAndPrefabs()
    {
        var cfg = File.ReadAllText(Cfg);
        // Every public ModConfig field must be a config entry whose key, followed by " = ",
        // appears in the file written at boot.
        Assert.All(typeof(ModConfig).GetFields(), f => Assert.Contains(((BepInEx.Configuration.ConfigEntryBase)f.GetValue(null)).Key + " = ", cfg));
        Assert.Equal(5, Content.AllItems.Distinct().Count());
        Assert.All(Content.AllItems, i => Assert.True(Sor.allItemsList.itemsList.Contains(i) && i.itemIcon != null && i.grabSFX != null));
        Assert.NotNull(Content.KeysType.enemyPrefab.GetComponent<KeysAI>());
        var prefabs = NetworkManager.Singleton.NetworkConfig.Prefabs;
        Assert.All(Content.AllItems.Select(i => i.spawnPrefab).Append(Content.KeysType.enemyPrefab), p => Assert.Contains(p, prefabs));
        Assert.NotNull(ModAssets.BlackBoxRecording);
        Assert.Same(ModAssets.BodyWatkins.Mesh, Content.BodyWatkins.spawnPrefab.GetComponentInChildren<MeshFilter>(true).sharedMesh);
    }

    [Fact]
    public void Staging_OnTitanOncePerSaveWithConfigValues()
    {
        ModConfig.ForceEvent.Value = true;
        ModConfig.BodyValue.Value = 77;
        ModConfig.BlackBoxValue.Value = 78;
        ModConfig.LaserGunValue.Value = 79;
        ModConfig.EventChance.Value = 0f;
        // The event is forced but the moon is Marsh, and nothing is staged, so the event happens
        // only on Titan.
        Land("Marsh");
        Assert.Empty(All<AstronautBodyItem>());
        Leave();
        ModConfig.ForceEvent.Value = false;
        // On Titan, but the event is neither forced nor drawn, since EventChance is 0.
        Land("Titan");
        Assert.Empty(All<AstronautBodyItem>());
        Leave();
        ModConfig.ForceEvent.Value = true;
        Land("Titan");
        var bodies = All<AstronautBodyItem>();
        var box = Assert.Single(All<BlackBoxItem>());
        var gun = Assert.Single(All<LaserGunItem>());
        Assert.Equal(3, bodies.Length);
        Assert.All(bodies, b => Assert.True(b.isInFactory && b.scrapValue == 77));
        Assert.True(box.isInFactory && box.scrapValue == 78 && gun.isInFactory && gun.scrapValue == 79);
        Assert.Contains(bodies, b => Vector3.Distance(b.transform.position, box.transform.position) < 1.5f);
        var door = All<EntranceTeleport>().First(e => e.entranceId == 0 && !e.isEntranceToBuilding);
        // Measured from the main door's inside point, the side a player entering arrives at.
        Assert.InRange(Vector3.Distance(gun.transform.position, door.entrancePoint.position), 13.5f, 49.5f);
        Assert.True(ES3.Load<bool>("JupiterIncident_Done", GameNetworkManager.Instance.currentSaveFileName));
        Engine.Run(11f);
        Assert.All(bodies, b => Assert.Equal("Value: $77", b.GetComponentInChildren<ScanNodeProperties>().subText));
        Leave();
        Land("Titan");
        Assert.Empty(All<AstronautBodyItem>());
        Leave();
        ModConfig.IgnoreSaveFlag.Value = true;
        Land("Titan");
        Assert.Equal(3, All<AstronautBodyItem>().Length);
        // In open rooms with no wall, each body rests on the floor at its own spot, turned at random.
        Leave();
        // Lands unforced so nothing is staged, then removes every object whose name ends in Wall,
        // then forces the event and calls the staging step directly, so staging runs in rooms with
        // no walls.
        ModConfig.ForceEvent.Value = false;
        Land("Titan");
        foreach (var t in All<Transform>().Where(t => t.name.EndsWith("Wall")))
            Object.Destroy(t.gameObject);
        Engine.Frame();
        ModConfig.ForceEvent.Value = true;
        JupiterEvent.HostAfterScrapSpawned(Rm);
        Assert.All(All<AstronautBodyItem>(), b => Assert.NotEqual(Quaternion.identity, b.transform.rotation));
    }

    [Fact]
    public void Terminal2011_InOrbitRoutesToTitanLandsAndStages()
    {
        ModConfig.EventChance.Value = 0f;
        Route("Marsh");
        Assert.Contains("* 85 Titan", Term.Submit("moons"));
        // Submitting 2011 while routed to another moon sends the ship to Titan, and landing there
        // stages the event even with EventChance 0.
        Assert.Contains("Routing to 85-Titan", Term.Submit("2011"));
        Until(() => Sor.shipHasLanded, 15f);
        Assert.Equal("85 Titan", Sor.currentLevel.PlanetName);
        Assert.Equal(3, All<AstronautBodyItem>().Length);
        Assert.Contains("Can't do that now", Term.Submit("2011"));
    }

    [Fact]
    public void Distress_MarksUnheldBodiesWithDistanceForTenSeconds()
    {
        ModConfig.ForceEvent.Value = true;
        Land("Titan");
        Enter();
        // One marker per body not yet held, giving its distance from the player rounded to whole
        // metres; sorting makes the order of the texts irrelevant.
        string[] Expected() => All<AstronautBodyItem>().Where(b => !b.hasBeenHeld)
            .Select(b => $"DISTRESS SIGNAL\n{Vector3.Distance(Me.transform.position, b.transform.position):F0}m").OrderBy(s => s).ToArray();
        Assert.Equal(3, Expected().Length);
        Assert.Equal(Expected(), Texts("DISTRESS SIGNAL").OrderBy(s => s));
        // The markers still show at 9.8 seconds and are gone by 10.1.
        Engine.Run(9.8f);
        Assert.Equal(3, Texts("DISTRESS SIGNAL").Length);
        Engine.Run(0.3f);
        Assert.Empty(Texts("DISTRESS SIGNAL"));
        // A body that has been held drops out: after going out and back in, only the other two
        // bodies get markers.
        Grab<AstronautBodyItem>();
        Me.DiscardHeldObject();
        Enter(false);
        Enter();
        Assert.Equal(2, Expected().Length);
        Assert.Equal(Expected(), Texts("DISTRESS SIGNAL").OrderBy(s => s));
    }

    [Fact]
    public void Bodies_PaintBloodUnderThemAndHideFromTheirHolder()
    {
        ModConfig.ForceEvent.Value = true;
        Land("Titan");
        var scenes = Named("JI_BloodScene");
        Assert.Equal(3, scenes.Length);
        // Each body has a JI_Blood piece within 0.5 m of it, measured on the ground plane only.
        Assert.All(All<AstronautBodyItem>(), b => Assert.Contains(scenes, s => s.GetComponentsInChildren<Transform>()
            .Any(c => c.name == "JI_Blood" && new Vector2(c.position.x - b.transform.position.x, c.position.z - b.transform.position.z).magnitude < 0.5f)));
        var body = Grab<AstronautBodyItem>();
        // The body is hidden while Me holds it and shown again once dropped; a body held by Mate
        // keeps its renderer on.
        Assert.False(body.mainObjectRenderer.enabled);
        Me.DiscardHeldObject();
        Engine.Frame();
        Assert.True(body.mainObjectRenderer.enabled);
        var other = Grab<AstronautBodyItem>(Mate);
        Assert.True(other.mainObjectRenderer.enabled);
    }

    [Fact]
    public void BlackBox_FirstPickupPlaysThenKeysPhase()
    {
        ModConfig.ForceEvent.Value = true;
        Land("Titan");
        Enter();
        var box = Grab<BlackBoxItem>();
        Assert.Single(Named("JI_BlackBoxHud"));
        // The HUD's Time text must change within one second, showing that the recording is
        // running.
        var time = All<TextMeshProUGUI>().Single(t => t.name == "Time");
        string before = time.text;
        Engine.Run(1f);
        Assert.NotEqual(before, time.text);
        Assert.True(box.played && JupiterEvent.BoxPlayed && !JupiterEvent.KeysPhase);
        // Round trip through item save data: a copy loaded from the box's value counts as played,
        // and loading 0 gives a copy that saves 0.
        var copy = Object.Instantiate(Content.BlackBoxItem.spawnPrefab).GetComponent<BlackBoxItem>();
        copy.LoadItemSaveData(box.GetItemDataToSave());
        Assert.True(copy.played);
        copy.LoadItemSaveData(0);
        Assert.Equal(0, copy.GetItemDataToSave());
        Object.Destroy(copy.gameObject);
        // The Keys phase must begin within the recording's length plus one second after pickup;
        // the Keys appear one frame later.
        Until(() => JupiterEvent.KeysPhase, ModAssets.BlackBoxRecording.length + 1f);
        Assert.True(JupiterEvent.KeysPhase);
        Engine.Frame();
        Assert.NotEmpty(JupiterEvent.LiveKeys);
    }

    [Fact]
    public void Keys_ChaseGrabAndKillAVisiblePlayer()
    {
        Land("Marsh");
        Enter();
        // Standing 8 m ahead on the Keys' path puts the player in plain view, so the Keys must
        // switch to Chase within a second.
        var k = KeysAhead(8f);
        Until(() => k.CurrentMode == KeysAI.Mode.Chase, 1f);
        Assert.Equal(KeysAI.Mode.Chase, k.CurrentMode);
        Until(() => Me.inAnimationWithEnemy == k, 10f);
        Assert.Same(k, Me.inAnimationWithEnemy);
        // A hit mid-bite frees the player, and the Keys hunts again once the bite ends.
        Engine.Run(1.5f);
        k.HitEnemy(1, Mate);
        Until(() => !k.inSpecialAnimation, 3f);
        Assert.False(Me.isPlayerDead || Me.inSpecialInteractAnimation || k.inSpecialAnimation);
        Assert.NotEqual(KeysAI.Mode.Eating, k.CurrentMode);
        // The Keys then grabs Me again and this bite kills, with Mauling as the cause and a
        // JI_BiteWound on the body 0.6 seconds later.
        Until(() => Me.inAnimationWithEnemy == k, 10f);
        Until(() => Me.isPlayerDead, 6f);
        Assert.Equal(CauseOfDeath.Mauling, Me.causeOfDeath);
        Engine.Run(0.6f);
        Assert.Contains(Me.deadBody.GetComponentsInChildren<Transform>(), t => t.name == "JI_BiteWound");
    }

    [Fact]
    public void Keys_LaserHitsTakeConfiguredDamageUntilDeath()
    {
        ModConfig.ForceEvent.Value = true;
        ModConfig.LaserDamageToKeys.Value = 5;
        JupiterEvent.DebugNoGrab = true;
        Land("Titan");
        Grab<LaserGunItem>();
        Enter(false);
        // Going out and back in leaves Me at the inside of the main door, where KeysAhead expects
        // to start.
        Enter();
        var k = KeysAhead(10f);
        // Each shot is aimed 1.3 m above the Keys' position and must take exactly the configured 5
        // points; starting at 15, the checks expect 10, 5 and then 0, and the loop stops there.
        for (int hp = k.enemyHP; hp > 0;)
        {
            Face(Me, k.transform.position + Vector3.up * 1.3f);
            Me.ActivateItem();
            Engine.Frame();
            Assert.Equal(hp -= 5, k.enemyHP);
        }
        Assert.True(k.isEnemyDead);
        Engine.Run(1f);
        var death = ModAssets.Keys.Clips["Death"];
        // A second after death, the first bone's rotation must match bone 0 in the Death clip's
        // last frame. Rotations holds Bones.Count entries per frame, so that frame starts at
        // (Frames - 1) * Bones.Count. Taking the absolute dot product treats q and -q as the same
        // rotation.
        Assert.True(Mathf.Abs(Quaternion.Dot(death.Rotations[(death.Frames - 1) * ModAssets.Keys.Bones.Count], k.keysAnimator.bones[0].localRotation)) > 0.999f);
    }

    [Fact]
    public void Keys_FollowPlayersThroughADoorAndGoWhenTheShipLeaves()
    {
        Land("Marsh");
        foreach (var e in Rm.SpawnedEnemies)
            e.KillEnemyOnOwnerClient();
        var door = All<EntranceTeleport>().First(e => e.entranceId == 0 && !e.isEntranceToBuilding);
        var k = SpawnKeys(door.entrancePoint.position + Vector3.forward * 8f);
        float start = Time.time;
        // Spawned 8 m inside the main door, the Keys must come out after 25 to 70 seconds and end
        // above y -80, outdoors.
        Until(() => k.isOutside, 70f);
        Assert.InRange(Time.time - start, 25f, 70f);
        Assert.True(k.transform.position.y > -80f);
        // When the ship leaves, every Keys is removed within the same frame.
        Sor.ShipLeave();
        Engine.Frame();
        Assert.Empty(JupiterEvent.LiveKeys);
        Assert.Empty(All<KeysAI>());
    }

    [Fact]
    public void LaserGun_ShotsEmptyTheBatteryThenItOnlyClicks()
    {
        ModConfig.ForceEvent.Value = true;
        ModConfig.LaserShots.Value = 2;
        ModConfig.LaserDamageToPlayers.Value = 30;
        Land("Titan");
        var gun = Grab<LaserGunItem>(Mate);
        // Both players stand inside the facility, 6 m apart on one line, with Mate aiming 1 m
        // above Me's position.
        Mate.TeleportPlayer(new Vector3(0f, -120f, -34f));
        Me.TeleportPlayer(new Vector3(0f, -120f, -28f));
        Me.isInsideFactory = Mate.isInsideFactory = true;
        Engine.Frame();
        Face(Mate, Me.transform.position + Vector3.up);
        string log = Log(() =>
        {
            Mate.ActivateItem();
            Engine.Run(0.1f);
            Mate.ActivateItem();
            Engine.Run(0.1f);
        });
        Assert.Equal(2, Regex.Matches(log, "Laser fired").Count);
        Assert.True(gun.insertedBattery.empty);
        // Two hits of 30 each: 100 - 60 = 40.
        Assert.Equal(40, Me.health);
        log = Log(() =>
        {
            // A third trigger pull with the battery empty fires nothing, deals no damage and plays
            // the LaserEmpty clip.
            Mate.ActivateItem();
            Engine.Frame();
        });
        Assert.DoesNotContain("Laser fired", log);
        Assert.Equal(40, Me.health);
        Assert.Contains(All<AudioSource>(), s => s.clip == ModAssets.LaserEmpty);
    }

    [Fact]
    public void DebugKeys_F7PhaseF6BoxF2ReloadsHoldOffsets()
    {
        Land("Marsh");
        Press("F7");
        Assert.False(JupiterEvent.KeysPhase);
        ModConfig.DebugKeys.Value = true;
        Press("F7");
        Assert.True(JupiterEvent.KeysPhase);
        Assert.Single(JupiterEvent.LiveKeys);
        Press("F6");
        Assert.True(JupiterEvent.BoxPlayed);
        Assert.Single(Named("JI_BlackBoxHud"));
        // Rewrites the whole BodyHoldPos line on disk; F2 must read the new value back into the
        // body's hold offset.
        File.WriteAllText(Cfg, Regex.Replace(File.ReadAllText(Cfg), "BodyHoldPos = .*", "BodyHoldPos = 0.5,0.25,-1"));
        Press("F2");
        Assert.True(Content.BodyWatkins.positionOffset == new Vector3(0.5f, 0.25f, -1f));
    }

    [Fact]
    public void RoundReset_ClearsPlaybackBloodAndPendingPhase()
    {
        ModConfig.ForceEvent.Value = true;
        Land("Titan");
        Enter();
        // Marks a point 0.9 seconds plus the recording's length from now; landing again must
        // happen before it, so the later check covers a phase still pending from the old round.
        float release = Time.time + 0.9f + ModAssets.BlackBoxRecording.length;
        Grab<BlackBoxItem>();
        Assert.Single(Named("JI_BlackBoxHud"));
        Assert.NotEmpty(Named("JI_BloodScene"));
        // Leaving ends the round, which must remove the HUD and the blood and clear BoxPlayed.
        Leave();
        Assert.Empty(Named("JI_BlackBoxHud"));
        Assert.Empty(Named("JI_BloodScene"));
        Assert.False(JupiterEvent.BoxPlayed);
        Land("Titan");
        Assert.True(Time.time < release, "landed again before the old release time");
        // Running a full recording length after landing goes past the old time, yet no Keys phase
        // may start.
        Engine.Run(ModAssets.BlackBoxRecording.length);
        Assert.False(JupiterEvent.KeysPhase);
        Assert.Empty(JupiterEvent.LiveKeys);
    }
}
