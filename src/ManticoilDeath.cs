/*
 * Harmony postfixes on three game methods. When a sand spider is killed, Jumper is told. When a
 * manticoil is killed, its flight animations and flapping sound are turned off at once. Then a
 * coroutine freezes its rigidbody 2.5 seconds later. When StartOfRound starts, CocoonRunner.Ensure
 * is called, and any exception it throws is swallowed.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon
{
    [HarmonyPatch(typeof(SandSpiderAI), "KillEnemy")]
    internal static class JumperDeathPatch
    {
        private static void Postfix(SandSpiderAI __instance)
        {
            Jumper.OnDeath(__instance);
        }
    }

    // A manticoil killed in flight: its flight animation and sound are
    // stopped, and after a moment its body is brought to rest.
    [HarmonyPatch(typeof(DoublewingAI), "KillEnemy")]
    internal static class ManticoilDeathPatch
    {
        private static void Postfix(DoublewingAI __instance)
        {
            try
            {
                if (!Plugin.FixManticoilDeath.Value || __instance == null) return;
                if (__instance.bodyAnimator != null)
                {
                    __instance.bodyAnimator.SetBool("flying", false);
                    __instance.bodyAnimator.SetFloat("elevation", 0.02f);
                }
                if (__instance.creatureAnimator != null)
                {
                    __instance.creatureAnimator.SetBool("gliding", false);
                    __instance.creatureAnimator.SetBool("flapping", false);
                }
                if (__instance.flappingAudio != null)
                    __instance.flappingAudio.Stop();
                __instance.StartCoroutine(Settle(__instance));
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Runs on the dead bird's own component; after the wait it zeroes its motion and makes the
        /// rigidbody kinematic so physics no longer moves the body.
        /// </summary>
        private static IEnumerator Settle(DoublewingAI d)
        {
            yield return new WaitForSeconds(2.5f);
            try
            {
                // The bird or its rigidbody may be gone by the time the wait ends.
                if (d == null || d.birdRigidbody == null) yield break;
                Rigidbody r = d.birdRigidbody;
                r.velocity = Vector3.zero;
                r.angularVelocity = Vector3.zero;
                r.isKinematic = true;
            }
            catch (System.Exception) { }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class RunnerEnsureStartPatch
    {
        private static void Postfix()
        {
            try { CocoonRunner.Ensure(); } catch (System.Exception) { }
        }
    }
}
