/*
 * Acts as the mod's single hidden, scene-persistent MonoBehaviour, driving per-frame work and
 * coroutines. Ensure creates one GameObject and component on first use, and Run starts coroutines
 * on it. Each Update first keeps a cocooned local player's hidden body under them (checked twice a
 * second), then polls the hotkeys, then calls a fixed list of subsystem ticks. Each tick has its
 * own try, and failures go to TickErr for rate-limited logging. LateUpdate does camera, rescue and
 * arm-pose work after movement has settled, and OnGUI draws the venom timer, the struggle prompt
 * and bar, and the death countdown from state held by Cocoon and the Plugin config.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace SpiderCocoon
{
    // Makes it possible to start a little routine (like "tie up the body after half a second").
    internal class CocoonRunner : MonoBehaviour
    {
        /// <summary>
        /// The one runner; stays null until Ensure runs, and Run calls Ensure so no caller has to.
        /// </summary>
        private static CocoonRunner instance;

        public static void Ensure()
        {
            // Unity's overloaded null check also treats a destroyed runner as null, so a new one
            // would be built in that case.
            if (instance != null) return;
            GameObject go = new GameObject("SpiderCocoonRunner");
            // Hidden from the hierarchy and never saved; DontDestroyOnLoad keeps it across scene
            // loads so its coroutines and ticks keep running.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            instance = go.AddComponent<CocoonRunner>();
        }

        public static void Run(IEnumerator routine)
        {
            Ensure();
            // Coroutines run on the persistent runner, so they don't depend on the caller's
            // GameObject staying active.
            instance.StartCoroutine(routine);
        }

        // The "you have X seconds left" sign on the screen.
        private static GUIStyle timerStyle;
        private static GUIStyle shadowStyle;

        private void OnGUI()
        {
            // Any drawing exception is swallowed silently here, unlike the Update ticks, which log
            // through TickErr.
            try
            {
            // OnGUI fires for several event types per frame; drawing only on Repaint keeps each
            // label from being processed more than once.
            if (Event.current.type != EventType.Repaint) return;

            // Shown only with debug logging on; a negative VenomTimerLeft means no timer and skips
            // it.
            if (Plugin.DebugLogging.Value && Cocoon.VenomTimerLeft >= 0f)
            {
                // Styles are built lazily inside OnGUI because GUI.skin is only available there;
                // all three displays share them, so whichever draws first creates them.
                if (timerStyle == null)
                {
                    timerStyle = new GUIStyle(GUI.skin.label);

                    timerStyle.alignment = TextAnchor.MiddleCenter;
                    timerStyle.fontStyle = FontStyle.Bold;
                    timerStyle.fontSize = 34;
                    shadowStyle = new GUIStyle(timerStyle);
                    shadowStyle.normal.textColor = Color.black;
                }
                // The colour is set on every draw because the shared timerStyle carries a
                // different colour for each display.
                timerStyle.normal.textColor = new Color(0.6f, 1f, 0.5f);
                // A full-width strip with centred text, 20% down the screen; on a 1080-pixel
                // screen its top sits at y 216.
                Rect vr = new Rect(0f, Screen.height * 0.2f, Screen.width, 60f);
                string vtxt = "Venom: " + Cocoon.VenomTimerLeft.ToString("0.0") + "s";
                // Black shadow two pixels down and right, drawn before the coloured text so it
                // stays behind.
                GUI.Label(new Rect(vr.x + 2f, vr.y + 2f, vr.width, vr.height), vtxt, shadowStyle);
                GUI.Label(vr, vtxt, timerStyle);
            }

            if (Cocoon.StruggleActive)
            {
                if (timerStyle == null)
                {
                    timerStyle = new GUIStyle(GUI.skin.label);
                    timerStyle.alignment = TextAnchor.MiddleCenter;
                    timerStyle.fontStyle = FontStyle.Bold;
                    timerStyle.fontSize = 34;
                    shadowStyle = new GUIStyle(timerStyle);
                    shadowStyle.normal.textColor = Color.black;
                }
                timerStyle.normal.textColor = new Color(1f, 0.9f, 0.5f);
                // The struggle prompt sits 12% down, above the venom timer; the progress bar is
                // placed 62 pixels below its top.
                Rect sr = new Rect(0f, Screen.height * 0.12f, Screen.width, 60f);
                string txt = "STRUGGLE! Mash [" + Plugin.StruggleKey.Value + "]";
                GUI.Label(new Rect(sr.x + 2f, sr.y + 2f, sr.width, sr.height), txt, shadowStyle);
                GUI.Label(sr, txt, timerStyle);

                // A bar underneath showing the struggle progress.
                float bw = Screen.width * 0.30f;
                // The bar is centred: on a 1920-pixel screen it is 576 wide and starts at x 672.
                float bx = (Screen.width - bw) * 0.5f;
                float by = Screen.height * 0.12f + 62f;
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                // The dark backing is 3 pixels larger on every side: 6 wider, and 22 high around
                // the 16-high fill.
                GUI.DrawTexture(new Rect(bx - 3f, by - 3f, bw + 6f, 22f), Texture2D.whiteTexture);
                GUI.color = new Color(1f, 0.85f, 0.3f, 0.95f);
                // Fill width scales with StruggleBar; at 0.5 on a 576-pixel bar it is 288 pixels.
                GUI.DrawTexture(new Rect(bx, by, bw * Cocoon.StruggleBar, 16f), Texture2D.whiteTexture);
                // Reset so later GUI drawing isn't tinted.
                GUI.color = Color.white;
            }

            // Returning here skips only the death countdown; the venom and struggle displays above
            // are already drawn.
            if (!Plugin.ShowDeathTimer.Value) return;

            foreach (KeyValuePair<int, CocoonState> entry in Cocoon.ActiveStates)
            {
                CocoonState state = entry.Value;
                // Only a hung cocoon of the local player gets a countdown.
                if (!state.Hung) continue;
                if (!Cocoon.IsLocal(state.Player)) continue;

                float left = Cocoon.SecondsLeft(state);
                if (timerStyle == null)
                {
                    timerStyle = new GUIStyle(GUI.skin.label);

                    timerStyle.alignment = TextAnchor.MiddleCenter;
                    timerStyle.fontStyle = FontStyle.Bold;
                    timerStyle.fontSize = 34;

                    // Black copy of the text behind it: otherwise the text merges
                    // with the bright parts of the room.
                    shadowStyle = new GUIStyle(timerStyle);
                    shadowStyle.normal.textColor = Color.black;
                }
                // Turns red once 15 seconds or fewer remain.
                timerStyle.normal.textColor = left <= 15f ? new Color(1f, 0.25f, 0.2f) : new Color(1f, 0.85f, 0.6f);

                Rect lr = new Rect(0f, Screen.height * 0.08f, Screen.width, 60f);
                string text = "Time left: " + Cocoon.FormatTime(left);
                // draw the shadow two pixels lower right, then the text on top.
                GUI.Label(new Rect(lr.x + 2f, lr.y + 2f, lr.width, lr.height), text, shadowStyle);
                GUI.Label(lr, text, timerStyle);
                break; // there can only be one of your own cocoons
            }
            }
            catch (System.Exception) { }
        }

        // While you lie in the cocoon, the body has to stay under you. That's what this does.
        private float nextGhostSync;

        /// <summary>
        /// Runs at most twice a second; nextGhostSync holds the next allowed time.
        /// </summary>
        private void SyncGhosts()
        {
            if (Time.time < nextGhostSync) return;
            nextGhostSync = Time.time + 0.5f;

            foreach (KeyValuePair<int, CocoonState> entry in Cocoon.ActiveStates)
            {
                CocoonState state = entry.Value;
                if (!state.Hung || state.Player == null) continue;
                if (state.Player.isPlayerDead || !Cocoon.IsLocal(state.Player)) continue;
                if (state.Player.deadBody == null) continue;
                // Body part 6 is the reference point, so the array must have at least seven
                // entries.
                Transform bodyPart = state.Player.deadBody.bodyParts != null && state.Player.deadBody.bodyParts.Length > 6
                    ? state.Player.deadBody.bodyParts[6].transform : null;
                if (bodyPart == null) continue;

                // Leveled off at the floor on the X/Z: EnemyAI.PlayerIsTargetable uses the XZ
                // distance, and a body at your chest would count as "actually on me".
                Vector3 playerPos = state.Player.transform.position;
                Vector3 bodyPos = bodyPart.position;
                // Heights are dropped so only the floor-plane distance counts.
                playerPos.y = 0f;
                bodyPos.y = 0f;
                // Only if the spider really moved it out of place.
                if (state.Ghosted && Vector3.Distance(bodyPos, state.GhostFor) < 6f) continue;
                // A body within 3 m of the player is left alone.
                if (Vector3.Distance(playerPos, bodyPos) > 3f)
                {
                    state.Ghosted = true;
                    state.GhostFor = bodyPos;
                    Plugin.Dbg("Moving the hidden body of player " + entry.Key
                        + " to the cocoon (it was " + Vector3.Distance(playerPos, bodyPos).ToString("0.0") + " m away).");
                    Cocoon.MoveVictimUnderBody(state.Player, state.Spider);
                }
            }
        }

        // Every per-frame tick logs its own exception, rate-limited (once per 30 s per name)
        // so a crash repeated over hundreds of frames can't eat up the log.
        private static readonly Dictionary<string, float> tickErrAt = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> tickErrCount = new Dictionary<string, int>();

        /// <summary>
        /// Counts every failure per name but logs at most once per 30 s of real time; e.g. a
        /// failure at 10 s is logged, those from 11 to 39 s are only counted, and one at 41 s is
        /// logged with the running total.
        /// </summary>
        private static void TickErr(string name, System.Exception e)
        {
            try
            {
                // The count rises before the throttle check, so the total includes suppressed
                // failures.
                int c; tickErrCount.TryGetValue(name, out c); c++; tickErrCount[name] = c;
                float last;
                if (tickErrAt.TryGetValue(name, out last) && Time.realtimeSinceStartup - last < 30f) return;
                tickErrAt[name] = Time.realtimeSinceStartup;
                Plugin.Log.LogError("Per-frame tick '" + name + "' failed"
                    + (c > 1 ? " (" + c + " times so far)" : "") + ": " + e);
            }
            catch (System.Exception) { }
        }

        private void Update()
        {
            try { SyncGhosts(); } catch (System.Exception e) { TickErr("SyncGhosts", e); }

            try
            {
            // Keyboard.current is null when no keyboard is present, hence the kb checks below.
            Keyboard kb = Keyboard.current;

            // F9 is fixed; the config only switches it on or off.
            if (Plugin.EmergencyReleaseKey.Value && kb != null && kb.f9Key.wasPressedThisFrame)
                Cocoon.EmergencyRelease();

            // Debug helpers on our own hotkeys.
            if (Plugin.EnableDebugSpawn.Value && kb != null && (!Plugin.DebugKeysNeedShift.Value || kb.shiftKey.isPressed))
            {
                // Each configured key is looked up through the keyboard indexer, and the result is
                // null-checked before use.
                KeyControl spawnKey = kb[Plugin.DebugSpawnKey.Value];
                if (spawnKey != null && spawnKey.wasPressedThisFrame)
                    DebugSpawn.SpawnSpiderInFrontOfHost();

                KeyControl brackenKey = kb[Plugin.DebugSpawnBrackenKey.Value];
                if (brackenKey != null && brackenKey.wasPressedThisFrame)
                    DebugSpawn.SpawnInFrontOfHost(typeof(FlowermanAI), "Bracken");

                KeyControl lootBugKey = kb[Plugin.DebugSpawnLootBugKey.Value];
                if (lootBugKey != null && lootBugKey.wasPressedThisFrame)
                    DebugSpawn.SpawnInFrontOfHost(typeof(HoarderBugAI), "loot bug");

                KeyControl collapseKey = kb[Plugin.DebugCollapseKey.Value];
                if (collapseKey != null && collapseKey.wasPressedThisFrame)
                    Cocoon.DebugForceCollapse();

                KeyControl clearKey = kb[Plugin.DebugClearEnemiesKey.Value];
                if (clearKey != null && clearKey.wasPressedThisFrame)
                    DebugSpawn.ClearAllEnemies();

                KeyControl hitKey = kb[Plugin.DebugFakeHitKey.Value];
                if (hitKey != null && hitKey.wasPressedThisFrame)
                    Cocoon.DebugFakeHit();

                // Numpad 9 is fixed rather than configured, and starts the flea watch as a
                // coroutine on this runner.
                if (kb[Key.Numpad9].wasPressedThisFrame) Run(FleaWatch.Run());

                KeyControl debugBiteKey = kb[Plugin.DebugFakeBiteKey.Value];
                if (debugBiteKey != null && debugBiteKey.wasPressedThisFrame)
                    Cocoon.DebugFakeBite();

                KeyControl burrowMarkKey = kb[Plugin.DebugMarkSpotKey.Value];
                if (burrowMarkKey != null && burrowMarkKey.wasPressedThisFrame)
                    BurrowSpots.MarkHere();

                KeyControl burrowRemoveKey = kb[Plugin.DebugRemoveSpotKey.Value];
                if (burrowRemoveKey != null && burrowRemoveKey.wasPressedThisFrame)
                    BurrowSpots.RemoveNearest();
            }
            }
            catch (System.Exception e) { TickErr("Hotkeys", e); }

            // Each tick runs in its own try, so one failure doesn't stop the rest of the frame.
            try { BurrowSpots.Tick(); } catch (System.Exception e) { TickErr("BurrowSpots.Tick", e); }
            try { Cocoon.RemoveDeadVictims(); } catch (System.Exception e) { TickErr("Cocoon.RemoveDeadVictims", e); }
            try { Cocoon.TickVenomCleanup(); } catch (System.Exception e) { TickErr("Cocoon.TickVenomCleanup", e); }
            try { Cocoon.TickCorpseDump(); } catch (System.Exception e) { TickErr("Cocoon.TickCorpseDump", e); }
            try { Cocoon.TickStandIns(); } catch (System.Exception e) { TickErr("Cocoon.TickStandIns", e); }
            try { TrapdoorBurrow.TickAll(); } catch (System.Exception e) { TickErr("TrapdoorBurrow.TickAll", e); }
            try { CocoonNet.EnsureRegistered(); } catch (System.Exception e) { TickErr("CocoonNet.EnsureRegistered", e); }
            try { ConfigSync.Tick(); } catch (System.Exception e) { TickErr("ConfigSync.Tick", e); }
            try { SoundDebug.Tick(); } catch (System.Exception e) { TickErr("SoundDebug.Tick", e); }
            try { VoiceMuffle.Tick(); } catch (System.Exception e) { TickErr("VoiceMuffle.Tick", e); }
            try { OutdoorSync.Tick(); } catch (System.Exception e) { TickErr("OutdoorSync.Tick", e); }
            try { DepthSync.Tick(); } catch (System.Exception e) { TickErr("DepthSync.Tick", e); }
            try { Cocoon.WatchSpiders(); } catch (System.Exception e) { TickErr("Cocoon.WatchSpiders", e); }
            try { Cocoon.TickStruggle(); } catch (System.Exception e) { TickErr("Cocoon.TickStruggle", e); }
            try { TrapdoorGrip.TickLocal(); } catch (System.Exception e) { TickErr("TrapdoorGrip.TickLocal", e); }
        }

        // Lateupdate runs AFTER Update and AFTER all the AI code: only then is everything in its end
        // position, and only now is it timely for the cameras.
        private void LateUpdate()
        {
            // Cameras update first, then rescue, then the arm pose, all after Update has finished
            // for the frame.
            try { Cocoon.UpdateCameras(); } catch (System.Exception e) { TickErr("Cocoon.UpdateCameras", e); }
            try { Cocoon.UpdateRescue(); } catch (System.Exception e) { TickErr("Cocoon.UpdateRescue", e); }
            try { BrackenThief.ArmPose(); } catch (System.Exception e) { TickErr("BrackenThief.ArmPose", e); }
        }
    }
}
