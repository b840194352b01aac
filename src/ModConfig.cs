/*
 * Declares every setting of the plug-in as a static ConfigEntry and binds each one to the
 * plug-in's config file under its section, key, default and description. Bind has to run once
 * before any entry is read, because the fields stay null until then. After that, the rest of the
 * plug-in reads each setting's Value from these fields. Reload re-reads the same file into the
 * bound entries and then pushes the new hold offsets to the items.
 */
using BepInEx.Configuration;

namespace JupiterIncident;

/// <summary>
/// Every setting of the plug-in, bound to its BepInEx config file.
/// </summary>
public static class ModConfig
{
    public static ConfigEntry<int> BodyValue, BlackBoxValue, LaserGunValue;
    public static ConfigEntry<string> BodyHoldPos, BodyHoldRot, BoxHoldPos, BoxHoldRot, GunHoldPos, GunHoldRot;
    public static ConfigEntry<int> KeysHealth;
    public static ConfigEntry<bool> Code2011, DebugKeys, IgnoreSaveFlag, AnyMoon, ForceEvent;
    public static ConfigEntry<float> EventChance;
    public static ConfigEntry<int> ExtraKeysMin, ExtraKeysMax, KeysMin, KeysMax;
    public static ConfigEntry<float> KeysTrickleSeconds, KeysSpeedRampSeconds, KeysInsideStartSpeed, KeysInsideMaxSpeed;
    public static ConfigEntry<int> LaserShots, LaserDamageToKeys, LaserDamageToPlayers;

    /// <summary>
    /// Kept from Bind so that Reload reaches the same file; calling Reload before Bind fails on
    /// this null.
    /// </summary>
    private static ConfigFile file;

    /// <summary>
    /// Each entry takes the value stored in the file when one is there, and its default otherwise,
    /// so edits saved in the file win over the defaults written here.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        file = config;
        BodyValue = config.Bind("Items", "BodyValue", 60, "Scrap value of each astronaut body.");
        BlackBoxValue = config.Bind("Items", "BlackBoxValue", 120, "Scrap value of the mission black box.");
        LaserGunValue = config.Bind("Items", "LaserGunValue", 90, "Scrap value of the laser gun.");
        // Hold offsets are "x,y,z" strings so they can be tuned in the file and reloaded in game (F2).
        BodyHoldPos = config.Bind("Items", "BodyHoldPos", "0,-0.3,0.4", "Held position offset of a body, x,y,z.");
        BodyHoldRot = config.Bind("Items", "BodyHoldRot", "0,90,0", "Held rotation offset of a body, x,y,z degrees.");
        BoxHoldPos = config.Bind("Items", "BoxHoldPos", "0.05,-0.05,0.1", "Held position offset of the black box, x,y,z.");
        BoxHoldRot = config.Bind("Items", "BoxHoldRot", "0,0,0", "Held rotation offset of the black box, x,y,z degrees.");
        GunHoldPos = config.Bind("Items", "GunHoldPos", "0.1,-0.1,0.25", "Held position offset of the laser gun, x,y,z.");
        GunHoldRot = config.Bind("Items", "GunHoldRot", "0,0,0", "Held rotation offset of the laser gun, x,y,z degrees.");

        Code2011 = config.Bind("Event", "Code2011", true, "Typing 2011 at the terminal in orbit flies to Titan and forces the incident.");
        IgnoreSaveFlag = config.Bind("Event", "IgnoreSaveFlag", false, "Let the incident happen again on a save where it already happened.");
        AnyMoon = config.Bind("Event", "AnyMoon", false, "Allow the incident on any moon, not only Titan.");
        ForceEvent = config.Bind("Event", "ForceEvent", false, "Skip the chance roll.");
        EventChance = config.Bind("Event", "EventChance", 25f, "Chance in percent that a landing stages the incident.");
        ExtraKeysMin = config.Bind("Event", "ExtraKeysMin", 2, "Fewest extra keys scattered in the facility.");
        ExtraKeysMax = config.Bind("Event", "ExtraKeysMax", 4, "Most extra keys scattered in the facility.");

        // With the defaults, 3 to 5 Keys arrive across 60 s, and their inside speed climbs by 2.5
        // over 120 s.
        KeysHealth = config.Bind("Keys", "KeysHealth", 12, "Hit points of each Keys.");
        KeysMin = config.Bind("Keys", "KeysMin", 3, "Fewest Keys released after the recording.");
        KeysMax = config.Bind("Keys", "KeysMax", 5, "Most Keys released after the recording.");
        KeysTrickleSeconds = config.Bind("Keys", "KeysTrickleSeconds", 60f, "Seconds over which the Keys arrive one by one.");
        KeysSpeedRampSeconds = config.Bind("Keys", "KeysSpeedRampSeconds", 120f, "Seconds for the inside speed to ramp from start to max.");
        KeysInsideStartSpeed = config.Bind("Keys", "KeysInsideStartSpeed", 3f, "Inside speed of the Keys when the phase begins.");
        KeysInsideMaxSpeed = config.Bind("Keys", "KeysInsideMaxSpeed", 5.5f, "Inside speed of the Keys at the end of the ramp.");

        // With the defaults, a Keys with 12 hit points falls to 3 hits of 4 damage, so a full
        // battery of 8 shots is enough for two of them.
        LaserShots = config.Bind("Laser", "LaserShots", 8, "Shots in a full laser gun battery.");
        LaserDamageToKeys = config.Bind("Laser", "LaserDamageToKeys", 4, "Damage of one laser hit to a Keys.");
        LaserDamageToPlayers = config.Bind("Laser", "LaserDamageToPlayers", 40, "Damage of one laser hit to a player.");

        DebugKeys = config.Bind("Debug", "DebugKeys", false, "Host debug keys F1-F12, Home, End, Insert, PageUp, PageDown and verbose Keys logs.");
    }

    /// <summary>
    /// Re-reads the file and applies the hold offsets to the items at once.
    /// </summary>
    public static void Reload()
    {
        // The file is re-read first so that ApplyHoldOffsets works from the new strings.
        file.Reload();
        Content.ApplyHoldOffsets();
    }
}
