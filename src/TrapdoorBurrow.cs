/*
 * Builds and animates a burrow for each trapdoor spider. Tick is fed her current depth and makes a
 * burrow at her position through Create. Create raycasts the ground, copies materials from the
 * ground or the spider, and builds child objects from imported model parts or from meshes made in
 * code. TickAll then swings each burrow's hinged lid toward an angle derived from the last
 * recorded depth, and fills in burrows left shut too long. BySpider maps a spider to her current
 * burrow, while All holds every live burrow, including ones she has left behind. SendPlace and
 * OnPlace carry the owner's chosen spot to the other machines over a named Netcode message.
 */
using System;
using System.Collections.Generic;

using Unity.Collections;

using Unity.Netcode;

using UnityEngine;
using UnityEngine.Rendering;

namespace SpiderCocoon {
    /// <summary>
    ///  Each trapdoor spider's den: a hole in the ground ringed by a lip tinted to the ground under it, with silk at the mouth, trip lines running out over the floor and a hinged lid that opens as she comes up and closes a while after. Built from the model when it's there, in code otherwise. The owner's placement is sent to everyone else.
    /// </summary>
    internal static class TrapdoorBurrow {
        /// <summary>
        /// SendPlace writes under this message name and OnPlace reads what arrives under it, so
        /// both ends must use the same string.
        /// </summary>
        internal const string PlaceName = "HungToDry.TdBurrow";

        /// <summary>
        /// Each of these is made once by Plain or Silk and then shared by every burrow: blackMat
        /// colours the hole, lineMat the trip lines, and brownMat is the last fallback for the
        /// ground.
        /// </summary>
        static Material blackMat, silkMat, brownMat, lineMat;
        /// <summary>
        /// Set on the first Silk call, before the search runs, so the prefab is searched only once
        /// even when nothing is found.
        /// </summary>
        static bool silkSearched;
        /// <summary>
        /// Radius is the mean hole radius in metres, and the rim, lid and web sizes all scale from
        /// it. PartLayers and UvF hold state only while Create builds one burrow, and are reset at
        /// its end. TileMetres is the world length one texture repeat covers at tiling 1. lastUvOk
        /// feeds Create's log line.
        /// </summary>
        internal const float Radius = 1.05f; static Mesh webMesh; static bool webMeshSearched; static uint PartLayers; static System.Func<float, float, Vector2> UvF; const float TileMetres = 3.5f; static Material tunnelSilk, denseSilk; static bool lastUvOk;
        /// <summary>
        /// Fully open lid angle in degrees; it is more than 90, so an open lid leans back past
        /// upright.
        /// </summary>
        internal const float OpenAngle = 115f;
        /// <summary>
        /// A spider's current burrow, keyed by Unity instance id. When she rebuilds elsewhere her
        /// entry is replaced, and the old burrow stays only in All.
        /// </summary>
        static readonly Dictionary<int, B> BySpider = new Dictionary<int, B>();
        /// <summary>
        /// For remote spiders only: when each was first seen below ground, so Tick can hold off
        /// building for a moment.
        /// </summary>
        static readonly Dictionary<int, float> FirstSeen = new Dictionary<int, float>();
        /// <summary>
        /// Every burrow TickAll still animates. Ones no spider points to remain here until they
        /// fill in.
        /// </summary>
        static readonly List<B> All = new List<B>();
        /// <summary>
        /// One darkened copy per source ground material, so burrows on the same floor share a
        /// material instead of each making a new one.
        /// </summary>
        static readonly Dictionary<Material, Material> DeepCache = new Dictionary<Material, Material>();
        static readonly Dictionary<Material, Material> EarthCache = new Dictionary<Material, Material>();

        /// <summary>
        /// Per-burrow state. Pos is the ground hit point and Angle is the lid opening in degrees.
        /// Depth and LastTick are the last depth reported and when it came. SurfacedAt is -1 until
        /// she surfaces. Burst arms the dust puff. LidMid is the lid centre in the hinge's frame.
        /// PrevDepth and SinkUntil detect sinking, Pull and PullLeg track a lid being pulled shut,
        /// and Spider is her network id, 0 if unknown.
        /// </summary>
        internal class B { public GameObject Root; public Transform Lid; public Vector3 Pos; public float Angle, Depth, LastTick, BornAt; public float SurfacedAt = -1f; public bool Burst; public Vector3 LidMid; public float PrevDepth, SinkUntil; public bool Pull; public int PullLeg = -1; public ulong Spider; }

        /// <summary>
        /// Depths at which the lid starts to open and is fully open. For example, max 1.5 gives
        /// start = max(.2, min(1.45, 1.1)) = 1.1 and full = min(.45, .55) = .45, while max .3 gives
        /// start .25 and full .125.
        /// </summary>
        internal static void LidDepths(float max, out float start, out float full) {
            start = Mathf.Max(.2f, Mathf.Min(max - .05f, 1.1f));
            full = Mathf.Min(.45f, start * .5f);
        }

        /// <summary>The horizontal direction from the spider's lid hinge to the burrow mid.</summary>
        internal static bool AwayFromHinge(SandSpiderAI s, out Vector3 away) {
            // Leaves forward in away and returns false when she has no live burrow with a lid.
            away = Vector3.forward; if (s == null || !BySpider.TryGetValue(s.GetInstanceID(), out B b) || b == null || b.Root == null || b.Lid == null) return false;
            // The hinge is compared with the ground hit point at mid-burrow, flattened to the
            // horizontal. A gap under 0.1 m (square .01) gives no usable direction.
            Vector3 d = b.Pos - b.Lid.position; d.y = 0f; if (d.sqrMagnitude < .01f) return false; away = d.normalized; return true;
        }

        /// <summary>While her lid is being pulled, a point past the lid's far edge, in the lid's own frame, and whose burrow it is.</summary>
        internal static bool PullPoint(SandSpiderAI s, out Vector3 edge, out B burrow) {
            // Returns nothing unless the lid-follows setting is on.
            edge = Vector3.zero; burrow = null; if (s == null || !Plugin.TrapdoorLidFollows.Value) return false;
            if (!BySpider.TryGetValue(s.GetInstanceID(), out B b) || b == null || b.Root == null || b.Lid == null || !b.Pull) return false;
            // The lid centre in the hinge frame is pushed outward 1.8 times in x and z, keeping
            // its height, and then turned into world space. For the code-built lid, LidMid (0,
            // .02, 1.05) becomes (0, .02, 1.89).
            Vector3 lm = b.LidMid; edge = b.Lid.TransformPoint(new Vector3(lm.x * 1.8f, lm.y, lm.z * 1.8f)); burrow = b; return true;
        }

