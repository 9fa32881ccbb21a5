using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using SpiderCocoon;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace SpiderCocoon
{
    /// <summary>
    /// Every member is static, so there is one set of cocoon, venom, camera and rescue state per
    /// game instance, shared by all spiders and players. The dictionaries are keyed by
    /// playerClientId cast to int, which is also used as an index into
    /// StartOfRound.allPlayerScripts.
    /// </summary>
    internal static class Cocoon
    {
        /// <summary>
        /// Horizontal distance of the orbit camera from the anchor. UpdateCamera combines it with
        /// CamHeight into a radius of sqrt(3.5² + 1.2²) ≈ 3.70 m and a base elevation of atan2(1.2,
        /// 3.5) ≈ 18.9° before zoom and pitch are applied.
        /// </summary>
        private const float CamDistance = 3.5f;
        /// <summary>
        /// Vertical part of the same camera offset; at zero orbit pitch and zoom 1 the camera sits
        /// 3.5 m out and 1.2 m above the body anchor.
        /// </summary>
        private const float CamHeight = 1.2f;
        /// <summary>
        /// Name of the named custom message used by DebugForceCollapse to send and by
        /// OnDebugCollapse to receive; both ends must use this same string.
        /// </summary>
        internal const string CollapseName = "HungToDry.DbgCollapse";

        /// <summary>
        /// Hands out the live Active dictionary itself, so anything a caller adds or removes
        /// changes which cocoons this class tracks.
        /// </summary>
        internal static Dictionary<int, CocoonState> ActiveStates
        {
            get { return Active; }
        }

        /// <summary>True while this state is still tracked, live or dormant.</summary>
        internal static bool StillThere(CocoonState st)
        {
            // A null state is never reported as tracked.
            if (st == null)
            {
                return false;
            }
            // The match is by reference, not by key: a new CocoonState made for the same player id
            // after a release does not count as the old one still being there.
            foreach (CocoonState s in Active.Values)
            {
                if (ReferenceEquals(s, st))
                {
                    return true;
                }
            }
            // Dormant cocoons (dead, still hanging) also count as tracked.
            foreach (CocoonState s in Dormants.Values)
            {
                if (ReferenceEquals(s, st))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drives the local venom look for a level k from 0 to 1. Poison eases each frame toward
        /// Lerp(0.2, 0.8, k) at a rate of deltaTime × 2, while the cadaver filter is set outright;
        /// e.g. k = 0.5 targets poison 0.5 and sets the filter to 0.3. VenomLookOn is raised so
        /// TickVenomCleanup knows the look was switched on here.
        /// </summary>
        static void ApplyVenomLook(GameNetcodeStuff.PlayerControllerB victim, float k)
        {
            // The heartbeat is paced by its own timer inside VenomHeartbeat, so calling it every
            // frame plays a beat only when the next one is due.
            VenomHeartbeat(victim, k);
            VenomLookOn = true;
            // Raised together with VenomLookOn; TickVenomCleanup, VenomFadeInner and the
            // VenomRoutine clean-up lower both again.
            victim.overridePoisonValue = true;
            victim.poison = Mathf.Lerp(victim.poison, Mathf.Lerp(0.2f, 0.8f, k), Time.deltaTime * 2f);
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.cadaverFilter = Mathf.Lerp(0f, 0.6f, k);
            }
        }
        /// <summary>
        /// Runs when the venom ended without a wrap because the spider was dead, unreachable or had
        /// no walkable route. A nearby heir spider takes the victim over; failing that, the player
        /// is cocooned with no live spider for 8 s of full red screen, the cocoon is ended if
        /// nothing hung it meanwhile, and the red screen fades out over 10 s.
        /// </summary>
        private static IEnumerator VenomCollapse(GameNetcodeStuff.PlayerControllerB victim, SandSpiderAI spider)
        {
            int id = (int)victim.playerClientId;
            bool local = IsLocal(victim);
            Plugin.Log.LogInfo("Player " + id + ": " + ((spider == null || spider.isEnemyDead)
                ? "the spider died"
                : "the spider is not coming for them")
                + " but the venom has taken hold; collapsing, then recovering.");
            // FindHeir skips the original spider, any spider holding a body, and spiders on the
            // other side of the facility door.
            SandSpiderAI heir = FindHeir(victim, spider);
            if (heir != null)
            {
                Plugin.Log.LogInfo("Player " + id + ": another spider is close by and takes over.");
                // The heir catches the player through the normal Begin path, including its
                // approach walk or immediate grab.
                Begin(victim, heir);
                if (local && victim != null)
                {
                    // Bumping the epoch stops any running fade that still holds the old number, so
                    // it cannot write poison or filter after this reset.
                    VenomEpoch++;
                    victim.overridePoisonValue = false;
                    victim.poison = 0f;
                    if (HUDManager.Instance != null)
                    {
                        HUDManager.Instance.cadaverFilter = 0f;
                    }
                }
                yield break;
            }
            // The spider is passed only when it is dead: Begin then records NoLiveSpider, which
            // keeps WatchSpiders from treating the cocoon as a dead spider's drop, and a living
            // but unreachable spider becomes null so MakeSpiderGrab returns at once and no
            // approach is started.
            Begin(victim, spider != null && spider.isEnemyDead ? spider : null);
            CocoonState mine;
            // mine stays null when Begin refused, for example because another monster already
            // holds the player or a cocoon already exists.
            Active.TryGetValue(id, out mine);
            // Only the local victim advances the epoch; on other machines the red-screen branches
            // below do not run, so the value read there is not used.
            int epoch = local ? ++VenomEpoch : VenomEpoch;
            float t = 0f;
            // Eight seconds of full-strength look for the local player; the loop also ends early
            // when the player dies or is destroyed.
            while (t < 8f && victim != null && !victim.isPlayerDead)
            {
                if (local) ApplyVenomLook(victim, 1f);
                t += Time.deltaTime;
                yield return null;
            }
            // End runs only for the cocoon made above, still in Active and not hung; a cocoon an
            // heir or a later catch made in the meantime is left alone.
            if (mine != null && Active.TryGetValue(id, out CocoonState cur) && ReferenceEquals(cur, mine) && !mine.Hung)
            {
                End(id);
            }
            // The fade starts only if no newer venom or takeover bumped the epoch during the 8 s.
            if (local && victim != null && !victim.isPlayerDead && epoch == VenomEpoch)
            {
                yield return VenomFade(victim, epoch, 10f);
            }
        }
        /// <summary>
        /// Checks only that spider and victim are on the same side of the facility door, not how
        /// far apart they are; SpiderCanWalkTo does the distance check.
        /// </summary>
        private static bool SpiderCanReach(SandSpiderAI spider, GameNetcodeStuff.PlayerControllerB victim)
        {
            return spider != null && victim != null && SpiderOutdoors(spider) == PositionOutdoors(victim.transform.position);
        }
        /// <summary>True when the spider has a complete NavMesh route to the goal within VenomReachMeters
        /// (a spider standing off the NavMesh is given the benefit of the doubt).</summary>
        internal static bool SpiderCanWalkTo(SandSpiderAI spider, Vector3 goal)
        {
            // Sampling steps: the spider's position within 3 m of the NavMesh (not found returns
            // true), the goal within 4 m (not found returns false), then a complete path is
            // required. Route length is the sum of corner-to-corner distances; e.g. corners
            // (0,0,0), (3,0,4), (3,0,10) give 5 + 6 = 11 m, which fails against a 10 m limit.
            try
            {
                if (!NavMesh.SamplePosition(spider.transform.position, out NavMeshHit from, 3f, NavMesh.AllAreas))
                {
                    return true;
                }
                if (!NavMesh.SamplePosition(goal, out NavMeshHit to, 4f, NavMesh.AllAreas))
                {
                    return false;
                }
                NavMeshPath path = new NavMeshPath();
                if (!NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, path))
                {
                    return false;
                }
                if (path.status != NavMeshPathStatus.PathComplete)
                {
                    return false;
                }
                float limit = Plugin.VenomReachMeters.Value;
                float length = 0f;
                Vector3[] corners = path.corners;
                for (int i = 1; i < corners.Length; i++)
                {
                    length += Vector3.Distance(corners[i - 1], corners[i]);
                }
                // Logs straight-line distance beside route length, so a route far longer than the
                // gap between them shows up in the debug log.
                Plugin.Dbg("Spider reach check: straight distance " + Vector3.Distance(spider.transform.position, goal).ToString("0.0")
                    + " m, walking route " + length.ToString("0.0") + " m (limit " + limit.ToString("0") + " m).");
                // A limit of 0.5 m or less turns the length test off, leaving only the
                // complete-path requirement.
                if (limit > 0.5f && length > limit)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception during the NavMesh queries counts as reachable.
                return true;
            }
        }
        /// <summary>
        /// Abandons a catch: clears the weapon-avoid window if it belongs to this spider, sends the
        /// spider back to patrol, and asks the network to release the victim. Exceptions are
        /// swallowed so a failed give-up does not break the calling coroutine.
        /// </summary>
        private static void GiveUp(SandSpiderAI spider, GameNetcodeStuff.PlayerControllerB victim, string why)
        {
            try
            {
                Plugin.Log.LogInfo("Spider gives up on player " + (victim != null ? victim.playerClientId.ToString() : "?")
                    + " (" + why + "): it goes back to patrolling.");
                if (SpiderAvoidWeaponPatch.AvoidSpider == spider)
                {
                    SpiderAvoidWeaponPatch.AvoidUntil = 0f;
                }
                ResetSpiderToPatrol(spider);
                if (victim != null)
                {
                    // RequestRelease with the victim's id; the release itself arrives through
                    // ApplyRelease.
                    CocoonNet.RequestRelease((int)victim.playerClientId);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Returns a spider to its roaming state; only the owning machine changes AI state, so
        /// non-owners and dead spiders return untouched. The Ceiling state, when one exists, goes
        /// back to walking with no chosen node, unfrozen, and its Since clock restarted.
        /// </summary>
        internal static void ResetSpiderToPatrol(SandSpiderAI spider)
        {
            if (spider == null || spider.isEnemyDead || !spider.IsOwner)
            {
                return;
            }
            spider.targetPlayer = null;
            // watchFromDistance is a private field reached by reflection; the null check covers a
            // field that was not found.
            if (WatchFromDistanceField != null) WatchFromDistanceField.SetValue(spider, false);
            spider.SwitchToBehaviourState(0);
            Ceiling.CS s = Ceiling.Get(spider, false);
            if (s != null)
            {
                s.M = Ceiling.Mode.Walk;
                s.HasNode = false;
                s.Frozen = false;
                s.Since = Time.time;
            }
        }
        private static CauseOfDeath DeathCause()
        {
            return Plugin.SuffocationDeath.Value ? CauseOfDeath.Suffocation : CauseOfDeath.Mauling;
        }
        /// <summary>
        /// Picks the nearest living spider that can take over a venomed player: same side of the
        /// door, holding no body, and strictly nearer than VenomHandoverMeters. bestDist starts at
        /// the range, so e.g. with range 15 and spiders at 9 m and 12 m the one at 9 m is chosen; a
        /// range of 0.5 m or less turns hand-over off.
        /// </summary>
        private static SandSpiderAI FindHeir(GameNetcodeStuff.PlayerControllerB victim, SandSpiderAI dead)
        {
            float range = Plugin.VenomHandoverMeters.Value;
            if (range <= 0.5f || victim == null) return null;
            SandSpiderAI best = null;
            float bestDist = range;
            try
            {
                foreach (SandSpiderAI s in UnityEngine.Object.FindObjectsOfType<SandSpiderAI>())
                {
                    if (s == null || s == dead || s.isEnemyDead || !SpiderCanReach(s, victim))
                    {
                        continue;
                    }
                    // A spider already carrying a body is skipped so it is not handed a second
                    // victim.
                    if (HeldBodyField != null && HeldBodyField.GetValue(s) != null)
                    {
                        continue;
                    }
                    float d = Vector3.Distance(s.transform.position, victim.transform.position);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = s;
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the best spider found so far, possibly null, is still returned.
                Plugin.Log.LogError("Looking for another spider failed: " + e);
            }
            return best;
        }
        /// <summary>
        /// Safety net for the local red screen: if it is still on for 2 s with no venom, no cocoon
        /// and no fade running, it is switched off. cleanupSince is -1 while no countdown is
        /// running.
        /// </summary>
        public static void TickVenomCleanup()
        {
            try
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                GameNetcodeStuff.PlayerControllerB me = gnm != null ? gnm.localPlayerController : null;
                // If something else already lowered overridePoisonValue, the flag drops too, so
                // poison another source sets later is not cleared here.
                if (me != null && !me.overridePoisonValue) VenomLookOn = false;
                // Any live reason for the look resets the countdown: a venom, a cocoon, or a fade
                // in progress.
                if (me == null || !VenomLookOn || !me.overridePoisonValue || FadesRunning > 0
                    || Venomed.Contains((int)me.playerClientId) || Active.ContainsKey((int)me.playerClientId))
                {
                    cleanupSince = -1f;
                    return;
                }
                // The first unjustified frame starts the clock; the look is cleared only after 2 s
                // in a row without a reason.
                if (cleanupSince < 0f) { cleanupSince = Time.time; return; }
                if (Time.time - cleanupSince < 2f) return;
                cleanupSince = -1f;
                VenomLookOn = false;
                me.overridePoisonValue = false;
                me.poison = 0f;
                if (HUDManager.Instance != null) HUDManager.Instance.cadaverFilter = 0f;
                Plugin.Log.LogInfo("The venom's red screen was still on with no venom or cocoon: switched it off.");
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Counts running fades so TickVenomCleanup leaves the screen alone while any fade is
        /// working; the finally lowers the count when the inner fade finishes or its iterator is
        /// disposed.
        /// </summary>
        private static IEnumerator VenomFade(GameNetcodeStuff.PlayerControllerB victim, int epoch, float duration)
        {
            FadesRunning++;
            try { yield return VenomFadeInner(victim, epoch, duration); }
            finally { FadesRunning--; }
        }
        /// <summary>
        /// Fades poison and cadaver filter linearly from their values at the start to zero; e.g.
        /// starting poison 0.8 over 10 s is 0.4 at 5 s. A changed VenomEpoch stops the fade early
        /// and skips the final reset, leaving the screen to whatever raised the epoch.
        /// </summary>
        private static IEnumerator VenomFadeInner(GameNetcodeStuff.PlayerControllerB victim, int epoch, float duration)
        {
            // Start values are read once, so the fade is linear even if something else changes
            // poison meanwhile.
            float startPoison = victim != null ? victim.poison : 0f;
            float startFilter = HUDManager.Instance != null ? HUDManager.Instance.cadaverFilter : 0f;
            float t = 0f;
            while (t < duration && victim != null && !victim.isPlayerDead && epoch == VenomEpoch)
            {
                float k = t / duration;
                // Kept raised every frame so TickVenomCleanup sees the look as owned while the
                // fade runs.
                VenomLookOn = true;
                victim.overridePoisonValue = true;
                victim.poison = Mathf.Lerp(startPoison, 0f, k);
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.cadaverFilter = Mathf.Lerp(startFilter, 0f, k);
                }
                t += Time.deltaTime;
                yield return null;
            }
            // The final clear happens only if this fade is still the newest owner of the screen.
            if (epoch == VenomEpoch && victim != null)
            {
                victim.overridePoisonValue = false;
                victim.poison = 0f;
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.cadaverFilter = 0f;
                }
            }
        }
        /// <summary>
        /// Reports whether a non-spider monster already holds the player, and names its type in by.
        /// Three checks in turn: the player's inAnimationWithEnemy, a sand worm that is emerging
        /// within 8 m or whose enabled colliders overlap the player's, and any other enemy's
        /// inSpecialAnimationWithPlayer field read by reflection. Exceptions end the search with
        /// false.
        /// </summary>
        internal static bool CaughtByOtherMonster(GameNetcodeStuff.PlayerControllerB v, out string by)
        {
            by = null;
            try
            {
                if (v == null)
                {
                    return false;
                }
                // A spider in the player's animation slot does not count as another monster.
                if (v.inAnimationWithEnemy != null && !(v.inAnimationWithEnemy is SandSpiderAI))
                {
                    by = v.inAnimationWithEnemy.GetType().Name;
                    return true;
                }
                foreach (EnemyAI e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                {
                    if (e == null || e is SandSpiderAI || e.isEnemyDead)
                    {
                        continue;
                    }
                    if (e is SandWormAI worm)
                    {
                        if ((worm.emerged || worm.inEmergingState) && v.playerCollider != null)
                        {
                            // Distance is measured on the ground plane only; height is zeroed.
                            Vector3 dv = worm.transform.position - v.transform.position;
                            dv.y = 0f;
                            if (worm.inEmergingState && dv.magnitude < 8f)
                            {
                                by = "SandWormAI";
                                return true;
                            }
                            // Overlap uses collider bounding boxes, so it is a coarse box test
                            // rather than an exact contact check.
                            foreach (Collider c in worm.GetComponentsInChildren<Collider>())
                            {
                                if (c != null && c.enabled && c.bounds.Intersects(v.playerCollider.bounds))
                                {
                                    by = "SandWormAI";
                                    return true;
                                }
                            }
                        }
                        continue;
                    }
                    Type t = e.GetType();
                    // Field lookups are cached per enemy type, including a null result, so a type
                    // without the field is looked up only once.
                    if (!SpecialAnimField.TryGetValue(t, out FieldInfo f))
                    {
                        f = AccessTools.Field(t, "inSpecialAnimationWithPlayer");
                        SpecialAnimField[t] = f;
                    }
                    if (f != null && f.GetValue(e) as GameNetcodeStuff.PlayerControllerB == v)
                    {
                        by = t.Name;
                        return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Immunity holds while the current time is strictly before the time End stored for this
        /// player.
        /// </summary>
        public static bool IsImmune(GameNetcodeStuff.PlayerControllerB player)
        {
            return player != null && ImmuneUntil.TryGetValue((int)player.playerClientId, out float until) && Time.time < until;
        }
        /// <summary>Ends a player's immunity early when they attack a monster (if that setting is on).</summary>
        public static void EndImmunityOnAttack(GameNetcodeStuff.PlayerControllerB attacker)
        {
            try
            {
                if (attacker == null || !Plugin.ImmunityEndsOnAttack.Value || !IsImmune(attacker))
                {
                    return;
                }
                // Setting the end time to now makes IsImmune false at once, since its comparison
                // is strict.
                ImmuneUntil[(int)attacker.playerClientId] = Time.time;
                Plugin.Log.LogInfo("Player " + attacker.playerClientId + " attacked a monster while immune: immunity ended.");
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Compares by reference with the local player controller from GameNetworkManager.
        /// </summary>
        internal static bool IsLocal(GameNetcodeStuff.PlayerControllerB p)
        {
            return p != null && p == GameNetworkManager.Instance.localPlayerController;
        }
        // --- the approach: the spider walks over before catching a collapsed player ---
        private static void MakeSpiderGrab(SandSpiderAI spider, GameNetcodeStuff.PlayerControllerB victim, bool alreadyWrapped = false)
        {
            if (spider == null || spider.isEnemyDead || !spider.IsOwner)
            {
                return;
            }
            DeadBodyInfo body = victim.deadBody;
            if (body == null)
            {
                return;
            }
            // Clearing the wrap coroutine reference (unless a spool is in progress) and the
            // spooled flag lets the new body be wrapped afresh, since StartWrap refuses while
            // either is set.
            if (!(bool)SpoolingField.GetValue(spider)) CoroutineField.SetValue(spider, null);
            SpooledField.SetValue(spider, false);
            // GrabBody is a private spider method, called through reflection on this machine
            // before the RPC.
            GrabBodyMethod.Invoke(spider, new object[] { body });
            spider.GrabBodyServerRpc((int)victim.playerClientId);   // host rebroadcasts the grab to everyone
            spider.targetPlayer = null; // while carrying, target chasing must not steal the body back
            spider.SwitchToBehaviourState(1);
            Plugin.Dbg("Grab: spider=" + spider.transform.position.ToString("F1")
                + " player=" + victim.transform.position.ToString("F1")
                + " body=" + (body.bodyParts != null && body.bodyParts.Length > 5 ? body.bodyParts[5].transform.position.ToString("F1") : "?"));
            Plugin.Log.LogInfo("Spider grabbed player " + victim.playerClientId + "'s stand-in body.");
            // For a cocoon that was already wrapped before it was dropped, the spooled flag is set
            // so StartWrap and the extra wrap in WatchSpiders both treat it as done.
            if (alreadyWrapped)
            {
                // it was wrapped before the drop: no second wrap
                SpooledField.SetValue(spider, true);
                Plugin.Log.LogInfo("Spider picks the wrapped cocoon back up (no second wrap).");
                return;
            }
            // With WrapOnCatch off, the wrap is left to the spider's own behaviour or to the extra
            // wrap WatchSpiders gives a stalled carry.
            if (Plugin.WrapOnCatch.Value)
            {
                StartWrap(spider, "at the catch");
            }
        }
        /// <summary>
        /// Walks the spider to a collapsed or dropped victim before the grab, polling every 0.2 s
        /// for at most 20 s (about 100 polls). The goal is the player's position, or the dropped
        /// cocoon's body part 6 once it lies on the ground. Reaching within 3.2 m ends the walk; a
        /// missing route three polls in a row, or ending more than 6 m away, gives up instead of
        /// grabbing.
        /// </summary>
        private static IEnumerator SpiderApproach(CocoonState state)
        {
            SandSpiderAI spider = state.Spider;
            GameNetcodeStuff.PlayerControllerB victim = state.Player;
            float t = 0f;
            int cannotWalk = 0;
            // lastGoal keeps the final goal after the loop, for the 6 m check.
            Vector3 lastGoal = victim.transform.position;
            Plugin.Log.LogInfo("Spider walks over to the collapsed player.");
            while (t < 20f)
            {
                // Leaving Active means the cocoon was released, killed or reset while walking, so
                // no grab follows.
                if (spider == null || spider.isEnemyDead || victim == null || victim.isPlayerDead || !Active.ContainsKey((int)victim.playerClientId))
                {
                    yield break; // released or reset meanwhile: no grab
                }
                Vector3 goal = victim.transform.position;
                bool onBody = false;
                try
                {
                    // bodyParts must have more than six entries because index 6 is read.
                    if (state.Dropped && victim.deadBody != null && victim.deadBody.bodyParts != null && victim.deadBody.bodyParts.Length > 6)
                    {
                        goal = victim.deadBody.bodyParts[6].transform.position; // the dropped cocoon's spot
                        onBody = true;
                    }
                }
                catch (Exception) { }
                lastGoal = goal;
                // 3.2 m counts as arrived; Begin starts the walk only beyond 3.5 m, so a spider
                // closer than that is grabbed at once instead.
                if (Vector3.Distance(spider.transform.position, goal) < 3.2f)
                {
                    break;
                }
                // The route check is skipped when walking to a dropped body, since the destination
                // is forced below.
                if (!onBody)
                {
                    // Any successful route check resets the count, so only three failures in a row
                    // (about 0.6 s) give up.
                    cannotWalk = SpiderCanWalkTo(spider, goal) ? 0 : cannotWalk + 1;
                    if (cannotWalk >= 3)
                    {
                        GiveUp(spider, victim, "no walkable route to them");
                        yield break;
                    }
                }
                if (spider.currentBehaviourStateIndex != 2)
                {
                    spider.SwitchToBehaviourState(2); // Chasing: the game's own walk-and-turn behaviour
                }
                // Target, watch flag and chase timer are refreshed every poll, so the chase timer
                // stays topped up at 12.5 for the whole walk.
                spider.targetPlayer = victim;
                if (WatchFromDistanceField != null) WatchFromDistanceField.SetValue(spider, false);
                if (ChaseTimerField != null) ChaseTimerField.SetValue(spider, 12.5f);
                // For a dropped body the spider is steered at the body's spot and handed to
                // SpiderAvoidWeaponPatch with a 0.6 s window; each 0.2 s poll renews it, so it
                // lapses soon after polling stops.
                if (onBody)
                {
                    spider.SetDestinationToPosition(goal, true);
                    SpiderAvoidWeaponPatch.AvoidSpider = spider;
                    SpiderAvoidWeaponPatch.AvoidDest = goal;
                    SpiderAvoidWeaponPatch.AvoidSpeed = 5f;
                    SpiderAvoidWeaponPatch.AvoidUntil = Time.time + 0.6f;
                }
                // t counts in poll steps, not real time, so the 20 s cap is 100 polls.
                t += 0.2f;
                yield return new WaitForSeconds(0.2f);
            }
            // Closes the avoid window at once when the walk ends, if it still belongs to this
            // spider.
            if (SpiderAvoidWeaponPatch.AvoidSpider == spider) SpiderAvoidWeaponPatch.AvoidUntil = 0f;
            // A timed-out walk that ended, e.g., 7 m from the goal gives up; 5 m away still counts
            // as close enough to grab.
            if (spider != null && !spider.isEnemyDead && Vector3.Distance(spider.transform.position, lastGoal) > 6f)
            {
                GiveUp(spider, victim, "it could not get to them in time");
                yield break;
            }
            // alreadyWrapped is true only for a dropped cocoon whose spool had finished before it
            // was set down, as recorded by ApplyDrop.
            MakeSpiderGrab(spider, victim, state.Dropped && state.WasSpooled);
        }
        public static bool IsCocooned(GameNetcodeStuff.PlayerControllerB player)
        {
            // Counts live cocoons only; dormant ones are not in Active.
            return player != null && Active.ContainsKey((int)player.playerClientId);
        }
        /// <summary>True while this player has an active bite-venom on them.</summary>
        public static bool IsVenomed(GameNetcodeStuff.PlayerControllerB p)
        {
            return p != null && Venomed.Contains((int)p.playerClientId);
        }

        /// <summary>Debug key: makes the venomed local player collapse everywhere by sending a message the host relays.</summary>
        internal static void DebugForceCollapse()
        {
            GameNetcodeStuff.PlayerControllerB me = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null)
            {
                return;
            }
            // Only a player under venom can be forced to collapse; others get a log line and
            // nothing else.
            int id = (int)me.playerClientId;
            if (!Venomed.Contains(id))
            {
                Plugin.Log.LogInfo("Debug key: you are not under venom right now, nothing to collapse.");
                return;
            }
            // The local request is queued before sending, so this machine collapses even if the
            // message cannot be sent.
            ForceCollapseIds.Add(id); // this machine collapses now; the message makes the others do the same
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.CustomMessagingManager == null || !nm.IsListening)
                {
                    return;
                }
                // The 8-byte buffer holds the 4-byte id. The host sends to everyone directly; a
                // client sends to the host, which relays in OnDebugCollapse.
                using (FastBufferWriter writer = new FastBufferWriter(8, Allocator.Temp, -1))
                {
                    writer.WriteValueSafe(in id);
                    if (nm.IsServer)
                    {
                        nm.CustomMessagingManager.SendNamedMessageToAll(CollapseName, writer, NetworkDelivery.Reliable);
                    }
                    else
                    {
                        nm.CustomMessagingManager.SendNamedMessage(CollapseName, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Debug collapse: could not send the message (" + e.Message + "); this game only.");
            }
        }
        /// <summary>The debug collapse message: the host relays a client's request to everyone, the others collapse the venomed player.</summary>
        internal static void OnDebugCollapse(ulong sender, FastBufferReader reader)
        {
            try
            {
                // The host, when the message came from a client, only forwards it to all and
                // returns; every other receipt queues the collapse, and only if that player is
                // under venom on this machine.
                reader.ReadValueSafe(out int id);
                NetworkManager nm = NetworkManager.Singleton;
                if (nm != null && nm.IsServer && sender != NetworkManager.ServerClientId)
                {
                    using (FastBufferWriter writer = new FastBufferWriter(8, Allocator.Temp, -1))
                    {
                        writer.WriteValueSafe(in id);
                        // The relay uses ReliableSequenced delivery, unlike the Reliable first
                        // hop.
                        nm.CustomMessagingManager.SendNamedMessageToAll(CollapseName, writer, NetworkDelivery.ReliableSequenced);
                    }
                    return;
                }
                if (Venomed.Contains(id))
                {
                    ForceCollapseIds.Add(id);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Debug collapse message failed: " + e.Message);
            }
        }
        /// <summary>Debug key: fakes the spider's bite on the local player from the nearest spider, so the
        /// venom path can be tested on demand. It goes through the game's own HitPlayerServerRpc, so the venom
        /// is synced like a real bite; if sending fails it falls back to BeginVenom on this game only.</summary>
        internal static void DebugFakeBite()
        {
            GameNetcodeStuff.PlayerControllerB me = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null)
            {
                return;
            }
            // Picks the nearest living spider; 1e9 m stands for no spider found yet.
            SandSpiderAI best = null;
            float bestDist = 1e9f;
            foreach (SandSpiderAI s in UnityEngine.Object.FindObjectsOfType<SandSpiderAI>())
            {
                if (s == null || s.isEnemyDead)
                {
                    continue;
                }
                float d = Vector3.Distance(s.transform.position, me.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = s;
                }
            }
            if (best == null)
            {
                Plugin.Log.LogInfo("Debug key: no spider in the level to fake a bite with (press the spawn key first).");
                return;
            }
            Plugin.Log.LogInfo("Debug key: faking a bite on player " + me.playerClientId + " from the spider " + bestDist.ToString("0") + " m away.");
            try
            {
                best.HitPlayerServerRpc((int)me.playerClientId); // the game's own bite path: venom synced to every client
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Debug bite: could not send the bite message (" + e.Message + "); venom on this game only.");
                BeginVenom(me, best);
            }
        }

        /// <summary>True while this spider still has a venomed, not-yet-cocooned victim.</summary>
        public static bool SpiderVenomActive(SandSpiderAI spider)
        {
            if (spider == null)
            {
                return false;
            }
            // VenomSpider keeps the last biter for a player after the venom ends (VenomRoutine
            // clears only Venomed), so each query here also tests Venomed and Active.
            foreach (KeyValuePair<int, SandSpiderAI> kv in VenomSpider)
            {
                if (kv.Value == spider && Venomed.Contains(kv.Key) && !Active.ContainsKey(kv.Key))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>True only if this spider buried the local player.</summary>
        public static bool LocalBuriedBy(SandSpiderAI spider)
        {
            if (spider == null)
            {
                return false;
            }
            GameNetcodeStuff.PlayerControllerB me = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null)
            {
                return false;
            }
            // True only when the local player's live cocoon is buried and belongs to this exact
            // spider.
            return Active.TryGetValue((int)me.playerClientId, out CocoonState st)
                && st != null && st.Buried && st.Spider == spider;
        }
        /// <summary>The living player this spider has venomed, or null.</summary>
        public static GameNetcodeStuff.PlayerControllerB VenomVictimOf(SandSpiderAI spider)
        {
            if (spider == null)
            {
                return null;
            }
            GameNetcodeStuff.PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null)
            {
                return null;
            }
            // The first living venomed player bitten by this spider is returned.
            foreach (KeyValuePair<int, SandSpiderAI> kv in VenomSpider)
            {
                if (kv.Value != spider || !Venomed.Contains(kv.Key))
                {
                    continue;
                }
                // The key is a client id used as an index into allPlayerScripts, so it is
                // bounds-checked first.
                if (kv.Key >= 0 && kv.Key < players.Length && players[kv.Key] != null && !players[kv.Key].isPlayerDead)
                {
                    return players[kv.Key];
                }
            }
            return null;
        }
        /// <summary>True while this spider has a victim: a venomed one or a cocooned one.</summary>
        public static bool SpiderHasVictim(SandSpiderAI spider)
        {
            if (spider == null)
            {
                return false;
            }
            foreach (KeyValuePair<int, SandSpiderAI> kv in VenomSpider)
            {
                if (kv.Value != spider)
                {
                    continue;
                }
                // The Active test is by player id only, so it also counts a cocooned player this
                // spider last bit, whichever spider now holds the cocoon.
                if (Venomed.Contains(kv.Key) || Active.ContainsKey(kv.Key))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>This spider's venomed, not-yet-cocooned victim if they hold a defensive weapon, or null;
        /// why says what was found.</summary>
        public static GameNetcodeStuff.PlayerControllerB ArmedVictimOf(SandSpiderAI spider, out string why)
        {
            // why keeps the default text only if no entry matches; otherwise it describes the last
            // unarmed victim checked.
            why = "no bitten player recorded for this spider";
            foreach (KeyValuePair<int, SandSpiderAI> kv in VenomSpider)
            {
                if (kv.Value != spider)
                {
                    continue;
                }
                if (!Venomed.Contains(kv.Key))
                {
                    continue;
                }
                if (Active.ContainsKey(kv.Key))
                {
                    continue;
                }
                GameNetcodeStuff.PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
                if (kv.Key >= 0 && kv.Key < players.Length)
                {
                    GameNetcodeStuff.PlayerControllerB p = players[kv.Key];
                    if (p == null || p.isPlayerDead)
                    {
                        continue;
                    }
                    // Only items whose properties mark them as a defensive weapon count as armed.
                    if (p.isHoldingObject && p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer.itemProperties.isDefensiveWeapon)
                    {
                        why = "armed";
                        return p;
                    }
                    why = "bitten player " + kv.Key + " is not holding a defensive weapon (holding="
                        + (p.isHoldingObject && p.currentlyHeldObjectServer != null ? p.currentlyHeldObjectServer.itemProperties.itemName : "nothing") + ")";
                }
            }
            return null;
        }
        /// <summary>Starts the venom on a bitten player (or wraps them at once when the venom is switched off).</summary>
        public static void BeginVenom(GameNetcodeStuff.PlayerControllerB victim, SandSpiderAI spider)
        {
            // Starts the bite on a living player. Order matters: a venom time under 0.5 s wraps at
            // once through Begin, then duplicates and a busy Trapdoor spider are ignored, and only
            // then is the bite recorded and VenomRoutine started.
            if (victim == null || victim.isPlayerDead)
            {
                return;
            }
            float secs = Plugin.VenomSeconds.Value;
            int id = (int)victim.playerClientId;
            // E.g. VenomSeconds 0.3 skips the venom entirely; this branch runs before the
            // duplicate check, and Begin itself ignores a player already in Active.
            if (secs < 0.5f)
            {
                Begin(victim, spider);
                return;
            }
            // A second bite while venomed or cocooned changes nothing, so the first venom keeps
            // its timer.
            if (Active.ContainsKey(id) || Venomed.Contains(id))
            {
                return;
            }
            // When Trapdoor.Applies is true for this spider and it already has a venomed or
            // cocooned victim, the new bite is dropped.
            if (Trapdoor.Applies(spider) && SpiderHasVictim(spider))
            {
                Plugin.Log.LogInfo("Trapdoor spider is busy with another victim: the bite on player " + id + " is ignored.");
                return;
            }
            Venomed.Add(id);
            // Records the biter so VenomVictimOf, ArmedVictimOf and the other spider queries can
            // find the victim.
            VenomSpider[id] = spider;
            if (IsLocal(victim))
            {
                VenomEpoch++; // cancels any red-screen fade still winding down from an earlier venom
            }
            Plugin.Log.LogInfo("Player " + id + " bitten: venom for " + secs.ToString("0") + "s.");
            CocoonRunner.Run(VenomRoutine(victim, spider, secs));
        }

        /// <summary>The venom itself: red screen, heartbeat and sway for the venom's duration, then the wrap
        /// (or a collapse when the spider cannot come for them).</summary>
        private static IEnumerator VenomRoutine(GameNetcodeStuff.PlayerControllerB victim, SandSpiderAI spider, float secs)
        {
            int id = (int)victim.playerClientId;
            bool local = IsLocal(victim);
            // Four outcome flags: wrap (spider catches), collapse (VenomCollapse takes over),
            // otherMonster (another grab wins), wrappedMeanwhile (something cocooned the player
            // during the venom).
            bool wrap = false;
            bool collapse = false;
            bool otherMonster = false;
            bool wrappedMeanwhile = false;
            string other = null;
            try
            {
                if (local)
                {
                    try
                    {
                        HUDManager.Instance.DisplayStatusEffect("VENOM DETECTED!\nMOTOR FUNCTION FAILING");
                    }
                    catch (Exception) { }
                }
                // Reset so the first sway of each venom logs once.
                swayLogged = false;
                float t = 0f;
                // t accumulates game-time deltas, so secs is in game seconds.
                while (t < secs)
                {
                    if (victim == null || victim.isPlayerDead)
                    {
                        yield break;
                    }
                    // A cocoon started by some other path during the venom ends the venom early.
                    if (Active.ContainsKey(id))
                    {
                        wrappedMeanwhile = true;
                        yield break;
                    }
                    // Remove consumes the debug request; the break jumps straight to the outcome
                    // checks instead of waiting out the timer.
                    if (ForceCollapseIds.Remove(id))
                    {
                        Plugin.Log.LogInfo("Debug key: collapsing player " + id + " from the venom now.");
                        break;
                    }
                    // A dead spider only marks the collapse; the venom still runs to full length.
                    if (spider == null || spider.isEnemyDead)
                    {
                        collapse = true;
                    }
                    if (local)
                    {
                        // k = t / secs ramps the look up; e.g. secs 20 at t = 5 gives k 0.25,
                        // poison target 0.35 and filter 0.15.
                        ApplyVenomLook(victim, Mathf.Clamp01(t / secs));
                        VenomTimerLeft = secs - t;
                        ApplyVenomSway(victim, secs - t, t, secs);
                    }
                    t += Time.deltaTime;
                    yield return null;
                }
                // Outcome checks in order, first match wins: dead spider, spider on the other side
                // of the door, another monster holding the player, no walkable route within
                // VenomReachMeters.
                if (spider == null || spider.isEnemyDead)
                {
                    collapse = true;
                }
                else if (!SpiderCanReach(spider, victim))
                {
                    collapse = true;
                    Plugin.Log.LogInfo("Player " + id + ": the spider cannot reach them (inside/outside the facility).");
                    ResetSpiderToPatrol(spider);
                }
                else if (victim != null && CaughtByOtherMonster(victim, out other))
                {
                    Plugin.Log.LogInfo("Player " + id + " is already caught by a " + other + ": it takes priority over the venom and the wrap; the spider goes back to patrolling.");
                    ResetSpiderToPatrol(spider);
                    otherMonster = true;
                }
                else if (!SpiderCanWalkTo(spider, victim.transform.position))
                {
                    collapse = true;
                    Plugin.Log.LogInfo("Player " + id + ": the spider cannot walk to them (no route, or further than VenomReachMeters); it goes back to patrolling.");
                    ResetSpiderToPatrol(spider);
                }
                // The wrap needs a living player and none of the other outcomes.
                wrap = victim != null && !victim.isPlayerDead && !collapse && !otherMonster;
            }
            finally
            {
                // Clearing the record here means the bite is over on every exit path, before any
                // collapse or wrap starts.
                Venomed.Remove(id);
                if (local)
                {
                    // -1 means no venom countdown for the local player.
                    VenomTimerLeft = -1f;
                }
                // The collapse coroutine is started from the finally so it follows every exit with
                // a collapse flagged and a living player.
                if (collapse && victim != null && !victim.isPlayerDead)
                {
                    CocoonRunner.Run(VenomCollapse(victim, spider));
                }
                if (wrappedMeanwhile)
                {
                    Plugin.Log.LogInfo("Player " + id + " was wrapped while the venom was still working: the venom stops.");
                }
                else if (!wrap)
                {
                    Plugin.Log.LogInfo("Player " + id + ": the venom wore off (spider dead or player gone).");
                }
                // Local screen hand-off: a cocoon made meanwhile clears the look at once; a
                // collapse with a living player leaves it to VenomCollapse; a living player with
                // no wrap gets a 6 s fade under a fresh epoch; a wrap or a death clears it at
                // once.
                if (local && victim != null)
                {
                    if (wrappedMeanwhile)
                    {
                        victim.overridePoisonValue = false;
                        victim.poison = 0f;
                        if (HUDManager.Instance != null)
                        {
                            HUDManager.Instance.cadaverFilter = 0f;
                        }
                    }
                    else if (!collapse || victim.isPlayerDead)
                    {
                        if (!wrap && !victim.isPlayerDead)
                        {
                            CocoonRunner.Run(VenomFade(victim, ++VenomEpoch, 6f));
                        }
                        else
                        {
                            victim.overridePoisonValue = false;
                            victim.poison = 0f;
                            if (HUDManager.Instance != null)
                            {
                                HUDManager.Instance.cadaverFilter = 0f;
                            }
                        }
                    }
                }
            }
            // Begin runs after the finally, so the player is no longer in Venomed when the cocoon
            // starts.
            if (wrap)
            {
                Begin(victim, spider);
            }
        }

        // --- collapse: after the venom the player keels over, then gets back up if nothing comes ---

        /// <summary>The venom heartbeat: the game's own heartbeat clip, played through the victim's
        /// statusEffectAudio, louder and faster as the venom level rises (k: 0 = calm, 1 = collapsed).
        /// With a second heartbeat clip the two alternate as a pair. Does nothing if no clip is found.</summary>
        private static void VenomHeartbeat(GameNetcodeStuff.PlayerControllerB victim, float k)
        {
            // Each beat is a one-shot gated by nextHeartAt; the function is called every frame and
            // returns between beats.
            try
            {
                if (!Plugin.VenomHeartbeat.Value)
                {
                    return;
                }
                // Clips are searched once per session by lower-cased name: exactly heartbeat
                // becomes the first beat, exactly heartbeat2 the second, and otherwise the first
                // other name containing heartbeat, without drop and not ending in 2, stands in for
                // the first.
                if (!heartSearched)
                {
                    heartSearched = true;
                    foreach (AudioClip ac in Resources.FindObjectsOfTypeAll<AudioClip>())
                    {
                        if (ac == null)
                        {
                            continue;
                        }
                        string an = ac.name.ToLowerInvariant();
                        if (an.Contains("heart") || an.Contains("pulse"))
                        {
                            // Every clip mentioning heart or pulse is logged in verbose mode,
                            // whether or not it is chosen.
                            Plugin.Verbose("Venom heartbeat: found clip '" + ac.name + "' (" + ac.length.ToString("0.00") + "s).");
                        }
                        if (an == "heartbeat")
                        {
                            heartClip = ac;
                        }
                        else if (an == "heartbeat2")
                        {
                            heartClip2 = ac;
                        }
                        else if (heartClip == null && an.Contains("heartbeat") && !an.Contains("drop") && !an.EndsWith("2"))
                        {
                            heartClip = ac;      // any other heartbeat recording
                        }
                    }
                    if (heartClip == null)
                    {
                        Plugin.Log.LogWarning("Venom heartbeat: no clip with 'heart' in its name was found in the game.");
                    }
                }
                if (heartClip == null || Time.time < nextHeartAt)
                {
                    return;
                }
                // Fallback source on a persistent object, fully 2D (spatialBlend 0), used when the
                // victim has no statusEffectAudio.
                if (heartSource == null)
                {
                    GameObject go = new GameObject("HungToDryHeartbeat");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    heartSource = go.AddComponent<AudioSource>();
                    heartSource.spatialBlend = 0f;
                    heartSource.playOnAwake = false;
                }
                // Clips left unloaded are asked to load their audio data before being played.
                if (heartClip.loadState == AudioDataLoadState.Unloaded)
                {
                    heartClip.LoadAudioData();
                }
                if (heartClip2 != null && heartClip2.loadState == AudioDataLoadState.Unloaded)
                {
                    heartClip2.LoadAudioData();
                }
                AudioSource src = victim != null && victim.statusEffectAudio != null ? victim.statusEffectAudio : heartSource;
                // Volume rises from 0.25 at k = 0 to 1 at k = 1 along k^1.2, times the configured
                // volume; e.g. k = 0.5 gives 0.25 + 0.75 × 0.435 ≈ 0.58.
                float vol = Mathf.Lerp(0.25f, 1f, Mathf.Pow(Mathf.Clamp01(k), 1.2f)) * Plugin.VenomHeartbeatVolume.Value;
                bool secondBeat = heartClip2 != null && heartPhase == 1;
                src.PlayOneShot(secondBeat ? heartClip2 : heartClip, vol);
                if (!heartLogged)
                {
                    heartLogged = true;
                    Plugin.Dbg("Venom heartbeat: playing '" + heartClip.name + "' through '" + src.gameObject.name
                        + "' (volume " + src.volume.ToString("0.00") + ", mute=" + src.mute.ToString()
                        + ", loadState=" + heartClip.loadState.ToString() + ").");
                }
                // E.g. at k = 1 the gap after the first beat is 0.3 s and after the second 0.25 s,
                // a pair every 0.55 s; at k = 0 the pair takes 0.5 + 0.7 = 1.2 s.
                if (heartClip2 != null)
                {
                    // the pair: a short gap to the second beat, then a longer one to the next pair
                    nextHeartAt = Time.time + (secondBeat ? Mathf.Lerp(0.7f, 0.25f, k) : Mathf.Lerp(0.5f, 0.3f, k));
                    // heartPhase alternates 0, 1, 0, … only when a second clip exists.
                    heartPhase = secondBeat ? 0 : 1;
                }
                else
                {
                    // A single clip never overlaps itself: the gap is at least the clip's length,
                    // otherwise 1.2 s at k = 0 down to 0.5 s at k = 1.
                    nextHeartAt = Time.time + Mathf.Max(heartClip.length, Mathf.Lerp(1.2f, 0.5f, k));
                }
            }
            catch (Exception) { }
        }
        /// <summary>Sway in the last part of the venom: turns and pitches the victim's view harder and harder
        /// so the collapse reads - the player still cannot move.</summary>
        private static void ApplyVenomSway(GameNetcodeStuff.PlayerControllerB victim, float secondsLeft, float elapsed, float total)
        {
            try
            {
                // A non-negative VenomSwayStartsAfter fixes when sway starts, measured from the
                // start of the venom; a negative one uses VenomSwaySeconds as the window length
                // instead.
                float at = Plugin.VenomSwayStartsAfter.Value;
                // E.g. a 20 s venom with sway starting after 14 s gives a 6 s window; the window
                // is at least 0.5 s.
                float window = at >= 0f ? Mathf.Max(0.5f, total - at) : Plugin.VenomSwaySeconds.Value;
                if (window <= 0.05f || secondsLeft > window || victim == null || victim.isPlayerDead)
                {
                    return;
                }
                if (!swayLogged)
                {
                    swayLogged = true;
                    Plugin.Log.LogInfo("Venom sway begins (" + secondsLeft.ToString("0.0") + " s of venom left, strength "
                        + Plugin.VenomSwayStrength.Value.ToString("0.0") + ").");
                }
                // Weight runs from 0 at the window's start to 1 at the venom's end and is smoothed
                // with 3w² − 2w³; e.g. 3 s left in a 6 s window gives w = 0.5, unchanged by the
                // smoothing.
                float w = Mathf.Clamp01(1f - secondsLeft / window);
                w = w * w * (3f - 2f * w);
                float str = w * Plugin.VenomSwayStrength.Value;
                float now = Time.time;
                float dt = Time.deltaTime;
                // Two sines at unrelated rates give an irregular wobble; yaw peaks near 1.6 × 60 =
                // 96 °/s at strength 1 and pitch near 1.5 × 30 = 45 °/s, both scaled by dt below
                // so they act as rates.
                float yawAmp = (Mathf.Sin(now * 1.7f) + 0.6f * Mathf.Sin(now * 3.1f + 1f)) * 60f * str;
                float pitchAmp = (Mathf.Sin(now * 2.3f + 2f) + 0.5f * Mathf.Sin(now * 4.1f)) * 30f * str;
                victim.transform.Rotate(0f, yawAmp * dt, 0f, Space.World);
                if (CameraUpField != null)
                {
                    // cameraUp is a private float on the player, reached through reflection; pitch
                    // is kept within ±60°.
                    float up = (float)CameraUpField.GetValue(victim);
                    CameraUpField.SetValue(victim, Mathf.Clamp(up + pitchAmp * dt, -60f, 60f));
                }
            }
            catch (Exception) { }
        }
        /// <summary>True while the venom's red screen and poison look are in use.</summary>
        private static bool VenomLookOn;
        /// <summary>Counts the red-screen fade coroutines still running.</summary>
        private static int FadesRunning;

        public static void Begin(GameNetcodeStuff.PlayerControllerB victim, SandSpiderAI spider)
        {
            if (victim == null || victim.isPlayerDead)
            {
                return;
            }
            int id = (int)victim.playerClientId;
            // A second Begin for an already cocooned player does nothing.
            if (Active.ContainsKey(id))
            {
                return;
            }
            if (CaughtByOtherMonster(victim, out string other))
            {
                // another monster's grab takes priority
                Plugin.Log.LogInfo("Player " + id + " is already caught by a " + other + ": no wrap.");
                ResetSpiderToPatrol(spider);
                return;
            }

            // NoLiveSpider is fixed here and keeps WatchSpiders' dead-spider drop from firing for
            // a cocoon that started without a live spider.
            CocoonState state = new CocoonState { Player = victim, Spider = spider, BeganAt = Time.time, NoLiveSpider = spider == null || spider.isEnemyDead };
            // The state goes into Active before anything else, so the failsafe and the other
            // coroutines see it and End can undo a failure.
            Active[id] = state;
            // Mask detection runs before MaskCancel.Run is applied to the victim.
            if (Plugin.MaskTrap.Value && MaskCancel.Detect(victim, out int maskType))
            {
                state.MaskTrap = true;
                state.MaskTypeId = maskType;
                Plugin.Log.LogInfo("Player " + id + " was wrapped with a mask on: cutting them down will spring a Masked enemy.");
            }
            MaskCancel.Run(victim);
            if (ImmuneUntil.TryGetValue(id, out float immunityEnd))
            {
                Plugin.Dbg("Player " + id + " caught again; their immunity ended " + (Time.time - immunityEnd).ToString("F1") + "s ago (negative = they were still immune).");
            }
            bool isLocal = IsLocal(victim);
            if (isLocal)
            {
                // The local player is taken out of any webs before being locked in place.
                WebIgnorePatch.LeaveAllWebs(victim);
            }

            try
            {
                // The failsafe starts first so a cocoon that is never hung still ends after
                // HoldSeconds.
                CocoonRunner.Run(FailsafeRelease(id, state, Plugin.HoldSeconds.Value));
                // Renderers and their previous enabled states go into two parallel lists with
                // matching indexes, which End uses to restore each one; held items are left
                // visible.
                foreach (Renderer r in victim.gameObject.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null)
                    {
                        continue;
                    }
                    // the player's model only: skinned or mesh renderers that are not part of a held item
                    bool isMesh = r is SkinnedMeshRenderer || r is MeshRenderer;
                    if (isMesh && r.GetComponentInParent<GrabbableObject>() == null)
                    {
                        state.Renderers.Add(r);
                        state.WereEnabled.Add(r.enabled);
                        r.enabled = false;
                    }
                }
                if (!isLocal)
                {
                    // colliders only for remote players: the local camera must keep colliding with the level.
                    // Both the CharacterController and the playerCollider, plus every other collider on the player.
                    AddCollider(state, victim.thisController);
                    AddCollider(state, victim.playerCollider);
                    foreach (Collider c in victim.gameObject.GetComponentsInChildren<Collider>(true))
                    {
                        if (c != null && c.GetComponentInParent<GrabbableObject>() == null) AddCollider(state, c);
                    }
                    DisableColliders(state);
                    Plugin.Dbg("Player " + id + ": switched off " + state.Colliders.Count + " collider(s) so nobody bumps into the hidden body.");
                }
                if (isLocal)
                {
                    // Only the local player's input is locked; End unlocks it.
                    victim.disableMoveInput = true;
                    victim.disableLookInput = true;
                    if (Plugin.DropHeldItems.Value)
                    {
                        victim.DropAllHeldItemsAndSync(victim.transform.position, victim.localItemHolder.position, victim.localItemHolder.eulerAngles, victim.playerEye.position, victim.playerEye.eulerAngles);
                    }
                }

                // a fresh stand-in body is made and that is what the spider picks up
                victim.SpawnDeadBody(id, Vector3.zero, (int)DeathCause(), victim);
                state.StandIn = victim.deadBody; // must not follow victim.deadBody from here on: a real death can recreate it
                if (Plugin.DebugLogging.Value)
                {
                    Vector3 hip = state.StandIn != null && state.StandIn.bodyParts != null && state.StandIn.bodyParts.Length > 5 ? state.StandIn.bodyParts[5].transform.position : Vector3.zero;
                    Plugin.Dbg("Player " + id + " collapse positions (local=" + isLocal + "): player=" + victim.transform.position.ToString("F1")
                        + " playerBody=" + victim.thisPlayerBody.position.ToString("F1") + " standIn=" + hip.ToString("F1")
                        + " spider=" + (spider != null ? spider.transform.position.ToString("F1") : "none") + " spiderOwner=" + (spider != null && spider.IsOwner).ToString());
                }

                // a spider more than a few metres away walks over before grabbing
                if (Plugin.VenomSeconds.Value > 0.5f && spider != null && spider.IsOwner && !spider.isEnemyDead
                    && Vector3.Distance(spider.transform.position, victim.transform.position) > 3.5f)
                {
                    CocoonRunner.Run(SpiderApproach(state));
                }
                else
                {
                    // MakeSpiderGrab itself returns for a null, dead or non-owned spider, so the
                    // non-owning machines do nothing here.
                    MakeSpiderGrab(spider, victim);
                }
                if (isLocal)
                {
                    // Only the victim's own machine switches to the cocoon camera.
                    StartCamera(state);
                }
                Plugin.Log.LogInfo("Player " + id + " cocooned (this is my own player: " + isLocal + ").");
                if (isLocal)
                {
                    LogDoors("when wrapped");
                    // Door state is logged again 3 s later for comparison.
                    CocoonRunner.Run(LogDoorsLater(3f));
                }
            }
            catch (Exception e)
            {
                // End finds the state in Active and restores renderers, colliders and input for
                // the living player.
                Plugin.Log.LogError("Cocoon.Begin failed, undoing: " + e);
                End(id);
            }
        }
        /// <summary>Called the moment the spider has hung a body from a ceiling.</summary>
        public static void OnBodyHung(DeadBodyInfo body, SandSpiderAI spider = null)
        {
            // With neither a body nor a spider there is nothing to match.
            if (body == null && spider == null)
            {
                return;
            }
            // Matches by body when one is given, otherwise by spider; the first unhung match is
            // marked hung and the loop stops, so one call hangs one cocoon.
            foreach (KeyValuePair<int, CocoonState> kv in Active)
            {
                if (kv.Value.Hung || kv.Value.Player == null)
                {
                    continue;
                }
                bool isThis = body != null
                    ? kv.Value.Player.deadBody == body
                    : kv.Value.Spider == spider;
                if (isThis)
                {
                    // A spider-only match skips cocoons lying on the ground or buried, since those
                    // were not hung.
                    if (body == null && (LyingOnGround(kv.Value) || kv.Value.Buried))
                    {
                        continue; // lying on the ground or buried: not hung
                    }
                    kv.Value.Hung = true;
                    // HungAt is the start point of SecondsLeft and the death timer.
                    kv.Value.HungAt = Time.time;
                    // The death timer starts once per hang; it stops itself if this state leaves
                    // Active.
                    CocoonRunner.Run(DeathAfter(kv.Key, kv.Value, Plugin.HangSeconds.Value));
                    Plugin.Log.LogInfo("Player " + kv.Key + " hung up. Death in " + Plugin.HangSeconds.Value.ToString() + "s.");
                    if (Plugin.DebugLogging.Value)
                    {
                        CocoonRunner.Run(HangCheck(kv.Key, kv.Value, body));
                    }
                    try { HangSync.Announce(kv.Value); } catch (Exception) { }
                    break;
                }
            }
        }
        /// <summary>A few seconds after a hang: where the hanging body is, and how near a wall.</summary>
        private static IEnumerator HangCheck(int id, CocoonState s, DeadBodyInfo body)
        {
            // Waits 3 s, then logs where the hung body is and how far its hip is from the nearest
            // wall.
            yield return new WaitForSeconds(3f);
            try
            {
                DeadBodyInfo b = body != null ? body : (s.StandIn != null ? s.StandIn : (s.Player != null ? s.Player.deadBody : null));
                SandSpiderAI spider = s.Spider;
                if (b == null)
                {
                    Plugin.Log.LogInfo("Hang check: player " + id + " has no hanging body on this game.");
                    yield break;
                }
                // Body part 5 is used as the hip, as in the other position logs here.
                Vector3 hip = b.bodyParts != null && b.bodyParts.Length > 5 ? b.bodyParts[5].transform.position : b.transform.position;
                Vector3 attach = b.attachedTo != null ? b.attachedTo.position : Vector3.zero;
                string wallDist = "none";
                // Four horizontal rays of 3 m; 99 stands for no wall found.
                Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
                float best = 99f;
                foreach (Vector3 dir in dirs)
                {
                    if (Physics.Raycast(hip, dir, out RaycastHit hit, 3f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) && hit.distance < best)
                    {
                        best = hit.distance;
                    }
                }
                if (best < 99f)
                {
                    wallDist = best.ToString("0.00") + " m";
                }
                Plugin.Log.LogInfo("Hang check: player " + id + " hip=" + hip.ToString("F2") + " hangPoint=" + (b.attachedTo != null ? attach.ToString("F2") : "none")
                    + " spider=" + (spider != null ? spider.transform.position.ToString("F2") : "none") + " spiderOwner=" + (spider != null && spider.IsOwner).ToString()
                    + " nearestWallToBody=" + wallDist);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Hang check failed: " + e.Message);
            }
        }

        /// <summary>Make the spider start its own wrap of the body it is already carrying (our own spider only).</summary>
        private static void StartWrap(SandSpiderAI spider, string why)
        {
            // Starts the game's own wrap on the body the spider carries, on this machine, and
            // sends the wrap RPC. Guards in order: already spooling or spooled, a wrap coroutine
            // still referenced, nothing held.
            try
            {
                if ((bool)SpooledField.GetValue(spider) || (bool)SpoolingField.GetValue(spider))
                {
                    return; // already wrapping or wrapped
                }
                if (CoroutineField.GetValue(spider) != null)
                {
                    return; // a wrap routine is still winding down
                }
                if (HeldBodyField.GetValue(spider) == null)
                {
                    return; // nothing held any more
                }
                // Storing the started coroutine in the spider's field lets these guards and
                // WrapWhenReady see a wrap in progress; End, ApplyDrop and DiscardStandIn clear it
                // when they cancel the spool.
                CoroutineField.SetValue(spider, spider.StartCoroutine((IEnumerator)WrapMethod.Invoke(spider, null)));
                spider.SpiderTurnBodyIntoWebServerRpc();
                Plugin.Log.LogInfo("Spider wraps the victim " + why + ".");
                if (Plugin.DebugLogging.Value && Plugin.VerboseLogs.Value)
                {
                    CocoonRunner.Run(RollProbe(spider));
                }
                // WrapSpin.Begin is started on every successful wrap start.
                WrapSpin.Begin(spider);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Starting the wrap failed: " + e);
            }
        }

        /// <summary>Logs how the spider's mouthTarget and the held body's attachedLimb turn over the first
        /// seconds of the wrap.</summary>
        private static IEnumerator RollProbe(SandSpiderAI spider)
        {
            // Samples every 0.25 s for 5 s; the turn angle is measured from the previous sample.
            float t0 = Time.time;
            float next = 0f;
            Quaternion lastMouth = Quaternion.identity;
            Quaternion lastLimb = Quaternion.identity;
            bool have = false;
            while (spider != null && Time.time - t0 < 5f)
            {
                if (Time.time - t0 >= next)
                {
                    next += 0.25f;
                    try
                    {
                        DeadBodyInfo body = HeldBodyField.GetValue(spider) as DeadBodyInfo;
                        Transform mt = spider.mouthTarget;
                        Transform limb = body != null && body.attachedLimb != null ? body.attachedLimb.transform : null;
                        string es = "-";
                        string el = "-";
                        float dm = 0f;
                        float dl = 0f;
                        if (mt != null)
                        {
                            es = mt.eulerAngles.ToString("0");
                            if (have) dm = Quaternion.Angle(lastMouth, mt.rotation);
                            lastMouth = mt.rotation;
                        }
                        if (limb != null)
                        {
                            el = limb.eulerAngles.ToString("0");
                            if (have) dl = Quaternion.Angle(lastLimb, limb.rotation);
                            lastLimb = limb.rotation;
                        }
                        // A turn angle is reported only when both mouth and limb existed at the
                        // previous sample; otherwise it stays 0.
                        have = mt != null && limb != null;
                        Plugin.Log.LogInfo("Roll probe t=" + (Time.time - t0).ToString("0.00") + " mouth " + es + " (turned " + dm.ToString("0")
                            + " deg) | body limb " + el + " (turned " + dl.ToString("0") + " deg) | match="
                            + (body != null ? body.matchPositionExactly.ToString() : "-") + " spooling="
                            + SpoolingField.GetValue(spider) + " spooled=" + SpooledField.GetValue(spider));
                    }
                    catch (Exception) { }
                }
                yield return null;
            }
        }

        internal static bool SpiderHoldsBody(SandSpiderAI spider)
        {
            // True for any held body, not only a cocooned player's.
            return spider != null && HeldBodyField.GetValue(spider) != null;
        }
        private static IEnumerator WaitForHeldBody(SandSpiderAI spider, Action<bool> ready)
        {
            // Polls every frame for up to 10 s, then reports to the callback whether a living
            // spider now holds a body.
            float waited = 0f;
            while (spider != null && !SpiderHoldsBody(spider) && waited < 10f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            ready(spider != null && !spider.isEnemyDead && SpiderHoldsBody(spider));
        }
        /// <summary>
        /// A late wrap on this machine only, after the spider has picked a body up; skipped if a
        /// wrap coroutine is already referenced.
        /// </summary>
        internal static IEnumerator WrapWhenReady(SandSpiderAI spider)
        {
            bool ok = false;
            yield return WaitForHeldBody(spider, r => ok = r);
            if (!ok || CoroutineField.GetValue(spider) != null)
            {
                yield break;
            }
            try
            {
                CoroutineField.SetValue(spider, spider.StartCoroutine((IEnumerator)WrapMethod.Invoke(spider, null)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Late wrap failed: " + e);
            }
        }
        /// <summary>
        /// A late hang: if no body arrives within 10 s, OnBodyHung is called with the spider alone
        /// so its cocoon is still marked hung. Otherwise it waits 0.3 s, then up to 8 s for the
        /// wrap coroutine reference to clear, and calls the game's own hang.
        /// </summary>
        internal static IEnumerator HangWhenReady(SandSpiderAI spider)
        {
            bool ok = false;
            yield return WaitForHeldBody(spider, r => ok = r);
            if (!ok)
            {
                OnBodyHung(null, spider);
                yield break;
            }
            yield return new WaitForSeconds(0.3f);
            float waited = 0f;
            while (spider != null && CoroutineField.GetValue(spider) != null && waited < 8f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            if (spider == null || spider.isEnemyDead || !SpiderHoldsBody(spider))
            {
                yield break;
            }
            // the game's own hang, once the wrap routine has finished
            try
            {
                HangBodyMethod.Invoke(spider, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Late hang failed: " + e);
            }
        }
        /// <summary>
        /// Ends a cocoon that was never hung. After the initial wait it keeps waiting in 5 s steps
        /// while the cocoon lies dropped less than 40 s ago; e.g. HoldSeconds 60 with a drop at 55
        /// s holds out to about 95 s.
        /// </summary>
        private static IEnumerator FailsafeRelease(int id, CocoonState owner, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // a fresh drop: wait it out instead of releasing
            while (Active.TryGetValue(id, out CocoonState s) && ReferenceEquals(s, owner) && !s.Hung
                && s.Dropped && Time.time - s.LastDropAt < 40f)
            {
                yield return new WaitForSeconds(5f);
            }
            // Acts only if Active still holds this same state and it is not hung; a replaced or
            // hung cocoon is left alone.
            if (Active.TryGetValue(id, out CocoonState s2) && ReferenceEquals(s2, owner) && !s2.Hung)
            {
                Plugin.Log.LogWarning("Player " + id + " was never hung up: safety release.");
                End(id);
            }
        }
        private static IEnumerator DeathAfter(int id, CocoonState owner, float seconds)
        {
            float start = Time.time;
            // ExtraSeconds is read on every check, so time added during the hang moves the
            // deadline.
            while (Time.time < start + seconds + owner.ExtraSeconds)
            {
                yield return new WaitForSeconds(0.25f);
                // A removed or replaced state stops the timer within 0.25 s.
                if (!Active.TryGetValue(id, out CocoonState curr) || !ReferenceEquals(curr, owner))
                {
                    yield break;
                }
            }
            if (!Active.TryGetValue(id, out CocoonState s) || !ReferenceEquals(s, owner))
            {
                yield break;
            }
            try
            {
                // Dead but still hanging (dormant) when the corpse is set to stay hanging, or a
                // mask trap is waiting to spring.
                if (s.Hung && (Plugin.DeadStayHanging.Value || (s.MaskTrap && !s.MaskSprung && Plugin.MaskTrap.Value)))
                {
                    DormantDeath(id);
                    yield break;
                }
                Kill(id);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Kill failed: " + e);
            }
        }

        public static void Kill(int id, int maskTypeId = 0)
        {
            if (!Active.TryGetValue(id, out CocoonState state))
            {
                return;
            }
            GameNetcodeStuff.PlayerControllerB victim = state.Player;
            if (!IsLocal(victim))
            {
                return;
            }
            Active.Remove(id);
            StopCamera(state, false);
            victim.disableMoveInput = false;
            victim.disableLookInput = false;
            // the hanging stand-in body is removed first and the player is moved under it, so the death
            // spawns a fresh body in the cocoon's place
            Plugin.Log.LogInfo("Player " + id + " dies in the cocoon.");
            bool inSpecial = false;
            try
            {
                DeadBodyInfo body = state.StandIn != null ? state.StandIn : victim.deadBody;
                Plugin.Dbg("Kill check: stand-in " + (state.StandIn != null ? "present" : "MISSING") + ", player's deadBody " + (victim.deadBody != null ? "present" : "null")
                    + ", AllowPlayerDeath=" + victim.AllowPlayerDeath() + ", IsOwner=" + victim.IsOwner + ", bodyParts=" + (body != null && body.bodyParts != null ? body.bodyParts.Length.ToString() : "none") + ".");
                if (victim.AllowPlayerDeath() && body != null && body.bodyParts != null && body.bodyParts.Length > 5)
                {
                    Vector3 spot = body.bodyParts[5].transform.position;
                    victim.thisPlayerBody.position = spot - Vector3.up * 1.32f;
                    victim.transform.position = victim.thisPlayerBody.position;
                    DiscardStandIn(state, body);
                    if (victim.deadBody == body)
                    {
                        victim.deadBody = null;
                    }
                    // inSpecial becomes KillPlayer's second argument, logged below as spawnBody.
                    inSpecial = true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not swap the stand-in for a normal body: " + e.Message);
            }
            victim.KillPlayer(Vector3.zero, inSpecial, DeathCause(), maskTypeId);
            // With no body requested from the game, the host makes a grabbable corpse object.
            if (victim.isPlayerDead && !inSpecial)
            {
                EnsureCorpseGrabbable(state);
            }
            // The state has left Active, so RemoveDeadVictims never brings a buried body up here.
            SurfaceIfBuried(state, victim.deadBody);

            // The game refused the death: the refusal is logged, the camera goes back to the
            // player, and the player is freed.
            if (!victim.isPlayerDead)
            {
                Plugin.Log.LogWarning("Player " + id + " did not die: the game or another mod (for example Imperium's god mode) blocked it."
                    + " Freeing them from the cocoon instead.");
                // why the death was refused: the game's own checks, and any Harmony patches on KillPlayer
                try
                {
                    StartOfRound sr = StartOfRound.Instance;
                    Plugin.Log.LogInfo("Why the death was refused: allowLocalPlayerDeath=" + sr.allowLocalPlayerDeath + ", testRoom=" + (sr.testRoom != null ? "yes" : "no")
                        + ", timeSinceRoundStarted=" + sr.timeSinceRoundStarted.ToString("0.0") + ", shipDoorsEnabled=" + sr.shipDoorsEnabled
                        + ", AllowPlayerDeath()=" + victim.AllowPlayerDeath() + ", isPlayerDead=" + victim.isPlayerDead + ", IsOwner=" + victim.IsOwner
                        + ", cause=" + DeathCause() + ", spawnBody=" + inSpecial + ".");
                    // Lists every Harmony prefix, postfix and transpiler on KillPlayer with its
                    // owner.
                    Patches pi = Harmony.GetPatchInfo(AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayer"));
                    if (pi != null)
                    {
                        foreach (Patch p in pi.Prefixes)
                        {
                            Plugin.Log.LogInfo("KillPlayer prefix from: " + p.owner + " (" + p.PatchMethod.DeclaringType?.ToString() + "." + p.PatchMethod.Name + ")");
                        }
                        foreach (Patch p in pi.Postfixes)
                        {
                            Plugin.Log.LogInfo("KillPlayer postfix from: " + p.owner + " (" + p.PatchMethod.DeclaringType?.ToString() + "." + p.PatchMethod.Name + ")");
                        }
                        foreach (Patch p in pi.Transpilers)
                        {
                            Plugin.Log.LogInfo("KillPlayer transpiler from: " + p.owner + " (" + p.PatchMethod.DeclaringType?.ToString() + "." + p.PatchMethod.Name + ")");
                        }
                    }
                    else
                    {
                        Plugin.Log.LogInfo("KillPlayer: no Harmony patches at all (a MonoMod hook, if any, would not show here).");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Death diagnostic failed: " + e.Message);
                }
                // back to the player's own camera, since the death never happened
                StartOfRound sr2 = StartOfRound.Instance;
                if (sr2 != null && victim.gameplayCamera != null)
                {
                    sr2.SwitchCamera(victim.gameplayCamera);
                    victim.ChangeAudioListenerToObject(victim.gameplayCamera.gameObject);
                }
                // End looks the state up in Active, so it is put back first; End then restores
                // renderers and colliders and grants immunity.
                Active[id] = state;
                End(id, true);
                // The release request goes out with false as its second argument.
                CocoonNet.RequestRelease(id, false);
            }
        }

        /// <summary>Moves a cocoon from the live list to the dormant one (dead, still hanging).</summary>
        internal static bool DormantMove(int id)
        {
            // A cocoon not in Active returns false and nothing changes.
            if (!Active.TryGetValue(id, out CocoonState s))
            {
                return false;
            }
            // The Dormant flag makes RemoveDeadVictims skip the state should it ever be found in
            // Active again.
            s.Dormant = true;
            Active.Remove(id);
            Dormants[id] = s;
            return true;
        }
        /// <summary>Timer ran out under "leave the corpse hanging": the victim dies and the cocoon keeps
        /// hanging until someone cuts it open.</summary>
        internal static void DormantDeath(int id)
        {
            if (!Active.TryGetValue(id, out CocoonState s))
            {
                return;
            }
            // Read before the move, for the log line.
            bool maskWaiting = s.MaskTrap && !s.MaskSprung;
            // Every machine moves the cocoon to the dormant list; only the victim's own machine
            // continues below.
            DormantMove(id);
            GameNetcodeStuff.PlayerControllerB victim = s.Player;
            Plugin.Log.LogInfo("Player " + id + "'s time ran out: they die and the cocoon stays hanging until it is cut open"
                + (maskWaiting ? " (the Masked waits inside)." : "."));
            if (!IsLocal(victim))
            {
                return;
            }
            // Asks the others to move the cocoon to their dormant lists as well.
            CocoonNet.RequestDormant(id);
            StopCamera(s, false);
            victim.disableMoveInput = false;
            victim.disableLookInput = false;
            victim.KillPlayer(Vector3.zero, false, DeathCause(), s.MaskTypeId);
        }
        /// <summary>A dormant cocoon cut open: the player was already dead, so only the bodies are cleaned up.</summary>
        internal static void OpenDormant(int id)
        {
            if (!Dormants.TryGetValue(id, out CocoonState s))
            {
                return;
            }
            // Marks the trap as done even if the Masked did not appear.
            s.MaskSprung = true; // whether or not it sprang, the trap is over
            Dormants.Remove(id);
            try
            {
                if (s.Player != null && s.Player.deadBody != null)
                {
                    s.Player.deadBody.DeactivateBody(false);
                }
            }
            catch (Exception) { }
            try
            {
                if (s.StandIn != null)
                {
                    DiscardStandIn(s, s.StandIn);
                }
            }
            catch (Exception) { }
        }
        /// <summary>A dormant cocoon cut open: it goes back to the live list.</summary>
        private static bool OpenDormantPlain(int id)
        {
            // Returns false when there is no dormant cocoon for this id, so ApplyRelease goes on
            // to the live list.
            if (!Dormants.TryGetValue(id, out CocoonState s))
            {
                return false;
            }
            Dormants.Remove(id);
            s.Dormant = false;
            // Back in Active with a dead player, the cocoon is then cleaned up by
            // RemoveDeadVictims.
            Active[id] = s;
            Plugin.Log.LogInfo("Player " + id + "'s cocoon was cut open: the body is freed.");
            return true;
        }
        /// <summary>The mask trap sprang: a dormant cocoon is opened, a live victim dies.</summary>
        internal static void MaskDeath(int id)
        {
            // A dormant cocoon is simply opened; a live one is killed with the recorded mask type,
            // on the victim's own machine.
            if (Dormants.ContainsKey(id))
            {
                OpenDormant(id);
                return;
            }
            if (!Active.TryGetValue(id, out CocoonState s))
            {
                return;
            }
            s.MaskSprung = true;
            if (IsLocal(s.Player))
            {
                Kill(id, s.MaskTypeId);
            }
        }
        public static void EndAll()
        {
            // Dormant states are dropped without touching their bodies; each live cocoon goes
            // through End.
            Dormants.Clear();
            // Keys are copied first because End removes entries from Active.
            foreach (int id in new List<int>(Active.Keys))
            {
                End(id);
            }
        }

        /// <summary>Emergency exit (F9): releases the local player and asks everyone else to do the same.</summary>
        public static void EmergencyRelease()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB me = gnm != null ? gnm.localPlayerController : null;
            if (me == null)
            {
                return;
            }
            // Works only for the local player and only while cocooned; the local End happens
            // first, then the others are asked.
            int id = (int)me.playerClientId;
            if (!Active.ContainsKey(id))
            {
                return;
            }
            Plugin.Log.LogInfo("Emergency release (F9) for player " + id + ".");
            End(id);
            CocoonNet.RequestRelease(id);
        }
        /// <summary>Logs the doors again a while after the wrap.</summary>
        private static IEnumerator LogDoorsLater(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            LogDoors(seconds.ToString("0") + "s after the wrap");
        }
        /// <summary>Logs DoorLock objects that are inactive, invisible or have no enabled collider.</summary>
        internal static void LogDoors(string when)
        {
            try
            {
                // Looks the door type up by name and includes inactive objects in the search.
                Type dlt = AccessTools.TypeByName("DoorLock");
                if (dlt == null)
                {
                    Plugin.Log.LogInfo("Doors " + when + ": no DoorLock type.");
                    return;
                }
                UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(dlt, true);
                GameNetworkManager gnm = GameNetworkManager.Instance;
                Vector3 me = gnm != null && gnm.localPlayerController != null ? gnm.localPlayerController.transform.position : Vector3.zero;
                int inactive = 0;
                int invisible = 0;
                int noCollider = 0;
                string odd = "";
                foreach (UnityEngine.Object o in all)
                {
                    Component c = o as Component;
                    if (c == null)
                    {
                        continue;
                    }
                    bool activeHere = c.gameObject.activeInHierarchy;
                    bool visible = false;
                    bool anyCollider = false;
                    foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r.enabled && r.gameObject.activeInHierarchy)
                        {
                            visible = true;
                            break;
                        }
                    }
                    foreach (Collider col in c.GetComponentsInChildren<Collider>(true))
                    {
                        if (col.enabled && col.gameObject.activeInHierarchy)
                        {
                            anyCollider = true;
                            break;
                        }
                    }
                    if (!activeHere) inactive++;
                    if (!visible) invisible++;
                    if (!anyCollider) noCollider++;
                    if (!activeHere || !visible)
                    {
                        // The list of odd doors stops growing once it passes 300 characters.
                        if (odd.Length < 300)
                        {
                            odd += " [" + c.gameObject.name + " active=" + activeHere + " renderers=" + visible + " " + Vector3.Distance(me, c.transform.position).ToString("0") + "m]";
                        }
                    }
                }
                // The summary is written only with VerboseLogs on.
                if (Plugin.VerboseLogs.Value) Plugin.Log.LogInfo("Doors " + when + ": total=" + all.Length + " inactive=" + inactive + " noVisibleRenderer=" + invisible + " noEnabledCollider=" + noCollider + odd);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Door diagnostic failed: " + e.Message);
            }
        }

        /// <summary>
        /// Colliders and their earlier enabled states go in parallel lists; a collider already
        /// listed is skipped so indexes stay matched.
        /// </summary>
        private static void AddCollider(CocoonState state, Collider c)
        {
            if (c == null || state.Colliders.Contains(c))
            {
                return;
            }
            state.Colliders.Add(c);
            state.ColliderWasEnabled.Add(c.enabled);
        }
        /// <summary>
        /// Called at Begin and again every frame by UpdateCameras for remote victims, so a collider
        /// something switches back on is turned off again.
        /// </summary>
        private static void DisableColliders(CocoonState state)
        {
            for (int i = 0; i < state.Colliders.Count; i++)
            {
                if (state.Colliders[i] != null && state.Colliders[i].enabled)
                {
                    state.Colliders[i].enabled = false;
                }
            }
        }
        /// <summary>
        /// Restores each collider to the state recorded when it was added.
        /// </summary>
        private static void RestoreColliders(CocoonState state)
        {
            for (int i = 0; i < state.Colliders.Count; i++)
            {
                if (state.Colliders[i] != null)
                {
                    state.Colliders[i].enabled = state.ColliderWasEnabled[i];
                }
            }
        }
        /// <param name="teleportToBody">When true the local player is put back at the cocoon's location.</param>
        public static void End(int id, bool teleportToBody = false)
        {
            if (!Active.TryGetValue(id, out CocoonState state))
            {
                return;
            }
            Active.Remove(id);
            GameNetcodeStuff.PlayerControllerB victim = state.Player;
            if (victim != null && !victim.isPlayerDead)
            {
                RestoreColliders(state);
            }
            if (victim == null || victim.isPlayerDead)
            {
                StopCamera(state, false);
                return;
            }
            // E.g. ImmunitySeconds 10 keeps IsImmune true for 10 s after release.
            ImmuneUntil[id] = Time.time + Plugin.ImmunitySeconds.Value;
            StopCamera(state, true);
            for (int i = 0; i < state.Renderers.Count; i++)
            {
                if (state.Renderers[i] != null)
                {
                    state.Renderers[i].enabled = state.WereEnabled[i];
                }
            }
            if (IsLocal(victim))
            {
                victim.disableMoveInput = false;
                victim.disableLookInput = false;
            }
            if (victim.deadBody != null)
            {
                SandSpiderAI sp = state.Spider;
                // The spider's spool is cancelled only if it holds this exact body.
                if (sp != null && !sp.isEnemyDead && HeldBodyField.GetValue(sp) == victim.deadBody)
                {
                    CancelSpoolingMethod.Invoke(sp, null);
                    CoroutineField.SetValue(sp, null);
                }
                // The move back happens only for a hung or dropped cocoon and only on the victim's
                // own machine; a buried victim goes to the dig spot.
                if (teleportToBody && (state.Hung || state.Dropped) && IsLocal(victim))
                {
                    if (state.Buried)
                    {
                        // the victim goes back where they were dug out
                        MoveVictimUnderBody(victim, state.Spider, state.DigSpot);
                    }
                    else
                    {
                        MoveVictimUnderBody(victim, state.Spider);
                    }
                }
                BrackenThief.ReleaseCarry(state, victim.deadBody);
                // The hang point is read before the body is destroyed, so the rope can still be
                // found.
                Transform gone = victim.deadBody.attachedTo;
                UnityEngine.Object.Destroy(victim.deadBody.gameObject);
                victim.deadBody = null;
                if (state.Hung && gone != null)
                {
                    DestroyRope(gone);
                }
            }
            Plugin.Log.LogInfo("Player " + id + " released (this is my own player: " + IsLocal(victim) + ").");
            if (IsLocal(victim))
            {
                LogDoors("when released");
            }
            if (IsLocal(victim))
            {
                // A watchdog for movement slow-down is started after every local release.
                CocoonRunner.Run(HinderWatchdog(victim));
            }
        }
        private static IEnumerator HinderWatchdog(GameNetcodeStuff.PlayerControllerB p)
        {
            // Checks every 0.5 s for 3 min: a slow-down that lasts 5 s without a game reason is
            // cleared through FixStuckHindrance.
            float end = Time.time + 180f;
            float slowSince = -1f;
            while (Time.time < end)
            {
                yield return new WaitForSeconds(0.5f);
                if (p == null || p.isPlayerDead)
                {
                    yield break;
                }
                // Stops when the player is cocooned again.
                if (Active.ContainsKey((int)p.playerClientId))
                {
                    yield break; // back in a cocoon: that wrap owns the hinder count
                }
                // Not hindered with a multiplier within 0.01 of 1 counts as moving normally.
                if (p.isMovementHindered <= 0 && Mathf.Abs(p.hinderedMultiplier - 1f) < 0.01f)
                {
                    slowSince = -1f;
                }
                else if (WebIgnorePatch.SlowedByGame(p))
                {
                    slowSince = -1f;
                }
                else
                {
                    if (slowSince < 0f)
                    {
                        slowSince = Time.time;
                    }
                    if (Time.time - slowSince >= 5f) // a few seconds slowed with nothing near them: it is stuck
                    {
                        WebIgnorePatch.FixStuckHindrance(p);
                        slowSince = -1f;
                    }
                }
            }
        }
        /// <summary>
        /// Watches the spiders carrying cocooned players: a dead spider or a spider that lost the body drops
        /// the cocoon (the player must struggle free); a spider that stood still for StuckSeconds, or carried
        /// longer than CarryTimeoutSeconds, first gets one more wrap and is then made to hang the body where
        /// it stands.
        /// </summary>
        public static void WatchSpiders()
        {
            // Nothing to watch without live cocoons.
            if (Active.Count == 0)
            {
                return;
            }
            // Iterates a copy so the dictionary may change during the pass.
            foreach (CocoonState s in new List<CocoonState>(Active.Values))
            {
                SandSpiderAI spider = s.Spider;
                // One diagnostic per cocoon if it has gone 25 s without being hung.
                if (!s.DiagLogged && !s.Hung && spider != null && s.Player != null && Time.time - s.BeganAt > 25f)
                {
                    s.DiagLogged = true;
                    try
                    {
                        Plugin.Log.LogWarning("Spider diagnostic: player " + s.Player.playerClientId + " wrapped 25s but not hung."
                            + " state=" + spider.currentBehaviourStateIndex + " owner=" + spider.IsOwner
                            + " spooling=" + SpoolingField.GetValue(spider) + " spooled=" + SpooledField.GetValue(spider)
                            + " wrapRoutineSet=" + (CoroutineField.GetValue(spider) != null) + " holdingTheirBody=" + (HeldBodyField.GetValue(spider) == s.Player.deadBody)
                            + " stunTimer=" + (StunField != null ? StunField.GetValue(spider) : null));
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Spider diagnostic failed: " + e.Message);
                    }
                }
                // the spider died while carrying or wrapping its catch: the host drops the cocoon
                if (!s.Hung && !s.Dropped && !s.NoLiveSpider && spider != null && spider.isEnemyDead
                    && s.Player != null && s.Player.deadBody != null && s.Player.deadBody.attachedTo == null
                    && Time.time - s.BeganAt > 2f
                    && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                {
                    Plugin.Log.LogInfo("The spider died: player " + s.Player.playerClientId + " must struggle free.");
                    CocoonNet.RequestDrop((int)s.Player.playerClientId, 255); // 255: nobody to chase, the spider is dead
                }
                else if (!s.Hung && spider != null && !spider.isEnemyDead && spider.IsOwner && s.Player != null)
                {
                    // lying on the ground after a drop: the regrab handles it
                    if (LyingOnGround(s))
                    {
                        s.LostSince = -1f;
                        s.StillSince = -1f;
                    }
                    else
                    {
                    DeadBodyInfo body = s.Player.deadBody;
                    // The spider is not holding this cocoon's body.
                    if (body == null || HeldBodyField.GetValue(spider) != body)
                    {
                        s.StillSince = -1f; // a spider with nothing to hold is not "stuck"
                        // After the first 6 s, a body held by nothing for more than 4 s in a row
                        // counts as dropped and goes to the network as a drop.
                        if (body != null && Time.time - s.BeganAt > 6f)
                        {
                            if (s.LostSince < 0f) s.LostSince = Time.time;
                            else if (Time.time - s.LostSince > 4f)
                            {
                                // Within 15 s of an earlier drop the clock is restarted instead,
                                // giving the regrab time.
                                if (s.Dropped && Time.time - s.LastDropAt < 15f)
                                {
                                    s.LostSince = Time.time; // a recent drop: give the regrab its time
                                }
                                else
                                {
                                    Plugin.Log.LogInfo("Drop check: dropped=" + s.Dropped + " attachedTo=" + (body.attachedTo != null ? body.attachedTo.name : "none") + " claim=" + (s.Claim != null) + " hung=" + s.Hung);
                                    Plugin.Log.LogWarning("Spider dropped player " + s.Player.playerClientId + " without hanging them: they must struggle free.");
                                    s.LostSince = -1f;
                                    CocoonNet.RequestDrop((int)s.Player.playerClientId, 255); // 255: the spider let go (no hit)
                                }
                            }
                        }
                    }
                    else
                    {
                        s.LostSince = -1f;
                        // spooling or moving restarts the stillness clock
                        bool busy = (bool)SpoolingField.GetValue(spider);
                        if (StunField != null && (float)StunField.GetValue(spider) > 0f)
                        {
                            busy = true; // stunned: no progress, but not stuck either
                        }
                        Vector3 sp = spider.meshContainer != null ? spider.meshContainer.position : spider.transform.position;
                        // E.g. CarryTimeoutSeconds 90: a carry older than 90 s that is not busy
                        // goes straight to the stuck branch; 0 or less turns the timeout off.
                        bool timedOut = !busy && Plugin.CarryTimeoutSeconds.Value > 0f && Time.time - s.BeganAt >= Plugin.CarryTimeoutSeconds.Value;
                        // Moving more than 0.5 m, being busy or a fresh clock resets the stillness
                        // clock; otherwise the spider is stuck for as long as the clock has run.
                        if (!timedOut && (s.StillSince < 0f || busy || Vector3.Distance(sp, s.LastSpiderPos) > 0.5f))
                        {
                            s.LastSpiderPos = sp;
                            s.StillSince = Time.time;
                        }
                        else
                        {
                            bool longStuck = Time.time - s.StillSince >= Plugin.StuckSeconds.Value;
                            bool longTime = Plugin.CarryTimeoutSeconds.Value > 0f && Time.time - s.BeganAt >= Plugin.CarryTimeoutSeconds.Value;
                            // E.g. StuckSeconds 10: 10 s in one spot, or the carry timeout, leads
                            // on.
                            if (longStuck || longTime)
                            {
                                // The first time, an unwrapped body gets one more wrap and the
                                // clock restarts, giving another full StuckSeconds before the
                                // forced hang.
                                if (!s.ExtraWrapGiven && !(bool)SpooledField.GetValue(spider))
                                {
                                    // not wrapped yet: one more chance to spool the body first
                                    s.ExtraWrapGiven = true;
                                    s.StillSince = Time.time;
                                    StartWrap(spider, "because it stalled");
                                }
                                else
                                {
                                    Plugin.Log.LogWarning((longStuck ? "Spider stuck" : "Spider carrying too long") + " with player " + s.Player.playerClientId + ": hanging them where it stands.");
                                    s.StillSince = -1f;
                                    try
                                    {
                                        // Hangs the body on this machine, sends the hang RPC,
                                        // clears the target and leaves a chase state for roaming.
                                        HangBodyMethod.Invoke(spider, null);
                                        spider.SpiderHangBodyServerRpc();
                                        spider.targetPlayer = null;
                                        if (spider.currentBehaviourStateIndex == 2)
                                        {
                                            spider.SwitchToBehaviourState(0);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Plugin.Log.LogError("Unsticking the spider failed: " + e);
                                    }
                                }
                            }
                        }
                    }
                    }
                }
            }
        }

        /// <summary>Lying on the ground after a drop, nobody carrying it.</summary>
        internal static bool LyingOnGround(CocoonState s)
        {
            // Dropped, not hung, body present and attached to nothing, and no Claim on it.
            return s != null && s.Dropped && !s.Hung && s.Player != null && s.Player.deadBody != null
                   && s.Player.deadBody.attachedTo == null && s.Claim == null;
        }
        /// <summary>A spider hit while carrying a cocoon drops it (the attacker is chased).</summary>
        internal static void SpiderWasHit(SandSpiderAI spider, GameNetcodeStuff.PlayerControllerB attacker)
        {
            try
            {
                // Only the spider's owner handles the hit, and only with SpiderDropsWhenHit on.
                if (!Plugin.SpiderDropsWhenHit.Value || spider == null || attacker == null)
                {
                    return;
                }
                if (spider.isEnemyDead || !spider.IsOwner)
                {
                    return;
                }
                foreach (KeyValuePair<int, CocoonState> kv in Active)
                {
                    CocoonState st = kv.Value;
                    if (st.Spider != spider || st.Hung || st.Player == null || st.Player.deadBody == null)
                    {
                        continue;
                    }
                    // The spider must be holding this cocoon's body.
                    if (HeldBodyField.GetValue(spider) != st.Player.deadBody)
                    {
                        continue;
                    }
                    // cooldown: repeated hits in quick succession drop only once
                    if (UnityEngine.Time.time - st.LastDropAt < 1.5f)
                    {
                        return;
                    }
                    st.LastDropAt = UnityEngine.Time.time;
                    Plugin.Log.LogInfo("Spider hit by player " + attacker.playerClientId + " while carrying player " + kv.Key + ": dropping them to fight back.");
                    // The attacker's id goes with the drop so the spider can chase them.
                    CocoonNet.RequestDrop(kv.Key, (int)attacker.playerClientId);
                    return;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("SpiderWasHit failed: " + e);
            }
        }
        /// <summary>Debug key (host only): drop a carried cocoon as if the spider had been hit.</summary>
        internal static void DebugFakeHit()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Host only.
            if (nm == null || !nm.IsServer)
            {
                Plugin.Log.LogWarning("Fake hit key: only the host can use it.");
                return;
            }
            foreach (KeyValuePair<int, CocoonState> kv in Active)
            {
                CocoonState st = kv.Value;
                SandSpiderAI spider = st.Spider;
                if (spider == null || spider.isEnemyDead || st.Hung || st.Player == null || st.Player.deadBody == null)
                {
                    continue;
                }
                if (HeldBodyField.GetValue(spider) != st.Player.deadBody)
                {
                    continue;
                }
                Plugin.Log.LogInfo("Fake hit key: dropping player " + kv.Key + " as if the spider had been hit.");
                st.LastDropAt = UnityEngine.Time.time;
                // 255 is outside the player array, so ApplyDrop finds no attacker and starts no
                // chase.
                CocoonNet.RequestDrop(kv.Key, 255); // 255: no attacker to chase
                return;
            }
            Plugin.Log.LogInfo("Fake hit key: no spider is carrying anyone right now.");
        }
        /// <summary>Outdoors the spider has no ceiling to hang from: drop the body on the ground where it stands instead.</summary>
        internal static void OutdoorDrop(DeadBodyInfo held, SandSpiderAI spider)
        {
            try
            {
                // Only the spider's owner drops the body.
                if (held == null || spider == null || !spider.IsOwner)
                {
                    return;
                }
                foreach (KeyValuePair<int, CocoonState> kv in Active)
                {
                    CocoonState st = kv.Value;
                    if (st == null || st.Player == null || st.Player.deadBody != held)
                    {
                        continue;
                    }
                    // A drop started under 5 s ago is left as it is.
                    if (st.Dropped && Time.time - st.LastDropAt < 5f)
                    {
                        return; // already dropping
                    }
                    // No regrab is started for a cocoon dropped outdoors.
                    st.NoRegrab = true; // no ceiling anywhere here: the spider does not come back for it
                    Plugin.Log.LogInfo("Outdoor spider: no ceiling to hang player " + kv.Key + " from, so it drops the cocoon here. They must struggle free.");
                    CocoonNet.RequestDrop(kv.Key, 255);
                    spider.targetPlayer = null;
                    spider.SwitchToBehaviourState(0);
                    return;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("OutdoorDrop failed: " + e);
            }
        }

        /// <summary>The cocoon hits the floor where the spider dropped it; the victim can struggle out of it,
        /// and the spider chases the attacker, then comes back for it.</summary>
        public static void ApplyDrop(int victimId, int attackerId)
        {
            // Ignores unknown or hung cocoons.
            if (!Active.TryGetValue(victimId, out CocoonState state) || state.Hung)
            {
                return;
            }
            // the same drop can arrive twice: apply it once
            if (UnityEngine.Time.time - state.DropAppliedAt < 1f)
            {
                return;
            }
            state.DropAppliedAt = UnityEngine.Time.time;
            // Dropped, the drop time and a zeroed struggle bar make LyingOnGround, TickStruggle
            // and the failsafe treat the cocoon as set down.
            state.Dropped = true;
            state.LastDropAt = UnityEngine.Time.time;
            state.StruggleProgress = 0f;
            SandSpiderAI spider = state.Spider;
            try
            {
                if (spider != null && !spider.isEnemyDead && state.Player != null && state.Player.deadBody != null
                    && HeldBodyField.GetValue(spider) == state.Player.deadBody)
                {
                    // set the cocoon down: the wrap is cancelled
                    state.WasSpooled = (bool)SpooledField.GetValue(spider);
                    CancelSpoolingMethod.Invoke(spider, null);
                    CoroutineField.SetValue(spider, null);
                }
                Plugin.Log.LogInfo("Player " + victimId + " was dropped by the spider (this is my own player: " + IsLocal(state.Player) + ").");
                if (spider != null && !spider.isEnemyDead && spider.IsOwner)
                {
                    // chase whoever hit it, then come back for its cocoon (regrab)
                    GameNetcodeStuff.PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
                    // An id outside the player array, such as 255, leaves the attacker null, so no
                    // chase is started.
                    GameNetcodeStuff.PlayerControllerB attacker = attackerId >= 0 && attackerId < all.Length ? all[attackerId] : null;
                    if (attacker != null && !attacker.isPlayerDead)
                    {
                        spider.targetPlayer = attacker;
                        if (WatchFromDistanceField != null) WatchFromDistanceField.SetValue(spider, false);
                        if (ChaseTimerField != null) ChaseTimerField.SetValue(spider, 12.5f);
                        spider.SwitchToBehaviourState(2);
                    }
                    // RegrabActive keeps a single regrab per cocoon; NoRegrab skips it entirely.
                    if (!state.RegrabActive && !state.NoRegrab)
                    {
                        state.RegrabActive = true;
                        CocoonRunner.Run(RegrabAfterChase(state, spider));
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("ApplyDrop failed: " + e);
            }
        }
        /// <summary>After chasing, the spider goes back for its cocoon while it lies where it was dropped.</summary>
        private static IEnumerator RegrabAfterChase(CocoonState s, SandSpiderAI spider)
        {
            try
            {
                // Drives the inner iterator by hand so the finally clears RegrabActive however the
                // regrab ends.
                IEnumerator inner = RegrabInner(s, spider);
                while (inner.MoveNext())
                {
                    yield return inner.Current;
                }
            }
            finally
            {
                s.RegrabActive = false; // the single-flight guard always clears
            }
        }
        private static IEnumerator RegrabInner(CocoonState s, SandSpiderAI spider)
        {
            // First waits out the chase.
            yield return new WaitForSeconds(Plugin.DropChaseSeconds.Value); // while chasing, the AI runs the show
            while (true)
            {
                if (spider == null || spider.isEnemyDead || !spider.IsOwner || s.Player == null || s.Player.isPlayerDead)
                {
                    yield break;
                }
                // Stops if the cocoon ended or was replaced meanwhile.
                if (!Active.TryGetValue((int)s.Player.playerClientId, out CocoonState curr) || !ReferenceEquals(curr, s))
                {
                    yield break; // ended meanwhile (struggled free, released, died)
                }
                if (!LyingOnGround(s)) // picked up, hung or claimed meanwhile
                {
                    yield break;
                }
                object holding = HeldBodyField.GetValue(spider);
                // While the spider carries another body, it checks again each second.
                if (holding != null && holding != s.Player.deadBody)
                {
                    yield return new WaitForSeconds(1f); // carrying someone else now: wait for that one to end
                    continue;
                }
                // A later drop moves LastDropAt, so the wait lasts DropChaseSeconds from the
                // latest drop; e.g. 10 s with a second drop at 8 s returns at about 18 s.
                if (Time.time - s.LastDropAt >= Plugin.DropChaseSeconds.Value)
                {
                    break;
                }
                yield return new WaitForSeconds(1f);
            }
            Plugin.Log.LogInfo("Spider goes back for player " + s.Player.playerClientId + "'s cocoon.");
            // The stuck and lost clocks restart when the spider actually goes for the cocoon.
            s.BeganAt = Time.time; // the stuck timer starts when the spider really goes for it
            s.StillSince = -1f;
            s.LostSince = -1f;
            // Clearing ExtraWrapGiven gives the new carry its own extra wrap.
            s.ExtraWrapGiven = false;
            CocoonRunner.Run(SpiderApproach(s));
        }

        /// <summary>True while the local player's struggle bar is up; StruggleBar is its fill.</summary>
        internal static bool StruggleActive;
        /// <summary>
        /// StruggleBar is the bar fill clamped to 0..1 for display.
        /// </summary>
        internal static float StruggleBar;

        /// <summary>Client-side struggle loop: while the local player lies dropped in their cocoon, each press of
        /// the struggle key fills the bar, it decays over time, and a full bar frees them.</summary>
        public static void TickStruggle()
        {
            // Cleared each frame and raised only while the local player is struggling.
            StruggleActive = false;
            GameNetcodeStuff.PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null)
            {
                return;
            }
            CocoonState s;
            // Not lying on the ground resets the progress, so a pick-up loses it.
            if (!Active.TryGetValue((int)me.playerClientId, out s) || !LyingOnGround(s))
            {
                if (s != null)
                {
                    s.StruggleProgress = 0f;
                }
                return;
            }
            // Chat, terminal or the quick menu pause the struggle: no decay, no presses.
            if (me.isTypingChat || me.inTerminalMenu || (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen))
            {
                return;
            }
            UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
            // Each press adds 1/max(3, StrugglePresses); e.g. 10 presses and decay 0.2/s: pressing
            // 4 times a second gains 0.2 per second and frees them in about 5 s.
            float step = 1f / Mathf.Max(3, Plugin.StrugglePresses.Value);
            s.StruggleProgress = Mathf.Max(0f, s.StruggleProgress - Plugin.StruggleDecayPerSecond.Value * Time.deltaTime);
            if (kb != null && kb[Plugin.StruggleKey.Value].wasPressedThisFrame)
            {
                s.StruggleProgress += step;
            }
            StruggleActive = true;
            StruggleBar = Mathf.Clamp01(s.StruggleProgress);
            // A full bar asks the network for release; the bar and flag reset here.
            if (s.StruggleProgress >= 1f)
            {
                s.StruggleProgress = 0f;
                StruggleActive = false;
                Plugin.Log.LogInfo("Player " + me.playerClientId + " struggled free of the cocoon.");
                CocoonNet.RequestRelease((int)me.playerClientId);
            }
        }

        // somebody cut the cocoon open: a dormant one is reopened, a live victim is released at the cocoon
        public static void ApplyRelease(int id)
        {
            // A dormant cocoon goes back to the live list first and nothing more happens here.
            if (OpenDormantPlain(id))
            {
                return;
            }
            if (!Active.TryGetValue(id, out CocoonState state))
            {
                return;
            }
            // A player already dead is left to RemoveDeadVictims.
            if (state.Player != null && state.Player.isPlayerDead)
            {
                return; // the real death already happened
            }
            Plugin.Log.LogInfo("Player " + id + " was cut down.");
            // A living victim is released and moved back to the cocoon.
            End(id, true);
        }
        /// <summary>Outdoors by distance: true when the nearest outside AI node is nearer than the nearest inside one.</summary>
        internal static bool PositionOutdoors(Vector3 pos)
        {
            // Without a RoundManager every position counts as indoors.
            RoundManager rm = RoundManager.Instance;
            if (rm == null)
            {
                return false;
            }
            // An empty outside node list is filled from the game before measuring.
            if (rm.outsideAINodes == null || rm.outsideAINodes.Length == 0)
            {
                try { rm.GetOutsideAINodes(true); } catch (Exception) { }
            }
            float inside = NearestNodeDistance(rm.insideAINodes, pos);
            float outside = NearestNodeDistance(rm.outsideAINodes, pos);
            // Nearest outside node closer than nearest inside node means outdoors; e.g. inside 12
            // m and outside 30 m means indoors. With no nodes both are float.MaxValue and the
            // answer is indoors.
            return outside < inside;
        }

        /// <summary>True when the spider is outside the facility: its own isOutside flag, or else the position
        /// test, cached for half a second.</summary>
        internal static bool SpiderOutdoors(SandSpiderAI s)
        {
            if (s == null)
            {
                return false;
            }
            // The spider's own isOutside flag wins; otherwise the position test is cached for 0.5
            // s.
            if (s.isOutside)
            {
                return true;
            }
            SideState c = SideCache.GetOrCreateValue(s);
            if (Time.time < c.Until)
            {
                return c.Outside;
            }
            c.Until = Time.time + 0.5f;
            c.Outside = PositionOutdoors(s.transform.position);
            return c.Outside;
        }
        private sealed class SideState
        {
            public float Until;
            public bool Outside;
        }
        /// <summary>
        /// Cache entries are held weakly, so they go away with their spider.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SandSpiderAI, SideState> SideCache = new System.Runtime.CompilerServices.ConditionalWeakTable<SandSpiderAI, SideState>();

        internal static float NearestNodeDistance(GameObject[] nodes, Vector3 pos)
        {
            // float.MaxValue comes back when no node exists.
            float best = float.MaxValue;
            if (nodes == null)
            {
                return best;
            }
            foreach (GameObject o in nodes)
            {
                if (o == null)
                {
                    continue;
                }
                float d = Vector3.Distance(o.transform.position, pos);
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>Moves a freed player back to their cocoon: inside/outside follows the cocoon's position,
        /// and they land on the given spot or on the AI node nearest the cocoon.</summary>
        internal static void MoveVictimUnderBody(GameNetcodeStuff.PlayerControllerB p, SandSpiderAI spider = null, Vector3? spot = null)
        {
            // Moves a freed player to their cocoon on the correct side of the facility door, then
            // teleports them 0.3 m above the given spot or above the AI node nearest the cocoon.
            try
            {
                // Without a spot, the cocoon's body part 6 marks the place; a missing body throws
                // and ends up in the catch.
                Vector3 cocoonSpot = spot ?? p.deadBody.bodyParts[6].transform.position;
                // The spider's side decides, or the player's own flag without a spider; the node
                // distances below can overrule both.
                bool want = spider != null ? !SpiderOutdoors(spider) : p.isInsideFactory;
                if (RoundManager.Instance != null)
                {
                    float dIn = NearestNodeDistance(RoundManager.Instance.insideAINodes, cocoonSpot);
                    float dOut = NearestNodeDistance(RoundManager.Instance.outsideAINodes, cocoonSpot);
                    bool byPos = dIn < dOut;
                    if (byPos != want)
                    {
                        Plugin.Log.LogInfo("Cocoon is " + (byPos ? "inside" : "outside") + " by position (" + dIn.ToString("F0") + " m from inside nodes, "
                            + dOut.ToString("F0") + " m from outside ones), whatever the flags said.");
                        want = byPos;
                    }
                }
                // Changing sides also switches the inside lighting, for the local player only.
                if (p.isInsideFactory != want)
                {
                    Plugin.Log.LogInfo("Freed player was on the other side of the door from their cocoon; bringing them back " + (want ? "inside" : "outside") + ".");
                    p.isInsideFactory = want;
                    if (IsLocal(p) && TimeOfDay.Instance != null)
                    {
                        TimeOfDay.Instance.insideLighting = want;
                        TimeOfDay.Instance.SetInsideLightingDimness(true, want);
                    }
                }
                if (spot.HasValue)
                {
                    // The arguments after the position match the node teleport below.
                    p.TeleportPlayer(spot.Value + Vector3.up * 0.3f, false, 0f, false, true);
                }
                else
                {
                    // Nodes from the side chosen above are searched.
                    GameObject[] nodes = RoundManager.Instance != null
                        ? (want ? RoundManager.Instance.insideAINodes : RoundManager.Instance.outsideAINodes) : null;
                    GameObject nearest = null;
                    float best = float.MaxValue;
                    if (nodes != null)
                    {
                        foreach (GameObject o in nodes)
                        {
                            if (o == null)
                            {
                                continue;
                            }
                            float d = Vector3.Distance(o.transform.position, cocoonSpot);
                            if (d < best)
                            {
                                best = d;
                                nearest = o;
                            }
                        }
                    }
                    if (nearest == null)
                    {
                        Plugin.Log.LogWarning("No AI node found near the cocoon; the hidden player stays where they are.");
                        return;
                    }
                    p.TeleportPlayer(nearest.transform.position + Vector3.up * 0.3f, false, 0f, false, true);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not move the freed player to the cocoon: " + e);
            }
        }

        /// <summary>Takes a stand-in body away: out of the spider's hold, and with its rope when it was hung.</summary>
        internal static void DiscardStandIn(CocoonState state, DeadBodyInfo body)
        {
            if (body == null)
            {
                return;
            }
            try
            {
                // A spider holding this body has its spool cancelled first, so it is not left
                // holding a destroyed object.
                SandSpiderAI sp = state != null ? state.Spider : null;
                if (sp != null && !sp.isEnemyDead && HeldBodyField.GetValue(sp) == body)
                {
                    CancelSpoolingMethod.Invoke(sp, null);
                    CoroutineField.SetValue(sp, null);
                }
                if (state != null)
                {
                    BrackenThief.ReleaseCarry(state, body);
                }
                // The hang point is read before destruction; the rope is removed only for a hung
                // cocoon.
                Transform attach = body.attachedTo;
                UnityEngine.Object.Destroy(body.gameObject);
                if (state != null && state.Hung && attach != null)
                {
                    DestroyRope(attach);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not remove the stand-in body cleanly: " + e.Message);
            }
        }

        /// <summary>The ceiling rope above a hang point belongs to this hang alone, so it goes with the body.</summary>
        internal static void DestroyRope(Transform hangPoint)
        {
            try
            {
                // The rope component is searched on the hang point and its parents.
                SetLineRendererPoints rope = hangPoint.GetComponentInParent<SetLineRendererPoints>();
                if (rope != null)
                {
                    UnityEngine.Object.Destroy(rope.gameObject);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not remove the rope: " + e.Message);
            }
        }

        /// <summary>The local player's rescue prompt: holding the cut key next to a hung, dropped, buried or
        /// dormant cocoon cuts (or digs) it open.</summary>
        public static void UpdateRescue()
        {
            // The Trapdoor helpers run every frame before the rescue check.
            Trapdoor.TidyMarkers();
            Trapdoor.KeepUpright();
            GameNetworkManager gnm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB me = gnm != null ? gnm.localPlayerController : null;
            if (me == null)
            {
                return;
            }
            int target = -1;
            // A rescuer must be alive, uncocooned, out of menus and chat, and at least 2 s past
            // their last cut request.
            bool canAct = me.isPlayerControlled && !me.isPlayerDead && !IsCocooned(me) && !me.isTypingChat && !me.inTerminalMenu && !me.inSpecialMenu
                && (me.quickMenuManager == null || !me.quickMenuManager.isMenuOpen) && Time.time - lastRequestTime > 2f;
            if (canAct && Active.Count > 0)
            {
                float best = RescueRange;
                Vector3 eye = me.gameplayCamera.transform.position;
                foreach (KeyValuePair<int, CocoonState> kv in Active)
                {
                    CocoonState st = kv.Value;
                    // Only hung cocoons and those lying on the ground can be cut or dug.
                    if (!st.Hung && !LyingOnGround(st))
                    {
                        continue;
                    }
                    if (st.Player == null || st.Player == me)
                    {
                        continue;
                    }
                    float d;
                    // Buried cocoons are measured from the rescuer's feet to the dig spot and need
                    // 3 m; the others from the eye to body part 6 within 5 m.
                    if (st.Buried)
                    {
                        d = Vector3.Distance(me.transform.position, st.DigSpot);
                        if (d > DigRange)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        DeadBodyInfo body = st.Player.deadBody;
                        if (body == null || body.bodyParts == null || body.bodyParts.Length <= 6)
                        {
                            continue;
                        }
                        d = Vector3.Distance(eye, body.bodyParts[6].transform.position);
                    }
                    if (d < best)
                    {
                        best = d;
                        target = kv.Key;
                    }
                }
            }
            // Dormant cocoons are checked only when no live one is in reach.
            if (target < 0 && canAct && Dormants.Count > 0)
            {
                float best = RescueRange;
                Vector3 eye = me.gameplayCamera.transform.position;
                foreach (KeyValuePair<int, CocoonState> kv in Dormants)
                {
                    DeadBodyInfo body = kv.Value.StandIn;
                    if (body == null || body.bodyParts == null || body.bodyParts.Length <= 6)
                    {
                        continue;
                    }
                    float d = Vector3.Distance(eye, body.bodyParts[6].transform.position);
                    if (d < best)
                    {
                        best = d;
                        target = kv.Key;
                    }
                }
            }
            // With no cocoon in reach, AbandonedCocoons handles the prompt; when it does, the cut
            // state here is reset.
            if (target < 0 && AbandonedCocoons.Tick(me, canAct))
            {
                cutTarget = -1;
                cutProgress = 0f;
                return;
            }
            if (target < 0)
            {
                cutTarget = -1;
                cutProgress = 0f;
                if (promptShown)
                {
                    promptShown = false;
                    me.cursorTip.text = "";
                }
                return;
            }
            // A new target restarts the progress.
            if (target != cutTarget)
            {
                cutTarget = target;
                cutProgress = 0f;
            }
            UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
            bool holding = kb != null && kb[Plugin.CutDownKey.Value].isPressed;
            // Letting go of the key resets the progress to zero.
            cutProgress = holding ? cutProgress + Time.deltaTime : 0f;
            bool buried = Active.TryGetValue(target, out CocoonState ts) && ts.Buried;
            // Time needed: the dig or cut time (at least 0.5 s), times the venom multiplier, times
            // the knife multiplier for cutting or the shovel multiplier for digging, floored again
            // at 0.5 s; e.g. 4 s cut, venom 1.5, knife 0.5 gives 3 s.
            float needed = Mathf.Max(0.5f, buried ? Plugin.DigOutSeconds.Value : Plugin.CutDownSeconds.Value);
            bool venomSlow = IsVenomed(me) && Plugin.VenomedCutMultiplier.Value > 1.01f;
            if (venomSlow)
            {
                needed *= Plugin.VenomedCutMultiplier.Value;
            }
            bool knife = !buried && Plugin.KnifeCutMultiplier.Value < 0.99f && me.isHoldingObject && me.currentlyHeldObjectServer is KnifeItem;
            if (knife)
            {
                needed = Mathf.Max(0.5f, needed * Plugin.KnifeCutMultiplier.Value);
            }
            bool shovel = buried && Plugin.ShovelDigMultiplier.Value < 0.99f && IsShovel(me);
            if (shovel)
            {
                needed = Mathf.Max(0.5f, needed * Plugin.ShovelDigMultiplier.Value);
            }
            int pct = Mathf.Min(100, Mathf.RoundToInt(cutProgress / needed * 100f));
            me.cursorTip.text = holding
                ? (buried ? "Digging them out... " : "Cutting them down... ") + pct + "%" + (venomSlow ? " (venom slows you)" : "")
                    + (knife ? " (knife)" : "") + (shovel ? " (shovel)" : "") + TimeSuffix(target)
                : "[Hold " + Plugin.CutDownKey.Value.ToString() + "] " + (buried ? "Dig them out" : "Cut them down") + TimeSuffix(target);
            promptShown = true;
            // The request goes out once; the 2 s cooldown keeps it from repeating while the
            // release travels.
            if (cutProgress >= needed)
            {
                cutProgress = 0f;
                cutTarget = -1;
                lastRequestTime = Time.time;
                Plugin.Log.LogInfo("Cutting down player " + target);
                CocoonNet.RequestRelease(target, true);
            }
        }
        private static bool IsShovel(GameNetcodeStuff.PlayerControllerB me)
        {
            try
            {
                // The held item must be a Shovel and also carry shovel in its name, ignoring case.
                if (me == null || !me.isHoldingObject || !(me.currentlyHeldObjectServer is Shovel))
                {
                    return false;
                }
                Item item = me.currentlyHeldObjectServer.itemProperties;
                return item != null && item.itemName != null && item.itemName.IndexOf("shovel", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static float SecondsLeft(CocoonState s)
        {
            // E.g. hung at 100 s, HangSeconds 60, ExtraSeconds 15, now 150 s leaves 25 s; never
            // below 0.
            return Mathf.Max(0f, s.HungAt + Plugin.HangSeconds.Value + s.ExtraSeconds - Time.time);
        }
        public static string FormatTime(float sec)
        {
            // Rounds up, then minutes and two-digit seconds; e.g. 125.2 s gives 2:06.
            int total = Mathf.CeilToInt(sec);
            return (total / 60).ToString() + ":" + (total % 60).ToString("00");
        }
        private static string TimeSuffix(int id)
        {
            // Shown only with the timer option on and only for a hung live cocoon.
            if (!Plugin.ShowDeathTimer.Value || !Active.TryGetValue(id, out CocoonState s) || !s.Hung)
            {
                return "";
            }
            return " (" + FormatTime(SecondsLeft(s)) + " left)";
        }

        /// <summary>Clears cocoons whose player died: sets a carried body down, removes the stand-in and makes
        /// the real corpse free and pick-up-able.</summary>
        public static void RemoveDeadVictims()
        {
            if (Active.Count == 0)
            {
                return;
            }
            // Keys are copied because entries are removed during the loop.
            foreach (int id in new List<int>(Active.Keys))
            {
                CocoonState s = Active[id];
                if (s.Dormant)
                {
                    continue;
                }
                // A hung corpse that is meant to stay hanging gets 2 s from the first frame it is
                // seen dead; if it is still in Active after that, it is cleaned up like any other.
                if (s.Hung && s.Player != null && s.Player.isPlayerDead
                    && (Plugin.DeadStayHanging.Value || (s.MaskTrap && !s.MaskSprung && Plugin.MaskTrap.Value)))
                {
                    if (s.DeadSeenAt < 0f)
                    {
                        s.DeadSeenAt = Time.time;
                    }
                    if (Time.time - s.DeadSeenAt < 2f)
                    {
                        continue;
                    }
                }
                // Living players are skipped; a destroyed player falls through to the clean-up.
                if (s.Player != null && !s.Player.isPlayerDead)
                {
                    continue;
                }
                StopCamera(s, false);
                try
                {
                    // A body carried by a thief is set down first.
                    if (s.Thief != null || s.BugThief != null || s.BrackenDragPoint != null || s.BugCarryPoint != null)
                    {
                        Plugin.Log.LogInfo("Player " + id + " died while carried: setting the body down.");
                        BrackenThief.ReleaseCarry(s, s.StandIn != null ? s.StandIn : (s.Player != null ? s.Player.deadBody : null));
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not set the body down: " + e.Message);
                }
                bool discarded = false;
                try
                {
                    if (s.StandIn != null && s.Player != null && s.Player.deadBody != s.StandIn && s.Player.deadBody != null)
                    {
                        DiscardStandIn(s, s.StandIn);
                        discarded = true;
                        // The fresh body is left as the death made it, save that a buried one comes up.
                        SurfaceIfBuried(s, s.Player.deadBody);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not remove the stand-in body: " + e.Message);
                }
                if (!discarded && s.StandIn != null && s.Player != null)
                {
                    PendingStandIns.Add(s);
                    s.StandInDeadline = Time.time + 4f;
                }
                // That pending case leaves its clean-up to TickStandIns.
                if (!discarded && s.StandIn != null)
                {
                    if (Plugin.DebugLogging.Value)
                    {
                        corpseDumpAt = Time.time + 6f;
                    }
                    Active.Remove(id);
                }
                else
                {
                    try
                    {
                        DeadBodyInfo body = !discarded && s.Player != null ? s.Player.deadBody : null;
                        if (body != null)
                        {
                            body.canBeGrabbedBackByPlayers = true;
                            if (body.attachedTo != null && body.grabBodyObject == null)
                            {
                                body.attachedTo = null;
                                body.attachedLimb = null;
                                body.matchPositionExactly = false;
                            }
                            body.gameObject.SetActive(true);
                            SurfaceIfBuried(s, body);
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Could not free the corpse: " + e.Message);
                    }
                    if (!discarded)
                    {
                        EnsureCorpseGrabbable(s);
                    }
                    if (Plugin.DebugLogging.Value)
                    {
                        corpseDumpAt = Time.time + 3f;
                    }
                    Active.Remove(id);
                }
            }
        }
        private static bool ReadBodyId(FieldInfo f, object inst, out int id)
        {
            id = -1;
            // Accepts either a plain int field or a wrapper whose Value property returns an int.
            object value = f.GetValue(inst);
            if (value is int direct)
            {
                id = direct;
                return true;
            }
            if (value == null)
            {
                return false;
            }
            PropertyInfo vp = value.GetType().GetProperty("Value");
            if (vp == null)
            {
                return false;
            }
            object inner = vp.GetValue(value, null);
            if (!(inner is int))
            {
                return false;
            }
            id = (int)inner;
            return true;
        }
        private static bool WriteBodyId(FieldInfo f, object inst, int id)
        {
            // A plain int is set directly; otherwise Value is set on the object the field
            // currently holds.
            if (f.FieldType == typeof(int))
            {
                f.SetValue(inst, id);
                return true;
            }
            object value = f.GetValue(inst);
            PropertyInfo vp = value != null ? value.GetType().GetProperty("Value") : null;
            if (vp == null)
            {
                return false;
            }
            vp.SetValue(value, id, null);
            return true;
        }
        /// <summary>Stand-in bodies waiting for the real corpse: removed once it appears; after the deadline a
        /// consumed player's stand-in goes too, otherwise the remaining body is freed.</summary>
        public static void TickStandIns()
        {
            // Runs backwards so RemoveAt does not skip entries.
            for (int i = PendingStandIns.Count - 1; i >= 0; i--)
            {
                CocoonState s = PendingStandIns[i];
                try
                {
                    if (s.StandIn == null)
                    {
                        PendingStandIns.RemoveAt(i);
                        continue;
                    }
                    DeadBodyInfo body = s.Player != null ? s.Player.deadBody : null;
                    if (body != null && body != s.StandIn)
                    {
                        DiscardStandIn(s, s.StandIn);
                        PendingStandIns.RemoveAt(i);
                    }
                    else if (Time.time > s.StandInDeadline)
                    {
                        PendingStandIns.RemoveAt(i);
                        if (body == s.StandIn && s.Player != null && s.Player.isPlayerDead
                            && s.Player.causeOfDeath != CauseOfDeath.Suffocation && s.Player.causeOfDeath != CauseOfDeath.Mauling)
                        {
                            Plugin.Log.LogInfo("Player " + s.Player.playerClientId + " was consumed (" + s.Player.causeOfDeath + "): the hanging body is removed, no corpse is left.");
                            DiscardStandIn(s, s.StandIn);
                            if (s.Player.deadBody == s.StandIn)
                            {
                                s.Player.deadBody = null;
                            }
                            continue;
                        }
                        // Otherwise the remaining body is freed, surfaced if buried, and a
                        // grabbable object ensured.
                        if (body != null)
                        {
                            body.canBeGrabbedBackByPlayers = true;
                            if (body.attachedTo != null && body.grabBodyObject == null)
                            {
                                body.attachedTo = null;
                                body.attachedLimb = null;
                                body.matchPositionExactly = false;
                            }
                            SurfaceIfBuried(s, body);
                        }
                        EnsureCorpseGrabbable(s);
                    }
                }
                catch (Exception e)
                {
                    PendingStandIns.RemoveAt(i);
                    Plugin.Log.LogWarning("Stand-in clean-up failed: " + e.Message);
                }
            }
        }
        public static void TickCorpseDump()
        {
            // One dump per scheduled time; -1 means none scheduled.
            if (corpseDumpAt < 0f || Time.time < corpseDumpAt)
            {
                return;
            }
            corpseDumpAt = -1f;
            try
            {
                Plugin.Log.LogInfo("=== Corpse dump ===");
                foreach (RagdollGrabbableObject r in UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>())
                {
                    Plugin.Log.LogInfo("Grab object '" + r.name + "' pos=" + r.transform.position.ToString() + " " + DescribeFields(r));
                }
                foreach (DeadBodyInfo b in UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>())
                {
                    Plugin.Log.LogInfo("Dead body '" + b.name + "' pos=" + b.transform.position.ToString() + " attachedTo="
                        + (b.attachedTo != null ? b.attachedTo.name : "-") + " " + DescribeFields(b));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Corpse dump failed: " + e.Message);
            }
        }
        private static string DescribeFields(object o)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Logs public and non-public instance fields: simple values directly, wrapper Value
            // properties for NetworkVariable types, set for Unity objects, null for nulls, and
            // nothing for other types.
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                try
                {
                    object v = f.GetValue(o);
                    if (v == null)
                    {
                        sb.Append(f.Name).Append("=null ");
                        continue;
                    }
                    Type ft = f.FieldType;
                    if (ft == typeof(bool) || ft == typeof(int) || ft == typeof(float) || ft == typeof(string) || ft.IsEnum)
                    {
                        sb.Append(f.Name).Append('=').Append(v).Append(' ');
                    }
                    else if (ft.Name.StartsWith("NetworkVariable"))
                    {
                        PropertyInfo vp = ft.GetProperty("Value");
                        sb.Append(f.Name).Append('=').Append(vp != null ? vp.GetValue(v, null) : "?").Append(' ');
                    }
                    else if (typeof(UnityEngine.Object).IsAssignableFrom(ft))
                    {
                        sb.Append(f.Name).Append("=set ");
                    }
                }
                catch (Exception) { }
            }
            return sb.ToString();
        }
        /// <summary>A buried victim's corpse is brought up to the surface at the dig spot (once per body).</summary>
        internal static void SurfaceIfBuried(CocoonState s, DeadBodyInfo b)
        {
            if (s == null || b == null || !s.Buried || b.bodyParts == null)
            {
                return;
            }
            // Destroyed bodies are pruned first; Add returns false for a body already surfaced, so
            // each body comes up once.
            Surfaced.RemoveWhere(x => x == null);
            if (!Surfaced.Add(b))
            {
                return;
            }
            CocoonRunner.Run(SurfaceBody(s, b));
        }
        private static IEnumerator SurfaceBody(CocoonState s, DeadBodyInfo b)
        {
            // Every part is frozen and non-colliding, moved, then released 0.3 s later.
            List<Rigidbody> parts = new List<Rigidbody>();
            try
            {
                foreach (Rigidbody rb in b.bodyParts)
                {
                    if (rb != null)
                    {
                        parts.Add(rb);
                    }
                }
                Rigidbody root = b.GetComponent<Rigidbody>();
                if (root != null && !parts.Contains(root))
                {
                    parts.Add(root);
                }
                foreach (Rigidbody rb in parts)
                {
                    rb.isKinematic = true;
                    rb.detectCollisions = false;
                }
                Transform anchor = b.bodyParts.Length > 6 && b.bodyParts[6] != null ? b.bodyParts[6].transform : b.transform;
                // The anchor part lands 0.6 m above the dig spot; the shift is then raised so no
                // part sits lower than 0.3 m above it. E.g. dig spot y = 0 and a lowest part that
                // would land at 0.1 gives 0.2 m more lift.
                Vector3 shift = s.DigSpot + Vector3.up * 0.6f - anchor.position;
                float lowest = float.MaxValue;
                foreach (Rigidbody rb in b.bodyParts)
                {
                    if (rb != null)
                    {
                        lowest = Mathf.Min(lowest, rb.transform.position.y + shift.y);
                    }
                }
                if (lowest < s.DigSpot.y + 0.3f)
                {
                    shift.y += s.DigSpot.y + 0.3f - lowest;
                }
                // All targets are computed before anything moves, so every part keeps its offset
                // to the others.
                Dictionary<Rigidbody, Vector3> targets = new Dictionary<Rigidbody, Vector3>();
                foreach (Rigidbody rb in parts)
                {
                    targets[rb] = rb.transform.position + shift;
                }
                foreach (Rigidbody rb in parts)
                {
                    rb.transform.position = targets[rb];
                    rb.position = targets[rb];
                }
                // Pushes the moved transforms into physics at once.
                Physics.SyncTransforms();
                Plugin.Log.LogInfo("Player " + s.Player.playerClientId + "'s body was buried: brought up to the surface at " + s.DigSpot.ToString("F1") + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not bring the buried body up: " + e.Message);
                yield break;
            }
            yield return new WaitForSeconds(0.3f);
            try
            {
                foreach (Rigidbody rb in parts)
                {
                    if (rb == null)
                    {
                        continue;
                    }
                    // The limb still attached to a hang point stays kinematic.
                    if (b != null && rb == b.attachedLimb && b.attachedTo != null)
                    {
                        continue;
                    }
                    // A body picked up during the wait is left as the holder has it.
                    if (b != null && b.grabBodyObject != null && b.grabBodyObject.isHeld)
                    {
                        break;
                    }
                    rb.isKinematic = false;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    // Depenetration is capped at 1 so parts that start overlapping the ground do
                    // not shoot apart.
                    rb.maxDepenetrationVelocity = 1f;
                    rb.detectCollisions = true;
                    Collider col = rb.GetComponent<Collider>();
                    if (col != null)
                    {
                        col.enabled = true;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not settle the buried body: " + e.Message);
            }
        }
        /// <summary>Host only: makes sure a player who died in a cocoon has a grabbable body object.</summary>
        private static void EnsureCorpseGrabbable(CocoonState s)
        {
            string step = "start";
            try
            {
                // Only the host creates the object.
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer)
                {
                    return;
                }
                GameNetcodeStuff.PlayerControllerB p = s.Player;
                StartOfRound sr = StartOfRound.Instance;
                if (p == null || !p.isPlayerDead || sr == null)
                {
                    return;
                }
                if (sr.ragdollGrabbableObjectPrefab == null)
                {
                    Plugin.Log.LogWarning("Corpse pick-up: the game has no ragdoll grabbable prefab.");
                    return;
                }
                int id = (int)p.playerClientId;
                step = "find bodyID";
                FieldInfo bodyIdField = typeof(RagdollGrabbableObject).GetField("bodyID", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (bodyIdField == null)
                {
                    Plugin.Log.LogWarning("Corpse pick-up: RagdollGrabbableObject.bodyID not found.");
                    return;
                }
                step = "look for an existing one";
                // A grabbable object that already carries this player's body id stops creation.
                foreach (RagdollGrabbableObject r in UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>())
                {
                    if (r != null && ReadBodyId(bodyIdField, r, out int existing) && existing == id)
                    {
                        Plugin.Dbg("Corpse pick-up: player " + id + " already has a grabbable body.");
                        return;
                    }
                }
                step = "create";
                // A player with no dead body (eaten) gets no object.
                if (p.deadBody == null)
                {
                    Plugin.Dbg("Corpse pick-up: player " + id + " left no body (eaten), so none is made.");
                    return;
                }
                Vector3 pos = p.deadBody.transform.position;
                Transform parent = sr.propsContainer != null ? sr.propsContainer : null;
                GameObject go = parent != null
                    ? UnityEngine.Object.Instantiate(sr.ragdollGrabbableObjectPrefab, pos, Quaternion.identity, parent)
                    : UnityEngine.Object.Instantiate(sr.ragdollGrabbableObjectPrefab, pos, Quaternion.identity);
                step = "find components";
                NetworkObject netObj = go.GetComponentInChildren<NetworkObject>(true);
                RagdollGrabbableObject ragdoll = go.GetComponentInChildren<RagdollGrabbableObject>(true);
                if (netObj == null || ragdoll == null)
                {
                    Plugin.Log.LogWarning("Corpse pick-up: the new object has netObj=" + (netObj != null) + " ragdoll=" + (ragdoll != null));
                    UnityEngine.Object.Destroy(go);
                    return;
                }
                step = "spawn";
                // The body id is written after spawning; step names which stage failed in the log.
                netObj.Spawn(false);
                step = "set bodyID";
                if (!WriteBodyId(bodyIdField, ragdoll, id))
                {
                    Plugin.Log.LogWarning("Corpse pick-up: could not set bodyID (field type " + bodyIdField.FieldType.Name + ").");
                    return;
                }
                Plugin.Log.LogInfo("Player " + id + " died in a cocoon: made their body pick-up-able.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not make the corpse pick-up-able (at step '" + step + "'): " + e);
            }
        }

        private static void StartCamera(CocoonState s)
        {
            StartOfRound sr = StartOfRound.Instance;
            if (sr == null || sr.spectateCamera == null)
            {
                return;
            }
            Camera cam = sr.spectateCamera;
            // The spectate camera's local pose is saved so StopCamera can put it back.
            s.SavedLocalPos = cam.transform.localPosition;
            s.SavedLocalRot = cam.transform.localRotation;
            sr.SwitchCamera(cam);
            s.Player.ChangeAudioListenerToObject(cam.gameObject);
            s.CameraActive = true;
        }
        private static void StopCamera(CocoonState s, bool backToPlayer)
        {
            // CameraActive makes stopping a one-time action per cocoon.
            if (!s.CameraActive)
            {
                return;
            }
            s.CameraActive = false;
            // The underground shell and light are switched off on every stop.
            HideDarkShell();
            StartOfRound sr = StartOfRound.Instance;
            if (sr == null)
            {
                return;
            }
            if (sr.spectateCamera != null)
            {
                sr.spectateCamera.transform.localPosition = s.SavedLocalPos;
                sr.spectateCamera.transform.localRotation = s.SavedLocalRot;
            }
            // Only a release switches back to the player's own camera; death stops leave the
            // game's camera as it is.
            if (backToPlayer && s.Player != null && s.Player.gameplayCamera != null)
            {
                sr.SwitchCamera(s.Player.gameplayCamera);
                s.Player.ChangeAudioListenerToObject(s.Player.gameplayCamera.gameObject);
            }
        }

        public static void UpdateCameras()
        {
            if (Active.Count == 0)
            {
                return;
            }
            // Per frame for every live cocoon: name tag hidden, remote colliders and every
            // renderer forced off again, visor moved away, then the camera updated.
            foreach (CocoonState s in Active.Values)
            {
                HideNameTag(s);
                if (!IsLocal(s.Player))
                {
                    DisableColliders(s);
                }
                for (int i = 0; i < s.Renderers.Count; i++)
                {
                    if (s.Renderers[i] != null && s.Renderers[i].enabled)
                    {
                        s.Renderers[i].enabled = false; // a game update re-enabling all renderers re-shows the player
                    }
                }
                if (s.CameraActive && IsLocal(s.Player))
                {
                    HideVisor(s.Player);
                }
                if (s.CameraActive)
                {
                    try
                    {
                        UpdateCamera(s);
                    }
                    catch (Exception e)
                    {
                        // A failing camera update hands the view back to the player's camera.
                        Plugin.Log.LogError("Camera update failed, switching back: " + e);
                        StopCamera(s, true);
                    }
                }
            }
        }
        /// <summary>The visor is a separate object: it is moved out of the filmed frame (the not-spawned position).</summary>
        private static void HideVisor(GameNetcodeStuff.PlayerControllerB p)
        {
            StartOfRound sr = StartOfRound.Instance;
            if (p == null || p.localVisor == null || sr == null || sr.notSpawnedPosition == null)
            {
                return;
            }
            // The visor is moved to the game's not-spawned position.
            p.localVisor.position = sr.notSpawnedPosition.position;
        }
        private static void HideNameTag(CocoonState s)
        {
            GameNetcodeStuff.PlayerControllerB p = s.Player;
            // Remote victims only; the local player's tag is left alone.
            if (p == null || IsLocal(p))
            {
                return;
            }
            if (p.usernameAlpha != null)
            {
                p.usernameAlpha.alpha = 0f;
            }
            if (p.usernameCanvas != null && p.usernameCanvas.gameObject.activeSelf)
            {
                p.usernameCanvas.gameObject.SetActive(false);
            }
        }
        private static void UpdateCamera(CocoonState s)
        {
            StartOfRound sr = StartOfRound.Instance;
            GameNetcodeStuff.PlayerControllerB p = s.Player;
            if (sr == null || p == null || sr.spectateCamera == null)
            {
                return;
            }
            // Body part 6 is the orbit anchor, so at least seven parts are needed.
            if (p.deadBody == null || p.deadBody.bodyParts == null || p.deadBody.bodyParts.Length <= 6)
            {
                return;
            }
            Transform cam = sr.spectateCamera.transform;
            Vector3 anchor = p.deadBody.bodyParts[6].transform.position;
            SandSpiderAI spider = s.Spider;
            // While not hung, the camera's base direction points away from the spider, updated
            // only beyond 0.5 m so it does not flip near zero.
            if (!s.Hung && spider != null && !spider.isEnemyDead && spider.meshContainer != null)
            {
                Vector3 away = anchor - spider.meshContainer.position;
                away.y = 0f;
                if (away.sqrMagnitude > 0.25f) // once hung the last away-from-spider direction holds
                    s.CamDir = away.normalized;
            }
            // mouse orbit and scroll zoom while the cursor is locked
            UnityEngine.InputSystem.Mouse m = UnityEngine.InputSystem.Mouse.current;
            // Orbit and zoom read the mouse only while the cursor is locked.
            if (m != null && Cursor.lockState == CursorLockMode.Locked)
            {
                Vector2 d = m.delta.ReadValue();
                float sens = Plugin.LookSensitivity.Value;
                s.OrbitYaw += d.x * sens;
                // Pitch stays between −50° and 70°; each scroll notch changes zoom by 0.15 within
                // 0.5 to 2.5.
                s.OrbitPitch = Mathf.Clamp(s.OrbitPitch - d.y * sens, -50f, 70f);
                float scroll = m.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    s.ZoomMul = Mathf.Clamp(s.ZoomMul - Mathf.Sign(scroll) * 0.15f, 0.5f, 2.5f);
                }
            }
            // camera position in spherical coordinates around the anchor
            Vector3 dir = Quaternion.AngleAxis(s.OrbitYaw, Vector3.up) * s.CamDir;
            // sqrt(3.5² + 1.2²) ≈ 3.70 m times zoom.
            float radius = Mathf.Sqrt(CamDistance * CamDistance + CamHeight * CamHeight) * s.ZoomMul;
            // Elevation is the base 18.9° plus orbit pitch, clamped to −40°..80°; e.g. zero pitch
            // at zoom 1 gives 3.5 m out and 1.2 m up.
            float angle = Mathf.Clamp(Mathf.Atan2(CamHeight, CamDistance) * Mathf.Rad2Deg + s.OrbitPitch, -40f, 80f) * Mathf.Deg2Rad;
            Vector3 offsetSph = dir * (radius * Mathf.Cos(angle)) + Vector3.up * (radius * Mathf.Sin(angle));
            bool pocketNow = InPocket(s, anchor);
            if (pocketNow)
            {
                // buried: the camera stays inside the dark pocket around the body
                float pocketR = Mathf.Max(0.8f, Plugin.UndergroundViewMeters.Value - 0.5f);
                if (TrapdoorBurrow.ModelInUse)
                {
                    pocketR = Mathf.Max(pocketR, Plugin.BuriedPortMeters.Value + Mathf.Abs(Plugin.BuriedPortHeight.Value) + 0.1f);
                }
                if (offsetSph.magnitude > pocketR)
                {
                    offsetSph = offsetSph.normalized * pocketR;
                }
                if (TrapdoorBurrow.ModelInUse)
                {
                    // port view: from the side of the spider's facing
                    Vector3 fromSide = new Vector3(s.CamDir.x, 0f, s.CamDir.z);
                    if (spider != null && !spider.isEnemyDead && spider.meshContainer != null)
                    {
                        Vector3 facing = spider.meshContainer.forward;
                        facing.y = 0f;
                        if (facing.sqrMagnitude > 0.01f)
                        {
                            // The port view looks from 90° to the side of the spider's facing.
                            fromSide = Quaternion.Euler(0f, 90f, 0f) * facing;
                        }
                    }
                    if (fromSide.sqrMagnitude < 0.01f)
                    {
                        fromSide = Vector3.forward;
                    }
                    offsetSph = fromSide.normalized * Plugin.BuriedPortMeters.Value + Vector3.up * Plugin.BuriedPortHeight.Value;
                }
            }
            Vector3 desired = anchor + offsetSph;
            // buried: keep the camera below the ground surface above it
            if (pocketNow && Physics.Raycast(new Vector3(desired.x, Mathf.Max(desired.y, anchor.y) + 20f, desired.z), Vector3.down, out RaycastHit gnd, 60f, sr.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                && desired.y > gnd.point.y - 0.3f)
            {
                desired.y = Mathf.Max(anchor.y + 0.2f, gnd.point.y - 0.3f);
            }
            // A wall between anchor and camera pulls the camera to 0.25 m short of the hit.
            if (Physics.Raycast(anchor, offsetSph.normalized, out RaycastHit hit, offsetSph.magnitude, sr.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
            {
                desired = hit.point - offsetSph.normalized * 0.25f;
            }
            // Frame-rate independent smoothing; at 60 fps k = 1 − e^−0.2 ≈ 0.18 per frame.
            float lerpK = 1f - Mathf.Exp(-12f * Time.deltaTime);
            // entering the pocket: snap instead of smoothing through the ground
            bool enter = pocketNow && (cam.position - anchor).magnitude > PocketRadius() - 0.2f;
            // The first frame also snaps, since there is no earlier pose to smooth from.
            cam.position = s.CamInitialized && !enter ? Vector3.Lerp(cam.position, desired, lerpK) : desired;
            Vector3 toAnchor = anchor - cam.position;
            if (toAnchor.sqrMagnitude > 0.0001f)
            {
                Quaternion look = Quaternion.LookRotation(toAnchor);
                cam.rotation = s.CamInitialized ? Quaternion.Slerp(cam.rotation, look, lerpK) : look;
            }
            s.CamInitialized = true;
            UnderGroundView(anchor, pocketNow);
            // The pocket light sits 85% of the way to the camera with the burrow model, 60%
            // otherwise.
            PocketLight(Vector3.Lerp(anchor, cam.position, TrapdoorBurrow.ModelInUse ? 0.85f : 0.6f), pocketNow);
        }
        // the buried view's radius: the dark shell's size and the snap distance
        private static float PocketRadius()
        {
            // Matches the pocket clamp in UpdateCamera with the burrow model, plus 0.5 m more
            // room.
            float r = Plugin.UndergroundViewMeters.Value;
            if (TrapdoorBurrow.ModelInUse)
            {
                r = Mathf.Max(r, Plugin.BuriedPortMeters.Value + Mathf.Abs(Plugin.BuriedPortHeight.Value) + 0.6f);
            }
            return r;
        }
        private static bool InPocket(CocoonState s, Vector3 anchor)
        {
            // Off when the underground view is 0.05 m or less, or the cocoon is not buried.
            if (Plugin.UndergroundViewMeters.Value <= 0.05f || !s.Buried)
            {
                return false;
            }
            // below the local floor is always the player's hole
            if (Physics.Raycast(new Vector3(anchor.x, Mathf.Max(anchor.y, s.DigSpot.y) + 20f, anchor.z), Vector3.down,
                out RaycastHit floor, 60f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                return anchor.y < floor.point.y - 0.1f;
            }
            return anchor.y < s.DigSpot.y - 0.1f;
        }
        private static void PocketLight(Vector3 at, bool on)
        {
            try
            {
                float pct = Plugin.UndergroundLightPercent.Value;
                // Off when not in the pocket or at 0.01% or less.
                if (!on || pct <= 0.01f)
                {
                    if (pocketLight != null && pocketLight.enabled)
                    {
                        pocketLight.enabled = false;
                    }
                    return;
                }
                if (pocketLight == null)
                {
                    // A failed creation is not retried.
                    if (lightFailed || !MakePocketLight())
                    {
                        return;
                    }
                }
                pocketLight.transform.position = at;
                // The level is applied again only when the percentage changes by more than 0.01.
                if (Mathf.Abs(pct - pocketLastPct) > 0.01f)
                {
                    SetLightLevel(pct);
                    pocketLastPct = pct;
                }
                if (!pocketLight.enabled)
                {
                    pocketLight.enabled = true;
                }
            }
            catch (Exception e)
            {
                lightFailed = true;
                Plugin.Log.LogWarning("Buried camera light failed: " + e.Message);
            }
        }
        private static bool MakePocketLight()
        {
            GameNetcodeStuff.PlayerControllerB me = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            Light nv = me != null ? me.nightVision : null;
            if (nv == null)
            {
                lightFailed = true;
                Plugin.Log.LogInfo("Buried camera: no night-vision light to copy; the pocket stays dark.");
                return false;
            }
            // The night-vision light is copied, unparented and stripped of children.
            GameObject go = UnityEngine.Object.Instantiate(nv.gameObject);
            go.name = "HungToDry_PocketLight";
            go.transform.SetParent(null, true);
            foreach (Transform child in go.transform) // child objects of the night-vision light are not needed
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            pocketLight = go.GetComponent<Light>();
            if (pocketLight == null)
            {
                UnityEngine.Object.Destroy(go);
                lightFailed = true;
                return false;
            }
            pocketLight.shadows = LightShadows.None;
            pocketLight.color = new Color(1f, 0.86f, 0.7f);
            // HDRP: the plain Light intensity is ignored unless the light runs through HDAdditionalLightData
            foreach (Component c in go.GetComponents<Component>())
            {
                // The HDRP light component is found by type name via reflection, so no HDRP
                // assembly reference is needed.
                if (c != null && c.GetType().Name == "HDAdditionalLightData")
                {
                    pocketHd = c;
                    break;
                }
            }
            pocketBase = ReadIntensity();
            pocketLastPct = -1f;
            // E.g. underground view 3 m and port 1 m give max(3, 2.5) + 1 = 4 m.
            float pr = Mathf.Max(Plugin.UndergroundViewMeters.Value, Plugin.BuriedPortMeters.Value + 1.5f) + 1f;
            // the copy must not reach the world outside the hole, nor light the volumetric fog
            pocketLight.range = pr;
            if (pocketHd != null)
            {
                CallHd("SetRange", pr);
                try
                {
                    PropertyInfo lp = pocketHd.GetType().GetProperty("lightlayersMask");
                    if (lp != null && lp.CanWrite)
                    {
                        // All 8 light layers (mask 255) are set, and volumetric lighting is turned
                        // off.
                        lp.SetValue(pocketHd, Enum.ToObject(lp.PropertyType, 255));
                    }
                    PropertyInfo av = pocketHd.GetType().GetProperty("affectsVolumetric");
                    if (av != null && av.CanWrite)
                    {
                        av.SetValue(pocketHd, false);
                    }
                }
                catch (Exception) { }
            }
            // Created disabled; PocketLight switches it on when needed.
            pocketLight.enabled = false;
            Plugin.Log.LogInfo("Buried camera: pocket light copied from night vision (base intensity " + pocketBase.ToString("0.##")
                + (pocketHd != null ? ", HDRP light data found" : ", no HDRP light data") + ").");
            return true;
        }
        private static float ReadIntensity()
        {
            try
            {
                // The HDRP intensity is read first; otherwise the plain Light's, or 1.
                if (pocketHd != null)
                {
                    PropertyInfo pi = pocketHd.GetType().GetProperty("intensity");
                    if (pi != null)
                    {
                        return System.Convert.ToSingle(pi.GetValue(pocketHd));
                    }
                }
            }
            catch (Exception) { }
            return pocketLight != null ? pocketLight.intensity : 1f;
        }
        private static void SetLightLevel(float pct)
        {
            // E.g. base 2 at 50% gives 1; a negative base counts as 0.
            float val = Mathf.Max(0f, pocketBase) * pct / 100f;
            // Tries the HDRP intensity property, then its SetIntensity method, and falls back to
            // the plain Light.
            if (pocketHd != null)
            {
                try
                {
                    PropertyInfo pi = pocketHd.GetType().GetProperty("intensity");
                    if (pi != null && pi.CanWrite)
                    {
                        pi.SetValue(pocketHd, val);
                        return;
                    }
                }
                catch (Exception) { }
                if (CallHd("SetIntensity", val))
                {
                    return;
                }
            }
            pocketLight.intensity = val;
        }
        private static bool CallHd(string name, float v)
        {
            try
            {
                // Looks for a public method taking one float.
                MethodInfo m = pocketHd != null ? pocketHd.GetType().GetMethod(name, new Type[] { typeof(float) }) : null;
                if (m == null)
                {
                    return false;
                }
                m.Invoke(pocketHd, new object[] { v });
                return true;
            }
            catch (Exception) { return false; }
        }
        private static bool MakeDarkShell()
        {
            try
            {
                GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                shell.name = "HungToDry_UndergroundDark";
                // The collider is removed so the shell blocks nothing.
                Collider col = shell.GetComponent<Collider>();
                if (col != null)
                {
                    UnityEngine.Object.Destroy(col);
                }
                MeshFilter mf = shell.GetComponent<MeshFilter>();
                // The primitive's mesh is copied before being edited, so other spheres keep
                // theirs.
                Mesh mesh = UnityEngine.Object.Instantiate(mf.sharedMesh);
                int[] tris = mesh.triangles;
                // Swapping the first two indexes of each triangle reverses its winding, so the
                // faces show from inside.
                for (int i = 0; i < tris.Length; i += 3) // inside-out so it is visible from within
                {
                    int tmp = tris[i];
                    tris[i] = tris[i + 1];
                    tris[i + 1] = tmp;
                }
                mesh.triangles = tris;
                Vector3[] normals = mesh.normals;
                for (int i = 0; i < normals.Length; i++)
                {
                    normals[i] = -normals[i];
                }
                mesh.normals = normals;
                // Bounds of 2 units cover the flipped mesh for culling.
                mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
                mf.sharedMesh = mesh;
                MeshRenderer mr = shell.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // The material is made once: HDRP Unlit in black, else a copy of an HDRP Lit
                // material blackened.
                if (darkMat == null)
                {
                    Shader unlit = Shader.Find("HDRP/Unlit"); // unlit stays black whatever lights it
                    if (unlit != null)
                    {
                        darkMat = new Material(unlit);
                        if (darkMat.HasProperty("_UnlitColor"))
                        {
                            darkMat.SetColor("_UnlitColor", Color.black);
                        }
                        darkMat.color = Color.black;
                    }
                    else
                    {
                        Material anyHdrp = null;
                        foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                        {
                            if (m != null && m.shader != null && m.shader.name == "HDRP/Lit")
                            {
                                anyHdrp = m;
                                break;
                            }
                        }
                        if (anyHdrp != null)
                        {
                            darkMat = new Material(anyHdrp);
                            try
                            {
                                darkMat.SetTexture("_BaseColorMap", null);
                                darkMat.SetTexture("_NormalMap", null);
                                darkMat.SetTexture("_MaskMap", null);
                                darkMat.SetTexture("_EmissiveColorMap", null);
                                darkMat.SetColor("_BaseColor", Color.black);
                                darkMat.SetColor("_EmissiveColor", Color.black);
                                darkMat.SetFloat("_Smoothness", 0f);
                                darkMat.SetFloat("_Metallic", 0f);
                            }
                            catch (Exception) { }
                        }
                    }
                    Plugin.Log.LogInfo("Buried camera: darkness material " + (darkMat != null ? "'" + darkMat.shader.name + "'" : "not found (feature off)"));
                }
                // With no material the shell is dropped and darkFailed stops later attempts.
                if (darkMat == null)
                {
                    UnityEngine.Object.Destroy(shell);
                    darkFailed = true;
                    return false;
                }
                mr.sharedMaterial = darkMat;
                shell.SetActive(false);
                darkShell = shell;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Buried camera darkness failed: " + e.Message);
                return false;
            }
        }
        private static void UnderGroundView(Vector3 anchor, bool pocket)
        {
            float dist = Plugin.UndergroundViewMeters.Value;
            if (!pocket)
            {
                if (darkShell != null && darkShell.activeSelf)
                {
                    darkShell.SetActive(false);
                }
                return;
            }
            if (darkShell == null)
            {
                if (darkFailed || !MakeDarkShell())
                {
                    return;
                }
            }
            if (!darkShell.activeSelf)
            {
                darkShell.SetActive(true);
            }
            darkShell.transform.position = anchor;
            // The primitive sphere is 1 unit across, so scaling by twice PocketRadius gives it
            // that radius.
            darkShell.transform.localScale = Vector3.one * (PocketRadius() * 2f);
            if (!darkLogged)
            {
                darkLogged = true;
                Plugin.Log.LogInfo("Buried camera: under the ground, view limited to " + dist.ToString("0.0") + " m.");
            }
        }
        private static void HideDarkShell()
        {
            if (darkShell != null)
            {
                darkShell.SetActive(false);
            }
            PocketLight(Vector3.zero, false);
        }

        /// <summary>
        /// Live cocoons by player id; a player has at most one, Begin refuses a second.
        /// </summary>
        private static readonly Dictionary<int, CocoonState> Active = new Dictionary<int, CocoonState>();
        /// <summary>
        /// Release time plus ImmunitySeconds per player, written by End.
        /// </summary>
        private static readonly Dictionary<int, float> ImmuneUntil = new Dictionary<int, float>();
        /// <summary>
        /// The spider's private members are resolved once by name; a missing one leaves a null
        /// here.
        /// </summary>
        private static readonly MethodInfo GrabBodyMethod = AccessTools.Method(typeof(SandSpiderAI), "GrabBody");
        private static readonly MethodInfo CancelSpoolingMethod = AccessTools.Method(typeof(SandSpiderAI), "CancelSpoolingBody");
        private static readonly FieldInfo SpooledField = AccessTools.Field(typeof(SandSpiderAI), "spooledPlayerBody");
        private static readonly FieldInfo HeldBodyField = AccessTools.Field(typeof(SandSpiderAI), "currentlyHeldBody");
        private static readonly FieldInfo SpoolingField = AccessTools.Field(typeof(SandSpiderAI), "spoolingPlayerBody");
        private static readonly MethodInfo HangBodyMethod = AccessTools.Method(typeof(SandSpiderAI), "HangBodyFromCeiling");
        private static readonly FieldInfo StunField = AccessTools.Field(typeof(EnemyAI), "stunNormalizedTimer");
        private static readonly FieldInfo CoroutineField = AccessTools.Field(typeof(SandSpiderAI), "turnBodyIntoWebCoroutine");
        // players currently under a bite venom, and the spider that bit each one
        private static readonly HashSet<int> Venomed = new HashSet<int>();
        /// <summary>
        /// The biter of each player's latest bite; entries stay after the venom ends and are
        /// overwritten by the next bite.
        /// </summary>
        private static readonly Dictionary<int, SandSpiderAI> VenomSpider = new Dictionary<int, SandSpiderAI>();
        /// <summary>Debug-key collapse requests: the venom routine picks them up.</summary>
        private static readonly HashSet<int> ForceCollapseIds = new HashSet<int>();
        /// <summary>
        /// The player's private pitch field, used by the sway.
        /// </summary>
        private static readonly FieldInfo CameraUpField = AccessTools.Field(typeof(GameNetcodeStuff.PlayerControllerB), "cameraUp");
        /// <summary>
        /// Per enemy type, the inSpecialAnimationWithPlayer field or null.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> SpecialAnimField = new Dictionary<Type, FieldInfo>();
        private static readonly FieldInfo WatchFromDistanceField = AccessTools.Field(typeof(SandSpiderAI), "watchFromDistance");
        private static readonly FieldInfo ChaseTimerField = AccessTools.Field(typeof(SandSpiderAI), "chaseTimer");
        private static readonly MethodInfo WrapMethod = AccessTools.Method(typeof(SandSpiderAI), "turnBodyIntoWeb");
        /// <summary>
        /// Dead cocoons still hanging, until cut open or cleared.
        /// </summary>
        internal static readonly Dictionary<int, CocoonState> Dormants = new Dictionary<int, CocoonState>();
        private static readonly List<CocoonState> PendingStandIns = new List<CocoonState>();
        /// <summary>
        /// Bodies already brought to the surface.
        /// </summary>
        private static readonly HashSet<DeadBodyInfo> Surfaced = new HashSet<DeadBodyInfo>();

        /// <summary>
        /// Seconds of venom left for the local player, or -1 when none.
        /// </summary>
        public static float VenomTimerLeft = -1f;
        /// <summary>
        /// Start of the clean-up countdown, or -1.
        /// </summary>
        private static float cleanupSince = -1f;

        private static AudioClip heartClip;
        private static AudioClip heartClip2;
        /// <summary>
        /// 0 plays the first clip next, 1 the second.
        /// </summary>
        private static int heartPhase;
        private static bool heartSearched;
        private static AudioSource heartSource;
        private static float nextHeartAt;
        private static bool heartLogged;
        private static bool swayLogged;
        /// <summary>
        /// Generation number of the local red screen; a fade stops once this no longer matches the
        /// value it began with.
        /// </summary>
        private static int VenomEpoch;

        private const float RescueRange = 5f;
        private const float DigRange = 3f;
        /// <summary>
        /// Player id of the cocoon being cut, or -1.
        /// </summary>
        private static int cutTarget = -1;
        private static float cutProgress = 0f;
        /// <summary>
        /// Starts 10 s in the past so the first cut is not held back by the 2 s cooldown.
        /// </summary>
        private static float lastRequestTime = -10f;
        private static bool promptShown;

        /// <summary>
        /// Time of the next debug corpse dump, or -1.
        /// </summary>
        private static float corpseDumpAt = -1f;


        private static GameObject darkShell;
        private static Material darkMat;
        private static bool darkLogged;
        private static bool darkFailed;
        private static Light pocketLight;
        private static Component pocketHd;
        private static bool lightFailed;
        /// <summary>
        /// Base intensity of the pocket light, read when it is made.
        /// </summary>
        private static float pocketBase = -1f;
        private static float pocketLastPct = -1f;
    }
}
