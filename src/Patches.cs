using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon;

// A jumping spider is not left to the game's AI: DoAIInterval is skipped for it.
[HarmonyPatch(typeof(SandSpiderAI), "DoAIInterval")]
internal static class JumperNoAiPatch
{
    /// <summary>
    /// Returning false from a Harmony prefix skips the original, so DoAIInterval still runs for
    /// every spider that Jumper.Is rejects.
    /// </summary>
    private static bool Prefix(SandSpiderAI __instance) => !Jumper.Is(__instance);
}

// Once the game has run its own Update, a jumping spider is driven by our own code.
[HarmonyPatch(typeof(SandSpiderAI), "Update")]
internal static class JumperDrivePatch
{
    private static void Postfix(SandSpiderAI __instance)
    {
        try
        {
            // This runs every frame, so an error here is caught and logged rather than escaping
            // the game's Update, and a lasting failure logs once per frame.
            if (Jumper.Is(__instance)) Jumper.Drive(__instance);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Jumping spider drive failed: " + e.Message); }
    }
}

// When the ship is reset, the record of abandoned cocoons is cleared and the jumping spiders end.
[HarmonyPatch(typeof(StartOfRound), "ResetShip")]
internal static class AbandonedResetPatch
{
    private static void Postfix()
    {
        AbandonedCocoons.ResetRecord();
        Jumper.RoundOver();
    }
}

// A corpse of our own that a spider carries at its mouth. The host decides each step and sends it
// to everyone with a named message; every copy then applies it the same way.
internal static class MaskCorpse
{
    internal const string Name = "HungToDry.MaskCorpse";

    /// <summary>
    /// Keyed by the spider's NetworkObjectId. Apply destroys any earlier corpse before it makes a
    /// new one, so a spider has at most one.
    /// </summary>
    private static readonly Dictionary<ulong, DeadBodyInfo> Corpses = new Dictionary<ulong, DeadBodyInfo>();

    /// <summary>
    /// The Time.time at which each spider's corpse was fused. Applying kind 0 or 1 clears it.
    /// </summary>
    private static readonly Dictionary<ulong, float> Locked = new Dictionary<ulong, float>();

    // The spiders whose lid is still held, and since when.
    private static readonly Dictionary<ulong, float> LidHold = new Dictionary<ulong, float>();

    // The spiders whose lid has been let go while the pull is still underway, and since when.
    private static readonly Dictionary<ulong, float> LidLate = new Dictionary<ulong, float>();

    /// <summary>When a spider's corpse was fused to its mouth, or minus one if it never has been.</summary>
    internal static float LockedAt(ulong id) { return Locked.TryGetValue(id, out var t) ? t : -1f; }

    /// <summary>
    /// Marks a spider's corpse as fused to its mouth now, without waiting for it to come close enough.
    /// </summary>
    internal static float ForceLock(ulong id)
    {
        if (Corpses.TryGetValue(id, out var b) && b != null) b.matchPositionExactly = true;
        Locked[id] = Time.time;
        return Time.time;
    }

    /// <summary>
    /// A hold counts for only 20 seconds after kind 1. Stale entries stay in the map but read as
    /// not held.
    /// </summary>
    internal static bool LidHeld(ulong id) => LidHold.TryGetValue(id, out var t) && Time.time - t < 20f;

    /// <summary>
    /// How far ahead the lid should be pushed just now, in metres, for a spider whose lid was let go
    /// during the last twenty seconds.
    /// </summary>
    internal static float LidOffset(ulong id, float max, float start)
    {
        // Inside the window the offset is max - start - 0.05, clamped to 0..1.1, with no easing
        // over time. For example, max 1.5 and start 0.2 give 1.1, and max 0.5 and start 0.3 give
        // 0.15.
        if (!LidLate.TryGetValue(id, out var t) || Time.time - t > 20f) return 0f;
        return Mathf.Clamp(max - start - 0.05f, 0f, 1.1f);
    }

    // ===================== spreading it to the others =====================

