/*
 * Adds extra rolls to a body the spider wraps, and includes two more per-frame patches. When the
 * spider's wrap RPC runs, a coroutine starts for that spider. It watches how the spider's mouth
 * target turns while a body is held, sums that rolling to find an axis, and detects when the
 * animation stops turning. It then eases an extra angle up to WrapExtraRolls full turns by the 4 s
 * mark. The body's LateUpdate postfix adds that angle to the attached limb. State is shared
 * through two dictionaries and removed when the coroutine ends. The file also eases a non-owner
 * spider's synced position, and stops a web's stuck sound when nobody is caught in the web.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon
{
    /// <summary>Adds extra full rolls onto the wrap rotation of a body held by the spider.</summary>
    internal static class WrapSpin
    {
        /// <summary>
        /// T0 is when tracking starts, and Last holds the previous mouth rotation, valid once Have
        /// is set. Sum is the axis-weighted total of rolling, and Axis is the chosen roll axis.
        /// StillFor is how long the turning has been slow, Extra is the current added angle, and
        /// TStop is when the rolling stopped, with -1 meaning not yet.
        /// </summary>
        private sealed class St
        {
            public SandSpiderAI S;
            public DeadBodyInfo Body;
            public float T0;
            public Quaternion Last;
            public bool Have;
            public Vector3 Sum;
            public Vector3 Axis;
            public float StillFor;
            public float Extra;
            public float TStop = -1f;
        }

        /// <summary>
        /// BySpider stops a second coroutine from starting for the same spider, and ByBody lets
        /// Apply find the state from the body alone.
        /// </summary>
        private static readonly Dictionary<int, St> BySpider = new Dictionary<int, St>();
        private static readonly Dictionary<DeadBodyInfo, St> ByBody = new Dictionary<DeadBodyInfo, St>();
        private static readonly FieldInfo Held = AccessTools.Field(typeof(SandSpiderAI), "currentlyHeldBody");

        internal static void Begin(SandSpiderAI s)
        {
            // WrapExtraRolls of 0.01 or less turns the effect off.
            if (s == null || Plugin.WrapExtraRolls.Value <= 0.01f) return;
            int id = s.GetInstanceID();
            if (BySpider.ContainsKey(id)) return;
            CocoonRunner.Run(Drive(s, id));
        }

        private static IEnumerator Drive(SandSpiderAI s, int id)
        {
            var st = new St { S = s };
            BySpider[id] = st;

            float wait = 0f;
            // Waits up to 3 s for the spider to hold a body. T0 is then set either from the pickup
            // or from the end of the wait.
            while (s != null && Held.GetValue(s) == null && wait < 3f) { wait += Time.deltaTime; yield return null; }
            st.T0 = Time.time;

            // Runs for at most 4.3 s after T0. It ends early if the spider is gone or dead, the
            // body is dropped, or the mouth target is missing.
            while (s != null && !s.isEnemyDead && (Time.time - st.T0) < 4.3f)
            {
                var body = Held.GetValue(s) as DeadBodyInfo;
                var mt = s.mouthTarget;
                if (body == null || mt == null) break;
                // If the held body changes, the body key is moved so Apply follows the new body.
                if (st.Body != body)
                {
                    if (st.Body != null) ByBody.Remove(st.Body);
                    st.Body = body;
                    ByBody[body] = st;
                }

                float t = Time.time - st.T0;
                float dt = Mathf.Max(Time.deltaTime, 0.001f);

                if (st.Have)
                {
                    Quaternion d = mt.rotation * Quaternion.Inverse(st.Last);
                    d.ToAngleAxis(out float ang, out Vector3 axis);
                    // Angles over 180 are made negative, so a small backward turn reads as -10
                    // degrees rather than 350.
                    if (ang > 180f) ang -= 360f;
                    float rate = Mathf.Abs(ang) / dt;     // deg/s

                    // Only turns larger than 0.3 degrees in the first 2.6 s add to Sum, weighted
                    // by angle so the main roll axis dominates.
                    if (t < 2.6f && Mathf.Abs(ang) > 0.3f) st.Sum += axis * ang;

                    // After 0.8 s, if turning stays below 8 degrees per second for more than 0.25
                    // s, TStop is set to when that slow spell began.
                    if (st.TStop < 0f && t > 0.8f)
                    {
                        if (rate < 8f)
                        {
                            st.StillFor += dt;
                            if (st.StillFor > 0.25f) st.TStop = (t - 0.25f);
                        }
                        else st.StillFor = 0f;
                    }
                }
                st.Last = mt.rotation; st.Have = true;

                // If no stop has been found by 2.4 s, the stop is taken to be now.
                if (st.TStop < 0f && t > 2.4f) st.TStop = t;     // give up waiting for the stop

                // Between TStop and 4 s, Extra eases up. From 4 s on, it returns to 0.
                if (st.TStop >= 0f && t < 4f)
                {
                    // Smoothstep over a window of at least 0.3 s. With TStop 2.0 and t 3.0, f =
                    // 0.5, which stays 0.5 after easing, so 2 extra rolls give 360 degrees.
                    float f = Mathf.Clamp01((t - st.TStop) / Mathf.Max(0.3f, 4f - st.TStop));
                    f = f * f * (3f - 2f * f);
                    st.Extra = 360f * Plugin.WrapExtraRolls.Value * f;
                    if (st.Axis == Vector3.zero)
                    {
                        // The axis is chosen only once: the direction of Sum, or the mouth
                        // target's up vector if Sum is near zero.
                        st.Axis = st.Sum.sqrMagnitude > 0.01f ? st.Sum.normalized : mt.up;
                        Plugin.Log.LogInfo($"Wrap spin: the animation stopped rolling at {st.TStop:0.0} s; adding " +
                                           $"{Plugin.WrapExtraRolls.Value:0.#} extra rolls round {st.Axis:0.00}.");
                    }
                }
                else if (t >= 4f) st.Extra = 0f;

                yield return null;
            }

            // Removing both entries lets the same spider start again on a later wrap.
            if (st.Body != null) ByBody.Remove(st.Body);
            BySpider.Remove(id);
        }

        /// <summary>
        /// The limb is rotated to the attachedTo rotation, turned further by Extra about Axis. This
        /// runs after the body's own LateUpdate and replaces the rotation set there.
        /// </summary>
        internal static void Apply(DeadBodyInfo body)
        {
            // Returns early when no body is being spun.
            if (ByBody.Count == 0) return;
            if (!ByBody.TryGetValue(body, out St st) || st.Extra <= 0.01f || st.Axis == Vector3.zero) return;
            var limb = body.attachedLimb;
            if (limb == null || body.attachedTo == null) return;
            var q = Quaternion.AngleAxis(st.Extra, st.Axis) * body.attachedTo.rotation;
            limb.rotation = q;
            limb.transform.rotation = q;
        }
    }

    [HarmonyPatch(typeof(DeadBodyInfo), "LateUpdate")]
    internal static class WrapSpinPatch
    {
        private static void Postfix(DeadBodyInfo __instance)
        {
            try { WrapSpin.Apply(__instance); } catch (System.Exception) { }
        }
    }

    [HarmonyPatch(typeof(SandSpiderAI), "SpiderTurnBodyIntoWebClientRpc")]
    internal static class WrapSpinStartPatch
    {
        private static void Postfix(SandSpiderAI __instance)
        {
            try { WrapSpin.Begin(__instance); } catch (System.Exception) { }
        }
    }

    /// <summary>On a joining client the spider's position arrives as sparse RPCs; this eases between
    /// them client-side (render only — host logic/AI are untouched).</summary>
    internal static class JoinerSmooth
    {
        /// <summary>
        /// Received is the last synced position, Smoothed is the eased position, Vel is
        /// SmoothDamp's velocity, and Has marks the state as seeded.
        /// </summary>
        internal sealed class JS
        {
            public Vector3 Received, Smoothed, Vel;
            public bool Has;
        }

        internal static readonly ConditionalWeakTable<SandSpiderAI, JS> Table = new ConditionalWeakTable<SandSpiderAI, JS>();
        private static bool logged;

        internal static void Received(SandSpiderAI s)
        {
            if (s == null || s.IsOwner || !Plugin.SmoothJoinerSpider.Value) return;
            var js = Table.GetValue(s, _ => new JS());
            js.Received = s.meshContainerServerPosition;
            // The first sync starts easing from where the mesh is now, not from the new point.
            if (!js.Has) { js.Smoothed = s.meshContainer != null ? s.meshContainer.position : js.Received; js.Has = true; }
        }

        internal static void Before(SandSpiderAI s)
        {
            if (s == null || s.IsOwner || s.isEnemyDead || !Plugin.SmoothJoinerSpider.Value) return;
            if (!Table.TryGetValue(s, out JS js) || !js.Has) return;
            // A gap over 6 m snaps straight to the new point. Smaller gaps ease toward it over
            // about 0.2 s.
            if (Vector3.Distance(js.Smoothed, js.Received) > 6f) { js.Smoothed = js.Received; js.Vel = Vector3.zero; }
            else js.Smoothed = Vector3.SmoothDamp(js.Smoothed, js.Received, ref js.Vel, 0.2f);
            // This is written before the original LateUpdate runs on this non-owner spider.
            s.meshContainerServerPosition = js.Smoothed;
            if (!logged) { logged = true; Plugin.Log.LogInfo("Joiner spider smoothing is active on this game."); }
        }
    }

    [HarmonyPatch(typeof(SandSpiderAI), "SyncMeshContainerPositionClientRpc")]
    internal static class JoinerSmoothReceivePatch
    {
        private static void Postfix(SandSpiderAI __instance)
        {
            try { JoinerSmooth.Received(__instance); } catch (System.Exception) { }
        }
    }

    [HarmonyPatch(typeof(SandSpiderAI), "LateUpdate")]
    internal static class JoinerSmoothFramePatch
    {
        private static void Prefix(SandSpiderAI __instance)
        {
            try { JoinerSmooth.Before(__instance); } catch (System.Exception) { }
        }
    }

    /// <summary>Stops the web's stuck sound when it keeps looping although no living,
    /// uncocooned player is inside the web.</summary>
    [HarmonyPatch(typeof(SandSpiderWebTrap), "Update")]
    internal static class WebLoopWatchdogPatch
    {
        /// <summary>
        /// Slot 0 is when the loop was first seen playing, with 0 meaning not playing. Slot 1 is
        /// the time of the next check.
        /// </summary>
        private static readonly ConditionalWeakTable<SandSpiderWebTrap, float[]> State =
            new ConditionalWeakTable<SandSpiderWebTrap, float[]>();

        private static void Postfix(SandSpiderWebTrap __instance)
        {
            try
            {
                var a = __instance.webAudio;
                if (a == null) return;
                float[] t = State.GetValue(__instance, _ => new float[2]);
                if (!a.isPlaying) { t[0] = 0f; return; }

                if (t[0] <= 0f)
                {
                    // the loop started: give the game a grace period to settle the usual way first
                    t[0] = Time.time;
                    // The first check comes 0.75 s after the loop starts. After that, checks run
                    // every 0.25 s.
                    t[1] = Time.time + 0.75f;
                    return;
                }
                if (Time.time < t[1]) return;
                t[1] = Time.time + 0.25f;

                // is any living player standing in this web?
                var col = __instance.GetComponent<Collider>();
                var round = StartOfRound.Instance;
                bool held = false;
                if (col != null && round != null)
                    foreach (var p in round.allPlayerScripts)
                    {
                        // Players who are not controlled, dead, without a controller or cocooned
                        // do not count. Overlap is a test of the web's bounds against each
                        // player's controller bounds.
                        if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.thisController == null) continue;
                        if (Cocoon.IsCocooned(p)) continue;
                        if (col.bounds.Intersects(p.thisController.bounds)) { held = true; break; }
                    }

                if (!held)
                {
                    a.Stop();
                    // Resetting slot 0 means that if the sound plays again, it gets a fresh grace
                    // period.
                    t[0] = 0f;
                    Plugin.Dbg("Web stuck-sound was still looping with nobody in the web: stopped it.");
                }
            }
            catch (System.Exception) { }
        }
    }
}
