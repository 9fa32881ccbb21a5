// Stand-in for BepInEx (Paths): the game folder layout. The host sets the game root; the BepInEx
// folders follow from it.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The game folder (the one that holds the BepInEx folder). Null until set.</summary>
        public static string GameRootPath { get; private set; }

        /// <summary>GameRoot/BepInEx: LogOutput.log lives here.</summary>
        public static string BepInExRootPath { get; private set; }

        /// <summary>GameRoot/BepInEx/config: plug-ins' .cfg files and their own data files.</summary>
        public static string ConfigPath { get; private set; }

        /// <summary>GameRoot/BepInEx/plugins: the loader looks for plug-in DLLs here.</summary>
        public static string PluginPath { get; private set; }

        /// <summary>
        /// Stand-in only (the real loader learns this from the game's executable): points every path
        /// at the given game folder. No folder is created here; the config file and the log create
        /// theirs when they first write.
        /// </summary>
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
