/*
 * Intercepts terminal input, and when the option is on and the newly typed text is 2011, answers
 * with its own node in place of the game's parser and asks the host over Net to act. On the host,
 * HostRequested picks the first moon JupiterEvent.IsTitan accepts, sets ForceNextLanding and runs
 * FlyAndLand, which routes the ship there if needed, waits for the trip to end, then starts the
 * landing. The running flag stops a second request from starting another flight meanwhile.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace JupiterIncident
{
    /// <summary>
    /// Typing the code "2011" at the terminal while in orbit flies the ship to Titan, lands,
    /// and forces the incident.
    /// </summary>
    [HarmonyPatch]
    static class Code2011
    {
        public static bool ForceNextLanding;
        static bool running;

        [HarmonyPrefix, HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
        static bool ParsePlayerSentence(Terminal __instance, ref TerminalNode __result)
        {
            if (!ModConfig.Code2011.Value) return true;

            var full = __instance.screenText.text;
            // Only the last textAdded characters count as the typed command; clamping keeps
            // Substring in range, so text ending "&gt;2011" with textAdded 4 yields "2011".
            int added = Mathf.Clamp(__instance.textAdded, 0, full.Length);
            if (full.Substring(full.Length - added).Trim() != "2011") return true;

            var sor = StartOfRound.Instance;
            string reply;
            if (!sor.inShipPhase || sor.travellingToNewLevel) reply = "Can't do that now. Use it while the ship is in orbit.";
            else
            {
                reply = "MISSION 2011 // JUPITER\n\nRouting to 85-Titan. Signal from the lost crew detected.\nLanding now...";
                Net.SendToHost(Net.Begin(Op.Code2011));
            }

            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = "\n\n" + reply + "\n\n";
            node.clearPreviousText = true;
            node.maxCharactersToType = 25;
            __result = node;
            // Returning false skips the game's own parser, so this node is what the terminal
            // shows.
            return false;
        }

        // Host side - the typed command ends up here
        public static void HostRequested()
        {
            if (!Net.IsHost || running) return;
            var sor = StartOfRound.Instance;
            if (!sor.inShipPhase || sor.travellingToNewLevel) return;

            int titan = -1;
            for (int i = 0; i < sor.levels.Length; i++)
            {
                if (!JupiterEvent.IsTitan(sor.levels[i])) continue;
                titan = i;
                break;
            }
            if (titan < 0) { Plugin.Log.LogWarning("2011: no Titan in the moon list"); return; }

            Plugin.Log.LogInfo("2011 typed: flying to Titan and forcing the incident");
            ForceNextLanding = true;
            Runner.Run(FlyAndLand(sor, titan));
        }

        static IEnumerator FlyAndLand(StartOfRound sor, int titan)
        {
            running = true;
            if (sor.currentLevelID != titan)
            {
                var terminal = Object.FindObjectOfType<Terminal>();
                sor.ChangeLevelServerRpc(titan, terminal.groupCredits);

                float waited = 0f;
                // Waits up to 3 seconds for travel to begin; without it the next loop could see
                // travellingToNewLevel still false and fall straight through.
                while (!sor.travellingToNewLevel && waited < 3f) { waited += Time.deltaTime; yield return null; }
                while (sor.travellingToNewLevel) yield return null;
            }
            yield return new WaitForSeconds(1.5f);

            // Lands only if the ship is still in orbit over Titan.
            if (sor.inShipPhase && sor.currentLevelID == titan) sor.StartGameServerRpc();
            else Plugin.Log.LogWarning("2011: couldn't get to Titan");
            running = false;
        }
    }
}
