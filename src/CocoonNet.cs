/*
 * Carries the cocoon mod's named network messages between players, with the host deciding every
 * shared change. EnsureRegistered attaches all handlers, including those of other classes, to the
 * current messaging manager, and Ready is true only after that has succeeded. Dormant, release,
 * steal and drop each follow one pattern. On the host, a Request method broadcasts and applies at
 * once. On a client, it sends a request to the host, whose On...Request handler performs that same
 * broadcast. The plain On... handlers then apply the result on each receiver. Ids travel as single
 * bytes, except the Bracken's ulong network id.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SpiderCocoon;

// <summary>Client-to-host messaging for the networked cocoon.</summary>
internal static class CocoonNet
{
    private const string RequestName = "SpiderCocoon.RequestRelease";
    private const string ReleaseName = "SpiderCocoon.Release";
    private const string StealRequestName = "SpiderCocoon.RequestSteal";
    private const string StealName = "SpiderCocoon.Steal";
    private const string DropRequestName = "SpiderCocoon.RequestDrop";
    private const string DropName = "SpiderCocoon.Drop";
    /// <summary>
    /// The manager that every handler was last registered on. It is null while the network is down
    /// or after registration threw, so a new session or a failed attempt registers again.
    /// </summary>
    private static CustomMessagingManager registeredWith;
    /// <summary>
    /// A failing registration is retried on every call, so this keeps its error from being logged
    /// more than once.
    /// </summary>
    private static bool reportedFailure;

    internal static bool Ready
    {
        get { return registeredWith != null; }
    }

    /// <summary>
    /// Can be called repeatedly. It does nothing while already registered with the current manager,
    /// and registers again when the network is running with a different one.
    /// </summary>
    public static void EnsureRegistered()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening)
        {
            // Forgetting the old manager here means the next session registers afresh, even if its
            // manager turns out to be the same object.
            registeredWith = null;
            return;
        }

        CustomMessagingManager mgr = nm.CustomMessagingManager;
        if (mgr == null || mgr == registeredWith) return;

        // registeredWith is set only after every handler is added. A throw part-way leaves Ready
        // false, and the whole list is tried again on the next call.
        try
        {
            mgr.RegisterNamedMessageHandler(RequestName, OnRequest);
            mgr.RegisterNamedMessageHandler(AbandonedCocoons.SpawnName, AbandonedCocoons.OnSpawn);
            mgr.RegisterNamedMessageHandler(AbandonedCocoons.RequestName, AbandonedCocoons.OnRequest);
            mgr.RegisterNamedMessageHandler(AbandonedCocoons.OpenName, AbandonedCocoons.OnOpen);
            mgr.RegisterNamedMessageHandler(AbandonedCocoons.WarnName, AbandonedCocoons.OnWarn);
            mgr.RegisterNamedMessageHandler(AbandonedCocoons.SmallName, AbandonedCocoons.OnSmall);
            mgr.RegisterNamedMessageHandler(MaskCorpse.Name, MaskCorpse.OnMessage);
            mgr.RegisterNamedMessageHandler(Jumper.Name, Jumper.OnMessage);
            mgr.RegisterNamedMessageHandler(Jumper.BiteName, Jumper.OnBite);
            mgr.RegisterNamedMessageHandler(Jumper.ModeName, Jumper.OnMode);
            mgr.RegisterNamedMessageHandler(Jumper.ClingName, Jumper.OnCling);
            mgr.RegisterNamedMessageHandler(VersionCheck.Name, VersionCheck.OnMessage);
            mgr.RegisterNamedMessageHandler(ReleaseName, OnRelease);
            mgr.RegisterNamedMessageHandler(StealRequestName, OnStealRequest);
            mgr.RegisterNamedMessageHandler(StealName, OnSteal);
            mgr.RegisterNamedMessageHandler(DropRequestName, OnDropRequest);
            mgr.RegisterNamedMessageHandler(DropName, OnDrop);
            mgr.RegisterNamedMessageHandler(ConfigSync.RequestName, ConfigSync.OnRequest);
            mgr.RegisterNamedMessageHandler(ConfigSync.DataName, ConfigSync.OnData);
            mgr.RegisterNamedMessageHandler(OutdoorSync.Name, OutdoorSync.OnMessage);
            mgr.RegisterNamedMessageHandler(DepthSync.Name, DepthSync.OnMessage);
            mgr.RegisterNamedMessageHandler(SpiderWeb.Name, SpiderWeb.OnMessage);
            mgr.RegisterNamedMessageHandler(HangSync.Name, HangSync.OnMessage);
            mgr.RegisterNamedMessageHandler(TrapdoorGrip.Name, TrapdoorGrip.OnMessage);
            mgr.RegisterNamedMessageHandler(TrapdoorBurrow.PlaceName, TrapdoorBurrow.OnPlace);
            mgr.RegisterNamedMessageHandler(MaskTrap.SpringName, MaskTrap.OnSpring);
            mgr.RegisterNamedMessageHandler(DormantReqName, OnDormantRequest);
            mgr.RegisterNamedMessageHandler(DormantName, OnDormant);
            mgr.RegisterNamedMessageHandler(MaskTrap.MimicName, MaskTrap.OnMimic);
            mgr.RegisterNamedMessageHandler(TrapdoorMinimum.Name, TrapdoorMinimum.OnMessage);
            mgr.RegisterNamedMessageHandler(Cocoon.CollapseName, Cocoon.OnDebugCollapse);
            registeredWith = mgr;
            Plugin.Log.LogInfo("Hung to Dry network messages registered.");
        }
        catch (Exception ex)
        {
            if (!reportedFailure)
            {
                reportedFailure = true;
                Plugin.Log.LogError("Could not register network messages: " + ex);
            }
        }
    }

    // Making a cocoon dormant goes through the host, which tells every player.
    private const string DormantReqName = "HungToDry.DormantReq";
    private const string DormantName = "HungToDry.Dormant";

    /// <summary>
    /// victimId is cast to one byte, so it must lie between 0 and 255 to arrive intact. Nothing is
    /// sent or applied while the network is not running.
    /// </summary>
    public static void RequestDormant(int victimId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
        if (nm.IsServer) { BroadcastDormant(victimId); return; }
        using (FastBufferWriter w = new FastBufferWriter(2, Allocator.Temp))
        {
            w.WriteByteSafe((byte)victimId);
            nm.CustomMessagingManager.SendNamedMessage(DormantReqName, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// Runs only on the host, reached directly or through OnDormantRequest. It sends the victim to
    /// all players and then applies the move locally as well.
    /// </summary>
    private static void BroadcastDormant(int victimId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        using (FastBufferWriter w = new FastBufferWriter(2, Allocator.Temp))
        {
            w.WriteByteSafe((byte)victimId);
            nm.CustomMessagingManager.SendNamedMessageToAll(DormantName, w, NetworkDelivery.ReliableSequenced);
        }
        Cocoon.DormantMove(victimId);
    }

    private static void OnDormantRequest(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Non-host receivers ignore requests, so only the host's broadcast drives the move.
            if (nm == null || !nm.IsServer) return;
            reader.ReadByteSafe(out byte victim);
            BroadcastDormant(victim);
        }
        catch (Exception ex) { Plugin.Log.LogError("Dormant request failed: " + ex); }
    }

    private static void OnDormant(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadByteSafe(out byte victim);
            Cocoon.DormantMove(victim);
        }
        catch (Exception ex) { Plugin.Log.LogError("Dormant message failed: " + ex); }
    }

    /// <summary>
    /// byCut travels as a second byte so the host can decide, in Broadcast, whether a mask trap
    /// springs instead of a release.
    /// </summary>
    public static void RequestRelease(int victimId, bool byCut = false)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;

        if (nm.IsServer)
        {
            Broadcast(victimId, byCut);
            return;
        }

        using (FastBufferWriter writer = new FastBufferWriter(2, Allocator.Temp))
        {
            writer.WriteByteSafe((byte)victimId);
            writer.WriteByteSafe((byte)(byCut ? 1 : 0));
            nm.CustomMessagingManager.SendNamedMessage(RequestName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    // A Bracken taking a cocoon: the host decides and tells every player.
    public static void RequestSteal(int victimId, ulong brackenNetworkId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;

        if (nm.IsServer)
        {
            BroadcastSteal(victimId, brackenNetworkId);
            return;
        }

        // Sixteen bytes leave room for the 1-byte victim id plus the 8-byte ulong network id.
        using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
        {
            writer.WriteByteSafe((byte)victimId);
            writer.WriteValueSafe(brackenNetworkId);
            nm.CustomMessagingManager.SendNamedMessage(StealRequestName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    // Dropping a cocoon: the host decides and tells every player, naming the
    // victim and the attacker.
    public static void RequestDrop(int victimId, int attackerId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;

        if (nm.IsServer)
        {
            BroadcastDrop(victimId, attackerId);
            return;
        }

        // Two bytes are sent: the victim id first, then the second id, each truncated to a byte.
        // OnDropRequest reads them back in the same order.
        using (FastBufferWriter writer = new FastBufferWriter(2, Allocator.Temp))
        {
            writer.WriteByteSafe((byte)victimId);
            writer.WriteByteSafe((byte)attackerId);
            nm.CustomMessagingManager.SendNamedMessage(DropRequestName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// On the host: hands a client's message on to everyone as it came. The host's own copy
    /// comes back from id 0 and is applied then.
    /// </summary>
    internal static void Relay(string name, FastBufferReader reader)
    {
        // ToArray copies the whole received payload, so the message is forwarded byte for byte
        // whatever its layout. The new writer is sized exactly to that payload, so every
        // WriteByteSafe fits.
        byte[] data = reader.ToArray();
        using (FastBufferWriter writer = new FastBufferWriter(data.Length, Allocator.Temp))
        {
            foreach (byte b in data) writer.WriteByteSafe(b);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(name, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    private static void BroadcastDrop(int victimId, int attackerId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        using (FastBufferWriter writer = new FastBufferWriter(2, Allocator.Temp))
        {
            writer.WriteByteSafe((byte)victimId);
            writer.WriteByteSafe((byte)attackerId);
            nm.CustomMessagingManager.SendNamedMessageToAll(DropName, writer, NetworkDelivery.ReliableSequenced);
        }

        // The host applies the same two ids it has just sent to everyone.
        Cocoon.ApplyDrop(victimId, attackerId);
    }

    private static void OnDropRequest(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;

            // The reads must follow the write order in RequestDrop, victim then second id, or the
            // two are swapped.
            reader.ReadByteSafe(out byte victimId);
            reader.ReadByteSafe(out byte attackerId);
            BroadcastDrop(victimId, attackerId);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Drop request failed: " + ex);
        }
    }

    private static void OnDrop(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadByteSafe(out byte victimId);
            reader.ReadByteSafe(out byte attackerId);
            Cocoon.ApplyDrop(victimId, attackerId);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Drop message failed: " + ex);
        }
    }

    private static void BroadcastSteal(int victimId, ulong brackenNetworkId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
        {
            writer.WriteByteSafe((byte)victimId);
            writer.WriteValueSafe(brackenNetworkId);
            nm.CustomMessagingManager.SendNamedMessageToAll(StealName, writer, NetworkDelivery.ReliableSequenced);
        }

        // The host applies the same victim and network id it has just broadcast.
        BrackenThief.ApplySteal(victimId, brackenNetworkId);
    }

    private static void OnStealRequest(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return; // only the host broadcasts, exactly once

            reader.ReadByteSafe(out byte victimId);
            // This ulong read must match the WriteValueSafe in RequestSteal; a shorter message
            // throws and is logged below.
            reader.ReadValueSafe(out ulong brackenId);
            BroadcastSteal(victimId, brackenId);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Steal request failed: " + ex);
        }
    }

    private static void OnSteal(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadByteSafe(out byte victimId);
            reader.ReadValueSafe(out ulong brackenId);
            BrackenThief.ApplySteal(victimId, brackenId);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Steal message failed: " + ex);
        }
    }

    /// <summary>
    /// Runs only on the host. When a cut springs a mask trap, no release message goes out and the
    /// victim is not released anywhere.
    /// </summary>
    private static void Broadcast(int victimId, bool byCut = false)
    {
        // A cut may spring a mask trap instead of releasing the victim.
        if (byCut && MaskTrap.TrySpring(victimId)) return;
        NetworkManager nm = NetworkManager.Singleton;
        using (FastBufferWriter writer = new FastBufferWriter(1, Allocator.Temp))
        {
            writer.WriteByteSafe((byte)victimId);
            nm.CustomMessagingManager.SendNamedMessageToAll(ReleaseName, writer, NetworkDelivery.ReliableSequenced);
        }

        Cocoon.ApplyRelease(victimId);
    }

    private static void OnRequest(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return; // only the host acts on requests

            reader.ReadByteSafe(out byte victimId);
            // A request from a build that predates the extra byte counts as not cut.
            byte cut = 0;
            // Example: a 1-byte message ends with Position 1 equal to Length 1, so cut stays 0 and
            // the host treats it as a plain release. A 2-byte message whose second byte is 1 gives
            // byCut true.
            if (reader.Position < reader.Length) reader.ReadByteSafe(out cut);
            Broadcast(victimId, cut != 0);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Rescue request failed: " + ex);
        }
    }

    private static void OnRelease(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            // There is no server check here, so every player that receives the host's announcement
            // applies the release.
            reader.ReadByteSafe(out byte victimId);
            Cocoon.ApplyRelease(victimId);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Rescue release failed: " + ex);
        }
    }
}
