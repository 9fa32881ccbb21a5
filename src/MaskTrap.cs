/*
 * Turns a cocoon victim whose mask takeover was under way into a Masked enemy rather than a plain
 * death, and can cancel such a takeover. On the server, TrySpring claims the cocoon state, picks a
 * spawn point, spawns the enemy, gives it the victim's suit, outside flag and mask type, then
 * broadcasts the spring message and starts Finish. Finish waits for the death, applies the mimic
 * on the server, then broadcasts the mimic message. Each client handles that message in OnMimic,
 * which polls in ClientApply until the enemy and the dead victim exist locally before calling
 * ApplyMimic. MaskCancel uses reflection on the game's haunted mask fields to detect or cancel a
 * takeover.
 */
using System.Collections;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Collections;
using Unity.Netcode;

namespace SpiderCocoon;

// Server side: when a cocoon victim whom a mask was taking over dies, spawn a Masked enemy
// at the cocoon and hand it the trapped player: mimickingPlayer, suit, outside flag, mask
// type. The body is hidden and redirectToEnemy points at the enemy on every game.
internal static class MaskTrap
{
    /// <summary>
    /// Names of the two named messages: SendSpring and Finish send under them, and OnSpring and
    /// OnMimic read the matching byte layouts.
    /// </summary>
    internal const string SpringName = "HungToDry.MaskSpring";
    internal const string MimicName = "HungToDry.MaskMimic";

