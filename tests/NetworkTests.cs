/*
 * Drives the mod's named network messages between the host and a second NetworkManager acting as
 * client 1, and also checks config sync, the version check, LethalConfig menu hiding and the
 * logging switches. Nothing is sent on its own. Each side's outbox is drained with TakeOutbox, and
 * Pass delivers the messages meant for the receiver while that manager is the Singleton. Pass
 * returns the names in send order so a test can assert exactly what crossed. AsClient makes the
 * same swap for code that should run as the client. Dispose restores the host Singleton and the
 * version override so the next test starts clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalConfig;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class NetworkTests : RoundTest
    {
        /// <summary>
        /// The full set of names that must be registered. The compare is done as sets, so order
        /// does not matter, but any missing or extra handler fails.
        /// </summary>
        static readonly string[] Names =
        {
            "SpiderCocoon.RequestRelease", "SpiderCocoon.Release", "SpiderCocoon.RequestSteal", "SpiderCocoon.Steal",
            "SpiderCocoon.RequestDrop", "SpiderCocoon.Drop", "HungToDry.DormantReq", "HungToDry.Dormant",
            "SpiderCocoon.ConfigRequest", "SpiderCocoon.ConfigData", "HungToDry.Version", "SpiderCocoon.Outdoor",
            "SpiderCocoon.Depth", "SpiderCocoon.Web", "HungToDry.HangPos", "HungToDry.TdGrip", "HungToDry.TdBurrow",
            "HungToDry.TdForce", "HungToDry.MaskCorpse", "HungToDry.MaskSpring", "HungToDry.MaskMimic",
            "HungToDry.AbSpawn", "HungToDry.AbCutReq", "HungToDry.AbOpen", "HungToDry.AbWarn", "HungToDry.AbSmall",
            "HungToDry.Jumper", "HungToDry.JumperBite", "HungToDry.JumperMode", "HungToDry.JumperCling",
            "HungToDry.DbgCollapse",
        };

        // Another game in the lobby: client 1 with its own NetworkManager. The plug-in reads
        // NetworkManager.Singleton, so whichever peer acts or receives is made the Singleton meanwhile.
        NetworkManager client;

        /// <summary>
        /// Adds the player with this id 2 m from the indoor point, then starts a client manager
        /// with the same id. The override is set for one frame only, so the client's start-up
        /// announces that version (null means its own). Clearing it afterwards makes later code use
        /// its own version again.
        /// </summary>
        void JoinAsClient(string version = null, int id = 1)
        {
            Round.AddPlayer(id, Round.Indoors + new Vector3(2f, 0f, 0f));
            client = new GameObject("Client" + id).AddComponent<NetworkManager>();
            client.StartClient((ulong)id);
            VersionCheck.Override = version;
            AsClient(() => Engine.Frame());
            VersionCheck.Override = null;
        }

        void AsClient(Action act)
        {
            NetworkManager.SetSingleton(client);
            // try/finally restores the host even if the action throws, so a failed assert never
            // leaves the client as Singleton.
            try { act(); }
            finally { NetworkManager.SetSingleton(Round.Net); }
        }

        static List<string> Pass(NetworkManager from, NetworkManager to, string only = null)
        {
            List<string> names = new List<string>();
            // Taking the outbox empties it. Messages for another client, or filtered out by only,
            // are dropped for good and not kept for a later Pass.
            List<OutboxMessage> sent = from.CustomMessagingManager.TakeOutbox();
            // Whichever manager was Singleton is saved and restored, not necessarily the host.
            NetworkManager host = NetworkManager.Singleton;
            NetworkManager.SetSingleton(to);
            try
            {
                foreach (OutboxMessage m in sent)
                {
                    if (!m.IsFor(to.LocalClientId) || (only != null && m.Name != only)) continue;
                    names.Add(m.Name);
                    // Every delivery must be accepted, and afterwards no handler may have thrown
                    // and no log line may contain "failed".
                    Assert.True(to.CustomMessagingManager.Deliver(m), m.Name);
                }
            }
            finally { NetworkManager.SetSingleton(host); }
            Assert.Empty(to.CustomMessagingManager.HandlerErrors);
            Assert.DoesNotContain(Log, l => l.Contains("failed"));
            return names;
        }

        public override void Dispose()
        {
            VersionCheck.Override = null;
            NetworkManager.SetSingleton(Round.Net);
            // Null when the test never called JoinAsClient.
            if (client != null) UnityEngine.Object.Destroy(client.gameObject);
            base.Dispose();
        }

        [Fact]
        public void EveryNamedMessageIsRegisteredOnceTheNetworkIsUp()
        {
            // After shutdown, Ready must drop. Starting as a client registers nothing at once, but
            // within 0.1 s every name is registered and logged once. The host is restarted at the
            // end so teardown finds it running.
            Round.Net.Shutdown();
            Engine.Frame();
            Assert.False(CocoonNet.Ready);
            Round.Net.StartClient(1);
            Assert.Empty(Round.Net.CustomMessagingManager.HandlerNames);
            Engine.Run(0.1f);
            Assert.True(CocoonNet.Ready);
            Assert.Equal(new SortedSet<string>(Names), new SortedSet<string>(Round.Net.CustomMessagingManager.HandlerNames));
            Assert.Single(Log, l => l.Contains("network messages registered."));
            Round.Net.Shutdown();
            Round.Net.StartHost();
            Engine.Frame();
        }

        [Fact]
        public void ClientRequestsReachTheHostAndItsAnswersReachTheClient()
        {
            JoinAsClient();
            // The outboxes on both sides are cleared of join and spawn traffic, so Pass sees only
            // the request under test.
            client.CustomMessagingManager.TakeOutbox();
            PlayerControllerB victim = Round.LocalPlayer;
            SandSpiderAI spider = CarryingSpider();
            Round.Net.CustomMessagingManager.TakeOutbox();

            AsClient(() => CocoonNet.RequestDrop(0, 1));
            // The host handles the client's drop request, and the spider's target becomes player
            // 1.
            Assert.Equal(new[] { "SpiderCocoon.RequestDrop" }, Pass(client, Round.Net));
            Assert.True(Logged("Player 0 was dropped by the spider"));
            Assert.Same(Round.Players[1], spider.targetPlayer);

            AsClient(() => CocoonNet.RequestRelease(0, false));
            Assert.Equal(new[] { "SpiderCocoon.RequestRelease" }, Pass(client, Round.Net));
            Assert.False(Cocoon.IsCocooned(victim));
            // The host answers with Drop and then Release, in that order.
            Assert.Equal(new[] { "SpiderCocoon.Drop", "SpiderCocoon.Release" }, Pass(Round.Net, client));
        }

        [Fact]
        public void ClientPlaysByTheHostsSettingsOnlyWhileInItsLobby()
        {
            JoinAsClient();
            Assert.True(Logged("Config sync: asked the host for its settings."));
            // Host values are 99 for HangSeconds and 0.5 for LookSensitivity. The request and
            // version go across, and the host replies with these settings.
            Plugin.HangSeconds.Value = 99f;
            Plugin.LookSensitivity.Value = 0.5f;
            Round.Net.CustomMessagingManager.TakeOutbox();
            Assert.Equal(new[] { "SpiderCocoon.ConfigRequest", "HungToDry.Version" }, Pass(client, Round.Net));
            Assert.True(Logged("Config sync: sent the host's settings to client 1 ("));
            Assert.True(Logged("Version check: Player 1 has the same version (1.12.0)."));

            // The client's own settings, in its own file.
            float venom = Plugin.VenomSeconds.Value;
            // Both peers share one Plugin in this process, so these client values overwrite the
            // host's. Applying the host data must bring HangSeconds back to 99 and keep
            // LookSensitivity at 0.2, which is not taken from the host. It must also leave the
            // config file as it was, with one difference counted.
            AsClient(() => { Plugin.HangSeconds.Value = 30f; Plugin.LookSensitivity.Value = 0.2f; });
            string file = File.ReadAllText(Game.ConfigFile);
            Pass(Round.Net, client);
            Assert.Equal(99f, Plugin.HangSeconds.Value);
            Assert.Equal(0.2f, Plugin.LookSensitivity.Value);
            Assert.Equal(file, File.ReadAllText(Game.ConfigFile));
            Assert.True(Logged("Config sync: using the host's settings (1 differ from yours)."));
            Assert.True(Logged("Version check: the host has the same version (1.12.0)."));

            // A host change to VenomSeconds goes out live as ConfigData and overrides the client's
            // value.
            Plugin.VenomSeconds.Value = venom + 3f;
            AsClient(() => Plugin.VenomSeconds.Value = venom);
            Assert.Equal(new[] { "SpiderCocoon.ConfigData" }, Pass(Round.Net, client));
            Assert.Equal(venom + 3f, Plugin.VenomSeconds.Value);
            Assert.True(Logged("Config sync: the host changed a setting (1 updated here)."));

            // The host's 6 s wait for the version ends first: leaving clears the shared handshake.
            AsClient(() => Engine.Run(6f, 0.1f));
            // Leaving restores the client's own values, 30 and the original venom: 2 settings
            // restored.
            client.Shutdown();
            AsClient(() => Engine.Frame());
            Assert.Equal(30f, Plugin.HangSeconds.Value);
            Assert.Equal(venom, Plugin.VenomSeconds.Value);
            Assert.True(Logged("Config sync: left the lobby, your own settings are back (2 restored)."));
        }

        [Fact]
        public void ClientOnAnotherBuildIsWarnedAndSkipsWhatItDoesNotKnow()
        {
            JoinAsClient();
            // The host binds an extra setting before answering and removes it before the client
            // reads. The client then meets one unknown entry and skips it, reporting 0 differing,
            // and warns that the build differs.
            ConfigEntry<int> extra = Plugin.Cfg.Bind("Spider", "OnlyInTheHostsBuild", 1, "A setting this client's build lacks.");
            Pass(client, Round.Net);
            Plugin.Cfg.Remove(extra.Definition);
            Pass(Round.Net, client);
            Assert.True(Logged("(0 differ from yours, 1 unknown to this build and skipped)."));
            Assert.True(Logged("Config sync: the host's Hung to Dry build differs from yours"));
            Assert.Contains(Round.Hud.TipsShown, t => t.Body.StartsWith("Your mod build is different from the host's."));
            Engine.Run(6f, 0.1f); // the host's version wait ends within this test
        }

        [Fact]
        public void DifferentVersionWarnsHostAndClient()
        {
            JoinAsClient("1.11.0");
            // Only the version message crosses, so the host warns about 1.11.0. The override is
            // then set again so the client compares as 1.11.0. Dispose clears it.
            Pass(client, Round.Net, VersionCheck.Name);
            Assert.True(Logged("Version check: Player 1 (client 1) has Hung to Dry 1.11.0 and you have 1.12.0."));
            VersionCheck.Override = "1.11.0";
            Pass(Round.Net, client);
            Assert.True(Logged("Version check: the host has Hung to Dry 1.12.0 and you have 1.11.0."));
            Assert.Contains(Round.Hud.TipsShown, t => t.Body == "Player 1 has Hung to Dry 1.11.0, you have 1.12.0. Everyone in the lobby needs the same version.");
            Assert.Contains(Round.Hud.TipsShown, t => t.Body.StartsWith("The host has Hung to Dry 1.12.0 and you have 1.11.0."));
        }

        [Fact]
        public void ClientThatSendsNoVersionIsNamedAsOlder()
        {
            JoinAsClient(id: 2);
            // Only the config request crosses, so the host never gets a version. At 5.5 s it has
            // not reported yet; by 6.5 s it names player 2 as running an older version.
            Pass(client, Round.Net, ConfigSync.RequestName);
            Engine.Run(5.5f, 0.1f);
            Assert.False(Logged("(client 2) sent no version"));
            Engine.Run(1f, 0.1f);
            Assert.True(Logged("Version check: Player 2 (client 2) sent no version: they have a Hung to Dry older than 1.12.0."));
            Assert.Contains(Round.Hud.TipsShown, t => t.Body.StartsWith("Player 2 has an older Hung to Dry (before 1.12.0)."));
        }

        [Fact]
        public void LethalConfigMenuLeavesOutAdvancedAndTestingSettings()
        {
            IReadOnlyList<ConfigEntryBase> skipped = LethalConfigManager.SkippedEntries;
            int hidden = 0;
            foreach (ConfigEntryBase e in Plugin.Cfg.GetConfigEntries())
            {
                string d = e.Description != null ? e.Description.Description : "";
                // A setting is advanced if its section is Testing, its description starts with
                // "Advanced. " or it contains "Testing only". The menu must skip exactly those.
                bool advanced = e.Definition.Section == "Testing" || d.StartsWith("Advanced. ") || d.Contains("Testing only");
                Assert.True(advanced == skipped.Contains(e), e.Definition.ToString());
                if (advanced) hidden++;
            }
            Assert.Equal(hidden, skipped.Count);
            Assert.True(skipped.Contains(Plugin.StrugglePresses));
            Assert.True(skipped.Contains(Plugin.DebugLogging));
            Assert.False(skipped.Contains(Plugin.HangSeconds));
        }

        [Fact]
        public void LethalConfigMenuShowsEverythingWhenAskedOrIsLeftAloneWhenAbsent()
        {
            // Keeps the skip list from load so the finally block can restore it and LethalConfig's
            // registration for later tests.
            List<ConfigEntryBase> atLoad = new List<ConfigEntryBase>(LethalConfigManager.SkippedEntries);
            PluginInfo lethalConfig = Chainloader.PluginInfos[Chainloader.LethalConfigGUID];
            try
            {
                LethalConfigManager.ClearSkipped();
                Plugin.ShowAdvancedInMenu.Value = true;
                // With show-advanced on, nothing is skipped.
                AdvancedHider.Apply(Plugin.Cfg);
                Assert.Empty(LethalConfigManager.SkippedEntries);

                Plugin.ShowAdvancedInMenu.Value = false;
                // With LethalConfig absent, nothing is skipped and nothing is logged.
                Chainloader.PluginInfos.Remove(Chainloader.LethalConfigGUID);
                AdvancedHider.Apply(Plugin.Cfg);
                Assert.Empty(LethalConfigManager.SkippedEntries);
                Assert.Empty(Log);

                Chainloader.PluginInfos[Chainloader.LethalConfigGUID] = lethalConfig;
                AdvancedHider.Apply(Plugin.Cfg);
                // With LethalConfig restored, the load-time count is hidden again, and the shown
                // count logged is the total minus that count.
                Assert.Equal(atLoad.Count, LethalConfigManager.SkippedEntries.Count);
                Assert.True(Logged("LethalConfig menu: " + (Plugin.Cfg.Count - atLoad.Count) + " settings shown, " + atLoad.Count + " advanced/testing settings hidden"));
            }
            finally
            {
                Chainloader.PluginInfos[Chainloader.LethalConfigGUID] = lethalConfig;
                LethalConfigManager.ClearSkipped();
                foreach (ConfigEntryBase e in atLoad) LethalConfigManager.SkipAutoGenFor(e);
            }
        }

        [Fact]
        public void DebugLoggingAndVerboseLogsGateTheirLines()
        {
            // Debug on with verbose off logs the grab line but not the touch line. Turning verbose
            // on makes a touch log its reason.
            Plugin.DebugLogging.Value = true;
            Plugin.VerboseLogs.Value = false;
            SandSpiderAI spider = CarryingSpider();
            Assert.True(Logged("Grab: spider="));
            Assert.False(Logged("Spider touch ["));

            Plugin.VerboseLogs.Value = true;
            spider.OnCollideWithPlayer(Round.LocalPlayer.playerCollider);
            Assert.True(Logged("]: NO bite because: spider is holding a body"));
        }

        [Fact]
        public void NotTargetableMessageStaysQuietWithoutVerboseLogsAtStartUp()
        {
            // The spider is flagged as outside. Its touch must do nothing: no damage, no venom,
            // and no "not targetable" text on the console, which is captured and restored in a
            // finally block.
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(1f, 0f, 0f), outside: true);
            Engine.Run(1.5f);
            TextWriter console = Console.Out;
            StringWriter seen = new StringWriter();
            Console.SetOut(seen);
            try { spider.OnCollideWithPlayer(Round.LocalPlayer.playerCollider); }
            finally { Console.SetOut(console); }
            Assert.Equal(100, Round.LocalPlayer.health);
            Assert.False(Cocoon.IsVenomed(Round.LocalPlayer));
            Assert.DoesNotContain("Player is not targetable", seen.ToString());
        }

        [Fact]
        public void VenomTimerIsOnScreenWhileDebugLogging()
        {
            Plugin.VenomSeconds.Value = 10f;
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(1f, 0f, 0f));
            Engine.Run(1.5f);
            spider.OnCollideWithPlayer(Round.LocalPlayer.playerCollider);
            Engine.Run(1f);
            // Without debug logging, no venom timer is drawn. One frame with it on must draw one.
            Assert.DoesNotContain(Engine.Drawn, d => d.Text != null && d.Text.StartsWith("Venom: "));
            Plugin.DebugLogging.Value = true;
            Engine.Frame();
            GuiDraw timer = Engine.Drawn.Find(d => d.Text != null && d.Text.StartsWith("Venom: ") && d.Text.EndsWith("s"));
            // Strips the 7-character "Venom: " prefix and the trailing "s", so "Venom: 9.0s" gives
            // "9.0". After about 1 s of a 10 s venom, the value must lie between 8.5 and 9.5.
            Assert.InRange(float.Parse(timer.Text.Substring(7, timer.Text.Length - 8), System.Globalization.CultureInfo.InvariantCulture), 8.5f, 9.5f);
        }

        [Fact]
        public void LogAllSoundsLogsEverySoundThatStartsAndStops()
        {
            AudioSource src = new GameObject("Radio").AddComponent<AudioSource>();
            src.clip = new AudioClip { name = "Static", length = 30f };
            src.loop = true;
            Plugin.DebugLogging.Value = true;
            Plugin.VerboseLogs.Value = true;
            src.Play();
            Engine.Run(6.5f, 0.1f);
            // Clearing lines after 7 s of play leaves only what is logged from here on.
            BepInEx.Logging.Logger.ClearLines();
            Engine.Run(0.5f);
            AudioClip beep = new AudioClip { name = "Beep", length = 0.2f };
            src.PlayOneShot(beep, 0.5f);
            // Debug and verbose on are not enough: without LogAllSounds, neither a start nor a
            // one-shot is logged.
            Assert.False(Logged("Sound start: "));
            Assert.False(Logged("Sound one-shot: "));

            Plugin.LogAllSounds.Value = true;
            Engine.Run(0.5f);
            // A looping clip that was already playing is reported within 0.5 s of the switch
            // turning on.
            Assert.True(Logged("Sound start: Radio | clip=Static | loop=True"));
            src.PlayOneShot(beep, 0.5f);
            // One-shots are logged at once with their volume scale to two decimals. A stop shows
            // up within 0.5 s.
            Assert.Contains(Log, l => l.Contains("Sound one-shot: Radio | clip=Beep | loop=True") && l.EndsWith(" | scale=0.50"));
            src.Stop();
            Engine.Run(0.5f);
            Assert.True(Logged("Sound stop: Radio | clip=Static"));
            UnityEngine.Object.Destroy(src.gameObject);
        }
    }
}
