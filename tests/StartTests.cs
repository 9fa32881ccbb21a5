using System.IO;
using BepInEx.Bootstrap;
using SpiderCocoon;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class StartTests : RoundTest
    {
        [Fact]
        public void LoaderBindsAndSavesTheSettings()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("Landevia.HungToDry"));
            string cfg = File.ReadAllText(Game.ConfigFile);
            Assert.Contains("[General]", cfg);
            Assert.Contains("SecondsHangingBeforeDeath = 45", cfg);
            Assert.Contains("[Trapdoor]", cfg);
            // The value already in the file is kept; the one outside its range is clamped.
            Assert.Equal(2.5f, Plugin.TreeHangOut.Value);
            Assert.Equal(160f, Plugin.TreeLegSpread.Value);
        }
    }
}
