using System.IO;
using BepInEx.Bootstrap;
using SpiderCocoon;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class StartTests : RoundTest
    {
        [Fact]
        public void LoaderBindsSavesAndPatches()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("Landevia.HungToDry"));
            string cfg = File.ReadAllText(Game.ConfigFile);
            Assert.Contains("[General]", cfg);
            Assert.Contains("SecondsHangingBeforeDeath = 45", cfg);
            Assert.Contains("[Trapdoor]", cfg);
            // The value already in the file is kept; the one outside its range is clamped.
            Assert.Equal(2.5f, Plugin.TreeHangOut.Value);
            Assert.Equal(160f, Plugin.TreeLegSpread.Value);

            // The game's own bite is patched away: a touch does no damage.
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new UnityEngine.Vector3(1f, 0f, 0f));
            Engine.Run(1.5f);
            spider.OnCollideWithPlayer(Round.LocalPlayer.playerCollider);
            Engine.Frame();
            Assert.Equal(100, Round.LocalPlayer.health);
            Assert.False(Round.LocalPlayer.isPlayerDead);
            Assert.True(Logged("Spider hit intercepted"));
        }
    }
}
