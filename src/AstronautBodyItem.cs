/*
 * Marks a freshly spawned body item with a blood scene when it starts deep below the map origin
 * and has not been carried over from the ship or a previous round. It also hides the item's own
 * mesh from the local holder while leaving it visible to everyone else.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using static UnityEngine.Mathf;
using Object = UnityEngine.Object;

namespace JupiterIncident;

public class AstronautBodyItem : GrabbableObject
{
    public override void Start()
    {
        base.Start();
        if (transform.position.y < -50f && !isInShipRoom && !scrapPersistedThroughRounds)
        {
            try
            {
                // The seed comes only from the network id, so each client paints the same pattern
                // for one body. For example, id 3 gives 3 × 7919 = 23757.
                BloodScene.Paint(transform.position, transform.forward, (int)(NetworkObjectId * 7919UL % int.MaxValue));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Blood scene failed: " + e);
            }
        }
    }

    public override void LateUpdate()
    {
        base.LateUpdate();
        if (mainObjectRenderer == null) return;
        bool heldByLocal = isHeld && !isPocketed && playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance.localPlayerController;
        // While pocketed the renderer is left as it is, so only an unpocketed, not locally held
        // item is turned visible again.
        if (heldByLocal)
            mainObjectRenderer.enabled = false;
        else if (!isPocketed)
            mainObjectRenderer.enabled = true;
    }
}
