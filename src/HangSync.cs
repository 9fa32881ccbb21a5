/*
 * Keeps a hung cocoon's rope end at the same spot on every machine. On the spider's owner,
 * Announce starts Send, which streams the spider id, player id and rope-end position every 0.2 s
 * while the state stays hung. OnMessage on a non-owner stores the latest position in a per-spider,
 * per-player Follow record and starts one Hold coroutine. Hold eases matching rope ends toward
 * that position until no update has come for 3 s. The Follow record is shared: OnMessage writes
 * Latest and Stamp, Hold reads them, and Running keeps a second Hold from starting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SpiderCocoon {
    internal static class HangSync {
        internal const string Name = "HungToDry.HangPos";
        /// <summary>
        /// Nothing here removes entries, so a later message for the same key reuses the record.
        /// </summary>
        static readonly Dictionary<ulong, Follow> Following = new Dictionary<ulong, Follow>();

        sealed class Follow {
            public Vector3 Latest;
            public float Stamp;
            public bool Running;
        }

        internal static void Announce(CocoonState st) {
            // Only the owner sends, so every other machine follows a single source.
            if (st == null || st.Spider == null || !st.Spider.IsOwner) return;
            CocoonRunner.Run(Send(st));
        }

        internal static void OnMessage(ulong sender, FastBufferReader reader) {
            try {
                // The read order must match the write order in Send: ulong spider id, int player
                // id, then x, y and z as floats.
                reader.ReadValueSafe(out ulong spiderId);
                reader.ReadValueSafe(out int pid);
                reader.ReadValueSafe(out float x);
                reader.ReadValueSafe(out float y);
                reader.ReadValueSafe(out float z);
                NetworkManager nm = NetworkManager.Singleton;
                // The host passes a client's position on to everyone, and follows its own copy.
                if (nm != null && nm.IsServer && sender != NetworkManager.ServerClientId) { CocoonNet.Relay(Name, reader); return; }
                if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(spiderId, out NetworkObject obj) || obj == null) return;
                SandSpiderAI sp = obj.GetComponent<SandSpiderAI>();
                // The owner is the source of the position and ignores copies of its own.
                if (sp == null || sp.IsOwner) return;
                // The spider id and player id are packed into one key. For example, spider 5 with
                // player 2 gives 5*16+2 = 82, and player -1 masks to 15.
                ulong key = spiderId * 16ul + (ulong)(pid & 15);
                if (!Following.TryGetValue(key, out Follow f)) {
                    f = new Follow();
                    Following[key] = f;
                }
                f.Latest = new Vector3(x, y, z);
                f.Stamp = Time.time;
                // While a Hold is running, new messages only refresh Latest and Stamp, which the
                // loop reads each frame.
                if (!f.Running) {
                    f.Running = true;
                    CocoonRunner.Run(Hold(sp, pid, f));
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("Hang sync: bad message: " + ex.Message);
            }
        }

        static List<DeadBodyInfo> BodiesOf(SandSpiderAI sp, int pid) {
            List<DeadBodyInfo> r = new List<DeadBodyInfo>();
            foreach (KeyValuePair<int, CocoonState> kv in Cocoon.ActiveStates) {
                CocoonState st = kv.Value;
                if (st.Spider != sp || !st.Hung || kv.Key != pid) continue;
                if (st.StandIn != null && st.StandIn.attachedTo != null) r.Add(st.StandIn);
                if (st.Player != null && st.Player.deadBody != null && st.Player.deadBody != st.StandIn && st.Player.deadBody.attachedTo != null) r.Add(st.Player.deadBody);
            }
            return r;
        }

        static IEnumerator Hold(SandSpiderAI sp, int pid, Follow f) {
            Dictionary<Transform, Vector3> vel = new Dictionary<Transform, Vector3>();
            HashSet<Transform> done = new HashSet<Transform>();
            // The loop ends when the spider is destroyed or 3 s pass with no message. Running is
            // then cleared so the next message starts a new Hold.
            while (sp != null && Time.time - f.Stamp < 3f) {
                try {
                    foreach (DeadBodyInfo body in BodiesOf(sp, pid)) {
                        Transform end = body.attachedTo;
                        // Rope ends without a SetLineRendererPoints parent are skipped.
                        if (end.GetComponentInParent<SetLineRendererPoints>() == null) continue;
                        Rigidbody rb = end.GetComponent<Rigidbody>();
                        // Made kinematic so physics does not pull the end away from the position
                        // set each frame.
                        if (rb != null && !rb.isKinematic) rb.isKinematic = true;
                        vel.TryGetValue(end, out Vector3 v);
                        if (done.Add(end)) {
                            Plugin.Log.LogInfo("Hang position sync: holding the rope end at the spider owner's position (was " + Vector3.Distance(end.position, f.Latest).ToString("0.00") + " m away" + (rb != null ? ", it was a physics object" : ", no physics object") + ").");
                        }
                        // Eases the end toward the target over about 0.15 s. The velocity for each
                        // transform is kept in vel so the easing carries over from frame to frame.
                        end.position = Vector3.SmoothDamp(end.position, f.Latest, ref v, 0.15f);
                        vel[end] = v;
                    }
                } catch (Exception ex) {
                    Plugin.Log.LogWarning("Hang sync: could not apply: " + ex.Message);
                    // On an error the loop stops instead of warning every frame, and Running is
                    // still cleared below.
                    break;
                }
                yield return null;
            }
            f.Running = false;
        }

        static IEnumerator Send(CocoonState st) {
            yield return new WaitForSeconds(0.3f);
            int sent = 0;
            while (true) {
                try {
                    NetworkManager nm = NetworkManager.Singleton;
                    SandSpiderAI sp = st.Spider;
                    if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null || sp == null || sp.NetworkObject == null || !sp.NetworkObject.IsSpawned || !st.Hung) yield break;
                    // On the host, with fewer than two connected clients nothing is sent, but the
                    // loop keeps going so sending starts once someone joins. A client always has
                    // the host to send to.
                    if (!nm.IsServer || nm.ConnectedClientsIds.Count >= 2) {
                        DeadBodyInfo body = st.StandIn != null ? st.StandIn : st.Player != null ? st.Player.deadBody : null;
                        if (body == null || body.attachedTo == null) yield break;
                        Vector3 pos = body.attachedTo.position;
                        // The five writes take 8 + 4 + 3×4 = 24 bytes, within the 48-byte buffer.
                        using (FastBufferWriter w = new FastBufferWriter(48, Allocator.Temp)) {
                            ulong id = sp.NetworkObject.NetworkObjectId;
                            w.WriteValueSafe(id);
                            int pid = st.Player != null ? (int)st.Player.playerClientId : -1;
                            w.WriteValueSafe(pid);
                            w.WriteValueSafe(pos.x);
                            w.WriteValueSafe(pos.y);
                            w.WriteValueSafe(pos.z);
                            // Sequenced delivery means an older position never overrides a newer
                            // one. A client can only reach the host, which hands it on in OnMessage.
                            if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(Name, w, NetworkDelivery.ReliableSequenced);
                            else nm.CustomMessagingManager.SendNamedMessage(Name, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
                        }
                        // Only the first successful send is logged.
                        if (sent++ == 0) {
                            Plugin.Dbg("Hang position sent: " + pos.ToString("F2") + " (and every 0.2 s while hung)");
                        }
                    }
                } catch (Exception ex) {
                    Plugin.Log.LogWarning("Hang sync: could not send: " + ex.Message);
                    yield break;
                }
                yield return new WaitForSeconds(0.2f);
            }
        }
    }
}