    /// <summary>
    /// Returns true only when a Masked enemy was spawned and handed the victim; every early exit
    /// and any exception returns false, so the caller frees the victim as usual.
    /// </summary>
    internal static bool TrySpring(int id)
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || !Plugin.MaskTrap.Value) return false;
            // Active cocoons are checked before dormant ones, and both lookups fill the same
            // variable.
            if (!Cocoon.ActiveStates.TryGetValue(id, out CocoonState s) && !Cocoon.Dormants.TryGetValue(id, out s)) return false;
            if (!s.MaskTrap || s.MaskSprung || s.Player == null) return false;
            // Set before anything can fail, so a second call for the same id returns false.
            // Nothing here clears the flag, so a failed spawn is not retried.
            s.MaskSprung = true;

            EnemyType maskedType = null;
            // Searches all loaded EnemyType assets, including ones not in the scene, and takes the
            // first whose prefab has a MaskedPlayerEnemy component.
            foreach (EnemyType et in Resources.FindObjectsOfTypeAll<EnemyType>())
                if (et != null && et.enemyPrefab != null && et.enemyPrefab.GetComponentInChildren<MaskedPlayerEnemy>() != null)
                { maskedType = et; break; }
            if (maskedType == null)
            {
                Plugin.Log.LogWarning("Mask trap: no Masked enemy type found; the victim is freed normally.");
                return false;
            }

            // Spawn where the cocoon is: the burrow's dig spot for a buried victim, else the
            // floor under the stand-in (or the player), else the nearest nav mesh.
            Vector3 anchor = s.StandIn != null ? s.StandIn.transform.position : s.Player.transform.position;
            Vector3 spot;
            string how;
            // A buried victim uses the nav mesh within 4 m of the dig spot.
            if (s.Buried && NavMesh.SamplePosition(s.DigSpot, out NavMeshHit navHit, 4f, NavMesh.AllAreas))
            {
                spot = navHit.position;
                how = "on the ground at the burrow";
            }
            else if (Physics.Raycast(anchor + Vector3.up * 0.3f, Vector3.down, out RaycastHit ray, 40f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                && NavMesh.SamplePosition(ray.point, out navHit, 3f, NavMesh.AllAreas)
                && Mathf.Abs(navHit.position.y - ray.point.y) < 1.5f)
            {
                spot = navHit.position;
                how = "floor under the cocoon";
            }
            else
            {
                // Last resort is the nearest nav mesh within 10 m; the result flag tells whether
                // one was found.
                spot = RoundManager.Instance.GetNavMeshPosition(anchor, default(NavMeshHit), 10f, NavMesh.AllAreas);
                if (!RoundManager.Instance.GotNavMeshPositionResult)
                {
                    Plugin.Log.LogWarning("Mask trap: no nav mesh near the cocoon; the victim is freed normally.");
                    return false;
                }
                how = "nearest nav mesh (no floor found under the cocoon)";
                // Warns when the spot is more than 0.5 m above the anchor. For example, anchor y
                // 10 and spot y 14.2 log 4.2 m.
                if (spot.y > anchor.y + 0.5f)
                    Plugin.Log.LogWarning("Mask trap: the only walkable spot is " + (spot.y - anchor.y).ToString("0.0")
                        + " m ABOVE the cocoon; the Masked may end up on another floor.");
            }
            Plugin.Dbg("Mask trap spawn: cocoon at " + anchor.ToString("F1") + ", Masked placed at "
                + spot.ToString("F1") + " (" + how + ").");

            // The enemy is spawned facing the victim's current yaw.
            NetworkObjectReference r = RoundManager.Instance.SpawnEnemyGameObject(spot, s.Player.transform.eulerAngles.y, -1, maskedType);
            // If the reference does not resolve, MaskSprung stays set even though nothing spawned.
            if (!r.TryGet(out NetworkObject no))
            {
                Plugin.Log.LogWarning("Mask trap: the Masked enemy did not spawn; the victim is freed normally.");
                return false;
            }
            MaskedPlayerEnemy masked = no.GetComponent<MaskedPlayerEnemy>();
            if (masked == null) return false;

            // Worked out once here and passed to Finish, so clients receive the same flag the
            // server used.
            bool outside = !s.Player.isInsideFactory;
            masked.SetSuit(s.Player.currentSuitID);
            masked.mimickingPlayer = s.Player;
            masked.SetEnemyOutside(outside);
            masked.SetMaskType(s.MaskTypeId);

            Plugin.Log.LogInfo("Mask trap: player " + id + " is taken over by the mask; a Masked enemy bursts out of the cocoon at "
                + spot.ToString("F1") + " (mask type " + s.MaskTypeId + ").");
            // Broadcasts to clients and also calls Cocoon.MaskDeath directly on the server, and
            // only then starts waiting for the death.
            SendSpring(id);
            Cocoon.MaskDeath(id);
            CocoonRunner.Run(Finish(masked, s.Player, s.MaskTypeId, outside, no.NetworkObjectId));
            return true;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Mask trap failed: " + e.Message); return false; }
    }

    private static void SendSpring(int id)
    {
        NetworkManager nm = NetworkManager.Singleton;
        // The id is sent as a single byte, so only ids 0 to 255 arrive unchanged; for example, 256
        // becomes 0.
        using (FastBufferWriter w = new FastBufferWriter(2, Allocator.Temp, -1))
        { w.WriteByteSafe((byte)id); nm.CustomMessagingManager.SendNamedMessageToAll(SpringName, w, NetworkDelivery.ReliableSequenced); }
    }

    internal static void OnSpring(ulong sender, FastBufferReader reader)
    {
        // Reads the one byte written by SendSpring.
        try { reader.ReadByteSafe(out byte id); Cocoon.MaskDeath(id); }
        catch (System.Exception e) { Plugin.Log.LogError("Mask spring message failed: " + e); }
    }

    // Client side: wait until the Masked enemy has spawned here and the victim is dead
    // (with a body, or after 3 s without one), then mimic.
    internal static void OnMimic(ulong sender, FastBufferReader reader)
    {
        try
        {
            // The read order must match Finish's write order: ulong, byte, int, bool.
            reader.ReadValueSafe(out ulong netId);
            reader.ReadByteSafe(out byte vid);
            reader.ReadValueSafe(out int mt);
            reader.ReadValueSafe(out bool outside);
            CocoonRunner.Run(ClientApply(netId, vid, mt, outside));
        }
        catch (System.Exception e) { Plugin.Log.LogError("Mask mimic message failed: " + e); }
    }

    private static IEnumerator ClientApply(ulong netId, int vid, int maskType, bool outside)
    {
        StartOfRound r = StartOfRound.Instance;
        // Stops quietly if the victim index does not name a player slot on this game.
        if (r == null || vid < 0 || vid >= r.allPlayerScripts.Length) yield break;
        PlayerControllerB v = r.allPlayerScripts[vid];
        NetworkObject no = null;
        float t0 = Time.time;
        // Polls every frame for up to 20 s. It stops once the enemy has spawned locally, the
        // victim is dead, and either the body exists or 3 s have passed.
        while (Time.time - t0 < 20f)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(netId, out no)
                && v != null && v.isPlayerDead && (v.deadBody != null || Time.time - t0 > 3f))
                break;
            // Clears a lookup that succeeded before the victim died, so a timeout is never taken
            // for success.
            no = null;
            yield return null;
        }
        if (no == null)
        {
            Plugin.Log.LogWarning("Mask mimic: the Masked enemy or the body never arrived on this game.");
            yield break;
        }
        // If the object has no MaskedPlayerEnemy, ApplyMimic gets null and returns without doing
        // anything.
        ApplyMimic(no.GetComponent<MaskedPlayerEnemy>(), v, maskType, outside);
    }

    /// <summary>
    /// Used by both the server and clients. It also points redirectToEnemy at the enemy, hides the
    /// body and refreshes the enemy's visibility.
    /// </summary>
    private static void ApplyMimic(MaskedPlayerEnemy m, PlayerControllerB v, int maskType, bool outside)
    {
        try
        {
            if (m == null || v == null) return;
            m.mimickingPlayer = v;
            m.SetSuit(v.currentSuitID);
            m.SetEnemyOutside(outside);
            m.SetMaskType(maskType);
            v.redirectToEnemy = m;
            // The body is hidden only if it exists; it may be missing after the 3 s grace period.
            if (v.deadBody != null) v.deadBody.DeactivateBody(false);
            m.SetVisibilityOfMaskedEnemy();
            Plugin.Log.LogInfo("Mask trap: the Masked now stands in for player " + v.playerClientId + " on this game.");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Mask mimic setup failed: " + e.Message); }
    }

    // Server only: wait up to 10 s for the victim to be dead (and up to 3 s for the body),
    // apply the mimic here, then send the client message.
    private static IEnumerator Finish(MaskedPlayerEnemy m, PlayerControllerB victim, int maskType, bool outside, ulong netId)
    {
        // Keeps waiting while under 10 s and the victim is null, alive, or still without a body
        // before 3 s. If death is at 1 s and the body appears at 1.5 s, the loop ends at 1.5 s.
        // With no body, it ends at 3 s. After 10 s the mimic is applied even if the victim is
        // still alive.
        float t0 = Time.time;
        while (Time.time - t0 < 10f && (victim == null || !victim.isPlayerDead
            || (victim.deadBody == null && Time.time - t0 < 3f)))
            yield return null;
        ApplyMimic(m, victim, maskType, outside);
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || victim == null) yield break;
            // The payload is 14 bytes (8 + 1 + 4 + 1), which fits the 32-byte buffer. The client
            // id is cast to a byte like the spring id.
            using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp, -1))
            {
                w.WriteValueSafe(in netId);
                w.WriteByteSafe((byte)victim.playerClientId);
                w.WriteValueSafe(in maskType);
                w.WriteValueSafe(in outside);
                nm.CustomMessagingManager.SendNamedMessageToAll(MimicName, w, NetworkDelivery.ReliableSequenced);
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Mask mimic message failed: " + e.Message); }
    }
}

