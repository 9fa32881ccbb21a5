using System;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon
{
    [HarmonyPatch(typeof(SandSpiderAI), "LateUpdate")]
    internal static class JumperPosePatch
    {
        /// <summary>
        /// Priority 0 runs this after other LateUpdate postfixes, so the pose it writes is the last
        /// one.
        /// </summary>
        [HarmonyPriority(0)]
        private static void Postfix(SandSpiderAI __instance)
        {
            try { Jumper.Pose(__instance); } catch (Exception) { }
        }
    }

    // A spider sitting on a trapdoor is gripping the door; lift its legs off the floor.
    [HarmonyPatch(typeof(SandSpiderAI), "LateUpdate")]
    internal static class TrapdoorGripLegsPatch
    {
        [HarmonyPriority(0)]
        private static void Postfix(SandSpiderAI __instance) => TrapdoorGrip.Legs(__instance);
    }

    // And the gripping spider does not bite.
    [HarmonyPatch(typeof(SandSpiderAI), "OnCollideWithPlayer")]
    internal static class TrapdoorGripNoBitePatch
    {
        /// <summary>
        /// Returning false skips the original collision handler, so a gripping spider never bites.
        /// </summary>
        [HarmonyPriority(800)]
        private static bool Prefix(SandSpiderAI __instance)
            => !TrapdoorGrip.Gripping(__instance);
    }
}