        /// <summary>
        /// Destroys every burrow whose root still exists and empties all three lookups, so the next
        /// burrow for any spider starts from nothing.
        /// </summary>
        internal static void PruneGone() {
            int n = 0;
            foreach (B b in All) { if (b != null && b.Root != null) { Destroy(b); n++; } }
            All.Clear(); BySpider.Clear(); FirstSeen.Clear();
            if (n > 0) Plugin.Dbg($"Round over: removed {n} trapdoor burrow(s).");
        }

        /// <summary>Destroys a burrow and the meshes made for it; the web mesh is the game's and stays.</summary>
        static void Destroy(B b) {
            // Each part's mesh was made for this burrow by Annulus, Strand, Lid or the model
            // builder, so it is destroyed with it; only the shared web mesh is skipped.
            if (b.Root != null)
                foreach (MeshFilter mf in b.Root.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != webMesh) UnityEngine.Object.Destroy(mf.sharedMesh);
            UnityEngine.Object.Destroy(b.Root);
        }

        /// <summary>
        /// Sends a spider's network id and the position her burrow was built for.
        /// </summary>
        static void SendPlace(ulong spider, Vector3 at) {
            try {
                NetworkManager nm = NetworkManager.Singleton;
                // Without a running NetworkManager and its messaging manager, nothing is sent and
                // nothing is logged.
                if (nm == null || nm.CustomMessagingManager == null || !nm.IsListening) return;
                // 32 bytes covers the 8-byte ulong id plus the 12-byte Vector3.
                using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp)) {
                    w.WriteValueSafe(in spider); w.WriteValueSafe(in at);
                    // A server sends to all clients. A client can only send to the server, whose
                    // OnPlace relays the message onward.
                    if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(PlaceName, w);
                    else nm.CustomMessagingManager.SendNamedMessage(PlaceName, NetworkManager.ServerClientId, w);
                }
            } catch (Exception ex) { Plugin.Log.LogWarning($"Trapdoor burrow message failed: {ex.Message}"); }
        }

        /// <summary>
        /// Receives a placement and rebuilds that spider's burrow at the sender's spot on this
        /// machine.
        /// </summary>
        internal static void OnPlace(ulong sender, FastBufferReader reader) {
            try {
                reader.ReadValueSafe(out ulong spider); reader.ReadValueSafe(out Vector3 at);
                NetworkManager nm = NetworkManager.Singleton;
                // On the server, a message from any sender other than id 0 is relayed to all
                // clients, and handling stops there.
                if (nm != null && nm.IsServer && sender != 0) {
                    SendPlace(spider, at);
                    return;
                }
                // Ids that are not a spawned object here are dropped quietly.
                if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(spider, out NetworkObject no) || no == null) return;
                // The owner built her burrow locally in Tick, so her own messages are ignored.
                SandSpiderAI s = no.GetComponentInChildren<SandSpiderAI>(); if (s == null || s.IsOwner) return;
                // Both of the spider's server-position fields are set to the owner's spot, so this
                // copy of her is moved to where the burrow goes.
                s.serverPosition = at;
                s.meshContainerServerPosition = at;
                int k = s.GetInstanceID();
                if (BySpider.TryGetValue(k, out B placedB) && placedB != null && placedB.Root != null) {
                    // An existing burrow within 0.25 m horizontally is kept, so repeated messages
                    // for the same spot don't rebuild it.
                    if (new Vector2(placedB.Pos.x - at.x, placedB.Pos.z - at.z).magnitude < .25f) return;
                    Destroy(placedB);
                    // Also removed from All, so TickAll won't go on updating a destroyed burrow.
                    TrapdoorBurrow.All.Remove(placedB);
                    Plugin.Log.LogInfo("Trapdoor burrow: moved this game's burrow to where the spider's owner has it.");
                }
                B nb = Create(s, at);
                // Depth is seeded from the spider's current depth and LastTick is set to now, so
                // TickAll doesn't treat the new lid as stale (idle for more than .5 s) and close
                // it.
                if (nb != null) { BySpider[k] = nb; nb.Depth = Trapdoor.DepthOf(s); nb.LastTick = Time.time; }
            } catch (Exception ex) { Plugin.Log.LogError($"Trapdoor burrow message read failed: {ex}"); }
        }

        /// <summary>A strand from the hole's rim out over the web: four verts, the far end drooping.</summary>
        static Mesh Strand(float a, float r0, float r1, float width) {
            // The angle a is measured in the xz plane from +x. For a = 0 the strand runs along +x.
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // Half the width on each side of the strand's line. The far end uses .35 of this, so
            // the strand tapers.
            Vector3 side = new Vector3(-dir.z, 0f, dir.x) * (width * .5f);
            // The near end sits 3.5 cm above the burrow's plane over the rim and the far end 2 cm
            // below it, which gives the droop.
            Vector3 p0 = dir * r0 + Vector3.up * .035f;
            Vector3 p1 = dir * r1 + Vector3.up * -.02f;
            Mesh m = new Mesh();
            m.vertices = new[] { p0 - side, p0 + side, p1 - side * .35f, p1 + side * .35f };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // Two triangles make the quad: 0-2-1 and 1-2-3.
            m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            // FixUp runs on fresh normals and recomputes them if it flips the winding, so bounds
            // are taken last.
            m.RecalculateNormals(); FixUp(m); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Called each frame with her depth. For a local spider it builds or moves the burrow; for
        /// a remote one it builds only after a delay. It records the depth that TickAll animates
        /// from.
        /// </summary>
        internal static void Tick(SandSpiderAI s, float depth, bool remote = false, bool mayMove = true) {
            try {
                if (s == null) return;
                int k = s.GetInstanceID();
                BySpider.TryGetValue(k, out B b);
                // If the root was destroyed, for example by filling in, the mapping is dropped so
                // a new burrow can be built.
                if (b != null && b.Root == null) { BySpider.Remove(k); b = null; }
                // Only the first moment below ground is stored; surfacing clears it on the next
                // line.
                if (remote && depth > .01f && !FirstSeen.ContainsKey(k)) FirstSeen[k] = Time.time;
                if (remote && depth <= .01f) FirstSeen.Remove(k);
                // Local spiders never wait. A remote one must have been underground for more than
                // 2 s: first seen at 10.0, she qualifies from 10.0 + 2 onward.
                bool waited = !remote || (FirstSeen.TryGetValue(k, out var t0) && Time.time - t0 > 2f);
                // A remote spider must also be deeper than 0.5 m, a local one only 1 cm. An
                // existing burrow skips the wait.
                if (depth > (remote ? .5f : .01f) && (b != null || waited)) {
                    Vector3 p = s.transform.position;
                    // Only a local spider allowed to move gets a new burrow after drifting more
                    // than 2 m horizontally. The old one stays in All and fills in later.
                    if (b == null || !remote && mayMove && new Vector2(b.Pos.x - p.x, b.Pos.z - p.z).magnitude > 2f) {
                        b = Create(s, p);
                        // Create returns null when no ground is found, so nothing is recorded and
                        // the next tick tries again.
                        if (b == null) return;
                        BySpider[k] = b;
                    }
                }
                if (b == null) return;
                // A negative depth is stored as 0, which TickAll reads as surfaced.
                b.Depth = Mathf.Max(0f, depth);
                b.LastTick = Time.time;
            } catch (Exception ex) { Plugin.Log.LogWarning($"Trapdoor burrow tick failed: {ex.Message}"); }
        }

        /// <summary>
        /// Runs every burrow one step. It picks a target angle from depth, moves the lid toward it
        /// at a chosen speed, and removes burrows that have filled in.
        /// </summary>
        internal static void TickAll() {
            if (All.Count == 0) return;
            var dt = Time.deltaTime;
            float depthSetting = Plugin.TrapdoorDepth.Value;
            // The loop runs backwards so RemoveAt(i) doesn't skip the next burrow.
            for (int i = All.Count - 1; i >= 0; i--) {
                var b = All[i];
                try {
                    if (b.Root == null) { All.RemoveAt(i); continue; }
                    // A burrow with no Tick for more than 0.5 s is treated as depth 0, so its lid
                    // behaves as if she surfaced.
                    float d = Time.time - b.LastTick > .5f ? 0f : b.Depth;
                    bool heldP = b.Spider != 0 && MaskCorpse.LidHeld(b.Spider);
                    // downP means within 5 cm of the configured depth. upP covers anything below 1
                    // cm short of that.
                    bool downP = d >= depthSetting - .05f;
                    bool upP = d > .01f && !downP;
                    float target;
                    float speed;
                    if (Plugin.TrapdoorLidFollows.Value) {
                        LidDepths(depthSetting, out float start, out float full);
                        // Any rise in depth of more than 0.5 mm marks her as sinking for the next
                        // 0.3 s.
                        if (d > b.PrevDepth + 5e-4f && d > .01f) b.SinkUntil = Time.time + .3f;
                        b.PrevDepth = d;
                        bool sinking = Time.time < b.SinkUntil;
                        // Reaching full depth re-arms the dust puff for the next opening.
                        if (downP) { b.SurfacedAt = -1f; b.Burst = true; }
                        if (d > .01f) {
                            b.SurfacedAt = -1f;
                            // While the lid is held, dn is capped at full, which keeps the lid
                            // fully open. Otherwise the offset returned for her is taken off the
                            // depth first.
                            float dn = heldP ? Mathf.Min(d, full) : Mathf.Max(0f, d - (b.Spider != 0 ? MaskCorpse.LidOffset(b.Spider, depthSetting, start) : 0f));
                            // The lid opens from shut at dn = start to fully open at dn = full.
                            // With start 1.1, full .45 and dn .775, f = .325 / .65 = .5;
                            // SmoothStep gives .5, so the target is 57.5 degrees.
                            float f = Mathf.Clamp01((start - dn) / Mathf.Max(.05f, start - full));
                            target = OpenAngle * Mathf.SmoothStep(0f, 1f, f);
                        }
                        else { if (b.SurfacedAt < 0f) b.SurfacedAt = Time.time; target = (Time.time - b.SurfacedAt < 3f) ? OpenAngle : 0f; }
                        bool corpseOpen = b.Spider != 0 && MaskCorpse.LidOffset(b.Spider, depthSetting, start) > 0f;
                        // Pulling happens only while she sinks, or while the offset is positive.
                        // The lid must be between 1 and 80 degrees open, and with the offset case
                        // she must also be within 0.45 m of full depth.
                        bool pull = (sinking | corpseOpen) && d > .01f && b.Angle > 1f && b.Angle < 80f && (!corpseOpen || d >= depthSetting - .45f);
                        // PullLeg goes back to -1 as soon as the pull ends.
                        if (!pull && b.Pull) b.PullLeg = -1;
                        b.Pull = pull;
                        // Opening runs at 700 degrees/s on an armed burst toward a target past 40
                        // degrees, otherwise at 300. Closing runs at 220 while pulled, otherwise
                        // at 300.
                        speed = target > b.Angle ? (b.Burst && target > 40f ? 700f : 300f) : (pull ? 220f : 300f);
                        // The puff fires once, as the lid starts opening from under 5 degrees, and
                        // disarms Burst.
                        if (target > b.Angle && b.Angle < 5f && b.Burst && target > 40f) { Trapdoor.Puff(b.Pos); b.Burst = false; }
                    }
                    else {
                        b.Pull = false;
                        // Without lid-follow the lid is either shut or open: shut at full depth,
                        // open while she is partway up, and held open 3 s after she surfaces.
                        if (downP) { target = 0f; b.SurfacedAt = -1f; b.Burst = true; }
                        else if (upP) { target = OpenAngle; b.SurfacedAt = -1f; }
                        else { if (b.SurfacedAt < 0f) b.SurfacedAt = Time.time; target = (Time.time - b.SurfacedAt < 3f) ? OpenAngle : 0f; }
                        if (target > b.Angle && b.Angle < 5f && b.Burst) { Trapdoor.Puff(b.Pos); b.Burst = false; }
                        // Closing at 160 degrees/s takes about 0.7 s from 115 degrees; opening at
                        // 700 takes about 0.16 s.
                        speed = target > b.Angle ? 700f : 160f;
                    }
                    // Speed is in degrees per second, so each step moves by speed times the frame
                    // time.
                    b.Angle = Mathf.MoveTowards(b.Angle, target, speed * dt);
                    // The lid extends along +z from the hinge, so a negative x rotation lifts its
                    // far side.
                    if (b.Lid != null) b.Lid.localRotation = Quaternion.Euler(-b.Angle, 0f, 0f);
                    bool owned = false;
                    // Linear search: a burrow its spider still maps to counts as owned.
                    foreach (B o in BySpider.Values) { if (o == b) { owned = true; break; } }
                    // A shut burrow nobody has used for a while fills in; one its spider still has waits longer.
                    if (b.SurfacedAt > 0f && b.Angle < .5f && Time.time - b.SurfacedAt > (owned ? 60f : 30f) && Time.time - b.BornAt > 10f) {
                        // For example, an owned burrow that surfaced at 100 s and is shut is
                        // removed after 160 s; a left-behind one is removed after 130 s.
                        Destroy(b);
                        All.RemoveAt(i);
                        Plugin.Dbg("Trapdoor burrow at " + b.Pos.ToString("F1") + " filled in (the spider moved on).");
                    }
                } catch (Exception ex) { All.RemoveAt(i); Plugin.Log.LogWarning($"Trapdoor burrow update failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Builds one burrow under the given position and adds it to All. It returns null when no
        /// ground is found, and the owner also broadcasts the spot.
        /// </summary>
        static B Create(SandSpiderAI s, Vector3 at) {
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // The ray starts 3 m above and reaches 10 m down, ignoring triggers, so it finds
            // ground up to 7 m below the spider.
            if (!Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 10f, mask, QueryTriggerInteraction.Ignore)) {
                Plugin.Log.LogWarning("Trapdoor burrow: no ground found under the spider at " + at.ToString("F1") + ".");
                return null;
            }
            // The seed comes from the hit position rounded to 10 cm, so machines building at the
            // same spot get the same yaw, rim wobble and trip lines. For example, x 1.23 rounds to
            // 12 and is multiplied by 73856093; int overflow wraps.
            System.Random rnd = new System.Random(Mathf.RoundToInt(hit.point.x * 10f) * 73856093 ^ Mathf.RoundToInt(hit.point.z * 10f) * 19349663);
            // Steeper than 60 degrees from flat (normal.y .5), the burrow is laid on world up
            // instead.
            Vector3 up = hit.normal.y > .5f ? hit.normal : Vector3.up;
            // How far the ground around the rim rises above the hit, so the lip sits on it.
            float lift = 0f;
            // Eight rays, 45 degrees apart, at 1.155 m (1.1 times Radius) measure how high the
            // ground stands along up.
            for (int i = 0; i < 8; i++) {
                float a = i * Mathf.PI / 4f;
                if (Physics.Raycast(hit.point + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.155f + Vector3.up * 2f, Vector3.down, out RaycastHit h2, 4f, mask, QueryTriggerInteraction.Ignore))
                    lift = Mathf.Max(lift, Vector3.Dot(h2.point - hit.point, up));
            }
            // A rise over 0.25 m is capped, so a nearby wall or step can't lift the burrow far.
            lift = Mathf.Min(lift, .25f);
            Material earth = Earth(GroundMaterial(hit, s));
            Renderer groundR = hit.collider != null ? (hit.collider.GetComponent<Renderer>() ?? hit.collider.GetComponentInParent<Renderer>()) : null;
            // Parts take the ground renderer's rendering layers, so they are lit like the floor; 0
            // means they keep the default.
            PartLayers = groundR != null ? groundR.renderingLayerMask : 0u;
            Material black = Plain(s, ref blackMat, new Color(.015f, .012f, .01f));
            Material silk = Silk(s);
            GameObject root = new GameObject("HungToDry_TrapdoorBurrow");
            // The root sits 3 cm above the highest rim sample.
            root.transform.position = hit.point + up * (lift + .03f);
            // First tilted onto the ground normal, then given a random yaw about it.
            root.transform.rotation = Quaternion.FromToRotation(Vector3.up, up) * Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f);
            // From here to the reset below, UV() lays textures by world position at the ground's
            // tiling, so the lip and lid continue the floor.
            UvF = Planar(earth, root.transform);
            float ph1 = (float)rnd.NextDouble() * 6.28f;
            float ph2 = (float)rnd.NextDouble() * 6.28f;
            // The rim wobbles between 0.92 and 1.08 of Radius: two sines of 3 and 7 lobes with
            // seeded phases.
            System.Func<float, float> rim = a => Radius * (1f + .05f * Mathf.Sin(3f * a + ph1) + .03f * Mathf.Sin(7f * a + ph2));
            bool useModel = Plugin.TrapdoorBurrowModel.Value && BurrowModel.Ready();
            // A black disc out to 0.97 of the rim, 1.2 cm up, covers the opening.
            Part(root.transform, "Hole", Annulus(rim, 0f, .97f, .012f, .012f, false), black, false);
            if (useModel) {
                Part(root.transform, "Rim", BurrowModel.Build("Burrow_Rim", p => {
                    float r = new Vector2(p.x, p.z).magnitude / Radius;
                    // Normalised radius r runs the drop from 0 at r .97 to the full lift at r 1.4.
                    // For example, r 1.185 drops by half the lift, so the rim's outer edge meets
                    // the ground below it.
                    return new Vector3(p.x, p.y - lift * Mathf.Clamp01((r - .97f) / .43f), p.z);
                }, p => UV(p.x, p.z)), earth, true);
            }
            else Part(root.transform, "Lip", Annulus(rim, .97f, 1.4f, .03f, -.08f - lift, false), earth, true);
            // A thin silk band over the rim edge, from .975 to 1.025, sits just above the lip.
            Part(root.transform, "Silk", Annulus(rim, .975f, 1.025f, .036f, .034f, false), silk, false);
            Material line = Plain(s, ref lineMat, new Color(.6f, .58f, .53f));
            float reach = Plugin.TrapdoorReachMeters.Value;
            for (int i = 0; i < 7; i++) {
                // Seven strands, one per seventh of the circle, each pushed up to .8 of a slot
                // further on.
                float a = (i + (float)rnd.NextDouble() * .8f) * Mathf.PI * 2f / 7f;
                float len = reach * (.75f + (float)rnd.NextDouble() * .25f);
                // Each runs 75 to 100 percent of the configured reach, and never less than 0.6 m
                // beyond the rim.
                Part(root.transform, "TripLine", Strand(a, rim(a), Mathf.Max(len, rim(a) + .6f), .012f), line, false);
            }
            GameObject hinge = new GameObject("LidHinge");
            hinge.transform.SetParent(root.transform, false);
            if (useModel) {
                // The model supplies the hinge point. The lid is moved back by the same amount, so
                // it sits where modelled while rotating about that point.
                Vector3 hp = BurrowModel.Hinge();
                hinge.transform.localPosition = hp;
                GameObject lid = Part(hinge.transform, "Lid", BurrowModel.Build("Burrow_Lid", null, p => UV(p.x, p.z)), earth, true);
                lid.transform.localPosition = -hp;
                Renderer lr = lid.GetComponent<Renderer>();
                if (lr != null) {
                    // Every sub-mesh of the model lid gets the earth material.
                    Material[] mats = new Material[BurrowModel.SubCount("Burrow_Lid")];
                    for (int i = 0; i < mats.Length; i++) mats[i] = earth;
                    lr.sharedMaterials = mats;
                    // The lid's underside silk is built facing down, 6 mm below the lid's origin.
                    Part(lid.transform, "LidSilk", Annulus(rim, 0f, .95f, -.006f, -.006f, true), silk, false);
                    if (Plugin.TrapdoorBurrowWebs.Value) {
                        Mesh wm = WebMesh(s);
                        if (wm != null && silk != null) {
                            // Three webs hang under the lid at seeded rolls: one central at 0.95 m
                            // wide and two smaller off-centre.
                            Web(lid.transform, wm, silk, new Vector3(0f, -.03f, 0f), Vector3.down, .95f, rnd.Next(360));
                            Web(lid.transform, wm, silk, new Vector3(.55f, -.03f, .25f), Vector3.down, .6f, rnd.Next(360));
                            Web(lid.transform, wm, silk, new Vector3(-.5f, -.03f, -.3f), Vector3.down, .55f, rnd.Next(360));
                        }
                    }
                }
                Material deep = Deep(earth);
                // Cylindrical wall mapping: u is the angle times Radius, which is arc length at
                // the rim, and v is height, both in tile lengths.
                System.Func<Vector3, Vector2> wallUv = p => new Vector2(Mathf.Atan2(p.z, p.x) * Radius / TileMetres, p.y / TileMetres);
                if (BurrowModel.Has("Burrow_Tunnel")) Part(root.transform, "Tunnel", BurrowModel.Build("Burrow_Tunnel", null, wallUv), deep, false);
                if (BurrowModel.Has("Burrow_Silk")) {
                    Mesh sm = BurrowModel.Build("Burrow_Silk", null, wallUv);
                    Part(root.transform, "TunnelSilk", sm, DenseSilk(earth), false);
                    // The same silk mesh is drawn three times: solid at full size, then web layers
                    // shrunk to 88 and 79 percent across, the last also turned 37 degrees. The
                    // layers sit inside one another.
                    Part(root.transform, "TunnelSilkWeb", sm, TunnelSilk(silk), false).transform.localScale = new Vector3(.88f, 1f, .88f);
                    GameObject web2 = Part(root.transform, "TunnelSilkWeb2", sm, TunnelSilk(silk), false);
                    web2.transform.localScale = new Vector3(.79f, .97f, .79f);
                    web2.transform.localRotation = Quaternion.Euler(0f, 37f, 0f);
                }
                // The names are copied into a new list before building, and each root piece gets
                // the dark wall material.
                foreach (string name in new List<string>(BurrowModel.Names("Burrow_Root")))
                    Part(root.transform, name, BurrowModel.Build(name, null, wallUv), deep, false);
                if (Plugin.TrapdoorBurrowWebs.Value) TunnelWebs(root.transform, s, silk, rnd);
            }
            else {
                // The code hinge sits on the rim's far side at -Radius in z, 2 cm up. The lid is
                // pushed +Radius back, so its centre lies over the hole.
                hinge.transform.localPosition = new Vector3(0f, .02f, -Radius);
                GameObject lid = Part(hinge.transform, "Lid", Lid(rim, .045f, .02f), earth, true);
                lid.transform.localPosition = new Vector3(0f, 0f, Radius);
                Renderer lr = lid.GetComponent<Renderer>();
                // One earth material for each of the code lid's two sub-meshes.
                if (lr != null) lr.sharedMaterials = new[] { earth, earth };
                Part(lid.transform, "LidSilk", Annulus(rim, 0f, .95f, -.006f, -.006f, true), silk, false);
            }
            // Cleared so later meshes, such as ones built outside Create, fall back to plain local
            // coordinates in UV().
            UvF = null;
            PartLayers = 0u;
            // The lid centre seen from the hinge, with its height forced to 2 cm; PullPoint scales
            // it outward.
            Vector3 mid = useModel ? -BurrowModel.Hinge() : new Vector3(0f, 0f, Radius);
            B nb = new B { Root = root, Lid = hinge.transform, Pos = hit.point, BornAt = Time.time, LastTick = Time.time, Burst = false, LidMid = new Vector3(mid.x, .02f, mid.z), Spider = s != null ? s.NetworkObjectId : 0UL };
            All.Add(nb);
            // Only the owner broadcasts, and she sends the spider's own position, not the hit
            // point, so each receiver raycasts for itself.
            if (s.IsOwner && s.NetworkObject != null) SendPlace(s.NetworkObjectId, at);
            Plugin.Log.LogInfo("Trapdoor burrow made at " + hit.point.ToString("F1") + (useModel ? " from the model" : " in code") + " (lid: " + (earth != null ? earth.name : "none") + ", silk: " + (silk != null ? silk.name : "none") + ", ground: " + (hit.collider != null ? hit.collider.name : "?") + ", texture laid flat: " + lastUvOk.ToString() + ").");
            return nb;
        }

        /// <summary>
        /// Finds the web prefab's mesh once: first from a MeshFilter, then from a
        /// SkinnedMeshRenderer. If both fail it logs the prefab's components, and the result is
        /// kept even when null.
        /// </summary>
        static Mesh WebMesh(SandSpiderAI s) {
            if (!webMeshSearched) {
                webMeshSearched = true;
                try {
                    GameObject prefab = s != null ? s.webTrapPrefab : null;
                    MeshFilter mf = prefab != null ? prefab.GetComponentInChildren<MeshFilter>(true) : null;
                    if (mf != null && mf.sharedMesh != null) webMesh = mf.sharedMesh;
                    if (webMesh == null && prefab != null) {
                        SkinnedMeshRenderer sr = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
                        if (sr != null && sr.sharedMesh != null) webMesh = sr.sharedMesh;
                    }
                    if (webMesh == null && prefab != null) {
                        string parts = "";
                        foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
                            if (c != null) parts = parts + c.gameObject.name + ":" + c.GetType().Name + " ";
                        Plugin.Log.LogInfo("Trapdoor burrow: the web prefab holds " + parts);
                    }
                } catch (Exception) { }
                Plugin.Log.LogInfo("Trapdoor burrow: web mesh " + (webMesh != null ? "'" + webMesh.name + "' size " + webMesh.bounds.size.ToString("F2") : "not found, no webs inside the burrow"));
            }
            return webMesh;
        }

        /// <summary>A web laid flat at <paramref name="pos"/>, its thinnest axis along <paramref name="normal"/>, seen from both sides.</summary>
        static void Web(Transform parent, Mesh m, Material mat, Vector3 pos, Vector3 normal, float diameter, float roll) {
            // The thinnest bounds axis is taken as the web's flat face.
            Vector3 size = m.bounds.size;
            Vector3 flat = size.x <= size.y && size.x <= size.z ? Vector3.right : size.y <= size.z ? Vector3.up : Vector3.forward;
            float big = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            if (big < .001f) return;
            // Scale so the web's largest dimension equals diameter. For example, size (2, .1, 2)
            // with diameter .95 gives flat = up and scale .475.
            float scale = diameter / big;
            for (int side = 0; side < 2; side++) {
                GameObject go = Part(parent, "BurrowWeb", m, mat, false);
                Vector3 face = side == 0 ? normal : -normal;
                // The thin axis is turned onto the facing direction, then rolled about the normal.
                // The second copy faces the opposite way, so both sides show.
                Quaternion rot = Quaternion.AngleAxis(roll, normal) * Quaternion.FromToRotation(flat, face);
                go.transform.localRotation = rot;
                go.transform.localScale = Vector3.one * scale;
                // The scaled, rotated mesh centre is taken off so the web centres on pos. The back
                // copy sits 4 mm along the normal to keep the two from overlapping.
                go.transform.localPosition = pos - rot * (m.bounds.center * scale) + normal * (side == 0 ? 0f : .004f);
            }
        }

        /// <summary>
        /// Hangs eight webs down the tunnel wall, facing the axis, at seeded angles.
        /// </summary>
        static void TunnelWebs(Transform root, SandSpiderAI s, Material silk, System.Random rnd) {
            Mesh wm = WebMesh(s);
            if (wm == null || silk == null) return;
            // Depths in metres below the root. Their order is mixed, so neighbours in the
            // golden-angle spiral aren't at neighbouring depths.
            float[] depths = { .35f, .8f, 1.2f, 1.6f, 2f, 2.45f, 1f, 1.8f };
            float start = (float)rnd.NextDouble() * 360f;
            for (int i = 0; i < depths.Length; i++) {
                float y = depths[i];
                float widen;
                // Tunnel widening by depth: .97 near the top, a smoothstep from .97 to 1.7 between
                // .45 and 1.25 m, then a slow narrowing past 2.2 m. For example, y .85 gives t .5
                // and widen 1.335; y 2.45 gives 1.675.
                if (y < .45f) widen = .97f;
                else if (y < 1.25f) { float t = (y - .45f) / .8f; t = t * t * (3f - 2f * t); widen = .97f + .73f * t; }
                else widen = 1.7f - .1f * Mathf.Max(0f, y - 2.2f);
                // Webs sit at 64 percent of the widened radius, so they hang inside the wall. For
                // example, widen 1.335 gives about .90 m.
                float r = Radius * widen * .64f;
                // Successive webs turn 137.5 degrees, which spreads them evenly round the wall.
                float a = (start + i * 137.5f) * Mathf.Deg2Rad;
                Vector3 pos = new Vector3(Mathf.Cos(a) * r, -y, Mathf.Sin(a) * r);
                Vector3 inward = new Vector3(-Mathf.Cos(a), 0f, -Mathf.Sin(a));
                // Webs near the mouth are 0.7 m wide; deeper ones are 1 to 1.25 m.
                Web(root, wm, silk, pos, inward, y < .45f ? .7f : 1f + .25f * (float)rnd.NextDouble(), rnd.Next(360));
            }
        }

        /// <summary>
        /// Adds one child with its own mesh and material. It casts shadows only when asked, and
        /// takes the ground's rendering layers while Create has them set.
        /// </summary>
        static GameObject Part(Transform parent, string name, Mesh mesh, Material mat, bool shadows) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            if (PartLayers != 0u) mr.renderingLayerMask = PartLayers;
            return go;
        }

        static Vector2 UV(float x, float z) {
            // Without a planar function the coordinates are local x and z scaled by .6.
            if (UvF == null) return new Vector2(x, z) * .6f;
            return UvF(x, z);
        }

        /// <summary>World-planar texture coordinates at the ground material's tiling.</summary>
        static System.Func<float, float, Vector2> Planar(Material m, Transform root) {
            // Tiling comes from the HDRP base colour map if the material has one, otherwise from
            // _MainTex, otherwise 1.
            Vector2 til = Vector2.one;
            try {
                if (m != null && m.HasProperty("_BaseColorMap")) til = m.GetTextureScale("_BaseColorMap");
                else if (m != null && m.HasProperty("_MainTex")) til = m.GetTextureScale("_MainTex");
            } catch (Exception) { }
            // A near-zero tiling is replaced by 1, which avoids dividing by zero below.
            if (Mathf.Abs(til.x) < .0001f) til.x = 1f;
            if (Mathf.Abs(til.y) < .0001f) til.y = 1f;
            lastUvOk = true;
            return (x, z) => {
                Vector3 w = root.TransformPoint(new Vector3(x, 0f, z));
                // World x and z are divided by TileMetres times the tiling. For example, w.x 7
                // with tiling 2 gives u 1.
                return new Vector2(w.x / (TileMetres * til.x), w.z / (TileMetres * til.y));
            };
        }

        /// <summary>
        /// A ring between inner and outer fractions of the wobbly rim radius. Heights at the inner
        /// and outer edges are set separately, and it can be built facing down.
        /// </summary>
        static Mesh Annulus(System.Func<float, float> rad, float inner, float outer, float yIn, float yOut, bool facingDown = false) {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            // 41 angle steps: the last repeats the first angle, giving its own vertices to close
            // the ring.
            for (int i = 0; i <= 40; i++) {
                float a = i * Mathf.PI * 2f / 40f;
                float r = rad(a);
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                Vector3 pi = new Vector3(cos * r * inner, yIn, sin * r * inner);
                Vector3 po = new Vector3(cos * r * outer, yOut, sin * r * outer);
                verts.Add(pi); verts.Add(po);
                uvs.Add(UV(pi.x, pi.z)); uvs.Add(UV(po.x, po.z));
                // Each of the 40 segments is a quad of two triangles joining this pair to the
                // next.
                if (i < 40) { int v = i * 2; tris.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3 }); }
            }
            Mesh m = new Mesh();
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            FixUp(m);
            // FixUp has already made the ring face up, so swapping two indices per triangle makes
            // it face down.
            if (facingDown) {
                int[] t = m.triangles;
                for (int i = 0; i < t.Length; i += 3) { int x = t[i]; t[i] = t[i + 1]; t[i + 1] = x; }
                m.triangles = t;
                m.RecalculateNormals();
            }
            m.RecalculateBounds();
            return m;
        }

        /// <summary>The code-built lid: a domed top and its edge in sub-mesh 0, the flat underside in sub-mesh 1.</summary>
        static Mesh Lid(System.Func<float, float> rad, float thick, float dome) {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> top = new List<int>();
            List<int> under = new List<int>();
            // The dome tip, at the lid thickness plus the dome height, is vertex 0. The top rim
            // ring follows at 1 to 41.
            verts.Add(new Vector3(0f, thick + dome, 0f));
            uvs.Add(UV(0f, 0f));
            for (int i = 0; i <= 40; i++) {
                float a = i * Mathf.PI * 2f / 40f;
                float r = rad(a);
                Vector3 p = new Vector3(Mathf.Cos(a) * r, thick, Mathf.Sin(a) * r);
                verts.Add(p); uvs.Add(UV(p.x, p.z));
            }
            // A fan from the tip to each pair of neighbouring rim vertices.
            for (int i = 0; i < 40; i++) top.AddRange(new[] { 0, 2 + i, 1 + i });
            int edge = verts.Count;
            for (int i = 0; i <= 40; i++) {
                float a = i * Mathf.PI * 2f / 40f;
                float r = rad(a);
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                verts.Add(new Vector3(cos * r, thick, sin * r));
                // The edge band runs from the top rim down to 97 percent of the radius at height
                // 0. Its u wraps once round the lid.
                verts.Add(new Vector3(cos * r * .97f, 0f, sin * r * .97f));
                uvs.Add(new Vector2(i / 40f, 1f));
                uvs.Add(new Vector2(i / 40f, 0f));
            }
            for (int i = 0; i < 40; i++) { int v = edge + i * 2; top.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3 }); }
            int bottom = verts.Count;
            // The centre of the flat underside. Its ring of 97 percent of the radius follows.
            verts.Add(Vector3.zero);
            uvs.Add(UV(0f, 0f));
            for (int i = 0; i <= 40; i++) {
                float a = i * Mathf.PI * 2f / 40f;
                float r = rad(a) * .97f;
                Vector3 p = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                verts.Add(p); uvs.Add(UV(p.x, p.z));
            }
            // The underside fan goes into sub-mesh 1, so it can take its own material slot.
            for (int i = 0; i < 40; i++) under.AddRange(new[] { bottom, bottom + 1 + i, bottom + 2 + i });
            Mesh m = new Mesh { subMeshCount = 2 };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(top, 0);
            m.SetTriangles(under, 1);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Flips the winding if the mesh came out facing down.</summary>
        static void FixUp(Mesh m) {
            Vector3[] n = m.normals;
            // Only the first normal is checked. An empty mesh, or one whose first normal points up
            // or sideways, is left as is.
            if (n.Length == 0 || n[0].y >= 0f) return;
            int[] t = m.triangles;
            for (int i = 0; i < t.Length; i += 3) { int x = t[i]; t[i] = t[i + 1]; t[i + 1] = x; }
            m.triangles = t;
            m.RecalculateNormals();
        }

        /// <summary>
        /// The same test Create uses to choose the model over meshes made in code.
        /// </summary>
        internal static bool ModelInUse => Plugin.TrapdoorBurrowModel.Value && BurrowModel.Ready();

        /// <summary>A darker, matte copy of the ground for the tunnel walls.</summary>
        static Material Deep(Material g) {
            // Copies are cached per source material, and a destroyed copy is made again.
            if (g == null) return null;
            if (DeepCache.TryGetValue(g, out Material m) && m != null) return m;
            m = new Material(g);
            try {
                // The colour is darkened to about half, more in blue, which gives a warm dark
                // earth.
                if (m.HasProperty("_BaseColor")) { Color c = m.GetColor("_BaseColor"); m.SetColor("_BaseColor", new Color(c.r * .5f, c.g * .45f, c.b * .42f, c.a)); }
                // Tiling is reset to 1 because the walls use their own mapping in tile lengths.
                if (m.HasProperty("_BaseColorMap")) m.SetTextureScale("_BaseColorMap", Vector2.one);
                if (m.HasProperty("_NormalMap")) m.SetTextureScale("_NormalMap", Vector2.one);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0f);
            } catch (Exception) { }
            OneSided(m);
            DeepCache[g] = m;
            return m;
        }

        /// <summary>
        /// Turns off double-sided rendering. Cull mode 2 is back-face culling in Unity's CullMode.
        /// </summary>
        internal static void OneSided(Material m) {
            try {
                if (m == null) return;
                if (m.HasProperty("_DoubleSidedEnable")) m.SetFloat("_DoubleSidedEnable", 0f);
                if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", 2f);
                if (m.HasProperty("_CullModeForward")) m.SetFloat("_CullModeForward", 2f);
                m.DisableKeyword("_DOUBLESIDED_ON");
                m.doubleSidedGI = false;
            } catch (Exception) { }
        }

        /// <summary>
        /// One shared material, made from whichever ground comes first and reused for every later
        /// burrow on any ground.
        /// </summary>
        static Material DenseSilk(Material g) {
            if (g == null) return null;
            if (denseSilk != null) return denseSilk;
            denseSilk = new Material(g);
            denseSilk.name = "Burrow dense silk";
            try {
                // The texture is dropped, so only the pale silk colour shows over the ground's
                // normal map, tiled at half scale.
                if (denseSilk.HasProperty("_BaseColorMap")) denseSilk.SetTexture("_BaseColorMap", null);
                if (denseSilk.HasProperty("_MainTex")) denseSilk.SetTexture("_MainTex", null);
                Color c = new Color(.6f, .58f, .54f, 1f);
                if (denseSilk.HasProperty("_BaseColor")) denseSilk.SetColor("_BaseColor", c);
                denseSilk.color = c;
                if (denseSilk.HasProperty("_NormalMap")) denseSilk.SetTextureScale("_NormalMap", new Vector2(.5f, .5f));
                if (denseSilk.HasProperty("_Smoothness")) denseSilk.SetFloat("_Smoothness", .35f);
            } catch (Exception) { }
            OneSided(denseSilk);
            return denseSilk;
        }

        /// <summary>
        /// A one-sided copy of the silk, made once and shared.
        /// </summary>
        static Material TunnelSilk(Material silk) {
            if (silk == null) return null;
            if (tunnelSilk == null) {
                tunnelSilk = new Material(silk);
                tunnelSilk.name = silk.name + " (tunnel)";
                OneSided(tunnelSilk);
            }
            return tunnelSilk;
        }

        /// <summary>A slightly darker, matte copy of the ground for the lip and lid.</summary>
        static Material Earth(Material g) {
            if (g == null) return null;
            // Cached per source material like Deep, but with only a 10 percent darkening.
            if (EarthCache.TryGetValue(g, out Material m) && m != null) return m;
            m = new Material(g);
            try {
                if (m.HasProperty("_BaseColor")) { Color c = m.GetColor("_BaseColor"); m.SetColor("_BaseColor", new Color(c.r * .9f, c.g * .9f, c.b * .9f, c.a)); }
                if (m.HasProperty("_Color")) { Color c = m.GetColor("_Color"); m.SetColor("_Color", new Color(c.r * .9f, c.g * .9f, c.b * .9f, c.a)); }
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0f);
            } catch (Exception) { }
            EarthCache[g] = m;
            return m;
        }

        /// <summary>
        /// Tries the terrain's material template first, then the hit object's renderer material,
        /// then Trapdoor.DirtMaterial, then a plain brown.
        /// </summary>
        static Material GroundMaterial(RaycastHit hit, SandSpiderAI s) {
            try {
                Terrain terrain = hit.collider != null ? hit.collider.GetComponent<Terrain>() : null;
                if (terrain != null && terrain.materialTemplate != null) return terrain.materialTemplate;
                Renderer r = hit.collider != null ? (hit.collider.GetComponent<Renderer>() ?? hit.collider.GetComponentInParent<Renderer>()) : null;
                if (r != null && r.sharedMaterial != null) return r.sharedMaterial;
            } catch (Exception) { }
            return Trapdoor.DirtMaterial() ?? Plain(s, ref brownMat, new Color(.24f, .16f, .09f));
        }

        /// <summary>The ground mesh's own texture coordinates, extended linearly from two nearby samples.</summary>
        static System.Func<float, float, Vector2> GroundUv(RaycastHit hit, Transform root) {
            lastUvOk = false;
            try {
                // Texture coordinates at the hit are only read from mesh colliders.
                if (!(hit.collider is MeshCollider)) return null;
                Vector2 c0 = hit.textureCoord;
                int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
                // The ground is sampled again 1 m along +x and 1 m along +z. Both rays must hit
                // the same collider, or no function is returned.
                if (!Physics.Raycast(hit.point + Vector3.right + Vector3.up * 2f, Vector3.down, out RaycastHit hx, 4f, mask, QueryTriggerInteraction.Ignore) || hx.collider != hit.collider) return null;
                if (!Physics.Raycast(hit.point + Vector3.forward + Vector3.up * 2f, Vector3.down, out RaycastHit hz, 4f, mask, QueryTriggerInteraction.Ignore) || hz.collider != hit.collider) return null;
                Vector2 dx = hx.textureCoord - c0;
                Vector2 dz = hz.textureCoord - c0;
                // All-zero coordinates, with no change along x either, are rejected.
                if (c0 == Vector2.zero && dx == Vector2.zero) return null;
                Vector3 origin = hit.point;
                lastUvOk = true;
                // The offset from the hit point in world x and z is scaled by the per-metre
                // changes measured above.
                return (x, z) => {
                    Vector3 w = root.TransformPoint(new Vector3(x, 0f, z)) - origin;
                    return c0 + dx * w.x + dz * w.z;
                };
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// The first found renderer material of the web prefab. Failing that, a pale plain copy of
        /// the spider's material.
        /// </summary>
        static Material Silk(SandSpiderAI s) {
            if (!silkSearched) {
                silkSearched = true;
                try {
                    GameObject prefab = s != null ? s.webTrapPrefab : null;
                    Renderer r = prefab != null ? prefab.GetComponentInChildren<Renderer>(true) : null;
                    if (r != null && r.sharedMaterial != null) silkMat = r.sharedMaterial;
                } catch (Exception) { }
                Plugin.Log.LogInfo("Trapdoor burrow: silk material " + (silkMat != null ? "'" + silkMat.name + "'" : "not found, using a pale colour"));
                if (silkMat == null) {
                    Material none = null;
                    // A throwaway cache is passed, so this fallback is stored only in silkMat.
                    silkMat = Plain(s, ref none, new Color(.62f, .6f, .54f));
                }
            }
            return silkMat;
        }

        /// <summary>An untextured, matte copy of the spider's own material in one colour.</summary>
        static Material Plain(SandSpiderAI s, ref Material cache, Color c) {
            if (cache != null) return cache;
            Renderer r = s != null ? s.GetComponentInChildren<Renderer>() : null;
            // With no spider renderer it returns null without caching, so a later call can try
            // again.
            if (r == null || r.sharedMaterial == null) return null;
            Material m = new Material(r.sharedMaterial);
            try {
                // HDRP property names are assumed. If one throws, the remaining steps are skipped,
                // but the copy is still cached and returned.
                m.SetTexture("_BaseColorMap", null);
                m.SetTexture("_NormalMap", null);
                m.SetTexture("_MaskMap", null);
                m.SetColor("_BaseColor", c);
                m.color = c;
                m.SetFloat("_Smoothness", 0f);
                m.SetFloat("_Metallic", 0f);
            } catch (Exception) { }
            cache = m;
            return m;
        }
    }
}
