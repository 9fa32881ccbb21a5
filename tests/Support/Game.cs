using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using SpiderCocoon;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    /// <summary>
    /// The plug-in is loaded once per test run, through the stand-in loader from a game folder, as
    /// BepInEx loads it in the game: its state is static and its Harmony patches are process-wide.
    /// </summary>
    public static class Game
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "hungtodry-tests-" + Environment.ProcessId);
        public static string ConfigFile => Path.Combine(Paths.ConfigPath, "Landevia.HungToDry.cfg");

        static Game()
        {
            string plugins = Path.Combine(Root, "BepInEx", "plugins");
            string config = Path.Combine(Root, "BepInEx", "config");
            Directory.CreateDirectory(plugins);
            Directory.CreateDirectory(config);
            foreach (string name in new[] { "SpiderCocoon.dll", "trapdoor_burrow.obj", "trapdoor_spots.txt" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(plugins, name), true);
            // A file a player already has: values the plug-in keeps, one outside its range. DebugLogging
            // is read at start-up to add the one-shot sound patch; it goes back off once loaded.
            File.WriteAllText(Path.Combine(config, "Landevia.HungToDry.cfg"),
                "[Testing]\nDebugLogging = true\n[Tree]\nTreeHangOut = 2.5\nTreeLegSpread = 500\n");
            BepInEx.Logging.Logger.ConsoleEnabled = false;
            Paths.SetGameRoot(Root);
            Chainloader.Start(withLethalConfig: true);
            Plugin.DebugLogging.Value = false;
        }

        public static void Load() { }
    }

    [CollectionDefinition("Game")]
    public class GameCollection { }

    /// <summary>
    /// Each test gets a fresh round with the local player (the host) standing indoors and no key held
    /// (a test before may have left one down); after it the round ends and the ship is reset as the
    /// game does, and every setting the test changed is put back.
    /// </summary>
    [Collection("Game")]
    public abstract class RoundTest : IDisposable
    {
        /// <summary>The game's private field for the body a spider is carrying.</summary>
        protected static readonly FieldInfo HeldBody = typeof(SandSpiderAI).GetField("currentlyHeldBody", BindingFlags.Instance | BindingFlags.NonPublic);

        protected readonly StandInRound Round;
        private readonly Dictionary<ConfigEntryBase, string> settings = new Dictionary<ConfigEntryBase, string>();

        protected RoundTest()
        {
            Game.Load();
            foreach (ConfigEntryBase e in Plugin.Cfg.GetConfigEntries())
                settings[e] = e.GetSerializedValue();
            // Plain bunker spiders indoors unless a test asks for ceiling spiders or stalkers.
            Plugin.CeilingChance.Value = 0f;
            Plugin.IndoorStalkChance.Value = 0f;
            // The same rolls whatever ran before.
            UnityEngine.Random.InitState(1);
            Round = StandInRound.Host();
            BepInEx.Logging.Logger.ClearLines();
            Keyboard.current.ReleaseAll();
        }

        /// <summary>A spider that bit the local player (venom off) and now carries their wrapped body.</summary>
        protected SandSpiderAI CarryingSpider()
        {
            Plugin.VenomSeconds.Value = 0f;
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(1f, 0f, 0f));
            Engine.Run(1.5f);
            spider.OnCollideWithPlayer(Round.LocalPlayer.playerCollider);
            for (int i = 0; i < 100 && HeldBody.GetValue(spider) == null; i++) Engine.Run(0.1f);
            Assert.NotNull(HeldBody.GetValue(spider));
            return spider;
        }

        /// <summary>
        /// The local player, moved to the spot, is bitten (venom off) by a spider 1 m beside them and,
        /// once it has wrapped them, the spider hangs them.
        /// </summary>
        protected SandSpiderAI BittenAndHungAt(Vector3 at)
        {
            Plugin.VenomSeconds.Value = 0f;
            Round.MovePlayer(Round.LocalPlayer, at);
            SandSpiderAI spider = Round.SpawnSpider(at + new Vector3(1f, 0f, 0f));
            Engine.Run(1.5f);
            spider.OnCollideWithPlayer(Round.LocalPlayer.playerCollider);
            Engine.Run(6f);
            spider.SpiderHangBodyServerRpc();
            return spider;
        }

        /// <summary>
        /// Runs a check on client 1's game: the host's session ends, this process joins as client 1
        /// with the object entered under its id (and owner), and the host's session comes back afterwards.
        /// </summary>
        protected void OnClient(Unity.Netcode.NetworkObject spawned, Action check, ulong owner = 0)
        {
            ulong id = spawned.NetworkObjectId;
            Round.Net.Shutdown();
            try
            {
                Round.Net.StartClient(1);
                Engine.Frame();
                spawned.SpawnAs(id, owner);
                check();
            }
            finally
            {
                Round.Net.Shutdown();
                Round.Net.StartHost();
            }
        }

        /// <summary>Runs frames of 0.05 s until done holds or the seconds are up; says whether it holds.</summary>
        protected static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.05f)
                Engine.Frame(0.05f);
            return done();
        }

        /// <summary>Presses the key for one frame of dt and lets it up for the next.</summary>
        protected static void Tap(Key key, float dt = 1f / 60f)
        {
            Keyboard.current.Press(key);
            Engine.Frame(dt);
            Keyboard.current.Release(key);
            Engine.Frame(dt);
        }

        protected static List<string> Log => BepInEx.Logging.Logger.LineTexts;
        protected static bool Logged(string part) => Log.Exists(l => l.Contains(part));

        public virtual void Dispose()
        {
            Round.EndRound();
            Round.ResetShip();
            foreach (KeyValuePair<ConfigEntryBase, string> kv in settings)
                if (kv.Key.GetSerializedValue() != kv.Value)
                    kv.Key.SetSerializedValue(kv.Value);
        }
    }
}
