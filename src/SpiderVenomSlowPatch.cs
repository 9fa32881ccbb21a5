using System.Runtime.CompilerServices;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SpiderCocoon;

// While the venom effect on a spider is active, its owner slows it by VenomSpiderSlowPercent:
// whenever the agent speed or spiderSpeed differs from the last scaled value, the new value
// is scaled once and remembered per spider.
[HarmonyPatch(typeof(SandSpiderAI), "Update")]
internal static class SpiderVenomSlowPatch
{
    /// <summary>
    /// Per spider, slot 0 holds the last scaled agent speed and slot 1 the last scaled spiderSpeed.
    /// Entries go away with the spider.
    /// </summary>
    private static readonly ConditionalWeakTable<SandSpiderAI, float[]> last = new ConditionalWeakTable<SandSpiderAI, float[]>();

    private static bool logged;
    // Priority.Last: the scaling runs after the other Update postfixes.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(SandSpiderAI __instance)
    {
        try
        {
            if (__instance == null || !__instance.IsOwner || __instance.isEnemyDead) return;
            float pct = Plugin.VenomSpiderSlowPercent.Value;
            // Below 1 % the slow is off.
            if (pct < 1f || __instance.agent == null || !Cocoon.SpiderVenomActive(__instance)) return;
            float f = 1f - pct / 100f;
            float[] p = last.GetValue(__instance, _ => new float[2]);
            // Each value is scaled only when it differs from the last result, so values the game
            // rewrites are slowed once and never compounded. Example: 40 % gives f 0.6 and speed 5
            // becomes 3. At 3 it is left alone, and if it is reset to 5 it becomes 3 again. A zero
            // slot forces the first scaling.
            if (Mathf.Abs(__instance.agent.speed - p[0]) > 0.001f || p[0] == 0f)
            { __instance.agent.speed *= f; p[0] = __instance.agent.speed; }
            if (Mathf.Abs(__instance.spiderSpeed - p[1]) > 0.001f || p[1] == 0f)
            { __instance.spiderSpeed *= f; p[1] = __instance.spiderSpeed; }
            if (!logged) { logged = true; Plugin.Log.LogInfo("Venom working: spider slowed to " + (100f - pct).ToString("0") + "% speed."); }
        }
        catch (System.Exception) { }
    }
}
