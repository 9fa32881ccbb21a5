/*
 * A debug coroutine that picks the living CentipedeAI nearest the main camera and gathers the
 * effect, animator and audio components beneath it. Then, once per frame for 40 seconds, it logs
 * each component whose state summary differs from the last one logged. It runs through
 * CocoonRunner.Run and stops early if the flea is destroyed, and Path turns each component's
 * position in the hierarchy into a readable string.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SpiderCocoon
{
    // Debug hotkey Numpad 9 in CocoonRunner: find the nearest snare flea and, for 40 seconds,
    // log every particle system / line / trail / animator / audio source in its hierarchy
    // whenever its state changes, together with the flea's behaviour state.
    // The watch tracks whichever flea is nearest when it starts.
    internal static class FleaWatch
    {
        internal static IEnumerator Run()
        {
            Camera cam = Camera.main;
            // Without a main camera the search measures from the world origin.
            Vector3 origin = cam != null ? cam.transform.position : Vector3.zero;
            CentipedeAI best = null;
            // Large starting distance so the first living flea always wins.
            float bestDist = 1e9f;
            foreach (CentipedeAI c in Object.FindObjectsOfType<CentipedeAI>())
            {
                if (c == null || c.isEnemyDead) continue;
                float d = Vector3.Distance(c.transform.position, origin);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            if (best == null)
            {
                Plugin.Log.LogInfo("Flea watch (F5): no snare flea in the level.");
                yield break;
            }
            Plugin.Log.LogInfo("=== Flea watch (F5) started on a flea " + bestDist.ToString("F1") + " m away; 40 s ===");

            List<Component> fxList = new List<Component>();
            // Inactive children are included, so parts that switch on later are watched too and
            // show it through objActive.
            foreach (Component comp in best.GetComponentsInChildren<Component>(true))
            {
                if (comp == null) continue;
                // Visual-effect components are matched by type name, case-insensitively, so any
                // type whose name contains that text is included.
                if (comp is ParticleSystem || comp is LineRenderer || comp is TrailRenderer
                    || comp is Animator || comp is AudioSource
                    || comp.GetType().Name.IndexOf("VisualEffect", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    fxList.Add(comp);
            }
            Component[] fx = fxList.ToArray();
            foreach (Component comp in fx)
                Plugin.Log.LogInfo("Flea part: " + comp.GetType().Name + " at " + Path(comp.transform, best.transform));

            // Last logged state per component; since it starts empty, the first pass logs every
            // component.
            Dictionary<Component, string> last = new Dictionary<Component, string>();
            float end = Time.time + 40f;
            // Unity's null check turns true once the flea is destroyed, which ends the watch
            // early.
            while (Time.time < end && best != null)
            {
                foreach (Component comp in fx)
                {
                    if (comp == null) continue;
                    // A component matches at most one of the type checks below; a component that
                    // matches none, such as a visual-effect part, is reported as present.
                    string state = "";
                    ParticleSystem ps = comp as ParticleSystem;
                    if (ps != null) state = (ps.isPlaying ? "playing" : "stopped")
                            + " particles>0=" + (ps.particleCount > 0) + " objActive=" + ps.gameObject.activeInHierarchy;
                    LineRenderer lr = comp as LineRenderer;
                    if (lr != null) state = "enabled=" + lr.enabled + " objActive=" + lr.gameObject.activeInHierarchy;
                    TrailRenderer tr = comp as TrailRenderer;
                    if (tr != null) state = "emitting=" + tr.emitting + " objActive=" + tr.gameObject.activeInHierarchy;
                    AudioSource src = comp as AudioSource;
                    if (src != null) state = src.isPlaying ? ("playing " + (src.clip != null ? src.clip.name : "?")) : "silent";
                    Animator an = comp as Animator;
                    if (an != null)
                    {
                        AnimatorClipInfo[] clips = an.GetCurrentAnimatorClipInfo(0);
                        // Reports the first clip playing on animator layer 0.
                        state = clips.Length > 0 ? clips[0].clip.name : "none";
                    }
                    if (state.Length == 0) state = "present";
                    string prev;
                    if (!last.TryGetValue(comp, out prev) || prev != state)
                    {
                        last[comp] = state;
                        // end minus 40 is the start time, so t is the number of seconds since the
                        // watch began.
                        Plugin.Log.LogInfo("Flea fx t=" + (Time.time - (end - 40f)).ToString("F2")
                            + " state=" + best.currentBehaviourStateIndex
                            + " " + comp.GetType().Name + " " + Path(comp.transform, best.transform) + " -> " + state);
                    }
                }
                // Waits one frame before checking again.
                yield return null;
            }
            Plugin.Log.LogInfo("=== Flea watch (F5) finished ===");
        }

        /// <summary>
        /// Walks up to the root and includes it: a transform Web under Body under root Flea gives
        /// Flea/Body/Web.
        /// </summary>
        private static string Path(Transform t, Transform root)
        {
            string path = t.name;
            while (t.parent != null && t != root) { t = t.parent; path = t.name + "/" + path; }
            return path;
        }
    }
}
