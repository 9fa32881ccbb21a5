using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpiderCocoon {
    /// <summary>
    /// Keeps at most one web per spider, keyed by Id(). The server calls Start and Stop, which act
    /// locally and then broadcast. Each client draws its own line from the message.
    /// </summary>
    internal static class SpiderWeb {
        internal const string Name = "SpiderCocoon.Web";

        private static bool hooked;
        private static Material plainLine;
        private static readonly Dictionary<ulong, Entry> Active = new Dictionary<ulong, Entry>();

        private sealed class Entry {
            public SandSpiderAI Spider;
            public PlayerControllerB Target;
            public LineRenderer Line;
            public float Start;
            public float NextFear;
            public float NextSpool;
            public Transform Anchor;
        }

        // The web comes off the spider's mouth, the point its head leads with, or at
        // least comes off the way it heads when there is nothing to model it on.
        internal static Vector3 Mouth(SandSpiderAI s, Vector3 toward) {
            Transform xf = (s.meshContainer != null) ? s.meshContainer : s.transform;
            Vector3 centre;
            if (s.abdomen != null) {
                centre = s.abdomen.position;
            }
            else {
                SkinnedMeshRenderer mesh = s.spiderNormalMesh;
                centre = mesh != null
                    ? mesh.bounds.center
                    : xf.position + Vector3.up * 1f;
            }
            // The aim is flattened to the horizontal, so the web leaves level with the centre
            // whatever the target's height.
            Vector3 flat = toward - centre;
            flat.y = 0f;
            // Under 0.1 units sideways, for example (0.05, 0, 0.05) with squared length 0.005, the
            // direction is too small to normalise reliably, so the spider's facing is used
            // instead.
            if (flat.sqrMagnitude < 0.01f) {
                flat = xf.forward;
                flat.y = 0f;
            }
            flat.Normalize();
            return centre + flat * Plugin.WebOriginForward.Value + Vector3.up * Plugin.WebOriginUp.Value;
        }

        internal static void Start(SandSpiderAI s, PlayerControllerB target) {
            ulong id = Id(s);
            Begin(id, s, target);
            // The player index travels as an int, and receivers look it up in allPlayerScripts.
            Send(true, id, (int) target.playerClientId);
        }

        internal static void Stop(SandSpiderAI s) {
            if (s == null) {
                return;
            }
            ulong id = Id(s);
            End(id);
            Send(false, id, 0);
        }

        private static ulong Id(SandSpiderAI s) {
            NetworkObject netObj = s.NetworkObject;
            // Casting through uint keeps a negative instance id from sign-extending, so -2 becomes
            // 4294967294.
            return (netObj != null) ? netObj.NetworkObjectId : (uint) s.GetInstanceID();
        }

        private static void Send(bool start, ulong id, int playerId) {
            try {
                NetworkManager mgr = NetworkManager.Singleton;
                // The web is rendered by every client, not just the one it strikes, so
                // it goes to all of them. The line does not depend on who it strikes.
                if (mgr == null || !mgr.IsListening || !mgr.IsServer || mgr.CustomMessagingManager == null) {
                    return;
                }
                // With fewer than two connected ids, the host is alone and no other client would
                // draw anything.
                if (!CocoonNet.Ready || mgr.ConnectedClientsIds.Count < 2) {
                    return;
                }
                // The payload is 13 bytes: 1 for the bool, 8 for the id and 4 for the index.
                using (FastBufferWriter writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp)) {
                    writer.WriteValueSafe(in start);
                    writer.WriteValueSafe(in id);
                    writer.WriteValueSafe(in playerId);
                    // Sequenced delivery keeps a stop from overtaking the start it ends.
                    mgr.CustomMessagingManager.SendNamedMessageToAll(Name, writer,
                        NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception ex) {
                Plugin.Log.LogWarning("Spider web: could not send: " + ex.Message);
            }
        }

        /// <summary>
        /// Fields must be read in the order Send writes them.
        /// </summary>
        internal static void OnMessage(ulong senderClientId, FastBufferReader reader) {
            try {
                reader.ReadValueSafe(out bool start);
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out int playerId);
                // A stop needs no spawned spider, so it still clears a line after the spider has
                // despawned.
                if (!start) {
                    End(id);
                    return;
                }
                NetworkManager mgr = NetworkManager.Singleton;
                if (mgr == null || mgr.SpawnManager == null
                    || !mgr.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject netObj)
                    || netObj == null) {
                    return;
                }
                SandSpiderAI spider = netObj.GetComponent<SandSpiderAI>();
                PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
                // An out-of-range player index is ignored rather than thrown on.
                if (spider == null || playerId < 0 || playerId >= all.Length) {
                    return;
                }
                Begin(id, spider, all[playerId]);
            }
            catch (Exception ex) {
                Plugin.Log.LogWarning("Spider web: bad message: " + ex.Message);
            }
        }

        private static void Begin(ulong id, SandSpiderAI s, PlayerControllerB target) {
            // Restarting a web for the same spider replaces the old line instead of leaking it.
            End(id);
            // A key whose spider has gone is cleaned up by the next web only.
            List<ulong> stale = null;
            foreach (KeyValuePair<ulong, Entry> pair in Active) {
                if (pair.Value.Spider == null) {
                    if (stale == null) {
                        stale = new List<ulong>();
                    }
                    stale.Add(pair.Key);
                }
            }
            if (stale != null) {
                foreach (ulong key in stale) {
                    End(key);
                }
            }
            LineRenderer lr = new GameObject("SpiderWebLine").AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            // The hanging body prefab carries the very line the game renders that
            // silk with, which is somewhere one of these must already be.
            LineRenderer template = null;
            if (s.hangBodyPhysicsPrefab != null) {
                template = s.hangBodyPhysicsPrefab.GetComponentInChildren<LineRenderer>(true);
            }
            if (template != null) {
                lr.sharedMaterial = template.sharedMaterial;
                lr.startWidth = template.startWidth;
                lr.endWidth = template.endWidth;
                lr.textureMode = template.textureMode;
            }
            else {
                // Without a template, every web shares one plain material.
                if (plainLine == null) plainLine = new Material(Shader.Find("Sprites/Default"));
                lr.sharedMaterial = plainLine;
                lr.startWidth = 0.05f;
                lr.endWidth = 0.05f;
            }
            Vector3 mouth = Mouth(s, target.transform.position);
            // Both ends start at the mouth, so the line has zero length until UpdateLine extends
            // it.
            lr.SetPosition(0, mouth);
            lr.SetPosition(1, mouth);

            // A web runs from the mouth, and the mouth stays wherever the spider's
            // head is: so the mouth end is parented to its abdomen, which, being the
            // body rather than a limb, continues through the spider's own animation
            // and holds still while the rest of it is thrown about.
            Transform anchor = null;
            try {
                if (s.abdomen != null) {
                    GameObject go = new GameObject("SpiderWebAnchor");
                    anchor = go.transform;
                    anchor.position = mouth;
                    // Passing true keeps the anchor's world position at the mouth when it is
                    // parented.
                    anchor.SetParent(s.abdomen, true);
                }
            }
            catch (Exception) {
                // Rendering the web must never break it.
            }

            // NextFear starts at zero, so the first tick that reaches the fear check fires at
            // once.
            Active[id] = new Entry {
                Spider = s,
                Target = target,
                Line = lr,
                Start = Time.time,
                NextSpool = Time.time + 4f,
                Anchor = anchor
            };
            Spool(s);
            if (!hooked) {
                hooked = true;
                // The last process to run before a frame is drawn, so the line never
                // lags a frame behind what it is tied to.
                Application.onBeforeRender += BeforeRender;
            }
        }

        private static void BeforeRender() {
            try {
                if (Active.Count == 0) {
                    return;
                }
                foreach (KeyValuePair<ulong, Entry> pair in Active) {
                    UpdateLine(pair.Value);
                }
            }
            catch (Exception) {
            }
        }

        private static void UpdateLine(Entry e) {
            if (e == null || e.Line == null || e.Spider == null || e.Target == null) {
                return;
            }
            PlayerControllerB local =
                (GameNetworkManager.Instance != null) ? GameNetworkManager.Instance.localPlayerController : null;
            // The mouth end follows the anchor on the abdomen, or is worked out
            // afresh when there is no anchor.
            Vector3 from = (e.Anchor != null) ? e.Anchor.position : Mouth(e.Spider, e.Target.transform.position);
            // The local player's own view uses a separate spine point from the one other clients
            // see.
            Transform spine = (e.Target == local) ? e.Target.upperSpineLocalPoint : e.Target.upperSpine;
            Vector3 to = (spine != null) ? spine.position
                : e.Target.transform.position + Vector3.up * 1.2f;
            // The line reaches full length in 0.3 seconds; at 0.15 seconds it is halfway there.
            float t = Mathf.Clamp01((Time.time - e.Start) / 0.3f);
            e.Line.SetPosition(0, from);
            e.Line.SetPosition(1, Vector3.Lerp(from, to, t));
        }

        private static void Spool(SandSpiderAI s) {
            try {
                if (s == null || s.creatureAnimator == null) {
                    return;
                }
                // The two put together have it winding the thread back in, the legs
                // turning towards the spinnerets; held for a moment careful of how
                // long the animation itself runs.
                s.overrideAnimation = 4.05f;
                s.creatureAnimator.SetTrigger("spool");
            }
            catch (Exception) {
            }
        }

        private static void End(ulong id) {
            if (!Active.TryGetValue(id, out Entry e)) {
                return;
            }
            // The entry is removed before anything is destroyed, so a second End for the same id
            // does nothing.
            Active.Remove(id);
            if (e.Line != null) {
                UnityEngine.Object.Destroy(e.Line.gameObject);
            }
            if (e.Anchor != null) {
                UnityEngine.Object.Destroy(e.Anchor.gameObject);
            }
            StopSpool(e.Spider);
        }

        private static void StopSpool(SandSpiderAI s) {
            try {
                // A dead spider's animation is left alone.
                if (s == null || s.isEnemyDead) {
                    return;
                }
                s.overrideAnimation = 0f;
                if (s.creatureAnimator != null) {
                    s.creatureAnimator.ResetTrigger("spool");
                }
            }
            catch (Exception) {
            }
        }

        internal static bool IsActive(SandSpiderAI s) {
            return s != null && Active.ContainsKey(Id(s));
        }

        internal static void Tick(SandSpiderAI s) {
            if (s == null || Active.Count == 0) {
                return;
            }
            ulong id = Id(s);
            if (!Active.TryGetValue(id, out Entry e)) {
                return;
            }
            // A web lasts at most 9 seconds, and ends early if either side dies or the target is
            // gone.
            if (e.Target == null || e.Target.isPlayerDead || Time.time - e.Start > 9f
                || s.isEnemyDead) {
                End(id);
                return;
            }
            PlayerControllerB local =
                (GameNetworkManager.Instance != null) ? GameNetworkManager.Instance.localPlayerController : null;
            // The pull aims at a freshly computed mouth, not at the anchor.
            Vector3 from = Mouth(s, e.Target.transform.position);
            float elapsed = Time.time - e.Start;
            // The line comes once and stays: see UpdateLine, which draws it from
            // Time.time rather than by stepping the ends here.
            UpdateLine(e);
            if (Time.time >= e.NextSpool) {
                e.NextSpool = Time.time + 4f;
                Spool(s);
            }

            // Only the pull is guarded, not the line above it.
            if (e.Target != local || elapsed <= 0.35f) {
                return;
            }
            Vector3 pull = from - e.Target.transform.position;
            // Within 1.8 units there is no pull, but the fear still repeats.
            if (pull.magnitude > 1.8f) {
                // The force ramps up over a few seconds rather than snapping on, so
                // closing the gap after being carried a long way reads as being
                // dragged the rest of the way in instead of yanked at constant speed.
                float ramp = Mathf.Clamp01((elapsed - 0.35f) / Mathf.Max(0.5f, Plugin.WebRampSeconds.Value));
                ramp *= ramp * (3f - 2f * ramp); // smoothstep
                // The starting force is never zero, so pulling begins at once.
                float strength = Mathf.Lerp(0.8f, 0.8f * Plugin.WebPeakMultiplier.Value, ramp);
                Vector3 force = pull.normalized * 7f * Plugin.WebStrength.Value * strength;
                // The downward part is dropped, so the pull never presses the player down.
                force.y = Mathf.Max(force.y, 0f);
                e.Target.externalForces += force;
            }
            // Fear is reapplied at most once a second.
            if (Time.time >= e.NextFear) {
                e.NextFear = Time.time + 1f;
                try {
                    e.Target.JumpToFearLevel(1f, true);
                }
                catch (Exception) {
                }
            }
        }
    }
}
