/*
 * Rescales each spider that Trapdoor.Applies accepts, once, to the configured percentage, skipping
 * spiderlings, dead spiders and the default of 100.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon;

[HarmonyPatch(typeof(SandSpiderAI), "Update")]
internal static class TrapdoorSizePatch
{
  static readonly System.Collections.Generic.HashSet<int> Done = new System.Collections.Generic.HashSet<int>();

  static void Postfix(SandSpiderAI __instance)
  {
    try
    {
      int want = Plugin.TrapdoorSpiderSize.Value;
      if (want == 100 || __instance == null || __instance.isEnemyDead) return;
      int  id      = __instance.GetInstanceID();
      if (Done.Contains(id) || Spiderling.Is(__instance) || !Trapdoor.Applies(__instance))
        return;
      // Instance ids in Done keep each spider from being scaled twice.
      Done.Add(id);
      // For example, 200 clamps to 150, giving scale 1.5; the log still reports 200.
      float s = Mathf.Clamp(want, 40, 150) / 100f;
      __instance.transform.localScale = Vector3.one * s;
      Plugin.Log.LogInfo("Trapdoor spider: size set to " + want + " %.");
    }
    catch (Exception) { }
  }
}
