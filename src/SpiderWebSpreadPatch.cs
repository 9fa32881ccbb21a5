using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SpiderCocoon;

// On the owner, while the spider patrols: the web trap timer runs WebPlaceRateMultiplier
// times as fast while it is at or below 4 s, and the patrol search width becomes
// 17 times PatrolRadiusMultiplier.
[HarmonyPatch(typeof(SandSpiderAI), "Update")]
internal static class SpiderWebSpreadPatch
{
    private static void Postfix(SandSpiderAI __instance, ref float ___timeSincePlacingWebTrap)
    {
        try
        {
            // Only behaviour state 0, the patrol, is affected.
            if (!__instance.IsOwner || __instance.isEnemyDead || __instance.currentBehaviourStateIndex != 0) return;
            float r = Plugin.WebPlaceRateMultiplier.Value;
            // Adding (r − 1) × deltaTime on top of the game's own advance makes the timer run r
            // times as fast. With r = 3, each frame adds two more deltaTimes.
            if (r > 1f && ___timeSincePlacingWebTrap <= 4f)
                ___timeSincePlacingWebTrap = ___timeSincePlacingWebTrap + Time.deltaTime * (r - 1f);
            float pm = Plugin.PatrolRadiusMultiplier.Value;
            // Example: a multiplier of 2 sets the width to 34.
            if (pm > 0f && __instance.patrolHomeBase != null)
                __instance.patrolHomeBase.searchWidth = 17f * pm;
        }
        catch (System.Exception e) { Plugin.Log.LogError("SpiderWebSpreadPatch failed: " + e); }
    }
}
