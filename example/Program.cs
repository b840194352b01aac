// The host's part and no more: boots the stand-in engine and game, loads the plug-in the way the loader does,
// then reads one command a line and runs the game's frames. It runs in the current folder, where the config
// file (BepInEx/config/JupiterIncident.cfg) and the saves live.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    /// <summary>
    /// The usage text is printed at start, whenever Run returns false and whenever a number fails
    /// to parse; "quit" is listed here but Main handles it before Run is called.
    /// </summary>
    const string Usage = "commands: land <moon> | type <text> | enter | exit | goto <x> <y> <z> | face <x> <y> <z>|<name> | grab <name> | drop | use | key <name> | noise | scan | screen | wait <seconds> | leave | quit";

    /// <summary>
    /// Read fresh on every use, so it always follows the controller GameNetworkManager holds at
    /// that moment.
    /// </summary>
    static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

    // Whether the local player's death has been told; the host game's HUD shows it once, until a revive.
    static bool toldDead;

    static void Main()
    {
        // The plug-in's components go onto the loader's manager object before GameBoot builds the
        // managers, moons and players, and half a second of frames then runs before the first
        // prompt.
        Chainloader.Load(typeof(JupiterIncident.Plugin).Assembly);
        GameBoot.Boot();
        Engine.Run(0.5f);
        Console.WriteLine(Usage);
        string line;
        // Input ends at end of stream, when ReadLine gives null, or at "quit", which leaves
        // without echoing the line.
        while ((line = Console.ReadLine()) != null)
        {
            // Runs of spaces collapse, so "  land   titan " gives the two words "land" and
            // "titan".
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) continue;
            if (a[0] == "quit") break;
            Console.WriteLine("> " + line.Trim());
            try
            {
                // Only a FormatException is turned into the usage text; any other exception leaves
                // Main and ends the program.
                if (!Run(a[0], a.Skip(1).ToArray(), line.Trim())) Console.WriteLine(Usage);
            }
            catch (FormatException)
            {
                Console.WriteLine(Usage);
            }
            // Every command takes at least one frame, so a pressed key or a use is seen by the game.
            Engine.Frame();
            // toldDead trails isPlayerDead by one loop, so the line prints only on the loop where
            // the player goes from alive to dead; a revive sets it false again and re-arms the
            // message.
            if (Me.isPlayerDead && !toldDead) Console.WriteLine($"You died ({Me.causeOfDeath}).");
            toldDead = Me.isPlayerDead;
        }
    }

    /// <summary>
    /// Returns true when the command was understood, even if it only printed why it could not act;
    /// false makes Main print the usage.
    /// </summary>
    static bool Run(string cmd, string[] args, string line)
    {
        var sor = StartOfRound.Instance;
        switch (cmd)
        {
            case "land":
                if (args.Length == 0) return false;
                // Moons are matched by case-insensitive substring in list order, so "titan" finds
                // "85 Titan", and a fragment shared by several names takes the first moon that has
                // it.
                var level = sor.levels.FirstOrDefault(l => l.PlanetName.ToLowerInvariant().Contains(args[0].ToLowerInvariant()));
                if (level == null || !sor.inShipPhase) { Console.WriteLine(level == null ? "No such moon." : "The ship is not in orbit."); return true; }
                // Travel is requested only when another moon is chosen, paying with the terminal's
                // current credits; Until then allows it up to 10 s of game time.
                if (sor.currentLevelID != level.levelID)
                {
                    sor.ChangeLevelServerRpc(level.levelID, UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits);
                    Until(() => !sor.travellingToNewLevel, 10f);
                }
                // The landing gets up to 10 s of game time, and the message is printed once Until
                // returns.
                sor.StartGameServerRpc();
                Until(() => sor.shipHasLanded, 10f);
                Console.WriteLine($"Landed on {sor.currentLevel.PlanetName}.");
                return true;
            case "type":
                if (args.Length == 0) return false;
                // Substring(4) drops the word "type" from the trimmed line, so the rest is sent as
                // typed with its inner spaces kept: "type  view monitor" sends "view monitor". A
                // tenth of a second of frames then runs before the output is final.
                Console.WriteLine(UnityEngine.Object.FindObjectOfType<Terminal>().Submit(line.Substring(4).Trim()).Trim());
                Engine.Run(0.1f);
                return true;
            case "enter":
            case "exit":
                // Only entrance id 0 is used; "enter" takes the entrance whose
                // isEntranceToBuilding is true, and "exit" takes the one on the other side.
                var door = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .FirstOrDefault(e => e.entranceId == 0 && e.isEntranceToBuilding == (cmd == "enter"));
                if (door == null) { Console.WriteLine("No entrance here."); return true; }
                Walk(door.entrancePoint.position);
                door.TeleportPlayer();
                Console.WriteLine($"At {Me.transform.position}, inside: {Me.isInsideFactory}");
                return true;
            case "goto":
                if (args.Length < 3) return false;
                Walk(Vec(args));
                Console.WriteLine($"At {Me.transform.position}");
                return true;
            case "face":
                if (args.Length == 0) return false;
                Vector3 at;
                // Coordinates are used only with three or more words and a numeric first word, so
                // "face 1 2" is looked up as the name "1".
                if (args.Length >= 3 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) at = Vec(args);
                else
                {
                    var named = Nearest(UnityEngine.Object.FindObjectsOfType<Transform>(), args[0]);
                    if (named == null) { Console.WriteLine("Nothing named " + args[0]); return true; }
                    at = named.position;
                }
                Face(at);
                return true;
            case "grab":
                if (args.Length == 0) return false;
                // Items already held are skipped, so a second grab of the same name finds another
                // copy or nothing.
                var item = Nearest(UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => !g.isHeld), args[0]);
                if (item == null) { Console.WriteLine("No item named " + args[0]); return true; }
                // Walks up to the item from a side where nothing stands in the way, looks at it, then grabs
                // the way the game does.
                for (int i = 0; i < 8; i++)
                {
                    // Each spot is 1.2 m from the item, the first on its -z side and each next one
                    // turned 45° about y; at i = 2 the offset is (-1.2, 0, 0). The loop stops at
                    // the first spot whose 5 m camera ray hits this item first, and if none does,
                    // the grab is still tried from the eighth spot.
                    Walk(item.transform.position + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.back * 1.2f);
                    Face(item.transform.position);
                    Transform cam = Me.gameplayCamera.transform;
                    if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 5f, 1 << 6 | 2305, QueryTriggerInteraction.Ignore)
                        && hit.collider.GetComponentInParent<GrabbableObject>() == item) break;
                }
                // The grab is given 0.6 s of frames before the held item is read.
                Me.BeginGrabObject();
                Engine.Run(0.6f);
                Console.WriteLine(Me.currentlyHeldObjectServer != null ? "Holding " + Me.currentlyHeldObjectServer.itemProperties.itemName : "Could not grab it.");
                return true;
            case "drop":
                Me.DiscardHeldObject();
                return true;
            case "use":
                Me.ActivateItem();
                return true;
            case "key":
                // A false result from Press counts as a bad command and prints the usage.
                return args.Length > 0 && Keyboard.current.Press(args[0]);
            case "noise":
                // Makes a noise of range 25 and loudness 1 at the player's position, as if the
                // player had made it.
                RoundManager.Instance.PlayAudibleNoise(Me.transform.position, 25f, 1f);
                return true;
            case "scan":
                foreach (var n in HUDManager.Instance.ScanNodes())
                    Console.WriteLine($"{n.headerText} | {n.subText} | {Vector3.Distance(Me.transform.position, n.transform.position):F1}m | {n.transform.position}");
                return true;
            case "screen":
                foreach (var t in UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Where(t => t.enabled && !string.IsNullOrEmpty(t.text)))
                    Console.WriteLine($"[{t.name}] {t.text.Replace("\n", " / ")}");
                return true;
            case "wait":
                if (args.Length == 0) return false;
                // Parsed with the invariant culture, so "1.5" means 1.5 s on any machine; text
                // that is not a number throws FormatException and gives the usage.
                Engine.Run(float.Parse(args[0], CultureInfo.InvariantCulture));
                return true;
            case "leave":
                if (!sor.shipHasLanded) { Console.WriteLine("The ship has not landed."); return true; }
                sor.ShipLeave();
                // Waits up to 15 s of game time, and the message prints when Until returns.
                Until(() => sor.inShipPhase, 15f);
                Console.WriteLine("The ship is back in orbit.");
                return true;
        }
        // Any word not matched above ends up here.
        return false;
    }

    /// <summary>
    /// Only the first three words are read and any extra ones are ignored; a bad number throws
    /// FormatException, which Main turns into the usage.
    /// </summary>
    static Vector3 Vec(string[] a)
    {
        return new Vector3(float.Parse(a[0], CultureInfo.InvariantCulture), float.Parse(a[1], CultureInfo.InvariantCulture), float.Parse(a[2], CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Matches the word case-insensitively against each object's name and, for items, against
    /// itemName too; of all matches the one nearest the local player wins, and no match gives null.
    /// </summary>
    static T Nearest<T>(System.Collections.Generic.IEnumerable<T> all, string word) where T : Component
    {
        string w = word.ToLowerInvariant();
        return all.Where(c => c.name.ToLowerInvariant().Contains(w) || (c is GrabbableObject g && g.itemProperties.itemName.ToLowerInvariant().Contains(w)))
            .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).FirstOrDefault();
    }

    // A walk is a move to the point, on whichever side of the entrance it lies (the facility is far below the surface).
    static void Walk(Vector3 to)
    {
        // Teleporting skips any path, so walls between the two points play no part; the single
        // frame afterwards lets the game see the new position.
        Me.TeleportPlayer(to);
        Me.isInsideFactory = to.y < -80f;
        Engine.Frame();
    }

    /// <summary>
    /// The body turns only about y, toward the target's horizontal direction, while the camera
    /// alone takes the full direction including pitch. The body turn is skipped when the target is
    /// within 1 cm horizontally (a squared length of 0.0001), where LookRotation would have no
    /// direction to use.
    /// </summary>
    static void Face(Vector3 at)
    {
        Vector3 flat = at - Me.transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude > 0.0001f) Me.transform.rotation = Quaternion.LookRotation(flat);
        Transform cam = Me.gameplayCamera.transform;
        cam.rotation = Quaternion.LookRotation(at - cam.position);
    }

    /// <summary>
    /// Time is counted as Engine.Step per frame, not wall-clock time. done is tested before each
    /// frame, so an already true condition runs no frames at all, and at most seconds / Step frames
    /// ever run.
    /// </summary>
    static void Until(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds && !done(); t += Engine.Step) Engine.Frame();
    }
}