    /// <summary>Host only: the whole of a tug, in one message, with its start time decided here once.</summary>
    internal static void GrabStart(SandSpiderAI s, ulong masked, Vector3 dir, float y, float d0)
    {
        var nm = Unity.Netcode.NetworkManager.Singleton;
        // Server time gives every peer the same instant to measure the tug's progress against.
        float t0 = nm != null ? (float)nm.ServerTime.Time : Time.time;
        // The height rides in y. TugMove rebuilds the direction from x and z alone and normalises
        // it, so (3, y, 4) becomes (0.6, 0, 0.8).
        var packed = new Vector3(dir.x, y, dir.z);
        Send(s, packed, d0, 4, masked, t0);
        // OnMessage drops messages on the server, so without this call the host would never apply
        // its own step.
        Apply(s.NetworkObjectId, packed, d0, 4, masked, t0);
    }

    /// <summary>Host only: a carried body has reached its mouth and is to be made a corpse there.</summary>
    internal static void Start(SandSpiderAI s, Vector3 at, float yaw)
    {
        Send(s, at, yaw, 1);
        Apply(s.NetworkObjectId, at, yaw, 1);
    }

    internal static void Stop(SandSpiderAI s)
    {
        // Kind 0 destroys the spider's corpse and clears its lock. The position and yaw are not
        // read.
        Send(s, default, 0f, 0);
        Apply(s.NetworkObjectId, default, 0f, 0);
    }

    /// <summary>Host only. Let the lid go and start the period in which the late lid applies.</summary>
    internal static void ReleaseLid(SandSpiderAI s)
    {
        Send(s, default, 0f, 2);
        Apply(s.NetworkObjectId, default, 0f, 2);
    }

    /// <summary>Host only. The pull is over: the late lid ends and the hold is released.</summary>
    internal static void LidDone(SandSpiderAI s)
    {
        Send(s, default, 0f, 3);
        Apply(s.NetworkObjectId, default, 0f, 3);
    }

    // 0 stop, 1 start, 2 let the lid go, 3 the pull is over, 4 the whole grab.
    private static void Send(SandSpiderAI s, Vector3 at, float yaw, byte kind, ulong extra = 0, float t0 = 0f)
    {
        try
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
            // The payload is 8+12+4+1+8+4 = 37 bytes, which fits in 56. OnMessage must read the
            // fields in exactly this order.
            using (var writer = new Unity.Netcode.FastBufferWriter(56, Unity.Collections.Allocator.Temp))
            {
                ulong id = s.NetworkObjectId;
                writer.WriteValueSafe(in id);
                writer.WriteValueSafe(in at);
                writer.WriteValueSafe(in yaw);
                writer.WriteValueSafe(in kind);
                writer.WriteValueSafe(in extra);
                writer.WriteValueSafe(in t0);
                // Sequenced delivery keeps the kinds in the order they were sent, so a 2 never
                // arrives after its 3.
                nm.CustomMessagingManager.SendNamedMessageToAll(Name, writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Mask corpse: could not send: " + e.Message); }
    }

    internal static void OnMessage(ulong sender, Unity.Netcode.FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out Vector3 at);
            reader.ReadValueSafe(out float yaw);
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out ulong extra);
            reader.ReadValueSafe(out float t0);
            // The host applied its own when it sent.
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm != null && nm.IsServer) return;
            Apply(id, at, yaw, kind, extra, t0);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Mask corpse: message failed: " + e.Message); }
    }

