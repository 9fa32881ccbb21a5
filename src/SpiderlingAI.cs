/*
 * Tracks spiderlings by NetworkObject id in a static set, lets them bite players on a cooldown,
 * and stops GrabBody on them through a Harmony prefix. A spider counts as a spiderling only after
 * Mark has been called with its id.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SpiderCocoon;

// A spiderling is marked by its NetworkObject id rather than by type tags.
// GrabBody is suppressed on spiderlings.
internal static class Spiderling
{
  static readonly System.Collections.Generic.HashSet<ulong> Ids = new System.Collections.Generic.HashSet<ulong>();

  internal static void Mark(ulong id) => Ids.Add(id);

  internal static bool Is(SandSpiderAI s)
  {
    try
    {
      // Any exception during the lookup is treated as not a spiderling.
      return s != null && Ids.Count > 0 && s.NetworkObject != null && Ids.Contains(s.NetworkObjectId);
    }
    catch (Exception) { return false; }
  }

  internal static void Bite(SandSpiderAI s, Collider other, ref float sinceHit, bool spooling)
  {
    PlayerControllerB p = s.MeetsStandardPlayerCollisionConditions(other, spooling, false);
    // The caller's timer is passed by ref, so this two-second cooldown resets per spider. Cocooned
    // players are never bitten.
    if (p == null || Cocoon.IsCocooned(p) || sinceHit < 2f) return;
    sinceHit = 0f;
    int dmg = Plugin.AbandonedCocoonSpiderBite.Value;
    // A config value of zero or below skips damage, but the hit RPC still fires.
    if (dmg > 0) p.DamagePlayer(dmg, true, true, CauseOfDeath.Mauling, 0, false, default(Vector3));
    s.HitPlayerServerRpc((int)p.playerClientId);
  }
}

[HarmonyPatch(typeof(SandSpiderAI), "GrabBody")]
internal static class SpiderlingNoGrabPatch
{
  /// <summary>
  /// Returning false skips the original GrabBody.
  /// </summary>
  static bool Prefix(SandSpiderAI __instance) => !Spiderling.Is(__instance);
}
