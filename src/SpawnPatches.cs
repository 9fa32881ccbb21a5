/*
 * Adds the bunker spider to each level's outside enemies before the level loads, and keeps roaming
 * spiders from staying on walls. The spawn patch finds the spider's enemy type by its SandSpiderAI
 * prefab component, first among the level's own enemies and then among all loaded enemy types, and
 * then updates, adds or removes its outside entry to match the configured rarity. The second patch
 * runs after every spider Update, applies the stalking speed, and then clears the game's wall
 * flags for a roaming spider that qualifies.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon;

// Before a level loads, the bunker spider is added to its outside enemies with the configured
// rarity, or taken out again when that rarity is zero.
[HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
internal static class OutdoorSpawnPatch
{
    private static void Prefix(SelectableLevel newLevel)
    {
        try
        {
            if (newLevel == null || newLevel.OutsideEnemies == null) return;
            // Rounded from the config value, so 7.6 gives 8; anything that rounds to zero or below
            // takes the spider out instead.
            int rarity = Mathf.RoundToInt(Plugin.OutdoorSpawnRarity.Value);
            EnemyType spider = null;
            if (newLevel.Enemies != null)
            {
                foreach (var e in newLevel.Enemies)
                {
                    if (e != null && e.enemyType != null && e.enemyType.enemyPrefab != null && e.enemyType.enemyPrefab.GetComponent<SandSpiderAI>() != null)
                    {
                        spider = e.enemyType;
                        break;
                    }
                }
            }
            if (spider == null)
            {
                // Fallback for a level whose own enemy list has no spider: any loaded enemy type
                // whose prefab carries SandSpiderAI is used.
                foreach (var t in Resources.FindObjectsOfTypeAll<EnemyType>())
                {
                    if (t != null && t.enemyPrefab != null && t.enemyPrefab.GetComponent<SandSpiderAI>() != null)
                    {
                        spider = t;
                        break;
                    }
                }
            }
            if (spider == null)
            {
                Plugin.Log.LogWarning("Outdoor spawning: could not find the bunker spider's enemy type.");
                return;
            }
            // Matched by reference to the same enemy type, so a repeat load updates the one entry
            // rather than adding a second.
            SpawnableEnemyWithRarity entry = null;
            foreach (var o in newLevel.OutsideEnemies)
            {
                if (o != null && o.enemyType == spider)
                {
                    entry = o;
                    break;
                }
            }
            if (rarity <= 0)
            {
                if (entry != null) newLevel.OutsideEnemies.Remove(entry);
                return;
            }
            if (entry != null) entry.rarity = rarity;
            else newLevel.OutsideEnemies.Add(new SpawnableEnemyWithRarity(spider, rarity));
            Plugin.Log.LogInfo("Outdoor spawning: bunker spiders can now spawn outside on '" + newLevel.PlanetName + "' (rarity " + rarity + ").");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Outdoor spawning: " + e.Message); }
    }
}

// A roaming spider that is stalking, webbing or chasing, and holds no body, is kept off the wall so
// that it can still bite.
[HarmonyPatch(typeof(SandSpiderAI), "Update")]
internal static class SpiderStalkSpeedPatch
{
    /// <summary>
    /// Counts logged clears, so only the first twenty are written to the log.
    /// </summary>
    private static int fixes;

    private static void Postfix(SandSpiderAI __instance, ref bool ___onWall, ref bool ___reachedWallPosition, ref bool ___gotWallPositionInLOS, DeadBodyInfo ___currentlyHeldBody)
    {
        try
        {
            Ceiling.StalkSpeed(__instance);
            var cs = Ceiling.Get(__instance, false);
            if (cs == null || !cs.Roam || __instance.isEnemyDead) return;
            // A default mode, Stalk or Web always passes; any other mode passes only while the
            // behaviour state index is 2.
            if (cs.M != default(Ceiling.Mode) && cs.M != Ceiling.Mode.Stalk && cs.M != Ceiling.Mode.Web && __instance.currentBehaviourStateIndex != 2) return;
            if (!(___onWall || ___reachedWallPosition || ___gotWallPositionInLOS || __instance.lookingForWallPosition)) return;
            if (___currentlyHeldBody != null) return;
            // Because of the short-circuit, the counter only grows when onWall was actually set.
            if (___onWall && fixes++ < 20)
                Plugin.Log.LogInfo("Roaming spider: cleared a stuck \"on a wall\" flag (it could not bite while that was set).");
            ___onWall = false;
            ___reachedWallPosition = false;
            ___gotWallPositionInLOS = false;
            __instance.lookingForWallPosition = false;
        }
        catch (Exception) { }
    }
}