// Finds a haunted mask last held by the victim that is attaching or clamped to their head.
// Detect reports its mask type; Run cancels the takeover on this game and unclamps the mask.
internal static class MaskCancel
{
    /// <summary>
    /// Resolved once by type name. If the type is missing, all these fields stay null and both
    /// methods do nothing.
    /// </summary>
    private static readonly System.Type MaskType = AccessTools.TypeByName("HauntedMaskItem");
    private static readonly FieldInfo HeldBy = MaskType != null ? AccessTools.Field(MaskType, "previousPlayerHeldBy") : null;
    private static readonly FieldInfo Attaching = MaskType != null ? AccessTools.Field(MaskType, "attaching") : null;
    private static readonly FieldInfo Clamped = MaskType != null ? AccessTools.Field(MaskType, "clampedToHead") : null;
    private static readonly FieldInfo HeadMask = MaskType != null ? AccessTools.Field(MaskType, "currentHeadMask") : null;
    private static readonly MethodInfo Cancel = MaskType != null ? AccessTools.Method(MaskType, "CancelAttachToPlayerOnLocalClient") : null;
    private static readonly FieldInfo TypeId = MaskType != null ? AccessTools.Field(MaskType, "maskTypeId") : null;

    /// <summary>
    /// Returns true at the first mask last held by the victim that is attaching, clamped, or
    /// holding a head mask transform. In every other case, including when an exception is caught
    /// and ignored, it returns false with typeId 0.
    /// </summary>
    internal static bool Detect(PlayerControllerB victim, out int typeId)
    {
        typeId = 0;
        try
        {
            if (MaskType == null || HeldBy == null || victim == null) return false;
            foreach (Object o in Object.FindObjectsOfType(MaskType))
            {
                // Compares references, so only the victim's own player object matches.
                if (o == null || HeldBy.GetValue(o) != (object)victim) continue;
                bool busy = (Attaching != null && (bool)Attaching.GetValue(o))
                    || (Clamped != null && (bool)Clamped.GetValue(o))
                    || (HeadMask != null && HeadMask.GetValue(o) as Transform != null);
                if (busy)
                {
                    if (TypeId != null) typeId = (int)TypeId.GetValue(o);
                    return true;
                }
            }
        }
        catch (System.Exception) { }
        return false;
    }

    /// <summary>
    /// Unlike Detect, this handles every matching mask. It invokes the cancel method and then
    /// forces clampedToHead to false as well.
    /// </summary>
    internal static void Run(PlayerControllerB victim)
    {
        try
        {
            if (MaskType == null || HeldBy == null || Cancel == null || victim == null) return;
            foreach (Object o in Object.FindObjectsOfType(MaskType))
            {
                if (o == null || HeldBy.GetValue(o) != (object)victim) continue;
                bool busy = (Attaching != null && (bool)Attaching.GetValue(o))
                    || (Clamped != null && (bool)Clamped.GetValue(o))
                    || (HeadMask != null && HeadMask.GetValue(o) as Transform != null);
                if (busy)
                {
                    Cancel.Invoke(o, null);
                    if (Clamped != null) Clamped.SetValue(o, false);
                    Plugin.Log.LogInfo("Player " + victim.playerClientId + " was wrapped while a mask was taking them over: the takeover is cancelled and the mask comes off.");
                }
            }
        }
        catch (System.Exception e) { Plugin.Dbg("Mask cancel failed: " + e.Message); }
    }
}
