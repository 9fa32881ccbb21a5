/*
 * A Harmony postfix on SandSpiderAI.Update that turns down each spider's footstep audio. The first
 * time a spider's search completes, it collects AudioSources whose field name or GameObject name
 * contains "foot" or "step". It records each source's original volume and min and max distance in
 * parallel lists, and adds each source to Handled for IsHandled. On every Update it recomputes the
 * values from those originals, so repeated scaling never compounds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon {
    [HarmonyPatch(typeof(SandSpiderAI), "Update")]
    internal static class SpiderQuietStepsPatch {
        /// <summary>
        /// Entries are weakly tied to the spider and can be released once the spider itself is
        /// collected.
        /// </summary>
        static readonly ConditionalWeakTable<SandSpiderAI, Found> Table = new ConditionalWeakTable<SandSpiderAI, Found>();
        /// <summary>
        /// This set is shared across all spiders; nothing here removes sources from it.
        /// </summary>
        static readonly HashSet<AudioSource> Handled = new HashSet<AudioSource>();

        sealed class Found {
            /// <summary>
            /// The four lists share an index: entry i of each list belongs to Sources[i].
            /// </summary>
            public List<AudioSource> Sources = new List<AudioSource>();
            public List<float> BaseVolumes = new List<float>();
            public List<float> BaseMax = new List<float>();
            public List<float> BaseMin = new List<float>();
        }

        internal static bool IsHandled(AudioSource src) {
            return src != null && Handled.Contains(src);
        }

        static bool LooksLikeSteps(string n) {
            if (string.IsNullOrEmpty(n)) return false;
            n = n.ToLowerInvariant();
            return n.Contains("foot") || n.Contains("step");
        }

        static void Postfix(SandSpiderAI __instance) {
            try {
                // Sources are searched on each spider's Updates until a search completes. Sources
                // added later are not handled.
                if (!Table.TryGetValue(__instance, out Found found)) {
                    found = new Found();
                    // Prevents a source found by both the field scan and the child scan from being
                    // added twice.
                    HashSet<AudioSource> picked = new HashSet<AudioSource>();
                    foreach (FieldInfo field in typeof(SandSpiderAI).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
                        if (field.FieldType != typeof(AudioSource) || !LooksLikeSteps(field.Name)) continue;
                        AudioSource src = field.GetValue(__instance) as AudioSource;
                        if (src != null && picked.Add(src)) {
                            found.Sources.Add(src);
                            found.BaseVolumes.Add(src.volume);
                            found.BaseMax.Add(src.maxDistance);
                            found.BaseMin.Add(src.minDistance);
                            Handled.Add(src);
                        }
                    }
                    // The search includes inactive children.
                    foreach (AudioSource src in __instance.GetComponentsInChildren<AudioSource>(true)) {
                        if (src != null && LooksLikeSteps(src.gameObject.name) && picked.Add(src)) {
                            found.Sources.Add(src);
                            found.BaseVolumes.Add(src.volume);
                            found.BaseMax.Add(src.maxDistance);
                            found.BaseMin.Add(src.minDistance);
                            Handled.Add(src);
                        }
                    }
                    if (Plugin.DebugLogging.Value) {
                        foreach (AudioSource src in __instance.GetComponentsInChildren<AudioSource>(true)) {
                            Plugin.Verbose("Spider audio source: '" + src.gameObject.name + "' volume=" + src.volume.ToString("0.00") + " min=" + src.minDistance.ToString("0.0") + " max=" + src.maxDistance.ToString("0.0") + " rolloff=" + src.rolloffMode + " spatial=" + src.spatialBlend.ToString("0.0") + " clip=" + (src.clip != null ? src.clip.name : "-") + " quietened=" + picked.Contains(src));
                        }
                    }
                    Plugin.Verbose("Spider footsteps: found " + found.Sources.Count + " audio source(s) to turn down.");
                    Table.Add(__instance, found);
                }
                for (int i = 0; i < found.Sources.Count; i++) {
                    if (found.Sources[i] == null) continue;
                    // Worked example: quiet 0.5, range 0.6 and base max 20 give volume base×0.5
                    // and max 20×0.6×0.5 = 6. A quiet of 0.1 still uses 0.25 for distance, giving
                    // 3.
                    float quiet = Ceiling.StalkQuiet(__instance);
                    found.Sources[i].volume = found.BaseVolumes[i] * quiet;
                    // The setting is clamped to 0.1–1, so range can only shrink.
                    float range = Mathf.Clamp(Plugin.SpiderFootstepRange.Value, 0.1f, 1f);
                    found.Sources[i].maxDistance = found.BaseMax[i] * range * Mathf.Max(quiet, 0.25f);
                    // Keeps minDistance no larger than the reduced maxDistance.
                    found.Sources[i].minDistance = Mathf.Min(found.BaseMin[i], found.Sources[i].maxDistance);
                }
            } catch (Exception) {
            }
        }
    }
}
