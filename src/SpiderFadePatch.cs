using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon
{
    /// <summary>
    /// Draws a bunker spider see-through on this player's screen: the waiting fade (a spider that
    /// stands still, not chasing and not carrying, fades to WaitingOpacityPercent) and the ceiling and
    /// tree cloaks that Ceiling computes and hands over through Ceiling.ForcedOpacity. It is the only
    /// place where a spider's opacity reaches its renderers. Nothing here is sent: each peer fades the
    /// spiders on its own screen (ConfigSync keeps the Waiting settings local).
    /// </summary>
    [HarmonyPatch(typeof(SandSpiderAI), "LateUpdate")]
    internal static class SpiderFadePatch
    {
        // How long the spider must stay within StillRadius before the fade starts ("once it has been
        // still for a moment"), and how far it may drift and still count as still. Measured against a
        // fixed anchor, not frame to frame, so a client's stepwise network position does not read
        // as standing still between steps.
        private const float StillDelay = 0.5f;
        private const float StillRadius = 0.1f;

        private class FadeState
        {
            public SandSpiderAI Spider;
            // The waiting fade alone (1 = solid), before the local reveal: HiddenState reads it.
            public float Wait = 1f;
            // Ceiling.ForcedOpacity's value this frame, or -1.
            public float Forced = -1f;
            // What is on screen now, and what was last written to the materials.
            public float Shown = 1f;
            public float Applied = 1f;
            public Vector3 Anchor;
            public float StillSince;
            public float Stamp;
            // The swapped-in copies and what they replaced, per renderer; empty while solid.
            public readonly List<Renderer> Rends = new List<Renderer>();
            public readonly List<Material[]> Originals = new List<Material[]>();
            public readonly List<Material[]> Copies = new List<Material[]>();
            public bool Dissolve;
        }

        private static readonly Dictionary<int, FadeState> All = new Dictionary<int, FadeState>();
        private static float nextPrune;
        private static bool warned;

        // The Barber's dissolve shader: searched once, again at most every 30 s while not found.
        private static Shader dissolve;
        private static float nextDissolveSearch;

        // HDRP re-derives a material's keywords and render queue from its properties only when told
        // to. Reached by reflection, as Cocoon reaches HDAdditionalLightData, so there is no
        // compile-time HDRP reference; without HDRP it stays null and the properties alone are set.
        private static MethodInfo validate;
        private static bool validateLooked;

        /// <summary>
        /// 1 = faded out to its floor, 0 = tracked and visible, -1 = can't tell (the waiting fade is
        /// off, or the spider is not tracked, e.g. a jumping spider or spiderling). The local reveal
        /// is left out, so a Bracken's choice does not depend on where the host stands.
        /// </summary>
        internal static int HiddenState(SandSpiderAI sp)
        {
            if (sp == null || !Plugin.WaitingFadeEnabled.Value)
                return -1;
            FadeState fs;
            // An entry not updated for a second belongs to a spider whose LateUpdate stopped running.
            if (!All.TryGetValue(sp.GetInstanceID(), out fs) || Time.time - fs.Stamp > 1f)
                return -1;
            float floor = Floor();
            if (floor >= 0.999f)
                return 0;
            float op = fs.Forced >= 0f ? fs.Forced : fs.Wait;
            return op <= floor + 0.005f ? 1 : 0;
        }

        private static float Floor()
        {
            return Mathf.Clamp01(Plugin.WaitingOpacityPercent.Value / 100f);
        }

        /// <summary>
        /// Low priority: runs after TrapdoorFramePatch (default priority), so Ceiling.Frame has already
        /// worked out this frame's cloak when ForcedOpacity is read.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(SandSpiderAI __instance, DeadBodyInfo ___currentlyHeldBody)
        {
            try
            {
                Frame(__instance, ___currentlyHeldBody);
                if (Time.time >= nextPrune)
                    Prune();
            }
            catch (Exception e)
            {
                // Once only: this runs every frame for every spider.
                if (!warned)
                    Plugin.Log.LogWarning("Spider fade failed: " + e);
                warned = true;
            }
        }

        private static void Frame(SandSpiderAI s, DeadBodyInfo held)
        {
            if (s == null)
                return;
            int id = s.GetInstanceID();
            FadeState fs;
            All.TryGetValue(id, out fs);
            // Exactly once per frame per spider, skipped ones too: on the owner the call is what
            // clears Ceiling's FadeActive once the cloak has ended.
            float forced = Ceiling.ForcedOpacity(s);
            // Jumping spiders and spiderlings are not bunker spiders; Jumper.Tint owns a jumper's
            // materials, so none are ever swapped here.
            if (Jumper.Is(s) || Spiderling.Is(s))
            {
                if (fs != null)
                {
                    Restore(fs);
                    All.Remove(id);
                }
                return;
            }
            float dt = Time.deltaTime;
            float now = Time.time;
            Vector3 pos = s.transform.position;
            if (fs == null)
            {
                fs = new FadeState { Spider = s, Anchor = pos, StillSince = now };
                All[id] = fs;
            }
            fs.Stamp = now;
            fs.Forced = forced;

            if ((pos - fs.Anchor).sqrMagnitude > StillRadius * StillRadius)
            {
                fs.Anchor = pos;
                fs.StillSince = now;
            }
            // State 2 is the chase; a held body is the carry.
            bool waiting = Plugin.WaitingFadeEnabled.Value && !s.isEnemyDead && s.currentBehaviourStateIndex != 2
                && held == null && now - fs.StillSince >= StillDelay;
            float floor = Floor();
            // Down to the floor in WaitingFadeSeconds, back about four times faster (2 s out, 0.5 s
            // back at the defaults). 0 seconds switches at once.
            float secs = Plugin.WaitingFadeSeconds.Value;
            float outRate = secs > 0.001f ? Mathf.Max(1f - floor, 0.001f) / secs : 1000f;
            float backRate = outRate * 4f;
            fs.Wait = waiting ? Mathf.MoveTowards(fs.Wait, floor, outRate * dt) : Mathf.MoveTowards(fs.Wait, 1f, backRate * dt);

            if (fs.Forced >= 0f)
            {
                // The ceiling or tree cloak wins, as Ceiling eased it.
                fs.Shown = Mathf.Clamp01(fs.Forced);
            }
            else
            {
                float want = Revealed(s, pos) ? 1f : fs.Wait;
                fs.Shown = Mathf.MoveTowards(fs.Shown, want, (want > fs.Shown ? backRate : outRate) * dt);
            }
            Apply(fs);
        }

        // A local player within WaitingRevealMeters sees the spider normally (0 = never), and so does
        // a player this spider has buried, who is down there with it.
        private static bool Revealed(SandSpiderAI s, Vector3 pos)
        {
            if (Cocoon.LocalBuriedBy(s))
                return true;
            float m = Plugin.WaitingRevealMeters.Value;
            if (m <= 0f)
                return false;
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null || me.isPlayerDead)
                return false;
            return (me.transform.position - pos).sqrMagnitude < m * m;
        }

        private static void Apply(FadeState fs)
        {
            if (fs.Shown >= 0.999f)
            {
                Restore(fs);
                return;
            }
            bool wantDissolve = Plugin.WaitingDissolve.Value && DissolveShader() != null;
            if (fs.Rends.Count > 0 && fs.Dissolve != wantDissolve)
                Restore(fs);
            if (fs.Rends.Count == 0)
                SwapIn(fs, wantDissolve);
            else if (Mathf.Abs(fs.Shown - fs.Applied) < 0.002f)
                return;
            for (int i = 0; i < fs.Rends.Count; i++)
            {
                Material[] orig = fs.Originals[i];
                Material[] copy = fs.Copies[i];
                for (int j = 0; j < copy.Length; j++)
                {
                    if (copy[j] != null && orig[j] != null)
                        SetAlpha(orig[j], copy[j], fs.Shown);
                }
            }
            fs.Applied = fs.Shown;
        }

        // Each renderer gets transparent copies of the materials it has now (a tinted instance stays
        // tinted), disabled renderers included but never switched on: Ceiling.SetHidden and Trapdoor
        // decide their enabled state, and the copies are simply there when they return.
        private static void SwapIn(FadeState fs, bool dissolveLook)
        {
            fs.Dissolve = dissolveLook;
            foreach (Renderer r in fs.Spider.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !(r is SkinnedMeshRenderer || r is MeshRenderer))
                    continue;
                Material[] orig = r.sharedMaterials;
                if (orig == null || orig.Length == 0)
                    continue;
                Material[] copy = new Material[orig.Length];
                for (int j = 0; j < orig.Length; j++)
                {
                    if (orig[j] == null)
                        continue;
                    copy[j] = new Material(orig[j]);
                    copy[j].name = orig[j].name + " (fade)";
                    // The dissolve look swaps the shader only; same-named properties (textures,
                    // colours) carry over, so the spider keeps its own look as it breaks up.
                    if (dissolveLook)
                        copy[j].shader = dissolve;
                    MakeTransparent(copy[j]);
                }
                fs.Rends.Add(r);
                fs.Originals.Add(orig);
                fs.Copies.Add(copy);
                r.sharedMaterials = copy;
            }
            fs.Applied = -1f;
        }

        // Back to the original materials at full opacity; the copies are thrown away.
        private static void Restore(FadeState fs)
        {
            for (int i = 0; i < fs.Rends.Count; i++)
            {
                if (fs.Rends[i] != null)
                    fs.Rends[i].sharedMaterials = fs.Originals[i];
                foreach (Material m in fs.Copies[i])
                {
                    if (m != null)
                        UnityEngine.Object.Destroy(m);
                }
            }
            fs.Rends.Clear();
            fs.Originals.Clear();
            fs.Copies.Clear();
            fs.Applied = 1f;
        }

        // HDRP's transparent surface, set by property name where the material has it: surface type
        // 1 = transparent, alpha blending, no depth write and no alpha clip (which would cut the fade
        // off instead of blending it). Queue 3000 is the transparent queue.
        private static void MakeTransparent(Material m)
        {
            if (m.HasProperty("_SurfaceType")) m.SetFloat("_SurfaceType", 1f);
            if (m.HasProperty("_BlendMode")) m.SetFloat("_BlendMode", 0f);
            if (m.HasProperty("_AlphaCutoffEnable")) m.SetFloat("_AlphaCutoffEnable", 0f);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            if (m.HasProperty("_TransparentZWrite")) m.SetFloat("_TransparentZWrite", 0f);
            m.renderQueue = 3000;
            Validate(m);
        }

        private static void Validate(Material m)
        {
            if (!validateLooked)
            {
                validateLooked = true;
                try
                {
                    Type t = Type.GetType("UnityEngine.Rendering.HighDefinition.HDMaterial, Unity.RenderPipelines.HighDefinition.Runtime");
                    validate = t != null ? t.GetMethod("ValidateMaterial", new Type[] { typeof(Material) }) : null;
                }
                catch (Exception) { validate = null; }
            }
            if (validate == null)
                return;
            try { validate.Invoke(null, new object[] { m }); } catch (Exception) { }
        }

        // The copy's colour is the original's with its alpha scaled by the opacity, so a tint or a
        // colour already in the material is kept.
        private static void SetAlpha(Material orig, Material copy, float op)
        {
            foreach (string p in new string[] { "_BaseColor", "_UnlitColor", "_Color" })
            {
                if (copy.HasProperty(p) && orig.HasProperty(p))
                {
                    Color c = orig.GetColor(p);
                    c.a *= op;
                    copy.SetColor(p, c);
                    return;
                }
            }
            Color d = Color.white;
            d.a = op;
            copy.color = d;
        }

        // The Barber's dissolve: nothing in this project names its class or material, so its enemy
        // type is found by name among the loaded ones, and its shader is the first on its model whose
        // material or shader says "dissolve". Null when there is none: the smooth fade is used.
        private static Shader DissolveShader()
        {
            if (dissolve != null || Time.time < nextDissolveSearch)
                return dissolve;
            nextDissolveSearch = Time.time + 30f;
            try
            {
                foreach (EnemyType t in Resources.FindObjectsOfTypeAll<EnemyType>())
                {
                    if (t == null || t.enemyPrefab == null)
                        continue;
                    if (t.name.IndexOf("Barber", StringComparison.OrdinalIgnoreCase) < 0
                        && t.enemyPrefab.name.IndexOf("Barber", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    foreach (Renderer r in t.enemyPrefab.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material m in r.sharedMaterials)
                        {
                            if (m == null || m.shader == null)
                                continue;
                            if (m.name.IndexOf("issolve", StringComparison.OrdinalIgnoreCase) >= 0
                                || m.shader.name.IndexOf("issolve", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dissolve = m.shader;
                                Plugin.Log.LogInfo("Spider fade: dissolve shader '" + dissolve.name + "' found on the Barber's material '" + m.name + "'.");
                                return dissolve;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        // Spiders that are gone (destroyed at the round's end or on death) drop their entry and copies.
        private static void Prune()
        {
            nextPrune = Time.time + 5f;
            List<int> gone = null;
            foreach (KeyValuePair<int, FadeState> kv in All)
            {
                if (kv.Value.Spider == null)
                {
                    Restore(kv.Value);
                    (gone ??= new List<int>()).Add(kv.Key);
                }
            }
            if (gone != null)
                foreach (int id in gone)
                    All.Remove(id);
        }
    }
}
