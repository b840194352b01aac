using HarmonyLib;

namespace JupiterIncident
{
    /// <summary>
    /// Joins the plug-in to the game's own start, landing, leaving and frame.
    /// </summary>
    [HarmonyPatch]
    static class GameHooks
    {
        [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), "Start")]
        static void NetworkStarted()
        {
            Content.RegisterNetworkPrefabs();
        }

        // A prefix, so the items are in the list before the game loads the ship's items from the save.
        [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "Start")]
        static void RoundStarting(StartOfRound __instance)
        {
            Content.AddItemsToGame(__instance);
            Content.BorrowVanillaItemBits(__instance);
            Net.Register();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        static void ScrapSpawned(RoundManager __instance)
        {
            JupiterEvent.HostAfterScrapSpawned(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        static void ShipLeaving()
        {
            JupiterEvent.HostEndPhase();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGame))]
        static void RoundEnded()
        {
            JupiterEvent.ResetRound();
        }

        // The HUD updates once a frame for the local player, which is where the markers and debug keys belong.
        [HarmonyPostfix, HarmonyPatch(typeof(HUDManager), "Update")]
        static void EveryFrame()
        {
            DistressSignal.Tick();
            JupiterEvent.DebugUpdate();
        }
    }
}
