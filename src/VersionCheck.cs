using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SpiderCocoon;

// Everyone in the lobby has to be running the same version. A client tells the host its version when
// it connects and the host answers with its own; a difference is written to the log and put up as a
// tip in the game's own way.
internal static class VersionCheck
{
    internal const string Name = "HungToDry.Version";

    /// <summary>
    /// Holds the clients the host has heard any version from. WaitFor reads it and Forget empties
    /// it.
    /// </summary>
    private static readonly HashSet<ulong> Heard = new HashSet<ulong>();

    // Counts Forget calls, so a wait begun in a lobby that has since ended can tell.
    private static int Lobby;

    // When set, this is given out instead of the plugin's own version.
    internal static string Override;

    internal static string Mine()
    {
        if (!string.IsNullOrEmpty(Override)) return Override;
        try
        {
            var a = (BepInEx.BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInEx.BepInPlugin));
            // "?" stands in when the attribute cannot be read. Two peers that both give "?"
            // compare as equal.
            return a != null ? a.Version.ToString() : "?";
        }
        catch (Exception) { return "?"; }
    }

    // =====================================================================

    private static void Send(ulong to)
    {
        var nm = Unity.Netcode.NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        string mine = Mine();
        // The buffer is the string's exact write size plus 8 spare bytes. The reader must pass the
        // same false flag.
        using (var w = new Unity.Netcode.FastBufferWriter(Unity.Netcode.FastBufferWriter.GetWriteSize(mine, false) + 8, Unity.Collections.Allocator.Temp))
        {
            w.WriteValueSafe(mine, false);
            nm.CustomMessagingManager.SendNamedMessage(Name, to, w, Unity.Netcode.NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>A client, when it connects: this is what the host is to be read against.</summary>
    internal static void SendToHost()
    {
        try { Send(Unity.Netcode.NetworkManager.ServerClientId); }
        catch (Exception e) { Plugin.Log.LogWarning("Version check: could not send: " + e.Message); }
    }

    /// <summary>The host, for a client that came in: a client that never said anything at all is on a build from before this existed, and is named as such rather than called a mismatch.</summary>
    internal static void Expect(ulong client)
    {
        // The host never sends to itself, so waiting on it would always end in a false report.
        if (client == Unity.Netcode.NetworkManager.ServerClientId) return;
        CocoonRunner.Run(WaitFor(client));
    }

    private static IEnumerator WaitFor(ulong client)
    {
        int lobby = Lobby;
        // A version that arrives after 6 s still gets reported as an old build first.
        yield return new WaitForSeconds(6f);
        if (Heard.Contains(client) || lobby != Lobby) yield break;
        string who = NameOf(client);
        Plugin.Log.LogWarning("Version check: " + who + " (client " + client + ") sent no version: they have a Hung to Dry older than 1.12.0. Everyone in the lobby needs the same version.");
        Tip(who + " has an older Hung to Dry (before 1.12.0). Everyone in the lobby needs the same version.");
    }

    // ===================== receiving =====================

    internal static void OnMessage(ulong sender, Unity.Netcode.FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string theirs, false);
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null) return;
            // Only the host replies, and only to the sender, so each client is compared against
            // the host alone.
            if (nm.IsServer) { HostSaw(sender, theirs); Send(sender); }
            else ClientSaw(theirs);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Version check: message failed: " + e.Message); }
    }

    internal static void HostSaw(ulong client, string theirs)
    {
        // Recorded even on a mismatch, because WaitFor only asks whether anything was heard.
        Heard.Add(client);
        string mine = Mine();
        // This is a plain string comparison, so "1.2" and "1.2.0" count as different.
        if (theirs == mine) { Plugin.Log.LogInfo("Version check: " + NameOf(client) + " has the same version (" + mine + ")."); return; }
        string who = NameOf(client);
        Plugin.Log.LogWarning("Version check: " + who + " (client " + client + ") has Hung to Dry " + theirs + " and you have " + mine + ". Everyone in the lobby needs the same version.");
        Tip(who + " has Hung to Dry " + theirs + ", you have " + mine + ". Everyone in the lobby needs the same version.");
    }

    internal static void ClientSaw(string hosts)
    {
        string mine = Mine();
        if (hosts == mine) { Plugin.Log.LogInfo("Version check: the host has the same version (" + mine + ")."); return; }
        Plugin.Log.LogWarning("Version check: the host has Hung to Dry " + hosts + " and you have " + mine + ". Everyone in the lobby needs the same version.");
        Tip("The host has Hung to Dry " + hosts + " and you have " + mine + ". Everyone in the lobby needs the same version.");
    }

    // =====================================================================

    internal static void Forget() { Heard.Clear(); Lobby++; }

    private static string NameOf(ulong client)
    {
        try
        {
            var s = StartOfRound.Instance;
            if (s != null && s.ClientPlayerList != null && s.ClientPlayerList.TryGetValue(client, out int i) && i >= 0 && i < s.allPlayerScripts.Length)
            {
                string n = s.allPlayerScripts[i].playerUsername;
                // Empty names and names starting with "Player #" are shown as "Player" followed by
                // the slot index.
                return !string.IsNullOrEmpty(n) && !n.StartsWith("Player #") ? n : "Player " + i;
            }
        }
        catch (Exception) { }
        return "A player";
    }

    // The game's own way of showing one of its tips.
    private static void Tip(string text)
    {
        try { if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Hung to Dry", text, true, false, "LC_Tip1"); }
        catch (Exception) { }
    }

    public static string TestHost(string theirs)
    {
        // This uses client id 1, so the name shown is whoever holds that id, or "A player".
        HostSaw(1ul, theirs);
        return "host check ran for " + theirs;
    }

    public static string TestClient(string hosts)
    {
        ClientSaw(hosts);
        return "client check ran for " + hosts;
    }
}
