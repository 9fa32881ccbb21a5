/*
 * Drives an outdoor variant of the bunker spider. The host places the spiders at cover points,
 * registers their network ids with every game and gives each one a brain record. Only the game
 * that owns a spider runs that record, through Drive, every frame. Drive finds the nearest outdoor
 * player and lets a prey hunt claim the spider first through PreyStep. Failing that, it steps a
 * mode machine: hide, get curious, stalk, rear up, leap, retreat. Static tables keyed by network
 * id hold the announced pose and the trunk record, and Pose reads them on every game to draw the
 * body and legs. RoundOver must run between rounds so those tables and the per-level key do not
 * carry over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Netcode;

namespace SpiderCocoon
{
    // The jumping spider: a smaller, darker bunker spider placed outdoors. It watches
    // players from cover or from a tree trunk, creeps closer while nobody looks,
    // rears up and leaps at them, then runs for cover. It also hunts manticoils and
    // tulip snakes, and eats what it catches.
    internal static class Jumper
    {
        /// <summary>
        /// Register sends a new spider's network id under this message name, and OnMessage reads
        /// back the same single id.
        /// </summary>
        internal const string Name = "HungToDry.Jumper";
        /// <summary>
        /// Bite sends this message, carrying one int of damage, to the single client that owns the
        /// victim; OnBite is the receiving side.
        /// </summary>
        internal const string BiteName = "HungToDry.JumperBite";
        // How hungry a jumper needs to be to go after prey at all.
        private const float HungerPrey = 25f;
        // How hungry a jumper needs to be to hunt players as well as prey.
        private const float HungerPlayers = 60f;
        // What a whole meal takes off its hunger.
        private const float EatHunger = 45f;
        // Distances in metres. How close a player has to be for a leap from a trunk.
        private const float TreeLeapRange = 10f;
        // A player this close makes it curious; one closer than the spook range
        // makes it run.
        private const float CuriousRange = 32f;
        /// <summary>
        /// This range is only checked while the spider is curious and on the ground, so a spider on
        /// a trunk is never spooked by it.
        /// </summary>
        private const float SpookRange = 3.5f;
        // A jumper that lands on a trunk with a player this close keeps stalking.
        private const float TriggerRange = 42f;
        // How close a player has to be for a leap from the ground, and how close
        // makes it rear up even while somebody is looking.
        private const float LeapRange = 7f;
        /// <summary>
        /// While stalking, a player this close lets it rear up even before it has been unseen for
        /// 0.6 s, but still only inside leap range.
        /// </summary>
        private const float PanicRange = 4.5f;
        // Timings in seconds. The tell is how long it rears up before it leaps, and
        // the cooldown is how long it keeps to cover after a leap.
        private const float TellSeconds = 0.8f;
        /// <summary>
        /// RunAway stores this as the brain's Cool. Hide counts Cool down before it can get curious
        /// again, and a hop onto a trunk only resumes stalking once Cool is at or below zero.
        /// </summary>
        private const float CooldownSeconds = 30f;
        // How long after any bite before a jumper rears up again.
        private const float SameVictimGap = 10f;
        // How far the drawn body is raised, and how far the legs' rest points are
        // pulled in towards the body.
        private const float BodyLift = 0.4f;
        /// <summary>
        /// Multiplies each rest point's local x and z once per spider, so a leg spread 1.0 m out
        /// ends up 0.7 m out at the same height.
        /// </summary>
        private const float LegPull = 0.7f;
        // The layer tree colliders are on.
        private const int TreeMask = 1 << 25;

        // The drawn pose each jumper shows, as its owner announces it.
        private const int PoseNone = 0;
        /// <summary>
        /// These values travel as ints in the mode message. Any other value gets the short blend
        /// time and is drawn with the leap's leg points.
        /// </summary>
        private const int PoseRear = 1;
        private const int PoseLeap = 2;
        private const int PoseCurious = 3;
        private const int PoseEat = 4;

        // Every jumping spider on this level, by network id.
        private static readonly HashSet<ulong> Ids = new HashSet<ulong>();
        /// <summary>
        /// Filled by Register. Drive does nothing for a spider whose id has no brain on this game.
        /// </summary>
        private static readonly Dictionary<ulong, J> Brains = new Dictionary<ulong, J>();
        /// <summary>
        /// Shared by all jumpers, so one bite holds every jumper back from rearing up for
        /// SameVictimGap seconds. It starts far in the past so the first rear-up is never blocked.
        /// </summary>
        private static float lastBiteAt = -100f;
        // Keeps the stalking debug lines from repeating every frame.
        private static bool frozenLogged;
        /// <summary>
        /// One timer shared by every spider and by both the stalk and the retreat debug lines, so
        /// together they log at most once each 1.5 s.
        /// </summary>
        private static float dbgAt;
        /// <summary>
        /// SendCling writes the cling message as id, x, y, z, radius, and OnCling reads it back in
        /// that same order.
        /// </summary>
        internal const string ClingName = "HungToDry.JumperCling";
        // The drawn pose of each jumper, sent to the other games so they draw what
        // the owner's spider is doing.
        internal const string ModeName = "HungToDry.JumperMode";
        // Where each clinging spider's trunk is and how thick it is, by network id.
        private static readonly Dictionary<ulong, Vector4> ClingInfo = new Dictionary<ulong, Vector4>();
        /// <summary>
        /// The last pose seen for each network id, whether announced here or received; ModeSince
        /// holds when that pose last changed, and Pose blends from that moment.
        /// </summary>
        private static readonly Dictionary<ulong, int> Modes = new Dictionary<ulong, int>();
        private static readonly Dictionary<ulong, float> ModeSince = new Dictionary<ulong, float>();
        /// <summary>
        /// Instance ids of spiders whose materials were already darkened. Without this set the
        /// colour multiply would compound on every call to Pose.
        /// </summary>
        private static readonly HashSet<int> Tinted = new HashSet<int>();
        /// <summary>
        /// PlaceAll's key for the last level it handled; int.MinValue means none yet.
        /// </summary>
        private static int lastLevelKey = int.MinValue;
        // The trunk found by the last successful PickTrunk.
        private static Vector3 lastTC;
        /// <summary>
        /// Paired with lastTC. StartHop and Register copy both right after the PickTrunk call that
        /// set them, so the pair always describes the trunk just picked.
        /// </summary>
        private static float lastTR = 0.85f;
        // Heights above a tree's foot where a trunk is looked for, highest first.
        private static readonly float[] TreeHeights = new float[] { 9.5f, 7.5f, 5.5f, 4f };
        /// <summary>
        /// Vertex arrays keyed by mesh instance id. A null entry is stored too, so a mesh that
        /// could not be read is not tried again, and trees sharing one mesh share one entry.
        /// </summary>
        private static readonly Dictionary<int, Vector3[]> VCache = new Dictionary<int, Vector3[]>();
        /// <summary>
        /// FindPrey refreshes this and snakeCache at most once a second; Food reads whatever
        /// FindPrey left there last.
        /// </summary>
        private static DoublewingAI[] preyCache;
        private static FlowerSnakeEnemy[] snakeCache;

        /// <summary>
        /// A spider counts as a jumper only when its network id is in Ids. The Count check skips
        /// the lookup on levels with none, and any exception reads as no.
        /// </summary>
        internal static bool Is(SandSpiderAI s)
        {
            try
            {
                return s != null && Ids.Count > 0 && s.NetworkObject != null
                    && Ids.Contains(s.NetworkObjectId);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Adding the id to Ids is all it takes for Is, Pose and OnDeath on this game to treat that
        /// spider as a jumper.
        /// </summary>
        internal static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out ulong id);
                Ids.Add(id);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Jumping spider message failed: " + e.Message); }
        }

        // The bite travels as its own message because a client can only damage
        // its own player. The spider sends this to the one client that owns the victim.
        internal static void OnBite(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out int damage);
                // Damage lands on the local player only, and only while that player is alive and
                // the damage is positive; zero or less does nothing.
                PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (me != null && !me.isPlayerDead && damage > 0)
                {
                    me.DamagePlayer(damage, true, true, CauseOfDeath.Mauling, 0, false, Vector3.zero);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Jumping spider bite message failed: " + e.Message); }
        }

        // Forgets every jumper when a round is over.
        internal static void RoundOver()
        {
            // RoundOver runs between rounds, so nothing here carries over into the next one.
            // Resetting lastLevelKey lets PlaceAll place again even if the next level produces the
            // same key.
            Ids.Clear();
            Brains.Clear();
            Modes.Clear();
            Tinted.Clear();
            ClingInfo.Clear();
            VCache.Clear();
            lastLevelKey = int.MinValue;
        }

        // Where a clinging spider's trunk is and how thick it is. Sent when it
        // clings, so every game can plant its legs on that trunk.
        internal static void OnCling(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out float x);
                reader.ReadValueSafe(out float y);
                reader.ReadValueSafe(out float z);
                reader.ReadValueSafe(out float r);
                // A later message for the same id overwrites the record. PlantLegs uses it
                // whenever the spider's model is not upright.
                ClingInfo[id] = new Vector4(x, y, z, r);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Jumping spider cling message failed: " + e.Message); }
        }

        /// <summary>
        /// The record is stored here before sending, so this game has it even when the send throws
        /// and the empty catch swallows the error. The 32-byte buffer holds the 8-byte id and four
        /// 4-byte floats, 24 bytes in all.
        /// </summary>
        private static void SendCling(ulong id, Vector3 c, float r)
        {
            ClingInfo[id] = new Vector4(c.x, c.y, c.z, r);
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
                {
                    w.WriteValueSafe(id);
                    w.WriteValueSafe(c.x);
                    w.WriteValueSafe(c.y);
                    w.WriteValueSafe(c.z);
                    w.WriteValueSafe(r);
                    nm.CustomMessagingManager.SendNamedMessageToAll(ClingName, w, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception) { }
        }

        internal static void OnMode(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out int mode);
                // Goes through SetMode, so a pose that repeats keeps its original start time.
                SetMode(id, mode);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Jumping spider mode message failed: " + e.Message); }
        }

        /// <summary>
        /// The start time moves only when the pose really changes. Pose blends from that time, so
        /// resetting it on a repeat would restart the blend each time.
        /// </summary>
        private static void SetMode(ulong id, int m)
        {
            if (Modes.TryGetValue(id, out int old) && old == m)
            {
                return;
            }
            Modes[id] = m;
            ModeSince[id] = Time.time;
        }

        /// <summary>
        /// Sets the pose on this game first, then tells every game. The 16-byte buffer fits the
        /// 8-byte id and the 4-byte pose. Drive calls this only when the pose differs from the
        /// brain's Sent value.
        /// </summary>
        private static void Announce(ulong id, int m)
        {
            SetMode(id, m);
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
                {
                    w.WriteValueSafe(id);
                    w.WriteValueSafe(m);
                    nm.CustomMessagingManager.SendNamedMessageToAll(ModeName, w, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Each material colour is multiplied by the same darkening factor once per spider
        /// instance, so a white base colour becomes 0.42, 0.40, 0.45. Renderer.materials hands back
        /// per-renderer material copies, so spiders that are not jumpers keep their colour.
        /// </summary>
        private static void Tint(SandSpiderAI s)
        {
            int id = s.GetInstanceID();
            if (Tinted.Contains(id)) { return; }
            Tinted.Add(id);
            try
            {
                foreach (Renderer r in s.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is SkinnedMeshRenderer || r is MeshRenderer)
                    {
                        foreach (Material m in r.materials)
                        {
                            if (m == null) { continue; }
                            // The _BaseColor property is tried first, then _Color. A material with
                            // neither keeps its colour.
                            if (m.HasProperty("_BaseColor"))
                            {
                                m.SetColor("_BaseColor", m.GetColor("_BaseColor") * new Color(0.42f, 0.40f, 0.45f, 1f));
                            }
                            else if (m.HasProperty("_Color"))
                            {
                                m.SetColor("_Color", m.GetColor("_Color") * new Color(0.42f, 0.40f, 0.45f, 1f));
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        // Plants the legs on a trunk while the spider hangs on one: around the
        // recorded trunk where there is one, else wherever the legs' rays hit a tree.
        private static void PlantLegs(SandSpiderAI s)
        {
            Transform mc = s.meshContainer;
            if (mc == null || s.legDefaultPositions == null || s.legTargets == null) { return; }
            // A spider standing on its feet on a floor is never on a trunk, whatever
            // a stale cling record might say.
            Vector3 norm = mc.up;
            // A dot product above 0.6 means the model's up is within about 53 degrees of straight
            // up.
            if (Vector3.Dot(norm, Vector3.up) > 0.6f) { return; }

            // With a recorded trunk each foot goes onto the trunk's surface, straight
            // out from its axis towards the leg's rest point, at that point's height.
            if (ClingInfo.TryGetValue(s.NetworkObjectId, out Vector4 cling))
            {
                // The trunk radius travels in the w component of the cling record.
                Vector3 cen = new Vector3(cling.x, cling.y, cling.z);
                float rad = cling.w;
                for (int i = 0; i < s.legTargets.Length && i < s.legDefaultPositions.Length; i++)
                {
                    Transform rt = s.legDefaultPositions[i];
                    Transform tg = s.legTargets[i];
                    if (rt == null || tg == null) { continue; }
                    Vector3 rp = rt.position;
                    // The offset is flattened so every foot goes straight out sideways from the
                    // trunk's vertical axis.
                    Vector3 fr = rp - cen;
                    fr.y = 0f;
                    float fd = fr.magnitude;
                    // When a rest point sits almost on the axis, the body's flattened up
                    // direction, which on a trunk points away from the bark, gives the direction
                    // instead.
                    Vector3 di = fd > 0.01f ? fr / fd : new Vector3(norm.x, 0f, norm.z).normalized;
                    // Each foot goes 3 cm outside the measured surface. For example, with the
                    // centre at x 0, z 0, radius 0.5 and a rest point at x 2, y 5, z 0, the foot
                    // lands at x 0.53, y 5, z 0.
                    Vector3 fp = new Vector3(cen.x + di.x * (rad + 0.03f), rp.y, cen.z + di.z * (rad + 0.03f));
                    tg.position = fp;
                    // legPositions gets the same point as the target whenever the array is long
                    // enough, so both hold the same foot.
                    if (s.legPositions != null && i < s.legPositions.Length)
                    {
                        s.legPositions[i] = fp;
                    }
                }
                return;
            }

            RaycastHit hit;
            // Without a record, the trunk is found by casting 4 m back along the body's up from a
            // point 1.5 m out; no hit leaves the legs alone.
            if (!Physics.Raycast(mc.position + norm * 1.5f, -norm, out hit, 4f, TreeMask, QueryTriggerInteraction.Ignore))
            {
                return;
            }
            // This point, 0.85 m behind the hit surface, is treated as inside the trunk; 0.85 is
            // the same default radius used when a trunk cannot be measured.
            Vector3 surface = hit.point - hit.normal * 0.85f;
            for (int i = 0; i < s.legTargets.Length && i < s.legDefaultPositions.Length; i++)
            {
                Transform rt = s.legDefaultPositions[i];
                Transform tg = s.legTargets[i];
                if (rt == null || tg == null) { continue; }
                // Each leg is cast from above its rest point towards the inside of
                // the trunk; where that misses, the foot goes halfway to the hit.
                Vector3 rest = rt.position + norm * 2f;
                // Each leg's ray starts 2 m out above its rest point and aims at that inner point,
                // reaching up to 6 m; a hit puts the foot 4 cm off the bark.
                Vector3 dirTo = (surface - rest).normalized;
                Vector3 foot;
                RaycastHit fh;
                if (Physics.Raycast(rest, dirTo, out fh, 6f, TreeMask, QueryTriggerInteraction.Ignore))
                {
                    foot = fh.point + fh.normal * 0.04f;
                }
                else
                {
                    foot = rt.position + (hit.point - rt.position) * 0.5f;
                }
                tg.position = foot;
                if (s.legPositions != null && i < s.legPositions.Length) { s.legPositions[i] = foot; }
            }
        }

        // The body's own offset under the mesh, remembered so it is raised from
        // where it was rather than from where it was raised to.
        private static readonly Dictionary<int, Vector3> BaseBody = new Dictionary<int, Vector3>();
        /// <summary>
        /// Instance ids whose leg rest points have already been pulled in. Without it each call
        /// would pull them again, 0.7, then 0.49 and onwards.
        /// </summary>
        private static readonly HashSet<int> LegsPulled = new HashSet<int>();
        // Raises the drawn body off its feet and pulls the legs' rest points in once.
        private static void Shape(SandSpiderAI s)
        {
            if (s.meshContainer == null) { return; }
            int key = s.GetInstanceID();
            // Only a child with this exact name is raised; when there is none, only the legs are
            // changed.
            Transform body = s.meshContainer.Find("AnimContainer");
            if (body != null)
            {
                Vector3 basePos;
                if (!BaseBody.TryGetValue(key, out basePos))
                {
                    // The first time a spider is seen its unraised offset is stored, and every
                    // later lift is added to that stored value, so lifts never stack.
                    basePos = body.localPosition;
                    BaseBody[key] = basePos;
                }
                int mode = 0;
                // Eating, it crouches over its kill.
                float lift = Modes.TryGetValue(s.NetworkObjectId, out mode) && mode == PoseEat
                    ? 0.1f : BodyLift;
                // The lift is 0.1 m while eating and 0.4 m otherwise, always on top of the stored
                // base.
                body.localPosition = basePos + Vector3.up * lift;
            }
            if (!LegsPulled.Contains(key) && s.legDefaultPositions != null && s.legDefaultPositions.Length > 0)
            {
                LegsPulled.Add(key);
                for (int i = 0; i < s.legDefaultPositions.Length; i++)
                {
                    Transform rt = s.legDefaultPositions[i];
                    if (rt == null) { continue; }
                    Vector3 lp = rt.localPosition;
                    rt.localPosition = new Vector3(lp.x * LegPull, lp.y, lp.z * LegPull);
                    if (s.legPositions != null && i < s.legPositions.Length)
                    {
                        // The leg positions are moved to the new world rest points so the feet
                        // start from the pulled-in spots.
                        s.legPositions[i] = rt.position;
                    }
                }
            }
        }

        // Writes a jumping spider's drawn body and legs on every game, from the pose
        // its owner announced and from the cling record.
        internal static void Pose(SandSpiderAI s)
        {
            // Runs on every game. Tint, Shape and PlantLegs go first, so the pose's leg blend
            // starts from where PlantLegs left the targets.
            if (s == null || s.isEnemyDead || s.NetworkObject == null || s.legTargets == null) { return; }
            ulong nid = s.NetworkObjectId;
            if (!Ids.Contains(nid))
            {
                return;
            }
            Tint(s);
            Shape(s);
            PlantLegs(s);
            // With no pose, the legs stay as Shape and PlantLegs left them.
            if (!Modes.TryGetValue(nid, out int mode) || mode == PoseNone) { return; }
            // SetMode writes Modes and ModeSince together, so an entry here always has a start
            // time.
            float age = Time.time - ModeSince[nid];
            float dur;
            switch (mode)
            {
                case PoseRear:
                case PoseEat:
                    dur = 0.3f;
                    break;
                case PoseCurious:
                    dur = 0.5f;
                    break;
                case PoseLeap:
                    dur = 0.1f;
                    break;
                default:
                    dur = 0.1f;
                    break;
            }
            // The blend weight is the pose's age over its duration, clamped and smoothed. A
            // rear-up 0.075 s old gives 0.25, which smooths to about 0.16; at 0.15 s it gives 0.5.
            float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / dur));
            // The spider's size scales every leg offset, held between 0.2 and 2 times.
            float scale = Mathf.Clamp(s.transform.localScale.x, 0.2f, 2.0f);
            // Forward is taken from the drawn model, where there is one.
            Transform facing = s.meshContainer != null ? s.meshContainer : s.transform;
            Vector3 fw = facing.forward;
            fw.y = 0f;
            // When the model faces almost straight up or down, as it does on a trunk, its
            // flattened forward is near zero and the root transform's forward is used instead.
            fw = fw.sqrMagnitude < 0.01f ? s.transform.forward : fw.normalized;
            // Crossing up with forward gives the spider's right in Unity's left-handed axes, so lr
            // of minus one puts a leg on its left.
            Vector3 side = Vector3.Cross(Vector3.up, fw);
            // The origin is the model's horizontal position at the root transform's height, which
            // is the ground under it.
            Vector3 origin = new Vector3(facing.position.x, s.transform.position.y, facing.position.z);
            if (mode == PoseLeap)
            {
                // In the air the legs are set around the body itself rather than
                // around the ground under it.
                origin = facing.position - Vector3.up * 0.3f * scale;
            }
            for (int i = 0; i < s.legTargets.Length; i++)
            {
                Transform tg = s.legTargets[i];
                if (tg == null) { continue; }
                string nm = tg.name;
                // Any leg whose name does not end in Left is treated as a right leg.
                float lr = nm.EndsWith("Left") ? -1f : 1f;
                Vector3 pt;
                if (mode == PoseEat)
                {
                    // While eating, only the front and tall pairs move; every other leg keeps its
                    // place.
                    bool grip = nm.StartsWith("Front") || nm.StartsWith("Tall");
                    if (grip)
                    {
                        // The gripping feet bob between 0 and 0.1 m about twice a second, with the
                        // two sides out of step.
                        float up = 0.05f + 0.05f * Mathf.Sin(Time.time * 13.0f + lr * 1.7f);
                        pt = origin + fw * (nm.StartsWith("Front") ? 0.75f : 0.55f) * scale
                            + side * lr * 0.32f * scale + Vector3.up * up * scale;
                        // Each frame the foot moves part of the way to the goal, so the gripping
                        // feet follow the bobbing smoothly.
                        tg.position = Vector3.Lerp(tg.position, pt, w * 0.9f);
                    }
                    continue;
                }
                if (mode == PoseCurious)
                {
                    // While curious, only the front pair rises, waving between 0.45 and 0.75 m
                    // high about once every three seconds, the two sides out of step.
                    if (nm.StartsWith("Front"))
                    {
                        pt = origin + fw * 0.7f * scale + side * lr * 0.5f * scale + Vector3.up
                            * (0.6f + 0.15f * Mathf.Sin(Time.time * 2.2f + lr * 1.7f)) * scale;
                        tg.position = Vector3.Lerp(tg.position, pt, w * 0.85f);
                    }
                    continue;
                }
                if (nm.StartsWith("Front") || nm.StartsWith("Tall"))
                {
                    // The front pairs are raised high while it rears up, and held
                    // out ahead of it in the leap.
                    pt = mode == PoseRear
                        ? origin + fw * 0.95f * scale + side * lr * 0.45f * scale + Vector3.up * 1.05f * scale
                        : origin + fw * 1.9f * scale + side * lr * 0.7f * scale + Vector3.up * 0.5f * scale;
                }
                else if (nm.StartsWith("Second"))
                {
                    // The second pair spreads wide beside the body when rearing up and reaches
                    // forward and out in the leap.
                    pt = mode == PoseRear
                        ? origin + fw * 0.8f * scale + side * lr * 0.9f * scale + Vector3.up * 0.45f * scale
                        : origin + fw * 1.3f * scale + side * lr * 1.3f * scale + Vector3.up * 0.1f * scale;
                }
                else if (nm.StartsWith("Back"))
                {
                    // The back pair stays where it is while rearing up and is stretched 1.9 m
                    // behind in the leap.
                    if (mode == PoseRear) { continue; }
                    pt = origin - fw * 1.9f * scale + side * lr * 0.6f * scale + Vector3.up * 0.3f * scale;
                }
                else
                {
                    // Any other leg stays put while rearing up and is spread 1.5 m to the side,
                    // just behind the body, in the leap.
                    if (mode == PoseRear) { continue; }
                    pt = origin - fw * 0.3f * scale + side * lr * 1.5f * scale;
                }
                // Once the blend weight reaches 1, the targets snap onto the pose points every
                // frame.
                tg.position = Vector3.Lerp(tg.position, pt, w);
            }
        }

        // Places this level's jumping spiders, once per level, on the host.
        internal static void PlaceAll()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                StartOfRound round = StartOfRound.Instance;
                // Only the host places spiders, and only once a level is loaded.
                if (nm == null || !nm.IsServer || round == null || round.currentLevel == null)
                {
                    return;
                }
                // A moon counts as a tree moon when it has ten or more trees.
                bool treeMoon = TreePerch.Trees().Length >= 10;
                // The larger of the two settings wins. Settings of 2 and 5 place 5 on a tree moon;
                // on any other moon the tree setting is ignored.
                int count = Mathf.Max(Plugin.JumpingSpiders.Value, treeMoon ? Plugin.JumpingSpidersOnTreeMoons.Value : 0);
                if (count <= 0)
                {
                    return;
                }
                // The key combines the map seed and the level id; seed 1000 on level 3 gives
                // 31003. It is stored before the spawn check, so a level without enemies is marked
                // as handled too.
                int key = round.randomMapSeed * 31 + round.currentLevelID;
                if (key == lastLevelKey)
                {
                    return;
                }
                lastLevelKey = key;
                if (!round.currentLevel.spawnEnemiesAndScrap)
                {
                    return;
                }
                EnemyType type = null;
                // The first loaded enemy type whose prefab holds a SandSpiderAI anywhere in it
                // supplies the prefab.
                foreach (EnemyType et in Resources.FindObjectsOfTypeAll<EnemyType>())
                {
                    if (et != null && et.enemyPrefab != null && et.enemyPrefab.GetComponentInChildren<SandSpiderAI>() != null)
                    {
                        type = et;
                        break;
                    }
                }
                if (type == null)
                {
                    Plugin.Log.LogWarning("Jumping spiders: no bunker spider type found.");
                    return;
                }
                if (treeMoon && Plugin.JumpingSpidersOnTreeMoons.Value > 0)
                {
                    Plugin.Log.LogInfo("Jumping spiders: this moon has trees (" + TreePerch.Trees().Length + "), at least "
                        + Plugin.JumpingSpidersOnTreeMoons.Value + " are placed.");
                }
                // Spots already used, which PickCover keeps 30 m apart for as long as it can.
                List<Vector3> taken = new List<Vector3>();
                for (int i = 0; i < count; i++)
                {
                    // The first spot that cannot be found ends the placing; no later spiders are
                    // tried.
                    if (!PickCover(out Vector3 spot, taken, treeMoon))
                    {
                        Plugin.Log.LogInfo("Jumping spiders: no spot found for number " + (i + 1) + ".");
                        break;
                    }
                    taken.Add(spot);
                    // Each spider starts facing a random direction around the vertical.
                    GameObject go = UnityEngine.Object.Instantiate(type.enemyPrefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    NetworkObject no = go.GetComponentInChildren<NetworkObject>();
                    if (no == null)
                    {
                        // A prefab with no NetworkObject is destroyed, and placing stops.
                        UnityEngine.Object.Destroy(go);
                        break;
                    }
                    // The object is spawned on the network before Register announces its id, so
                    // the id sent is the spawned one.
                    no.Spawn(true);
                    Register(no, go.GetComponentInChildren<SandSpiderAI>(), spot);
                    Plugin.Log.LogInfo("Jumping spider " + (i + 1) + " of " + count + " placed at " + spot.ToString("F1") + ".");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Jumping spiders failed: " + e);
            }
        }

        internal static void OnDeath(SandSpiderAI s)
        {
            try
            {
                // Only jumpers with a model get the fall; it runs as a coroutine through
                // CocoonRunner.
                if (Is(s) && s.meshContainer != null)
                {
                    CocoonRunner.Run(FallRoutine(s));
                }
            }
            catch (Exception) { }
        }

        // A jumper that dies up a trunk or in the air drops its body to the ground.
        private static IEnumerator FallRoutine(SandSpiderAI s)
        {
            if (s == null || s.meshContainer == null)
            {
                yield break;
            }
            Vector3 p = s.meshContainer.position;
            Vector3 ground = p;
            RaycastHit hit;
            // The ground is found by a ray from 0.3 m above the body, reaching 60 m down; when it
            // hits nothing, the ground stays at the body and the fall is skipped.
            if (Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out hit, 60f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point;
            }
            // A body less than half a metre above the ground does not fall.
            if (p.y - ground.y < 0.5f)
            {
                yield break;
            }
            // Speed grows by 20 m/s every second for at most 4 s. A body 10 m up covers half of 20
            // times t squared, so it lands after about 1 s.
            float v = 0f;
            float t = 0f;
            while (s != null && s.meshContainer != null && t < 4f)
            {
                float dt = Time.deltaTime;
                t += dt;
                v += 20f * dt;
                p.y = Mathf.Max(ground.y, p.y - v * dt);
                s.meshContainer.position = p;
                // The model and the stored meshContainerPosition are set to the same point, so the
                // two agree.
                s.meshContainerPosition = p;
                for (int i = 0; s.legTargets != null && s.legDefaultPositions != null && i < s.legTargets.Length && i < s.legDefaultPositions.Length; i++)
                {
                    if (s.legTargets[i] != null && s.legDefaultPositions[i] != null)
                    {
                        // Each foot is set to its rest point every frame, so the legs come down
                        // with the body.
                        s.legTargets[i].position = s.legDefaultPositions[i].position;
                    }
                }
                if (p.y <= ground.y + 0.001f)
                {
                    break;
                }
                yield return null;
            }
            if (s != null)
            {
                Plugin.Dbg("Jumping spider: its body fell to the ground after it died.");
            }
        }

        internal static void Register(NetworkObject no, SandSpiderAI s, Vector3 home)
        {
            ulong id = no.NetworkObjectId;
            // The id is added here first so Is and Pose know the spider on the host before any
            // message goes out.
            Ids.Add(id);
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
                {
                    w.WriteValueSafe(id);
                    nm.CustomMessagingManager.SendNamedMessageToAll(Name, w, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Jumping spider: could not tell the other games: " + e.Message);
            }
            // The size setting is held between 0.2 and 1 before it is sent.
            AbandonedCocoons.SendSmall(id, Mathf.Clamp(Plugin.JumpingSpiderScale.Value, 0.2f, 1f));
            // The brain starts hidden with the spawn spot as its destination. Hunger starts
            // between 55 and 90, so it may already be at or above the 60 needed to go after
            // players.
            J j = new J { Mode = M.Hide, Dest = home, Hunger = UnityEngine.Random.Range(55f, 90f) };
            Brains[id] = j;
            // Without a SandSpiderAI the brain still exists, but nothing else about the spider is
            // set up.
            if (s == null)
            {
                return;
            }
            if (RoundManager.Instance != null && RoundManager.Instance.SpawnedEnemies != null)
            {
                RoundManager.Instance.SpawnedEnemies.Add(s);
            }
            try
            {
                s.SwitchToBehaviourState(3);
            }
            catch (Exception) { }
            // The current tree is set far away so no tree is excluded. The search reaches 30 m
            // around the spawn with no target, so it picks a random tree that has a trunk that can
            // be fitted.
            if (Plugin.JumpingSpiderTrees.Value
                && PickTrunk(home, 0f, 30f, new Vector3(1e6f, 0f, 1e6f), false, Vector3.zero, out Vector3 p, out Vector3 n, out Vector3 c))
            {
                Cling(s, j, p, n, c, lastTC, lastTR);
                Plugin.Log.LogInfo("Jumping spider: waits up a tree at " + j.ClingPos.ToString("F1") + " ("
                    + Flat(j.ClingPos, c).ToString("0.00") + " m from the trunk axis, "
                    + (j.ClingPos.y - s.transform.position.y).ToString("0.0") + " m above its foot).");
            }
            CocoonRunner.Run(DebugSpawn.MakeOutdoors(s));
        }

        /// <summary>
        /// Uses horizontal distance only, so a tree's height does not matter.
        /// </summary>
        private static bool TreeNear(Vector3 at, float r)
        {
            foreach (GameObject tree in TreePerch.Trees())
            {
                if (tree != null && Flat(tree.transform.position, at) < r)
                {
                    return true;
                }
            }
            return false;
        }

        // An outdoor AI node on the nav mesh, away from the ship and from the other
        // jumpers, near a tree on a moon with trees, and best of all out of sight of
        // the ship. The spacing and tree rules are let go of after enough tries.
        private static bool PickCover(out Vector3 spot, List<Vector3> taken, bool treeMoon)
        {
            spot = Vector3.zero;
            StartOfRound round = StartOfRound.Instance;
            // Without an elevator transform the ship is taken to be at the world origin.
            Vector3 ship = round.elevatorTransform != null ? round.elevatorTransform.position : Vector3.zero;
            GameObject[] nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
            if (nodes.Length == 0)
            {
                return false;
            }
            Vector3 fallback = Vector3.zero;
            bool haveFallback = false;
            // Each of up to 100 tries draws a random node, and the same node can be drawn again.
            for (int i = 0; i < 100; i++)
            {
                GameObject node = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                // Nodes within 45 m of the ship are skipped on every try, with no relaxing.
                if (node == null || Vector3.Distance(node.transform.position, ship) < 45f) { continue; }
                // Each node is snapped to the nav mesh within 3 m; a node with no nav mesh nearby
                // is skipped.
                if (!NavMesh.SamplePosition(node.transform.position, out NavMeshHit hit, 3f, NavMesh.AllAreas)) { continue; }
                bool free = true;
                foreach (Vector3 other in taken)
                {
                    if (Vector3.Distance(other, hit.position) < 30f)
                    {
                        free = false;
                        break;
                    }
                }
                // The 30 m spacing holds for the first 80 tries and the 25 m tree rule for the
                // first 70, so from try 80 on any nav point away from the ship is accepted.
                if (!free && i < 80) { continue; }
                if (treeMoon && i < 70 && !TreeNear(hit.position, 25f)) { continue; }
                // A blocked line from eye height at the ship to the spot means the ship cannot see
                // it, so the spot is taken at once. The first visible spot is only kept as a
                // fallback.
                if (Physics.Linecast(ship + Vector3.up * 1.6f, hit.position + Vector3.up * 0.5f, round.collidersAndRoomMaskAndDefault))
                {
                    spot = hit.position;
                    return true;
                }
                if (!haveFallback)
                {
                    fallback = hit.position;
                    haveFallback = true;
                }
            }
            if (haveFallback)
            {
                spot = fallback;
                return true;
            }
            return false;
        }

        private static void RunAway(SandSpiderAI s, J j, PlayerControllerB tgt)
        {
            // With no target, the spider backs away from a point just ahead of it, so it flees
            // backwards.
            Vector3 away = s.transform.position - (tgt != null ? tgt.transform.position : s.transform.position + s.transform.forward);
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = -s.transform.forward;
            }
            // The goal is 28 m away. From the origin with a player at x 3, z 4, the goal is x
            // -16.8, z -22.4.
            Vector3 goal = s.transform.position + away.normalized * 28f;
            Vector3 nav = RoundManager.Instance != null ? RoundManager.Instance.GetNavMeshPosition(goal, default(NavMeshHit), 12f, -1) : goal;
            // The goal is snapped to the nav mesh within 12 m; a zero result is taken as no nav
            // point, and the raw goal is used.
            j.Dest = nav == Vector3.zero ? goal : nav;
            j.Mode = M.Retreat;
            j.Since = 0f;
            j.Cool = CooldownSeconds;
        }

        /// <summary>
        /// Distance in the ground plane; heights are ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // A tree's vertices, read back from the GPU for combined meshes and kept per mesh.
        private static Vector3[] TreeVerts(GameObject tree)
        {
            try
            {
                MeshFilter mf = tree.GetComponentInChildren<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    return null;
                }
                Mesh mesh = mf.sharedMesh;
                int key = mesh.GetInstanceID();
                if (VCache.TryGetValue(key, out Vector3[] verts))
                {
                    return verts;
                }
                verts = null;
                // Only meshes whose name contains Combined, with 32-bit float positions, are read
                // back; every other mesh is cached as null.
                if (mesh.name.IndexOf("Combined", StringComparison.OrdinalIgnoreCase) >= 0
                    && mesh.HasVertexAttribute(VertexAttribute.Position)
                    && mesh.GetVertexAttributeFormat(VertexAttribute.Position) == VertexAttributeFormat.Float32)
                {
                    int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
                    int offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
                    // The position attribute's stream, byte offset and the stream's stride locate
                    // each vertex in the raw buffer.
                    int stride = mesh.GetVertexBufferStride(stream);
                    using (GraphicsBuffer vb = mesh.GetVertexBuffer(stream))
                    {
                        AsyncGPUReadbackRequest req = AsyncGPUReadback.Request(vb);
                        // WaitForCompletion blocks the frame until the GPU copy arrives, which is
                        // why the result is cached per mesh.
                        req.WaitForCompletion();
                        if (!req.hasError)
                        {
                            byte[] raw = req.GetData<byte>(0).ToArray();
                            verts = new Vector3[mesh.vertexCount];
                            for (int i = 0; i < verts.Length; i++)
                            {
                                int at = i * stride + offset;
                                // Each vertex is three floats at its offset, offset plus 4 and
                                // offset plus 8. With a stride of 32 and offset 0, vertex 2 starts
                                // at byte 64.
                                verts[i] = new Vector3(BitConverter.ToSingle(raw, at), BitConverter.ToSingle(raw, at + 4), BitConverter.ToSingle(raw, at + 8));
                            }
                            Plugin.Dbg("Jumping spider: read back " + verts.Length + " tree vertices from the GPU.");
                        }
                    }
                }
                VCache[key] = verts;
                return verts;
            }
            catch (Exception e)
            {
                Plugin.Dbg("Jumping spider: tree vertices unavailable: " + e.Message);
                return null;
            }
        }

        // The trunk's centre and radius at a height, measured from the drawn mesh:
        // the vertices in a band at that height near the tree's root, narrowed to the
        // cluster around their innermost part.
        private static bool VisibleTrunk(GameObject tree, float y, out Vector3 C, out float R)
        {
            C = tree.transform.position;
            R = 0f;
            Vector3[] verts = TreeVerts(tree);
            if (verts == null)
            {
                return false;
            }
            Vector3 root = tree.transform.position;
            List<Vector3> band = new List<Vector3>();
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 v = verts[i];
                // The band takes vertices within 1.5 m of the height and within 3.5 m of the
                // tree's root horizontally.
                if (Mathf.Abs(v.y - y) < 1.5f && Flat(v, root) < 3.5f)
                {
                    band.Add(v);
                }
            }
            // Fewer than six vertices in the band is too little to measure, and the caller falls
            // back to the collider.
            if (band.Count < 6)
            {
                return false;
            }
            band.Sort((u, w) => Flat(u, root).CompareTo(Flat(w, root)));
            // The innermost quarter of the band, at least four, seeds the centre; a band of 40
            // uses its nearest 10.
            int inner = Mathf.Clamp(band.Count / 4, 4, band.Count);
            Vector3 cen = Vector3.zero;
            for (int i = 0; i < inner; i++)
            {
                cen += band[i];
            }
            cen /= inner;
            List<Vector3> near = new List<Vector3>();
            foreach (Vector3 v in band)
            {
                // Vertices within 1.2 m of that seed centre are taken as the trunk, which leaves
                // out branches farther out.
                if (Flat(v, cen) < 1.2f)
                {
                    near.Add(v);
                }
            }
            if (near.Count >= 4)
            {
                near.Sort((u, w) => Flat(u, cen).CompareTo(Flat(w, cen)));
                // The closer half of those, at least four, gives the centre as their mean and the
                // radius as their mean distance from it. Twenty near vertices use 10.
                int take = Mathf.Max(4, near.Count / 2);
                Vector3 mid = Vector3.zero;
                for (int i = 0; i < take; i++)
                {
                    mid += near[i];
                }
                mid /= take;
                float rad = 0f;
                for (int i = 0; i < take; i++)
                {
                    rad += Flat(near[i], mid);
                }
                rad /= take;
                cen = mid;
                R = rad;
            }
            else
            {
                // With fewer than four near vertices, the radius is the mean distance of the inner
                // quarter from the seed centre.
                float rad = 0f;
                for (int i = 0; i < inner; i++)
                {
                    rad += Flat(band[i], cen);
                }
                R = rad / inner;
            }
            // The radius is held between 0.15 and 1.1 m whichever way it was measured.
            R = Mathf.Clamp(R, 0.15f, 1.1f);
            C = new Vector3(cen.x, y, cen.z);
            return true;
        }

        // Where a spider clings to a tree at a height, facing outward: on the drawn
        // trunk where it can be measured, else where a ray hits the tree's collider.
        private static bool TrunkFit(GameObject tree, Vector3 outward, float h, out Vector3 p, out Vector3 n, out Vector3 tc, out float tr)
        {
            p = Vector3.zero;
            n = outward;
            tc = tree.transform.position;
            tr = 0.85f;
            float foot = tree.transform.position.y;
            // The tree's foot is its nearest nav mesh point within 10 m, and heights count from
            // there.
            if (NavMesh.SamplePosition(tree.transform.position, out NavMeshHit hit, 10f, NavMesh.AllAreas))
            {
                foot = hit.position.y;
            }
            if (VisibleTrunk(tree, foot + h, out Vector3 c, out float r))
            {
                n = outward;
                // The spider's point is on the measured surface on the outward side, with the
                // measured centre and radius kept for the cling record.
                p = c + outward * r;
                tc = c;
                tr = r;
                return true;
            }
            if (TrunkPoint(tree.transform.position, outward, h, out p, out n))
            {
                // With only a collider hit, the trunk is taken to be 0.85 m thick behind the hit
                // point.
                tc = p - n * 0.85f;
                tr = 0.85f;
                return true;
            }
            return false;
        }

        private static bool TrunkPoint(Vector3 c, Vector3 outward, float h, out Vector3 p, out Vector3 n)
        {
            p = Vector3.zero;
            n = outward;
            float foot = c.y;
            if (NavMesh.SamplePosition(c, out NavMeshHit nh, 10f, NavMesh.AllAreas))
            {
                foot = nh.position.y;
            }
            // A ray from 3 m out on the outward side, at the chosen height, reaches 6 m back
            // through the tree and collects every collider hit on the tree layer.
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(c.x, foot + h, c.z) + outward * 3f, -outward, 6f, TreeMask, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
            {
                return false;
            }
            RaycastHit best = hits[0];
            float bestD = 1e9f;
            foreach (RaycastHit hit in hits)
            {
                // The hit closest to the tree's horizontal centre wins, which is the innermost
                // one.
                float d = Flat(hit.point, c);
                if (d < bestD)
                {
                    bestD = d;
                    best = hit;
                }
            }
            p = best.point;
            n = best.normal;
            n.y = 0f;
            // The normal is flattened; a nearly vertical normal falls back to the outward
            // direction.
            n = n.sqrMagnitude < 0.01f ? outward : n.normalized;
            return true;
        }

        // A tree between minD and maxD from a point, other than the current one. With
        // a target it is the tree that gets closest to the target, at least two metres
        // closer than the current tree; without one it is a random one.
        private static bool PickTrunk(Vector3 from, float minD, float maxD, Vector3 currentTree, bool hasTarget, Vector3 target, out Vector3 p, out Vector3 n, out Vector3 c)
        {
            p = Vector3.zero;
            n = Vector3.forward;
            c = Vector3.zero;
            GameObject[] trees = TreePerch.Trees();
            float bestScore = 1e9f;
            bool found = false;
            Vector3 bestTC = Vector3.zero;
            float bestTR = 0.85f;
            // With a target, this is how far the current tree is from the target.
            float current = hasTarget ? Flat(currentTree, target) : 0f;
            for (int i = 0; i < trees.Length; i++)
            {
                GameObject tree = trees[i];
                if (tree == null) { continue; }
                Vector3 tp = tree.transform.position;
                // Trees are skipped when they are nearer than minD or farther than maxD from the
                // start point, or within 2.5 m of the current tree.
                if (Flat(from, tp) > maxD || Flat(from, tp) < minD || Flat(tp, currentTree) < 2.5f) { continue; }
                float score;
                if (hasTarget)
                {
                    float td = Flat(tp, target);
                    // A tree must be at least 2 m closer to the target than the current tree. With
                    // the current tree 12 m away, a tree 9 m away qualifies and one 10.5 m away
                    // does not.
                    if (td > current - 2f) { continue; }
                    score = td;
                }
                else
                {
                    score = UnityEngine.Random.value;
                }
                // Lower scores win. Trees that could not beat the best are not fitted at all,
                // which saves the mesh measuring.
                if (score >= bestScore) { continue; }
                Vector3 outward = from - tp;
                outward.y = 0f;
                // The spider goes on the side of the trunk that faces the start point.
                outward = outward.sqrMagnitude < 0.01f ? Vector3.forward : outward.normalized;
                Vector3 fp = Vector3.zero;
                Vector3 fn = outward;
                Vector3 ftc = tp;
                float ftr = 0.85f;
                bool fit = false;
                // Heights are tried highest first, and the first one that fits is used.
                foreach (float h in TreeHeights)
                {
                    if (TrunkFit(tree, outward, h, out fp, out fn, out ftc, out ftr))
                    {
                        fit = true;
                        break;
                    }
                }
                if (fit)
                {
                    bestScore = score;
                    found = true;
                    p = fp;
                    n = fn;
                    // The returned tree position is the tree's root, while the measured trunk
                    // centre and radius go into lastTC and lastTR.
                    c = tp;
                    bestTC = ftc;
                    bestTR = ftr;
                }
            }
            if (found)
            {
                // lastTC and lastTR change only when some tree fitted.
                lastTC = bestTC;
                lastTR = bestTR;
            }
            return found;
        }

        private static void Cling(SandSpiderAI s, J j, Vector3 p, Vector3 n, Vector3 c, Vector3 tc, float tr)
        {
            j.OnTree = true;
            j.ClingN = n;
            j.TreeC = c;
            // ClingPos sits 12 cm out from the trunk surface along its outward normal.
            j.ClingPos = p + n * 0.12f;
            SendCling(s.NetworkObjectId, tc, tr);
            try
            {
                // The nav agent is warped to the trunk's foot, its nearest nav mesh point within
                // 14 m, and its speed is zeroed, while only the model is placed up on the trunk.
                Vector3 foot = NavMesh.SamplePosition(new Vector3(c.x, p.y, c.z), out NavMeshHit hit, 14f, NavMesh.AllAreas) ? hit.position : s.transform.position;
                s.agent.enabled = true;
                if (!s.agent.Warp(foot))
                {
                    Plugin.Log.LogWarning("Jumping spider: could not put the nav agent at the tree's foot " + foot.ToString("F1"));
                    s.transform.position = foot;
                }
                s.agent.speed = 0f;
            }
            catch (Exception) { }
            s.meshContainerPosition = j.ClingPos;
            s.meshContainerTarget = j.ClingPos;
            s.spiderSpeed = 60f;
        }

        // Keeps a clinging spider on its trunk, head up or turned towards what it watches.
        private static void ClingHold(SandSpiderAI s, J j, bool haveLook, Vector3 look)
        {
            s.meshContainerPosition = j.ClingPos;
            s.meshContainerTarget = j.ClingPos;
            s.spiderSpeed = 60f;
            // The head points straight up unless there is something to look at.
            Vector3 fwd = Vector3.up;
            if (haveLook)
            {
                // The look direction is projected flat onto the bark. Less than about 0.32 m of it
                // left in that plane keeps the head up.
                Vector3 along = Vector3.ProjectOnPlane(look - j.ClingPos, j.ClingN);
                if (along.sqrMagnitude > 0.1f)
                {
                    fwd = along.normalized;
                }
            }
            try
            {
                if (FRot != null)
                {
                    // The private rotation field is written through reflection; when the field was
                    // not found, nothing is written.
                    FRot.SetValue(s, Quaternion.LookRotation(fwd, j.ClingN));
                }
            }
            catch (Exception) { }
        }

        private static void StartHop(SandSpiderAI s, J j, Vector3 p, Vector3 n, Vector3 c)
        {
            j.From = s.meshContainer.position;
            // The end point is 12 cm out from the trunk; the landing backs off those 12 cm before
            // Cling adds them again, so ClingPos ends up at the same place.
            j.To = p + n * 0.12f;
            j.ToN = n;
            j.ToC = c;
            // These copy the trunk record from the PickTrunk call that picked this tree, so that
            // call must come just before this one.
            j.ToTC = lastTC;
            j.ToTR = lastTR;
            j.ToTree = true;
            // Hit starts true, so a hop never bites anyone on the way.
            j.Hit = true;
            // The flight lasts its length over 9 m/s, between 0.5 and 1.2 s: 6.3 m takes 0.7 s and
            // 3 m takes 0.5 s.
            j.Dur = Mathf.Clamp(Vector3.Distance(j.From, j.To) / 9f, 0.5f, 1.2f);
            j.Mode = M.Leap;
            j.Since = 0f;
            try
            {
                s.agent.enabled = false;
            }
            catch (Exception) { }
            Plugin.Dbg("Jumping spider: hops to another tree (" + Vector3.Distance(j.From, j.To).ToString("0.0") + " m).");
        }

        // How many other things there are to eat near a point.
        private static int Food(Vector3 from)
        {
            if (!Plugin.JumpingSpiderPrey.Value)
            {
                return 0;
            }
            // FindPrey is called only to refresh the caches; its result is not used.
            FindPrey(from, 1f);
            int count = 0;
            if (preyCache != null)
            {
                foreach (DoublewingAI d in preyCache)
                {
                    // Manticoils count only outdoors; snakes count wherever they are, within 45 m
                    // horizontally.
                    if (d != null && !d.isEnemyDead && d.isOutside && Flat(from, d.transform.position) < 45f)
                    {
                        count++;
                    }
                }
            }
            if (snakeCache != null)
            {
                foreach (FlowerSnakeEnemy f in snakeCache)
                {
                    if (f != null && !f.isEnemyDead && Flat(from, f.transform.position) < 45f)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        // The more other food there is around, the less likely it goes for a player.
        private static float Mercy(int food)
        {
            // Four or more nearby things to eat all give the lowest factor. With two, a hunt
            // chance of 40 becomes 22.
            if (food >= 4) { return 0.2f; }
            switch (food)
            {
                case 3: return 0.35f;
                case 2: return 0.55f;
                case 1: return 0.8f;
                default: return 1f;
            }
        }

        // Where a moving target will be when a leap at the given speed arrives.
        private static Vector3 LeadAim(Vector3 pos, Vector3 vel, Vector3 from, float speed)
        {
            Vector3 aim = pos;
            for (int i = 0; i < 3; i++)
            {
                // Three passes refine the flight time. Each pass is distance over speed, held
                // between 0.3 and 0.7 s, plus 0.1 s.
                float time = Mathf.Clamp(Vector3.Distance(from, aim) / speed, 0.3f, 0.7f) + 0.1f;
                Vector3 lead = vel * time;
                if (lead.magnitude > 4f)
                {
                    // The lead is capped at 4 m. A player 7 m off moving at 5 m/s, for a leap at
                    // 13 m/s, gets about 0.64 s of lead, 3.2 m.
                    lead = lead.normalized * 4f;
                }
                aim = pos + lead;
            }
            return aim;
        }

        private static bool WantsPlayers(J j)
        {
            // With the hunger setting off, players are always wanted.
            return !Plugin.JumpingSpiderHunger.Value || j.Hunger >= HungerPlayers;
        }

        private static bool OnPlayer(EnemyAI e)
        {
            FlowerSnakeEnemy snake = e as FlowerSnakeEnemy;
            // Only a tulip snake can be on a player; a manticoil never counts.
            return snake != null && snake.clingingToPlayer != null;
        }

        private static string PreyName(EnemyAI e)
        {
            return e is FlowerSnakeEnemy ? "tulip snake" : "manticoil";
        }

        // The nearest live prey within maxD. A snake clinging to a player counts as
        // six metres nearer than it is.
        private static EnemyAI FindPrey(Vector3 from, float maxD)
        {
            // The prey lists are refreshed once a second.
            if (Time.time - preyAt > 1f)
            {
                preyAt = Time.time;
                try { preyCache = UnityEngine.Object.FindObjectsOfType<DoublewingAI>(); }
                catch (Exception) { preyCache = null; }
                try { snakeCache = UnityEngine.Object.FindObjectsOfType<FlowerSnakeEnemy>(); }
                catch (Exception) { snakeCache = null; }
            }
            EnemyAI best = null;
            // The search starts at maxD, so nothing at or beyond that distance is returned.
            float bestD = maxD;
            if (preyCache != null)
            {
                foreach (DoublewingAI d in preyCache)
                {
                    if (d == null || d.isEnemyDead || !d.isOutside) { continue; }
                    float dist = Flat(from, d.transform.position);
                    if (dist < bestD)
                    {
                        bestD = dist;
                        best = d;
                    }
                }
            }
            if (snakeCache != null)
            {
                foreach (FlowerSnakeEnemy f in snakeCache)
                {
                    if (f == null || f.isEnemyDead) { continue; }
                    // A snake indoors counts only while it clings to a player who is outdoors.
                    if (!f.isOutside && (f.clingingToPlayer == null || f.clingingToPlayer.isInsideFactory)) { continue; }
                    // The 6 m bonus means a snake on a player 20 m away competes as if it were 14
                    // m away.
                    float dist = Flat(from, f.transform.position) - (f.clingingToPlayer != null ? 6f : 0f);
                    if (dist < bestD)
                    {
                        bestD = dist;
                        best = f;
                    }
                }
            }
            return best;
        }

        private static void KillPrey(EnemyAI e)
        {
            try
            {
                // The prey is hit on this game first, then killed through its owner only if it is
                // still alive; the log says whether it died.
                e.HitEnemyOnLocalClient(10, Vector3.zero, null, true, -1);
            }
            catch (Exception) { }
            try
            {
                if (!e.isEnemyDead)
                {
                    e.KillEnemyOnOwnerClient(false);
                }
            }
            catch (Exception) { }
            Plugin.Log.LogInfo("Jumping spider: catches a " + PreyName(e) + (OnPlayer(e) ? " that was clinging to a player" : "")
                + (e.isEnemyDead ? "." : " (it is still alive)."));
        }

        // One step of a hunt for prey. Returns true while the hunt has the spider.
        private static bool PreyStep(SandSpiderAI s, J j, PlayerControllerB tgt, float best)
        {
            if (!Plugin.JumpingSpiderPrey.Value)
            {
                j.PS = 0;
                return false;
            }
            Vector3 at = s.meshContainer.position;
            // While the spider is in Leap mode for a hop or a player leap, rather than a prey
            // leap, the hunt stays out of it.
            if (j.Mode == M.Leap && j.PS != 3)
            {
                return false;
            }
            if (j.PS == 0)
            {
                // A hunt can only start from hiding, curiosity or stalking, never while rearing up
                // or retreating.
                if (j.Mode != M.Hide && j.Mode != M.Curious && j.Mode != M.Stalk) { return false; }
                if (Time.time < j.PreyCool) { return false; }
                if (Plugin.JumpingSpiderHunger.Value && j.Hunger < HungerPrey) { return false; }
                EnemyAI found = FindPrey(at, 40f);
                if (found == null) { return false; }
                // A player close by comes first, unless the prey is clinging to one.
                if (tgt != null && best < 14f && !OnPlayer(found)) { return false; }
                j.Prey = found;
                j.PS = 1;
                j.Since = 0f;
                j.PreyKilled = false;
                j.PSStart = Time.time;
                // The mode is set to Stalk, so when the hunt lets go later, the stalking code
                // takes the spider over.
                if (j.Mode != M.Stalk)
                {
                    j.Mode = M.Stalk;
                }
                Plugin.Log.LogInfo("Jumping spider: spots a " + PreyName(found) + (OnPlayer(found) ? " clinging to a player" : "") + ", hunts it.");
            }
            EnemyAI prey = j.Prey;
            // Prey that dies before the leap ends the hunt with a 3 s pause. Once the leap is
            // under way, dead prey is expected.
            if (prey == null || (prey.isEnemyDead && j.PS < 3))
            {
                j.PS = 0;
                j.Prey = null;
                j.PreyCool = Time.time + 3f;
                return false;
            }
            Vector3 pp = prey.transform.position;
            float d = Flat(at, pp);
            float dt = Time.deltaTime;
            // The prey's speed comes from how far it moved since the last frame, capped at 14 m/s
            // and eased in 20 % per frame; new prey starts from zero.
            if (j.PId == prey.GetInstanceID() && dt > 0f)
            {
                Vector3 v = (pp - j.PLast) / dt;
                if (v.magnitude > 14f)
                {
                    v = v.normalized * 14f;
                }
                j.PVel = Vector3.Lerp(j.PVel, v, 0.2f);
            }
            else
            {
                j.PVel = Vector3.zero;
                j.PId = prey.GetInstanceID();
            }
            j.PLast = pp;
            switch (j.PS)
            {
                case 1:
                {
                    // The chase is given up past 55 m, after 25 s, or when a player comes within
                    // 10 m unless the prey is on a player; a 5 s pause follows.
                    if (d > 55f || Time.time - j.PSStart > 25f || (tgt != null && best < 10f && !OnPlayer(prey)))
                    {
                        j.PS = 0;
                        j.Prey = null;
                        j.PreyCool = Time.time + 5f;
                        return false;
                    }
                    // Every 2 s it looks for a snake clinging to a player, and switches to that
                    // snake unless its own prey already is one.
                    if (Time.time >= j.RePick)
                    {
                        j.RePick = Time.time + 2f;
                        EnemyAI other = FindPrey(at, 40f);
                        if (other != null && other != prey && OnPlayer(other) && !OnPlayer(prey))
                        {
                            j.Prey = other;
                            prey = other;
                            pp = prey.transform.position;
                            d = Flat(at, pp);
                            Plugin.Log.LogInfo("Jumping spider: switches to a tulip snake clinging to a player.");
                        }
                    }
                    // It reaches 11 m from a trunk and 8 m from the ground.
                    float reach = j.OnTree ? 11f : 8f;
                    if (j.OnTree)
                    {
                        Stop(s);
                        // On a trunk it never walks. Out of reach, it hops to a tree nearer the
                        // prey and, failing that, waits 3 s before trying again.
                        if (d > reach && Time.time >= j.HopAt)
                        {
                            if (PickTrunk(at, 4f, 16f, j.TreeC, true, pp, out Vector3 hp, out Vector3 hn, out Vector3 hc))
                            {
                                StartHop(s, j, hp, hn, hc);
                                return true;
                            }
                            j.HopAt = Time.time + 3f;
                        }
                    }
                    else
                    {
                        Vector3 nav = RoundManager.Instance != null ? RoundManager.Instance.GetNavMeshPosition(pp, default(NavMeshHit), 8f, -1) : pp;
                        // The chase goal is snapped to the nav mesh within 8 m; a zero result
                        // falls back to the prey's own position.
                        Move(s, j, nav == Vector3.zero ? pp : nav, 4.8f);
                    }
                    // The line from 0.5 m above the body to the prey must be clear of colliders
                    // before it lines up.
                    bool clear = !Physics.Linecast(at + Vector3.up * 0.5f, pp + Vector3.up * 0.3f, StartOfRound.Instance.collidersAndRoomMaskAndDefault);
                    if (d <= reach && clear)
                    {
                        j.PS = 2;
                        j.Since = 0f;
                        Stop(s);
                    }
                    return true;
                }
                case 2:
                {
                    Stop(s);
                    Face(s, pp);
                    // It faces the prey for half a second before it leaps.
                    if (j.Since >= 0.5f)
                    {
                        Vector3 aim = LeadAim(pp, j.PVel, at, 14f);
                        // From the ground the aim is held at most 2.5 m above the spider, however
                        // high the prey is.
                        if (!j.OnTree && aim.y > at.y + 2.5f)
                        {
                            aim.y = at.y + 2.5f;
                        }
                        j.From = at;
                        j.To = aim;
                        j.PreyKilled = false;
                        // The flight time is distance over 14 m/s, between 0.3 and 0.7 s.
                        j.Dur = Mathf.Clamp(Vector3.Distance(at, aim) / 14f, 0.3f, 0.7f);
                        j.PS = 3;
                        j.Since = 0f;
                        // Leaving a trunk this way clears OnTree, so the landing does not cling.
                        j.OnTree = false;
                        j.ToTree = false;
                        try
                        {
                            s.agent.enabled = false;
                        }
                        catch (Exception) { }
                        Plugin.Log.LogInfo("Jumping spider: leaps at the " + PreyName(prey) + " (" + Vector3.Distance(at, aim).ToString("0.0") + " m).");
                    }
                    return true;
                }
                case 3:
                {
                    float k = Mathf.Clamp01(j.Since / j.Dur);
                    float len = Vector3.Distance(j.From, j.To);
                    // The arc rises 0.6 m plus 6 % of the leap's length; an 8 m leap peaks 1.08 m
                    // above the straight line halfway through.
                    Vector3 pos = Vector3.Lerp(j.From, j.To, k) + Vector3.up * Mathf.Sin(Mathf.PI * k) * (0.6f + 0.06f * len);
                    Vector3 dir = j.To - j.From;
                    dir.y = 0f;
                    if (dir.sqrMagnitude > 0.01f)
                    {
                        s.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                    }
                    s.transform.position = pos;
                    s.meshContainerPosition = pos;
                    s.meshContainerTarget = pos;
                    s.spiderSpeed = 80f;
                    Face(s, j.To);
                    // The prey is killed once, the first time the body comes within 2.2 m of a
                    // point 0.3 m above it.
                    if (!j.PreyKilled && Vector3.Distance(pos, pp + Vector3.up * 0.3f) < 2.2f)
                    {
                        j.PreyKilled = true;
                        KillPrey(prey);
                    }
                    if (k >= 1f)
                    {
                        Vector3 land = j.To;
                        // The landing snaps to the nav mesh within 10 m before the agent is turned
                        // back on.
                        if (NavMesh.SamplePosition(j.To, out NavMeshHit hit, 10f, NavMesh.AllAreas))
                        {
                            land = hit.position;
                        }
                        try
                        {
                            s.agent.enabled = true;
                            s.agent.Warp(land);
                        }
                        catch (Exception)
                        {
                            s.transform.position = land;
                        }
                        s.meshContainerPosition = land;
                        s.meshContainerTarget = land;
                        LookOverride(s, false);
                        // It only eats when it killed something and hunger is in use; otherwise it
                        // just pauses.
                        j.PS = j.PreyKilled && Plugin.JumpingSpiderHunger.Value ? 5 : 4;
                        j.Since = 0f;
                        Plugin.Log.LogInfo("Jumping spider: lands" + (j.PreyKilled ? " with its prey." : ", the prey got away."));
                    }
                    return true;
                }
                case 5:
                {
                    Vector3 kill = prey.transform.position;
                    Vector3 nav = RoundManager.Instance != null ? RoundManager.Instance.GetNavMeshPosition(kill, default(NavMeshHit), 6f, -1) : kill;
                    // It walks to the kill until within 0.9 m, for 3.5 s at most, then eats
                    // wherever it stands.
                    if (Flat(at, kill) > 0.9f && j.Since < 3.5f)
                    {
                        Move(s, j, nav == Vector3.zero ? kill : nav, 3.4f);
                        return true;
                    }
                    j.PS = 6;
                    j.Since = 0f;
                    Stop(s);
                    Plugin.Log.LogInfo("Jumping spider: stands over its kill and starts eating (hunger " + j.Hunger.ToString("0") + ").");
                    return true;
                }
                case 6:
                {
                    Stop(s);
                    Face(s, prey.transform.position);
                    // A full meal takes EatHunger off its hunger over the set eating time. With 15
                    // s set, that is 3 a second. The divisor is at least one second.
                    j.Hunger = Mathf.Max(0f, j.Hunger - Time.deltaTime * EatHunger / Mathf.Max(1f, Plugin.JumpingSpiderEatSeconds.Value));
                    // A player within 3 m ends the meal; it flees, and no new hunt starts for 10
                    // s.
                    if (tgt != null && best < 3f)
                    {
                        j.PS = 0;
                        j.Prey = null;
                        j.PreyCool = Time.time + 10f;
                        RunAway(s, j, tgt);
                        Plugin.Log.LogInfo("Jumping spider: a player came too close, it abandons its meal.");
                        return true;
                    }
                    // A finished meal sends it back to hiding with no cooldown, and up a nearby
                    // tree when one fits.
                    if (j.Since >= Plugin.JumpingSpiderEatSeconds.Value)
                    {
                        j.PS = 0;
                        j.Prey = null;
                        j.PreyCool = Time.time + 6f;
                        j.Mode = M.Hide;
                        j.Cool = 0f;
                        Plugin.Log.LogInfo("Jumping spider: finishes eating (hunger " + j.Hunger.ToString("0") + ").");
                        EndRetreat(s, j);
                    }
                    return true;
                }
                default:
                {
                    Stop(s);
                    // The landed pause lasts 3 s after a kill and 1.5 s after a miss, then it
                    // hides again.
                    if (j.Since >= (j.PreyKilled ? 3f : 1.5f))
                    {
                        j.PS = 0;
                        j.Prey = null;
                        j.PreyCool = Time.time + 6f;
                        j.Mode = M.Hide;
                        j.Cool = 0f;
                        EndRetreat(s, j);
                    }
                    return true;
                }
            }
        }

        // Back to hiding: up a nearby tree where there is one, else where it stands.
        private static void EndRetreat(SandSpiderAI s, J j)
        {
            Stop(s);
            // Any tree 3 to 14 m from where it stands may be chosen, at random among those that
            // fit. A hop means the landing on the trunk decides whether it hides or stalks.
            if (Plugin.JumpingSpiderTrees.Value
                && PickTrunk(s.transform.position, 3f, 14f, new Vector3(1e6f, 0f, 1e6f), false, Vector3.zero, out Vector3 p, out Vector3 n, out Vector3 c))
            {
                StartHop(s, j, p, n, c);
                return;
            }
            j.Mode = M.Hide;
        }

        private static bool Watched(SandSpiderAI s)
        {
            // The point checked is raised by BodyLift, to match the raised body that Pose draws.
            Vector3 body = (s.meshContainer != null ? s.meshContainer.position : s.transform.position) + Vector3.up * BodyLift;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) { continue; }
                try
                {
                    // Any living, controlled player who can see that point counts. An exception
                    // for one player is skipped and the others are still checked.
                    if (p.HasLineOfSightToPosition(body, 55f, 60, 2.5f, -1))
                    {
                        return true;
                    }
                }
                catch (Exception) { }
            }
            return false;
        }

        private static void Stop(SandSpiderAI s)
        {
            s.movingTowardsTargetPlayer = false;
            s.agent.speed = 0f;
            s.spiderSpeed = 3f;
            // The model's target is set to the root's own position, so the model settles over
            // where the spider stands.
            s.meshContainerTarget = s.transform.position;
        }

        private static void Move(SandSpiderAI s, J j, Vector3 dest, float speed)
        {
            s.movingTowardsTargetPlayer = false;
            LookOverride(s, false);
            // With the agent off or away from the nav mesh, nothing moves, but the look override
            // is still cleared.
            if (!s.agent.enabled || !s.agent.isOnNavMesh)
            {
                return;
            }
            s.agent.isStopped = false;
            s.agent.speed = speed;
            // The model's speed is set 0.6 above the agent's.
            s.spiderSpeed = speed + 0.6f;
            s.meshContainerTarget = s.transform.position;
            try
            {
                Vector3 st = s.agent.steeringTarget;
                st.y = s.meshContainer.position.y;
                // The model is turned towards the agent's next steering point through the private
                // look method, but only when that point is more than about 0.22 m away.
                if (MLook != null && (st - s.meshContainer.position).sqrMagnitude > 0.05f) { MLook.Invoke(s, new object[] { st }); }
            }
            catch (Exception) { }
            // The path is redone four times a second, not every frame.
            if (Time.time >= j.NextPath)
            {
                j.NextPath = Time.time + 0.25f;
                s.agent.SetDestination(dest);
            }
        }

        private static void LookOverride(SandSpiderAI s, bool on)
        {
            try
            {
                // The private flag is written through reflection. Face turns it on, while Move and
                // every landing turn it off.
                if (FOverride != null)
                {
                    FOverride.SetValue(s, on);
                }
            }
            catch (Exception) { }
        }

        private static void Face(SandSpiderAI s, Vector3 at)
        {
            Vector3 dir = at - s.transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }
            // The root turns a share of 10 times the frame time each frame towards the target,
            // about 17 % at 60 frames a second.
            s.transform.rotation = Quaternion.Slerp(s.transform.rotation, Quaternion.LookRotation(dir, Vector3.up), 10f * Time.deltaTime);
            try
            {
                LookOverride(s, true);
                Vector3 look = at;
                // The look point is held at the model's height so the head turns without tilting.
                look.y = s.meshContainer != null ? s.meshContainer.position.y : at.y;
                if (MLook != null)
                {
                    MLook.Invoke(s, new object[] { look });
                }
            }
            catch (Exception) { }
        }

        // The owner's brain for one jumping spider, run every frame.
        internal static void Drive(SandSpiderAI s)
        {
            // Only the game that owns the spider runs it, and only when the spider has a brain on
            // this game.
            if (s == null || s.isEnemyDead || !s.IsOwner || s.NetworkObject == null) { return; }
            if (!Brains.TryGetValue(s.NetworkObjectId, out J j)) { return; }
            float dt = Time.deltaTime;
            // Since counts up every frame, and each mode or hunt step resets it when it begins.
            j.Since += dt;
            if (Plugin.JumpingSpiderHunger.Value)
            {
                // Hunger grows by the per-minute setting and is capped at 100. A setting of 6 adds
                // 0.1 a second.
                j.Hunger = Mathf.Min(100f, j.Hunger + dt * Plugin.JumpingSpiderHungerPerMinute.Value / 60f);
            }
            PlayerControllerB tgt = null;
            // Players 80 m or more away, indoors, dead or cocooned are never targets; with none
            // left, the target is null.
            float best = 80f;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory || Cocoon.IsCocooned(p)) { continue; }
                float dist = Vector3.Distance(p.transform.position, s.meshContainer != null ? s.meshContainer.position : s.transform.position);
                if (dist < best)
                {
                    best = dist;
                    tgt = p;
                }
            }
            // The base spider's target player is cleared every frame; this brain picks its own
            // target.
            s.targetPlayer = null;
            // A stunned spider holds still, and the stun does not count as time spent.
            if (s.stunNormalizedTimer > 0f && j.Mode != M.Leap && j.PS != 3)
            {
                // The frame time added above is taken back off, so the stun does not count towards
                // any mode's timer.
                j.Since -= dt;
                Stop(s);
                if (j.OnTree)
                {
                    ClingHold(s, j, false, Vector3.zero);
                }
                return;
            }
            if (tgt != null)
            {
                Vector3 tp = tgt.transform.position;
                // The target's speed is estimated from its movement since the last frame, kept
                // flat, capped at 12 m/s and eased in 25 % per frame. A new target starts from
                // zero.
                if (j.TId == (int)tgt.playerClientId && dt > 0f)
                {
                    Vector3 v = (tp - j.TLast) / dt;
                    v.y = 0f;
                    if (v.magnitude > 12f)
                    {
                        v = v.normalized * 12f;
                    }
                    j.TVel = Vector3.Lerp(j.TVel, v, 0.25f);
                }
                else
                {
                    j.TVel = Vector3.zero;
                    j.TId = (int)tgt.playerClientId;
                }
                j.TLast = tp;
            }
            // The hunt's state decides the pose first and the mode second, so eating, lining up
            // and a prey leap override the mode's own pose.
            int pose = j.PS == 6 ? PoseEat
                : j.PS == 2 ? PoseRear
                : j.PS == 3 ? PoseLeap
                : j.Mode == M.Tell ? PoseRear
                : j.Mode == M.Leap ? PoseLeap
                : j.Mode == M.Curious ? PoseCurious
                : PoseNone;
            if (pose != j.Sent)
            {
                j.Sent = pose;
                Announce(s.NetworkObjectId, pose);
            }
            // A hunt takes the spider over whenever it wants it; the trunk hold is still applied,
            // except during a flight.
            if (PreyStep(s, j, tgt, best))
            {
                if (j.OnTree && j.Mode != M.Leap)
                {
                    ClingHold(s, j, false, Vector3.zero);
                }
                return;
            }
            switch (j.Mode)
            {
                case M.Hide:
                {
                    Stop(s);
                    // The cooldown is counted down first, and it must run out before a player can
                    // make it curious.
                    if (j.Cool > 0f)
                    {
                        j.Cool -= dt;
                    }
                    else if (tgt != null && best < CuriousRange && WantsPlayers(j))
                    {
                        j.Mode = M.Curious;
                        j.Since = 0f;
                        // It watches for 5 to 12 s, chosen at random, before it decides.
                        j.CurLen = UnityEngine.Random.Range(5f, 12f);
                        Plugin.Log.LogInfo("Jumping spider: gets curious (" + best.ToString("0.0") + " m from " + tgt.playerUsername
                            + ", for " + j.CurLen.ToString("0.0") + " s).");
                    }
                    break;
                }
                case M.Curious:
                {
                    // It goes back to hiding when the player is beyond 40 m or it is no longer
                    // hungry enough for players.
                    if (tgt == null || best > 40f || !WantsPlayers(j))
                    {
                        j.Mode = M.Hide;
                        Stop(s);
                        break;
                    }
                    Face(s, tgt.transform.position);
                    if (best < SpookRange && !j.OnTree)
                    {
                        RunAway(s, j, tgt);
                        Plugin.Log.LogInfo("Jumping spider: spooked, the player came too close.");
                        break;
                    }
                    // It creeps closer slowly only when more than 12 m away, on the ground and
                    // unseen, and otherwise holds still.
                    if (best > 12f && !j.OnTree && !Watched(s))
                    {
                        Move(s, j, tgt.transform.position, 1.3f);
                    }
                    else
                    {
                        Stop(s);
                    }
                    if (j.Since >= j.CurLen)
                    {
                        int food = Food(s.meshContainer.position);
                        // The chance is a percentage. With hunger off it is scaled by Mercy: 50
                        // with three things to eat nearby gives 17.5.
                        float chance = Plugin.JumpingSpiderHuntChance.Value * (Plugin.JumpingSpiderHunger.Value ? 1f : Mercy(food));
                        Plugin.Log.LogInfo("Jumping spider: decides (" + chance.ToString("0") + " % to hunt, " + food
                            + " other things to eat nearby, hunger " + j.Hunger.ToString("0") + ").");
                        if (UnityEngine.Random.Range(0f, 100f) < chance)
                        {
                            j.Mode = M.Stalk;
                            j.Since = 0f;
                            j.Unseen = 0f;
                            Stop(s);
                            Plugin.Log.LogInfo("Jumping spider: decides to hunt.");
                        }
                        else
                        {
                            j.Mode = M.Hide;
                            // The cooldown is 25 s plus 10 for each thing to eat nearby, counting
                            // at most four, so it ranges from 25 to 65 s.
                            j.Cool = 25f + 10f * Mathf.Min(food, 4);
                            Stop(s);
                            Plugin.Log.LogInfo("Jumping spider: loses interest.");
                        }
                    }
                    break;
                }
                case M.Stalk:
                {
                    // Past 57 m it gives up and hides with no cooldown.
                    if (tgt == null || best > 57f)
                    {
                        j.Mode = M.Hide;
                        Stop(s);
                        break;
                    }
                    if (!WantsPlayers(j))
                    {
                        j.Mode = M.Hide;
                        j.Cool = 10f;
                        Stop(s);
                        Plugin.Log.LogInfo("Jumping spider: no longer hungry, loses interest in the players.");
                        break;
                    }
                    // With hunger off, two or more nearby things to eat make it leave players
                    // alone, unless one is within 10 m.
                    if (!Plugin.JumpingSpiderHunger.Value && best > 10f && Food(s.meshContainer.position) >= 2)
                    {
                        j.Mode = M.Hide;
                        j.Cool = CooldownSeconds;
                        Stop(s);
                        Plugin.Log.LogInfo("Jumping spider: plenty to eat nearby, leaves the players alone.");
                        break;
                    }
                    bool watched = Watched(s);
                    if (Time.time - dbgAt > 1.5f)
                    {
                        dbgAt = Time.time;
                        Plugin.Dbg("Jumping spider: stalk d=" + best.ToString("0.0") + " watched=" + watched + " unseen=" + j.Unseen.ToString("0.0")
                            + " pos=" + s.transform.position.ToString("F1") + " mesh=" + s.meshContainer.position.ToString("F1"));
                    }
                    // While watched it freezes and faces the player, and its unseen time starts
                    // again from zero.
                    if (watched)
                    {
                        j.Unseen = 0f;
                        Stop(s);
                        Face(s, tgt.transform.position);
                        if (!frozenLogged)
                        {
                            frozenLogged = true;
                            Plugin.Dbg("Jumping spider: freezes, somebody is looking at it.");
                        }
                    }
                    else
                    {
                        frozenLogged = false;
                        j.Unseen += dt;
                        if (j.OnTree)
                        {
                            Stop(s);
                            // On a trunk, after a second unseen and with the player beyond 10 m,
                            // it hops to a tree closer to them; when none fits, it waits 3 s
                            // before trying again.
                            if (j.Unseen > 1f && Time.time >= j.HopAt && best > 10f)
                            {
                                if (PickTrunk(s.meshContainer.position, 4f, 16f, j.TreeC, true, tgt.transform.position, out Vector3 hp, out Vector3 hn, out Vector3 hc))
                                {
                                    StartHop(s, j, hp, hn, hc);
                                }
                                else
                                {
                                    j.HopAt = Time.time + 3f;
                                }
                            }
                        }
                        else if (j.Unseen > 1f)
                        {
                            Move(s, j, tgt.transform.position, 4.6f);
                        }
                        else
                        {
                            Stop(s);
                        }
                    }
                    // The line is checked from the body to the player's camera, so a player
                    // standing behind cover is not leapt at.
                    bool clear = !Physics.Linecast(s.meshContainer.position + Vector3.up * 0.5f, tgt.gameplayCamera.transform.position,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault);
                    // The mode is checked again because a hop started this frame has already
                    // switched it to Leap. The range is 10 m from a trunk and 7 m from the ground,
                    // and never within 1.2 m.
                    bool inRange = j.Mode == M.Stalk && best <= (j.OnTree ? TreeLeapRange : LeapRange) && best > 1.2f;
                    if (inRange && clear && Time.time - lastBiteAt > SameVictimGap && (j.Unseen > 0.6f || best <= PanicRange))
                    {
                        j.Mode = M.Tell;
                        j.Since = 0f;
                        Stop(s);
                        Plugin.Log.LogInfo("Jumping spider: rears up (" + best.ToString("0.0") + " m from " + tgt.playerUsername + ").");
                    }
                    break;
                }
                case M.Tell:
                {
                    Stop(s);
                    if (tgt == null)
                    {
                        j.Mode = M.Hide;
                        break;
                    }
                    Face(s, tgt.transform.position);
                    // While rearing up, the root shakes sideways by 4 mm at a fast rate.
                    s.transform.position += s.transform.right * Mathf.Sin(Time.time * 60f) * 0.004f;
                    if (j.Since >= TellSeconds)
                    {
                        Vector3 from = s.meshContainer.position;
                        // The aim is led at 13 m/s and then held to 9 m flat; a player 11 m away
                        // horizontally gets a 9 m leap in the same direction.
                        Vector3 to = LeadAim(tgt.transform.position, j.TVel, from, 13f);
                        Vector3 flat = to - from;
                        flat.y = 0f;
                        if (flat.magnitude > 9f)
                        {
                            to = from + flat.normalized * 9f;
                        }
                        j.From = from;
                        j.To = to;
                        // The flight time is distance over 13 m/s, between 0.35 and 0.7 s.
                        // Clearing Hit lets this leap bite.
                        j.Dur = Mathf.Clamp(Vector3.Distance(from, to) / 13f, 0.35f, 0.7f);
                        j.Hit = false;
                        j.ToTree = false;
                        j.OnTree = false;
                        j.Mode = M.Leap;
                        j.Since = 0f;
                        try
                        {
                            s.agent.enabled = false;
                        }
                        catch (Exception) { }
                        Plugin.Log.LogInfo("Jumping spider: leaps (" + Vector3.Distance(from, to).ToString("0.0") + " m).");
                    }
                    break;
                }
                case M.Leap:
                {
                    float k = Mathf.Clamp01(j.Since / j.Dur);
                    float len = Vector3.Distance(j.From, j.To);
                    // The arc rises 1 m plus 8 % of the leap's length; a 7 m leap peaks 1.56 m up.
                    Vector3 pos = Vector3.Lerp(j.From, j.To, k) + Vector3.up * Mathf.Sin(Mathf.PI * k) * (1f + 0.08f * len);
                    Vector3 dir = j.To - j.From;
                    dir.y = 0f;
                    if (dir.sqrMagnitude > 0.01f)
                    {
                        s.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                    }
                    s.transform.position = pos;
                    s.meshContainerPosition = pos;
                    s.meshContainerTarget = pos;
                    s.spiderSpeed = 80f;
                    Face(s, j.To);
                    if (!j.Hit)
                    {
                        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                        {
                            if (p == null || !p.isPlayerControlled || p.isPlayerDead || Cocoon.IsCocooned(p)) { continue; }
                            // Every living, uncocooned player is checked, not just the target. The
                            // first one within 1.5 m of a point 0.9 m above their feet is bitten,
                            // once per leap.
                            if ((p.transform.position + Vector3.up * 0.9f - pos).magnitude < 1.5f)
                            {
                                j.Hit = true;
                                lastBiteAt = Time.time;
                                j.Hunger = Mathf.Max(0f, j.Hunger - 10f);
                                Bite(s, p);
                                break;
                            }
                        }
                    }
                    // A hop ends on the trunk, and it clings there at the trunk record chosen when
                    // the hop began.
                    if (k >= 1f && j.ToTree)
                    {
                        j.ToTree = false;
                        Cling(s, j, j.To - j.ToN * 0.12f, j.ToN, j.ToC, j.ToTC, j.ToTR);
                        LookOverride(s, false);
                        // On the trunk it resumes stalking only when the cooldown is over and a
                        // player is within 42 m; it waits 1.2 s before it may hop again.
                        j.Mode = j.Cool <= 0f && tgt != null && best < TriggerRange ? M.Stalk : M.Hide;
                        j.Since = 0f;
                        j.Unseen = 0f;
                        j.HopAt = Time.time + 1.2f;
                        Plugin.Dbg("Jumping spider: lands on a trunk at " + j.ClingPos.ToString("F1") + " ("
                            + Flat(j.ClingPos, j.TreeC).ToString("0.00") + " m from the trunk axis).");
                    }
                    else if (k >= 1f)
                    {
                        Vector3 land = j.To;
                        // A ground landing snaps to the nav mesh within 4 m; hit or miss, it then
                        // runs for cover.
                        if (NavMesh.SamplePosition(j.To, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                        {
                            land = hit.position;
                        }
                        try
                        {
                            s.agent.enabled = true;
                            s.agent.Warp(land);
                        }
                        catch (Exception)
                        {
                            s.transform.position = land;
                        }
                        s.meshContainerPosition = land;
                        s.meshContainerTarget = land;
                        LookOverride(s, false);
                        RunAway(s, j, tgt);
                        Plugin.Log.LogInfo("Jumping spider: landed" + (j.Hit ? " and bit." : ", missed.") + " Runs for cover.");
                    }
                    break;
                }
                case M.Retreat:
                {
                    // It runs at 6.5 m/s towards the spot chosen by RunAway.
                    Move(s, j, j.Dest, 6.5f);
                    if (Time.time - dbgAt > 1.5f)
                    {
                        dbgAt = Time.time;
                        Plugin.Dbg("Jumping spider: retreat pos=" + s.transform.position.ToString("F1") + " mesh=" + s.meshContainer.position.ToString("F1"));
                    }
                    // After 4 s the retreat ends once no player is near, the nearest is beyond 18
                    // m, or it is within 2 m of the spot. After 12 s it ends anyway.
                    if (j.Since > 4f && (tgt == null || best > 18f || Vector3.Distance(s.transform.position, j.Dest) < 2f))
                    {
                        EndRetreat(s, j);
                        break;
                    }
                    if (j.Since > 12f)
                    {
                        EndRetreat(s, j);
                    }
                    break;
                }
            }
            // Every frame on a trunk, outside a flight, the model is pinned back to its cling
            // point. While curious, stalking or rearing up, the head turns to a point 1 m above
            // the player.
            if (j.OnTree && j.Mode != M.Leap)
            {
                bool look = tgt != null && (j.Mode == M.Curious || j.Mode == M.Stalk || j.Mode == M.Tell);
                ClingHold(s, j, look, tgt != null ? tgt.transform.position + Vector3.up : Vector3.zero);
            }
        }

        // Damages the bitten player on the game that owns them, and plays the
        // spider's own hit on every game.
        private static void Bite(SandSpiderAI s, PlayerControllerB p)
        {
            int damage = Plugin.JumpingSpiderBite.Value;
            Plugin.Log.LogInfo("Jumping spider: bites " + p.playerUsername + " for " + damage + ".");
            try
            {
                PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
                // The victim is damaged here only when they are this game's own player; otherwise
                // the damage goes by message to the victim's client.
                if (p == me)
                {
                    if (damage > 0)
                    {
                        p.DamagePlayer(damage, true, true, CauseOfDeath.Mauling, 0, false, Vector3.zero);
                    }
                }
                else
                {
                    NetworkManager nm = NetworkManager.Singleton;
                    // The 8-byte buffer holds the 4-byte damage value.
                    using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
                    {
                        w.WriteValueSafe(damage);
                        nm.CustomMessagingManager.SendNamedMessage(BiteName, p.actualClientId, w, NetworkDelivery.ReliableSequenced);
                    }
                }
                s.HitPlayerServerRpc((int)p.playerClientId);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Jumping spider: the bite failed: " + e.Message);
            }
        }

        /// <summary>
        /// The private members are looked up once by name through Harmony's AccessTools; when a
        /// lookup returns null, callers skip the write or call.
        /// </summary>
        private static readonly FieldInfo FRot = AccessTools.Field(typeof(SandSpiderAI), "meshContainerTargetRotation");
        /// <summary>
        /// It starts in the past, so the first FindPrey refreshes the prey lists at once.
        /// </summary>
        private static float preyAt = -10f;
        private static readonly FieldInfo FOverride = AccessTools.Field(typeof(SandSpiderAI), "overrideSpiderLookRotation");
        private static readonly MethodInfo MLook = AccessTools.Method(typeof(SandSpiderAI), "SetSpiderLookAtPosition");

        /// <summary>
        /// One brain per spider, kept on the game that owns it. Since is the time in the current
        /// mode or hunt step. From, To and Dur describe the current flight. Hit marks a flight that
        /// has bitten or cannot bite. Cool is the cooldown Hide counts down.
        /// </summary>
        private class J
        {
            public M Mode;
            public float Since, Unseen, Cool;
            public Vector3 From, To, Dest;
            public float Dur;
            public bool Hit;
            public float NextPath;
            /// <summary>
            /// The pose last announced, so Announce is only called when it changes.
            /// </summary>
            public int Sent;
            // How long a curious spider watches before it decides.
            public float CurLen;
            /// <summary>
            /// OnTree is set while it clings to a trunk. ToTree marks a flight that ends on one.
            /// </summary>
            public bool OnTree;
            public bool ToTree;
            /// <summary>
            /// ClingPos and ClingN are where the spider clings and which way is out from the bark;
            /// TreeC is that tree's root. ToN and ToC hold the same for a hop's destination.
            /// </summary>
            public Vector3 ClingPos, ClingN, TreeC, ToN, ToC;
            /// <summary>
            /// The earliest time it may try another hop.
            /// </summary>
            public float HopAt;
            // The hunt for prey: 0 nothing, 1 going after it, 2 lining up, 3 leaping,
            // 4 landed, 5 walking to the kill, 6 eating.
            public int PS;
            public EnemyAI Prey;
            public bool PreyKilled;
            /// <summary>
            /// The time before which no new hunt may start.
            /// </summary>
            public float PreyCool;
            /// <summary>
            /// RePick is the next check for a better snake; PSStart is when the chase began, for
            /// the 25 s limit.
            /// </summary>
            public float RePick, PSStart;
            /// <summary>
            /// The trunk record for a hop's destination, sent to every game when it lands.
            /// </summary>
            public Vector3 ToTC;
            public float ToTR;
            public float Hunger;
            /// <summary>
            /// The tracked player's client id, minus one for none, with their last position and
            /// eased speed; PId, PLast and PVel do the same for prey.
            /// </summary>
            public int TId = -1;
            public Vector3 TLast, TVel;
            public int PId = -1;
            public Vector3 PLast, PVel;
        }

        /// <summary>
        /// A prey leap keeps whatever mode the spider had; only the hunt state tells it apart.
        /// </summary>
        private enum M { Hide = 0, Curious = 1, Stalk = 2, Tell = 3, Leap = 4, Retreat = 5 }
    }
}
