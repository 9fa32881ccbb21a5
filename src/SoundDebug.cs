/*
 * Debug logging of every sound while the local player is wrapped. When called, Tick sets Active if
 * debug and verbose logging are on and either the player was cocooned and alive within the last 6
 * s or LogAllSounds is set. While active, every 0.25 s it scans all playing AudioSources, logging
 * a start line for each new instance id and a stop line for ids no longer seen. OneShot logs
 * one-shot plays while Active, at most 15 per one-second window. SpiderStepSoundPatch's prefix
 * passes every one-shot to OneShot and logs up to 30 spider sounds.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SpiderCocoon {
    internal static class SoundDebug {
        internal static bool Active;
        static float next;
        static float windowStart;
        static int windowCount;
        static int suppressed;
        /// <summary>
        /// Starting at -100 keeps Time.time - lastCocoon above 6 at startup, so watching starts
        /// off.
        /// </summary>
        static float lastCocoon = -100f;
        /// <summary>
        /// Maps instance ids to the description logged at start, which is reused for the stop line.
        /// </summary>
        static readonly Dictionary<int, string> Playing = new Dictionary<int, string>();

        static string PathOf(Transform t) {
            string path = t != null ? t.name : "?";
            Transform p = t != null ? t.parent : null;
            // Prepends up to four ancestors, so a source on A/B/C/D/E/F is shown as B/C/D/E/F.
            for (int i = 0; i < 4 && p != null; p = p.parent, i++) {
                path = p.name + "/" + path;
            }
            return path;
        }

        static string Describe(AudioSource src, Vector3 ear, string clipName) {
            string mixer = src.outputAudioMixerGroup != null ? src.outputAudioMixerGroup.name : "-";
            return PathOf(src.transform) + " | clip=" + clipName + " | loop=" + src.loop + " | vol=" + src.volume.ToString("0.00") + " | 3D=" + src.spatialBlend.ToString("0.0") + " | " + Vector3.Distance(src.transform.position, ear).ToString("0.0") + " m away | mixer=" + mixer + (src.mute ? " | MUTED" : "");
        }

        internal static void Tick() {
            try {
                PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (me == null || !Plugin.DebugLogging.Value || !Plugin.VerboseLogs.Value) {
                    Active = false;
                    return;
                }
                if (Cocoon.IsCocooned(me) && !me.isPlayerDead) lastCocoon = Time.time;
                bool wasActive = Active;
                Active = Time.time - lastCocoon < 6f || (Plugin.LogAllSounds != null && Plugin.LogAllSounds.Value);
                if (!Active) {
                    // Clearing this makes the next active period report every current sound as
                    // starting again.
                    if (Playing.Count > 0) Playing.Clear();
                    return;
                }
                if (!wasActive) {
                    Plugin.Log.LogInfo("Sound debug: watching every sound while you are wrapped up (and for 6 s afterwards).");
                }
                if (Time.time < next) return;
                next = Time.time + 0.25f;
                // Distances are measured from the gameplay camera, or from the player's transform
                // if there is no camera.
                Vector3 ear = me.gameplayCamera != null ? me.gameplayCamera.transform.position : me.transform.position;
                HashSet<int> seen = new HashSet<int>();
                foreach (AudioSource src in UnityEngine.Object.FindObjectsOfType<AudioSource>()) {
                    if (src == null || !src.isPlaying) continue;
                    int id = src.GetInstanceID();
                    seen.Add(id);
                    if (!Playing.ContainsKey(id)) {
                        string text = Describe(src, ear, src.clip != null ? src.clip.name : "(one-shot)");
                        Playing[id] = text;
                        Plugin.Log.LogInfo("Sound start: " + text);
                    }
                }
                // Stopped ids are collected first because removing from Playing while looping over
                // it would throw.
                List<int> stopped = null;
                foreach (KeyValuePair<int, string> kv in Playing) {
                    if (seen.Contains(kv.Key)) continue;
                    if (stopped == null) stopped = new List<int>();
                    stopped.Add(kv.Key);
                }
                if (stopped != null) {
                    foreach (int id in stopped) {
                        Plugin.Log.LogInfo("Sound stop: " + Playing[id]);
                        Playing.Remove(id);
                    }
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("Sound debug failed: " + ex.Message);
            }
        }

        internal static void OneShot(AudioSource src, AudioClip clip, float volume) {
            if (!Plugin.VerboseLogs.Value) return;
            try {
                if (!Active) return;
                // The window resets once more than 1 s has passed, and the dropped count is
                // reported then. For example, 20 one-shots within a second log 15, and "5 more" is
                // logged at the next one-shot after the window ends.
                if (Time.time - windowStart > 1f) {
                    windowStart = Time.time;
                    windowCount = 0;
                    if (suppressed > 0) {
                        Plugin.Log.LogInfo("Sound one-shot: " + suppressed + " more in the last second not shown.");
                        suppressed = 0;
                    }
                }
                if (++windowCount > 15) {
                    suppressed++;
                    return;
                }
                // Unlike Tick, this measures from Camera.main and falls back to the source itself,
                // which gives 0 m.
                Vector3 ear = Camera.main != null ? Camera.main.transform.position : src.transform.position;
                Plugin.Log.LogInfo("Sound one-shot: " + Describe(src, ear, clip.name) + " | scale=" + volume.ToString("0.00"));
            } catch (Exception) {
            }
        }
    }

    internal static class SpiderStepSoundPatch {
        static int logged;

        internal static void Prefix(AudioSource __instance, AudioClip clip, ref float volumeScale) {
            try {
                if (clip == null || __instance == null) return;
                SoundDebug.OneShot(__instance, clip, volumeScale);
                string name = clip.name;
                bool stepLike = name.IndexOf("step", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("foot", StringComparison.OrdinalIgnoreCase) >= 0;
                // Non-step clips go on to the spider check only when debug logging is on.
                if (!stepLike && !Plugin.DebugLogging.Value) return;
                if (__instance.GetComponentInParent<SandSpiderAI>() == null) return;
                // logged is static, so the 30-line cap covers the whole session.
                if (Plugin.DebugLogging.Value && Plugin.VerboseLogs.Value && logged < 30) {
                    logged++;
                    Plugin.Dbg("Spider one-shot sound: clip='" + name + "' source='" + __instance.gameObject.name + "' scale=" + volumeScale.ToString("0.00") + " stepLike=" + stepLike);
                }
            } catch (Exception) {
            }
        }
    }
}
