/*
 * Makes a client play by the host's shared settings for the session, then puts its own settings
 * back. Tick, called regularly, sends one request per connection once CocoonNet is ready. The
 * host's OnRequest answers with a full payload built from every non-local entry and headed by a
 * signature line. OnData hands that payload to Apply, which overwrites entries and remembers the
 * client's first values in Originals. Later host edits go out as PART payloads carrying a single
 * entry. When the client is no longer a connected non-host, Tick calls Restore, which writes the
 * remembered values back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpiderCocoon;

// <summary>Host-authoritative config sync. A connecting client asks for the host’s settings
// and applies them locally for the session; its own values come back when it leaves the lobby.</summary>
internal static class ConfigSync
{
    internal const string RequestName = "SpiderCocoon.ConfigRequest";
    internal const string DataName = "SpiderCocoon.ConfigData";
    /// <summary>
    /// True once this connection has asked. It is cleared whenever the client is not a connected
    /// non-host, so the next join asks again.
    /// </summary>
    private static bool requested;
    /// <summary>
    /// Ensures the SettingChanged subscription happens only once, even though HookChanges runs on
    /// every Tick.
    /// </summary>
    private static bool hooked;

    // Settings that are genuinely local and never synced: they drive only
    // testing, keybinds, the camera and local feedback, nothing that changes the game’s rules.
    private static bool IsLocalOnly(ConfigEntryBase e)
    {
        string section = e.Definition.Section;
        string key = e.Definition.Key;
        if (section == "Testing" || section == "Camera") return true;
        // Every key binding stays local, whatever section it is in.
        if (e.SettingType == typeof(Key)) return true;
        if (section == "General" && (key == "EmergencyReleaseKey" || key == "ShowDeathTimer")) return true;
        if (section == "Venom" && key == "VenomHeartbeat") return true;
        if (section == "Spider" && key.StartsWith("Waiting")) return true;
        return false;
    }

    /// <summary>
    /// Fingerprints which shared settings a build defines, not their values. Names are sorted
    /// ordinally so entry order does not matter, then hashed by multiplying by 31 from a start of
    /// 17, wrapping on overflow. Example: the single name A/b gives 17*31+65=592, then
    /// 592*31+47=18399, then 18399*31+98=570467, so the result is 1:8b463.
    /// </summary>
    private static string Signature()
    {
        List<string> names = new List<string>();
        foreach (ConfigEntryBase e in Plugin.Cfg.GetConfigEntries())
        {
            if (!IsLocalOnly(e)) names.Add(e.Definition.Section + "/" + e.Definition.Key);
        }

        names.Sort(StringComparer.Ordinal);
        int hash = 17;
        foreach (string n in names)
        {
            for (int i = 0; i < n.Length; i++) hash = hash * 31 + n[i];
        }

        return names.Count + ":" + hash.ToString("x");
    }

    /// <summary>
    /// The layout is one SIG line, then one tab-separated Section, Key, Value line per shared
    /// entry. Apply reads it back by splitting on newlines and then on at most two tabs.
    /// </summary>
    private static string BuildPayload()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("SIG\t").Append(Signature()).Append('\n');
        foreach (ConfigEntryBase e in Plugin.Cfg.GetConfigEntries())
        {
            if (IsLocalOnly(e)) continue;
            sb.Append(e.Definition.Section).Append('\t').Append(e.Definition.Key).Append('\t')
              .Append(e.GetSerializedValue()).Append('\n');
        }

        return sb.ToString();
    }

    private static void SendTo(ulong clientId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;

        string payload = BuildPayload();
        // The 16 extra bytes are headroom beyond the string's own write size. Fragmented delivery
        // lets a long settings list exceed a single packet.
        int size = FastBufferWriter.GetWriteSize(payload) + 16;
        using (FastBufferWriter w = new FastBufferWriter(size, Allocator.Temp))
        {
            w.WriteValueSafe(payload);
            nm.CustomMessagingManager.SendNamedMessage(DataName, clientId, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        Plugin.Log.LogInfo($"Config sync: sent the host's settings to client {clientId} ({payload.Length} characters).");
    }

    /// <summary>
    /// The config request also serves as the client's joining signal. The host starts expecting its
    /// version message and sends it the current AbandonedCocoons and TrapdoorMinimum data.
    /// </summary>
    internal static void OnRequest(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            SendTo(senderClientId);
            VersionCheck.Expect(senderClientId);
            AbandonedCocoons.SendAllTo(senderClientId);
            TrapdoorMinimum.SendAllTo(senderClientId);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Config sync request failed: " + e);
        }
    }

    internal static void OnData(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.IsServer) return; // the host wrote them; it is the source of truth
            reader.ReadValueSafe(out string payload);
            Apply(payload);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Config sync data failed: " + e);
        }
    }

    private static void Apply(string payload)
    {
        // Entries are keyed as Section/Key, the same form the payload lines are joined into below.
        Dictionary<string, ConfigEntryBase> byKey = new Dictionary<string, ConfigEntryBase>();
        foreach (ConfigEntryBase e in Plugin.Cfg.GetConfigEntries())
        {
            byKey[e.Definition.Section + "/" + e.Definition.Key] = e;
        }

        // Setting values rewrites the config file once per entry if this were left
        // on; suppress the disk churn for the duration, on every path out.
        bool wasSaving = Plugin.Cfg.SaveOnConfigSet;
        Plugin.Cfg.SaveOnConfigSet = false;
        int changed = 0;
        int unknown = 0;
        string hostSignature = null;
        try
        {
            foreach (string line in payload.Split('\n'))
            {
                if (line.Length == 0) continue;
                // A limit of three parts keeps any tab inside a value within the value part.
                string[] parts = line.Split(new[] { '\t' }, 3);
                if (parts.Length < 2) continue;
                // Only full payloads carry SIG. A PART push has none, so the build check below is
                // skipped for it, and its leading PART line has a single part and is already
                // dropped above.
                if (parts[0] == "SIG")
                {
                    hostSignature = parts[1];
                    continue;
                }

                if (parts.Length < 3) continue;
                if (!byKey.TryGetValue(parts[0] + "/" + parts[1], out ConfigEntryBase entry) || IsLocalOnly(entry))
                {
                    unknown++;
                    continue;
                }

                string wanted = parts[2];
                // Equal values are skipped and not remembered, so they count neither as changed
                // nor as needing restoration.
                if (entry.GetSerializedValue() == wanted) continue;
                // Only the first override is recorded, so a later PART push never replaces the
                // player's own value with an earlier host value.
                if (!Originals.ContainsKey(entry)) Originals[entry] = entry.GetSerializedValue();
                entry.SetSerializedValue(wanted);
                changed++;
            }
        }
        finally
        {
            Plugin.Cfg.SaveOnConfigSet = wasSaving;
        }

        Plugin.Log.LogInfo(payload.StartsWith("PART")
            ? $"Config sync: the host changed a setting ({changed} updated here)."
            : $"Config sync: using the host's settings ({changed} differ from yours" + (unknown > 0 ? $", {unknown} unknown to this build and skipped" : "") + ").");

        // Compares this build's list of shared names with the host's. A mismatch logs a warning
        // and shows an in-game tip, and any failure while showing the tip is ignored.
        string mine = Signature();
        if (hostSignature != null && hostSignature != mine)
        {
            Plugin.Log.LogWarning($"Config sync: the host's Hung to Dry build differs from yours (settings list {hostSignature} versus {mine}). Things may not work properly.");
            try
            {
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip("Hung to Dry", "Your mod build is different from the host's. Get the host's version to avoid odd behaviour.", true, false, "LC_Tip1");
            }
            catch (System.Exception) { }
        }
    }

    /// <summary>
    /// Writes each remembered value back and empties the map. With nothing remembered it returns at
    /// once, which matters because Tick calls it on every pass while the client is not a connected
    /// non-host.
    /// </summary>
    internal static void Restore()
    {
        if (Originals.Count == 0) return;
        bool saving = Plugin.Cfg.SaveOnConfigSet;
        Plugin.Cfg.SaveOnConfigSet = false;
        try
        {
            foreach (KeyValuePair<ConfigEntryBase, string> kv in Originals)
            {
                kv.Key.SetSerializedValue(kv.Value);
            }
        }
        finally
        {
            Plugin.Cfg.SaveOnConfigSet = saving;
        }

        Plugin.Log.LogInfo($"Config sync: left the lobby, your own settings are back ({Originals.Count} restored).");
        Originals.Clear();
    }
    /// <summary>
    /// Maps each entry the host overrode to this player's serialized value from before the first
    /// override.
    /// </summary>
    private static readonly Dictionary<ConfigEntryBase, string> Originals = new Dictionary<ConfigEntryBase, string>();

    // Push a changed setting to everyone still in the lobby, so flipping a build
    // toggle or nudging a timing slider no longer has to wait for a rejoin.
    private static void HookChanges()
    {
        if (hooked || Plugin.Cfg == null) return;
        hooked = true;
        Plugin.Cfg.SettingChanged += OnSettingChanged;
    }

    /// <summary>
    /// Acts only on the host and only with another client connected. It sends the single changed
    /// entry to everyone as a PART payload, which Apply on each client merges.
    /// </summary>
    private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
    {
        try
        {
            ConfigEntryBase e = args != null ? args.ChangedSetting : null;
            if (e == null || IsLocalOnly(e)) return;
            NetworkManager nm = NetworkManager.Singleton;
            // The IsServer check also stops a client from echoing back the values that Apply sets
            // on it.
            if (e == null || nm == null || !nm.IsListening || !nm.IsServer || nm.CustomMessagingManager == null) return;
            if (nm.ConnectedClientsIds.Count < 2) return; // nobody else in the lobby
            string payload = "PART\n" + e.Definition.Section + "\t" + e.Definition.Key + "\t" + e.GetSerializedValue() + "\n";
            int size = FastBufferWriter.GetWriteSize(payload) + 16;
            using (FastBufferWriter w = new FastBufferWriter(size, Allocator.Temp))
            {
                w.WriteValueSafe(payload);
                nm.CustomMessagingManager.SendNamedMessageToAll(DataName, w, NetworkDelivery.ReliableFragmentedSequenced);
            }

            Plugin.Log.LogInfo($"Config sync: pushed the change to {e.Definition.Key} to the other players.");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Config sync: could not push a changed setting: " + ex.Message);
        }
    }

    // Call regularly: once the network is up and this client isn't the host, ask
    // for the host's settings, exactly once, until we leave the lobby again.
    internal static void Tick()
    {
        HookChanges();
        NetworkManager nm = NetworkManager.Singleton;
        // Hosts, players without a network, and clients still connecting all land here, and any
        // overrides are undone each time.
        if (nm == null || !nm.IsListening || !nm.IsConnectedClient || nm.IsServer)
        {
            requested = false;
            // The next session, hosting or not, starts its version handshake afresh.
            if (nm == null || !nm.IsListening) VersionCheck.Forget();
            Restore();
            return;
        }

        // Waiting for CocoonNet.Ready means the ConfigData handler is registered before the host's
        // reply can arrive.
        if (requested || !CocoonNet.Ready || nm.CustomMessagingManager == null) return;
        requested = true;
        try
        {
            using (FastBufferWriter w = new FastBufferWriter(1, Allocator.Temp))
            {
                w.WriteByteSafe(1); // any payload will do; the host answers regardless
                nm.CustomMessagingManager.SendNamedMessage(RequestName, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }

            VersionCheck.SendToHost();
            Plugin.Log.LogInfo("Config sync: asked the host for its settings.");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Config sync request could not be sent: " + ex.Message);
            // Clearing the flag lets the next Tick try again.
            requested = false;
        }
    }
}
