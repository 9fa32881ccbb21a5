// Stand-in for LethalConfig (the in-game settings menu): the menu is not drawn here; what a plug-in
// asks to leave out of it is remembered for the host to read.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        private static readonly List<ConfigEntryBase> skipped = new List<ConfigEntryBase>();

        /// <summary>Leaves the setting out of the menu that is made from the config file.</summary>
        public static void SkipAutoGenFor(ConfigEntryBase configEntryBase)
        {
            if (configEntryBase != null && !skipped.Contains(configEntryBase)) skipped.Add(configEntryBase);
        }

        /// <summary>Stand-in only: the settings left out of the menu, in the order they were named.</summary>
        public static IReadOnlyList<ConfigEntryBase> SkippedEntries
        {
            get { return skipped.AsReadOnly(); }
        }

        /// <summary>Stand-in only: forgets the skipped settings.</summary>
        public static void ClearSkipped()
        {
            skipped.Clear();
        }
    }
}

namespace LethalConfig.ConfigItems
{
    // The menu's item types are not stood in for; this keeps the namespace that src imports.
    internal static class ConfigItemsPlaceholder
    {
    }
}

namespace LethalConfig.ConfigItems.Options
{
    // The menu's item options are not stood in for; this keeps the namespace that src imports.
    internal static class OptionsPlaceholder
    {
    }
}