    private static void Apply(ulong id, Vector3 at, float yaw, byte kind, ulong extra = 0, float t0 = 0f)
    {
        try
        {
            // The grab returns early and leaves the corpse and lock maps untouched.
            if (kind == 4) // the whole grab, from the host's instant
            {
                TrapdoorGrip.MaskHoldStart(id, extra);
                CocoonRunner.Run(TugMove(id, extra, at, yaw, t0));
                return;
            }
            if (kind == 1) TrapdoorGrip.MaskHoldCorpse(id);
            if (kind == 2) // let the lid go
            {
                LidHold.Remove(id);
                LidLate[id] = Time.time;
                return;
            }
            if (kind == 3) // the pull is over
            {
                LidLate.Remove(id);
                TrapdoorGrip.MaskHoldEnd(id);
                return;
            }
            if (kind == 1) LidHold[id] = Time.time;

            // Only kinds 0 and 1 (or an unknown kind) reach this point.
            var sp = Find(id);
            if (Corpses.TryGetValue(id, out var had))
            {
                if (had != null) UnityEngine.Object.Destroy(had.gameObject);
                Corpses.Remove(id);
            }
            Locked.Remove(id);
            // Every kind except 1 ends here, leaving the spider with no corpse.
            if (kind != 1) return;

            var round = StartOfRound.Instance;
            if (sp == null || round == null || round.playerRagdolls == null || round.playerRagdolls.Count == 0) return;

            // The corpse is raised 0.2 m above the given point and turned only about the vertical
            // axis.
            var obj = UnityEngine.Object.Instantiate(round.playerRagdolls[0], at + Vector3.up * 0.2f, Quaternion.Euler(0f, yaw, 0f));
            var body = obj.GetComponent<DeadBodyInfo>();
            if (body == null) { UnityEngine.Object.Destroy(obj); return; }

            body.playerObjectId = 0;
            body.canBeGrabbedBackByPlayers = false;
            var scan = obj.GetComponentInChildren<ScanNodeProperties>();
            if (scan != null) scan.gameObject.SetActive(false);
            Corpses[id] = body;

            // Hung from the spider's mouth by one limb, free to settle until it is close enough.
            body.attachedLimb = body.bodyParts[6];
            body.attachedTo = sp.mouthTarget;
            // Left loose so it can settle. Keep fuses it once the limb is within 0.7 m of the
            // mouth.
            body.matchPositionExactly = false;

            Trapdoor.NoCollide(body);
            // Keep owns the corpse from here and destroys it after about ten seconds.
            CocoonRunner.Run(Keep(id, body, sp));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Mask corpse failed: " + e.Message); }
    }

    // Swings the grabbed masked enemy round from where it was caught to the front of the spider's
    // mouth. Everything is worked out from the host's start time, so every copy does the same.
    private static IEnumerator TugMove(ulong spiderId, ulong maskedId, Vector3 packed, float d0, float t0)
    {
        SandSpiderAI sp = null;
        MaskedPlayerEnemy masked = null;
        // A client can get the message before either object has spawned locally, so this waits up
        // to 3 s of local time, then gives up silently.
        float giveUp = Time.time + 3f;
        while (Time.time < giveUp && (sp == null || masked == null))
        {
            sp = Find(spiderId);
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(maskedId, out var o) && o != null) masked = o.GetComponent<MaskedPlayerEnemy>();
            // The loop yields only while something is still missing, so when both are found the
            // tug starts in the same frame.
            if (sp == null || masked == null) yield return null;
        }
        if (sp == null || masked == null) yield break;
        try
        {
            // With the agent no longer driving the transform, the positions set below are not
            // overwritten.
            if (masked.agent != null) { masked.agent.isStopped = true; masked.agent.updatePosition = false; masked.agent.updateRotation = false; masked.agent.velocity = Vector3.zero; }
            masked.enabled = false;
            if (masked.creatureAnimator != null) masked.creatureAnimator.SetBool("Running", true);
        }
        catch (Exception) { }
        var dir = new Vector3(packed.x, 0f, packed.z).normalized;
        float y = packed.y;
        while (masked != null && sp != null)
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            float t = nm != null ? (float)nm.ServerTime.Time - t0 : 0f;
            // The swing finishes at 2.4 s (u = 1). For the remaining 0.6 s it holds at the front,
            // then the coroutine ends.
            if (t > 3f) yield break;
            float u = Mathf.Clamp01(t / 2.4f);
            // This is a smoothstep. u = 0.25 gives 0.156, and u = 0.5 gives 0.5.
            float smooth = u * u * (3f - 2f * u);
            var center = sp.transform.position;
            // The catch point is kept relative to the spider's current centre, so it follows the
            // spider as it moves.
            var end = new Vector3(center.x, y, center.z) + dir * d0;
            // The body swings round from where it was to the front of the mouth.
            var front = FaceFront(sp, y);
            var toEnd = end - center; toEnd.y = 0f;
            var toFront = front - center; toFront.y = 0f;
            float a0 = Mathf.Atan2(toEnd.x, toEnd.z) * Mathf.Rad2Deg;
            float a1 = Mathf.Atan2(toFront.x, toFront.z) * Mathf.Rad2Deg;
            // DeltaAngle takes the shorter way round. From 170 to -170 it turns 20 degrees, not
            // 340.
            float azi = a0 + Mathf.DeltaAngle(a0, a1) * smooth;
            // Its distance eases between the two, with a wobble that dies away as it arrives.
            float dist = Mathf.Lerp(Mathf.Max(0.9f, toEnd.magnitude), Mathf.Max(0.9f, toFront.magnitude), smooth) + 0.4f * Mathf.Sin(t * 9f + 1.2f) * (1f - u);
            var dn = new Vector3(Mathf.Sin(azi * Mathf.Deg2Rad), 0f, Mathf.Cos(azi * Mathf.Deg2Rad));
            // The wobble can pull dist under 0.9, so this 0.8 m floor keeps the body out of the
            // spider.
            masked.transform.position = new Vector3(center.x, y, center.z) + dn * Mathf.Max(0.8f, dist);
            masked.transform.rotation = Quaternion.LookRotation(dn, Vector3.up);
            yield return null;
        }
    }

    // A point just out in front of the spider's mouth, at the given height.
    private static Vector3 FaceFront(SandSpiderAI s, float y)
    {
        // Scaled with the spider's size.
        float sc = Mathf.Clamp(s.transform.localScale.x, 0.3f, 2f);
        var fwd = s.meshContainer != null ? s.meshContainer.forward : s.transform.forward;
        fwd.y = 0;
        // A near-vertical forward would normalise badly, so world forward is used instead.
        fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
        // The point is 0.8 m times the scale past the mouth. Without a mouthTarget the mouth is
        // taken as 1 m times the scale ahead, so at scale 1 the point is 1.8 m out.
        var mouth = (s.mouthTarget != null ? s.mouthTarget.position : s.transform.position + fwd * 1f * sc) + fwd * 0.8f * sc;
        return new Vector3(mouth.x, y, mouth.z);
    }

    private static SandSpiderAI Find(ulong id)
    {
        var nm = Unity.Netcode.NetworkManager.Singleton;
        if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) || no == null) return null;
        return no.GetComponentInChildren<SandSpiderAI>();
    }

    // Keeps the corpse from colliding and fuses it to the mouth once it is close, for ten seconds;
    // then, if it is still the spider's corpse, it is destroyed.
    private static IEnumerator Keep(ulong id, DeadBodyInfo b, SandSpiderAI ownSpider)
    {
        // 200 steps of at least 0.05 s each come to about ten seconds. The loop ends early if the
        // body is destroyed.
        for (int i = 0; i < 200 && b != null; i++)
        {
            // NoCollide runs every third step, roughly every 0.15 s.
            if (i % 3 == 0) Trapdoor.NoCollide(b);
            // Only once it is on the mouth, so it settles onto it.
            if (!Locked.ContainsKey(id) && ownSpider != null && ownSpider.mouthTarget != null && b.attachedLimb != null && Vector3.Distance(b.attachedLimb.position, ownSpider.mouthTarget.position) < 0.7f)
            {
                b.matchPositionExactly = true;
                Locked[id] = Time.time;
            }
            yield return new WaitForSeconds(0.05f);
        }
        // The body is destroyed only if it is still the registered corpse, so a newer corpse made
        // by Apply is left in place.
        if (b != null && (!Corpses.TryGetValue(id, out var cur) || cur == b)) { UnityEngine.Object.Destroy(b.gameObject); Corpses.Remove(id); }
    }
}
