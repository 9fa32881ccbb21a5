using System;
using HarmonyLib;

namespace SpiderCocoon {
    // A new round resets the scene, so cocoons still remembered as hanging dead
    // and unopened are forgotten here, along with the round's trapdoor pieces.
    [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
    internal static class DormantRoundEndPatch {
        /// <summary>
        /// Runs after ReviveDeadPlayers. Each clean-up has its own try, so a failure in the
        /// trapdoor step does not stop the cocoons being cleared.
        /// </summary>
        private static void Postfix() {
            AbandonedCocoons.RoundOver();
            try {
                Trapdoor.PruneGone();
                TrapdoorBurrow.PruneGone();
                TrapdoorGrip.PruneGone();
                Ceiling.PruneGone();
                TrapdoorMinimum.RoundOver();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Round-end trapdoor clean-up failed: " + ex.Message); }
            try {
                // Nothing is logged when no cocoons remain.
                if (Cocoon.Dormants.Count == 0) {
                    return;
                }
                Plugin.Log.LogInfo("Round over: forgetting " + Cocoon.Dormants.Count
                    + " cocoon(s) still hanging dead and unopened.");
                Cocoon.Dormants.Clear();
            }
            catch (Exception ex) {
                Plugin.Log.LogWarning("Round-end cocoon clean-up failed: " + ex.Message);
            }
        }
    }
}
