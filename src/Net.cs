/*
 * All of the plug-in's network traffic travels as one named custom message whose first byte is an
 * Op. A sender calls Begin, writes the op's fields in order, then hands the writer to SendToHost
 * or SendToAll, which send it and dispose it. On the host, both of those also run the op locally
 * through the same Receive path. Receive reads the fields back in the order they were written and
 * calls into the event, the terminal code, the laser gun or a Keys found by its network id.
 * Register has to run on each peer before any message arrives.
 */
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace JupiterIncident;

/// <summary>
/// Each op is written as a single byte and read back by value, so the member order is the wire
/// format and every peer must use the same order.
/// </summary>
public enum Op : byte
{
    BoxPickedUp,
    Code2011,
    BoxPlay,
    KeysPhase,
    PhaseEnd,
    Screech,
    EatEnemy,
    GrabRequest,
    GrabStart,
    KeysSnap,
    LaserFire,
}

// Every op travels in one named message: the op first, then the fields its sender wrote.
public static class Net
{
    public const string Message = "JupiterIncident";

    /// <summary>
    /// False when there is no NetworkManager, so callers need not check for one first.
    /// </summary>
    public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

    public static double ServerTime => NetworkManager.Singleton.ServerTime.Time;

    static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

    public static void Register()
    {
        Messages.RegisterNamedMessageHandler(Message, Receive);
    }

    /// <summary>
    /// The writer belongs to the caller until it is passed to a Send method, which disposes it, so
    /// it must not be used again afterwards.
    /// </summary>
    public static FastBufferWriter Begin(Op op)
    {
        // 256 bytes is far above the largest op, LaserFire (1 + 12 + 12 + 4 + 4 bytes).
        var w = new FastBufferWriter(256, Allocator.Temp);
        w.WriteValueSafe(op);
        return w;
    }

    /// <summary>
    /// On a client the message goes to the server's id only, so an op sent this way runs on the
    /// host alone.
    /// </summary>
    public static void SendToHost(FastBufferWriter w)
    {
        if (IsHost) RunHere(w);
        else Messages.SendNamedMessage(Message, NetworkManager.ServerClientId, w);
        w.Dispose();
    }

    // The host runs the op itself before returning, so its state is set by the caller's next line.
    public static void SendToAll(FastBufferWriter w)
    {
        if (IsHost) RunHere(w);
        Messages.SendNamedMessageToAll(Message, w, NetworkDelivery.ReliableSequenced);
        w.Dispose();
    }

    /// <summary>
    /// Gives -1 for a controller that is not in allPlayerScripts; Player maps an index back and
    /// gives null for any index out of range, -1 included.
    /// </summary>
    public static int PlayerIndex(PlayerControllerB player)
    {
        return System.Array.IndexOf(StartOfRound.Instance.allPlayerScripts, player);
    }

    public static PlayerControllerB Player(int index)
    {
        var all = StartOfRound.Instance.allPlayerScripts;
        return index >= 0 && index < all.Length ? all[index] : null;
    }

    /// <summary>
    /// Gives null when the id is not spawned, when its object is gone, or when the object has no T.
    /// </summary>
    public static T Find<T>(ulong networkObjectId) where T : Component
    {
        return NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var o) && o != null
            ? o.GetComponent<T>() : null;
    }

    static void RunHere(FastBufferWriter w)
    {
        // Reads back everything that was written, op included, so the host runs exactly the path a
        // received message takes, with itself as the sender.
        using var r = new FastBufferReader(w, Allocator.Temp);
        Receive(NetworkManager.Singleton.LocalClientId, r);
    }

    static void Receive(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out Op op);
        // BoxPickedUp, Code2011 and GrabRequest act only on the host; a client that receives one
        // reads its fields and does nothing.
        bool host = IsHost;
        switch (op)
        {
            case Op.BoxPickedUp:
                r.ReadValueSafe(out ulong box);
                if (host) JupiterEvent.HostOnBoxPickedUp(box);
                return;
            case Op.Code2011:
                if (host) Code2011.HostRequested();
                return;
            case Op.BoxPlay:
                r.ReadValueSafe(out double start);
                JupiterEvent.OnBoxPlay(start);
                return;
            case Op.KeysPhase:
                JupiterEvent.OnKeysPhase();
                return;
            case Op.PhaseEnd:
                JupiterEvent.OnPhaseEnd();
                return;
            case Op.LaserFire:
                r.ReadValueSafe(out Vector3 from);
                r.ReadValueSafe(out Vector3 to);
                r.ReadValueSafe(out int shooter);
                r.ReadValueSafe(out int hit);
                // The host's relayed copy comes back through RunHere with the local id as sender,
                // so on the host it reaches OnLaserFired once instead of being relayed again;
                // clients run the shot when the relay arrives.
                if (host && sender != NetworkManager.Singleton.LocalClientId)
                {
                    // A client's shot reaches only the host; the host sends it on to everyone, itself included.
                    var w = Begin(Op.LaserFire);
                    w.WriteValueSafe(from);
                    w.WriteValueSafe(to);
                    w.WriteValueSafe(shooter);
                    w.WriteValueSafe(hit);
                    SendToAll(w);
                }
                else LaserGunItem.OnLaserFired(from, to, shooter, hit);
                return;
        }

        // Every op not handled above carries the Keys' network object id next.
        r.ReadValueSafe(out ulong id);
        var keys = Find<KeysAI>(id);
        // The Keys may be gone by the time its message arrives.
        if (keys == null) return;
        switch (op)
        {
            case Op.Screech:
                keys.OnScreech();
                break;
            case Op.EatEnemy:
                keys.OnEatEnemy();
                break;
            case Op.GrabRequest:
                r.ReadValueSafe(out int player);
                if (host) keys.HostOnGrabRequest(player);
                break;
            case Op.GrabStart:
                r.ReadValueSafe(out int victim);
                r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out float yRot);
                keys.OnGrabStart(victim, pos, yRot);
                break;
            case Op.KeysSnap:
                r.ReadValueSafe(out Vector3 at);
                r.ReadValueSafe(out bool outside);
                keys.OnSnap(at, outside);
                break;
            default:
                // An op value outside the enum gets here only after an id has been read and a Keys
                // has been found for it.
                Plugin.Log.LogWarning($"Unknown message op {op}");
                break;
        }
    }
}
