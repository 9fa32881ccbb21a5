/*
 * When called, Tick runs at most every 0.25 s. It muffles the voice of each player who is cocooned
 * and alive while MuffleVoices is on, and restores players it muffled once that no longer holds.
 * Muffled records which ids were changed, so turning the setting off still lets those players be
 * restored. A missing voice source triggers RefreshPlayerVoicePlaybackObjects at most once every 3
 * s, shared across all players.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SpiderCocoon {
    internal static class VoiceMuffle {
        static float nextRefresh;
        static float next;
        static readonly HashSet<int> Muffled = new HashSet<int>();
        static readonly HashSet<int> NoSrcLogged = new HashSet<int>();

        internal static void Tick() {
            try {
                // Skips the pass only when the setting is off and nobody is left to restore.
                if (!Plugin.MuffleVoices.Value && Muffled.Count == 0) return;
                if (Time.time < next) return;
                next = Time.time + 0.25f;
                StartOfRound round = StartOfRound.Instance;
                if (round == null || round.allPlayerScripts == null) return;
                for (int i = 0; i < round.allPlayerScripts.Length; i++) {
                    PlayerControllerB p = round.allPlayerScripts[i];
                    if (p == null) continue;
                    int id = (int)p.playerClientId;
                    bool want = Plugin.MuffleVoices.Value && Cocoon.IsCocooned(p) && !p.isPlayerDead;
                    bool was = Muffled.Contains(id);
                    // Players neither wanted nor already muffled are left untouched.
                    if (!want && !was) continue;
                    AudioSource src = p.currentVoiceChatAudioSource;
                    if (src == null && Time.time >= nextRefresh) {
                        nextRefresh = Time.time + 3f;
                        round.RefreshPlayerVoicePlaybackObjects();
                        src = p.currentVoiceChatAudioSource;
                    }
                    if (src == null) {
                        // The no-source message is logged once per id until a source is found or
                        // the player is no longer wanted.
                        if (want && NoSrcLogged.Add(id)) {
                            Plugin.Log.LogInfo("Voice muffle: player " + id + " is wrapped but has no voice source in this game (normal for your own player when playing alone).");
                        }
                        // With no source to reset, the player is still dropped from Muffled and
                        // the enemy-muffle flag is cleared.
                        if (!want) {
                            Muffled.Remove(id);
                            NoSrcLogged.Remove(id);
                            p.voiceMuffledByEnemy = false;
                        }
                        continue;
                    }
                    NoSrcLogged.Remove(id);
                    AudioLowPassFilter lowPass = src.GetComponent<AudioLowPassFilter>();
                    OccludeAudio occlude = src.GetComponent<OccludeAudio>();
                    if (want) {
                        // Resonance and cutoff come from the settings and are reapplied on every
                        // pass while wanted.
                        if (lowPass != null) lowPass.lowpassResonanceQ = Plugin.MuffleResonance.Value;
                        if (occlude != null) {
                            occlude.overridingLowPass = true;
                            occlude.lowPassOverride = Plugin.MuffleCutoff.Value;
                        }
                        p.voiceMuffledByEnemy = true;
                        // Add is true only on the first pass, so this line is logged once per
                        // muffling.
                        if (Muffled.Add(id)) {
                            Plugin.Log.LogInfo("Voice muffle: player " + id + " is muffled while wrapped.");
                        }
                    } else {
                        // Restores a resonance of 1 and a 20000 Hz cutoff override, and clears the
                        // override flag.
                        if (lowPass != null) lowPass.lowpassResonanceQ = 1f;
                        if (occlude != null) {
                            occlude.overridingLowPass = false;
                            occlude.lowPassOverride = 20000f;
                        }
                        p.voiceMuffledByEnemy = false;
                        Muffled.Remove(id);
                        // Logged once, because Muffled no longer holds the id and the next pass skips
                        // this player.
                        Plugin.Log.LogInfo("Voice muffle: player " + id + " sounds normal again.");
                    }
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("Voice muffle failed: " + ex.Message);
            }
        }
    }
}
