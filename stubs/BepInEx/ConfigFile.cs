// Stand-in for BepInEx (BepInEx.Configuration.ConfigFile): a plug-in's settings and their .cfg file.
// The file is read when the ConfigFile is made; a value found there wins over the default at Bind;
// the file is written at each Bind and at each change while SaveOnConfigSet is on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Bound in this order; GetConfigEntries and Keys keep it.
        private readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        // Values read from the file for settings that are not bound (yet): applied at their Bind,
        // written back meanwhile so nothing the user set is lost.
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();

        /// <summary>The full path of the .cfg file.</summary>
        public string ConfigFilePath { get; private set; }

        /// <summary>Save the file whenever a setting's value changes.</summary>
        public bool SaveOnConfigSet { get; set; }

        /// <summary>The plug-in that owns the file (its name and version head the file).</summary>
        public BepInPlugin OwnerMetadata { get; private set; }

        /// <summary>Raised after any setting of this file changed value.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException("configPath");
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            SaveOnConfigSet = true;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public int Count
        {
            get { lock (ioLock) { return entries.Count; } }
        }

        /// <summary>The definitions of the bound settings, in the order they were bound.</summary>
        public ICollection<ConfigDefinition> Keys
        {
            get { lock (ioLock) { return new List<ConfigDefinition>(order); } }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) { return entries[key]; } }
        }

        /// <summary>Every bound setting, in the order they were bound.</summary>
        public ConfigEntryBase[] GetConfigEntries()
        {
            lock (ioLock)
            {
                ConfigEntryBase[] result = new ConfigEntryBase[order.Count];
                for (int i = 0; i < order.Count; i++) result[i] = entries[order[i]];
                return result;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>
        /// Makes the setting, or returns the one already bound under the same section and key. A
        /// value for it in the file replaces the default (clamped to the acceptable values).
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigValueText.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " can't be stored in a config file");
            ConfigEntry<T> entry;
            lock (ioLock)
            {
                ConfigEntryBase existing;
                if (entries.TryGetValue(configDefinition, out existing))
                {
                    entry = existing as ConfigEntry<T>;
                    if (entry == null)
                        throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType);
                    return entry;
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                string text;
                if (orphaned.TryGetValue(configDefinition, out text))
                {
                    object parsed;
                    if (entry.TryParse(text, out parsed)) entry.SetQuietly(parsed);
                    orphaned.Remove(configDefinition);
                }
                entries[configDefinition] = entry;
                order.Add(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Removes a setting; its current value stays in the file as an unbound one.</summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (ioLock)
            {
                ConfigEntryBase entry;
                if (!entries.TryGetValue(key, out entry)) return false;
                entries.Remove(key);
                order.Remove(key);
                orphaned[key] = entry.GetSerializedValue();
                return true;
            }
        }

        /// <summary>
        /// Reads the file, when the ConfigFile is made (nothing is bound yet): each value is kept for
        /// its setting's Bind.
        /// </summary>
        private void Reload()
        {
            lock (ioLock)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    ConfigDefinition def;
                    try
                    {
                        def = new ConfigDefinition(section, key);
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    orphaned[def] = value;
                }
            }
        }

        /// <summary>Writes every setting (and every unbound value read from the file) to the .cfg file.</summary>
        public void Save()
        {
            lock (ioLock)
            {
                StringBuilder sb = new StringBuilder();
                if (OwnerMetadata != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(OwnerMetadata.Name)
                      .Append(" v").Append(OwnerMetadata.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(OwnerMetadata.GUID).Append('\n');
                    sb.Append('\n');
                }

                // Sections in name order, each with its settings in name order.
                SortedDictionary<string, SortedDictionary<string, object>> bySection =
                    new SortedDictionary<string, SortedDictionary<string, object>>(StringComparer.Ordinal);
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in entries) Add(bySection, kv.Key, kv.Value);
                foreach (KeyValuePair<ConfigDefinition, string> kv in orphaned) Add(bySection, kv.Key, kv.Value);

                foreach (KeyValuePair<string, SortedDictionary<string, object>> section in bySection)
                {
                    sb.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (KeyValuePair<string, object> setting in section.Value)
                    {
                        ConfigEntryBase entry = setting.Value as ConfigEntryBase;
                        if (entry != null)
                        {
                            entry.WriteDescription(sb);
                            sb.Append(setting.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                        }
                        else
                        {
                            sb.Append(setting.Key).Append(" = ").Append((string)setting.Value).Append("\n\n");
                        }
                    }
                }

                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(true));
            }
        }

        private static void Add(SortedDictionary<string, SortedDictionary<string, object>> bySection, ConfigDefinition def, object value)
        {
            SortedDictionary<string, object> section;
            if (!bySection.TryGetValue(def.Section, out section))
            {
                section = new SortedDictionary<string, object>(StringComparer.Ordinal);
                bySection[def.Section] = section;
            }
            section[def.Key] = value;
        }

        /// <summary>Called by an entry whose value changed: raises SettingChanged, then saves if SaveOnConfigSet.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            EventHandler<SettingChangedEventArgs> handler = SettingChanged;
            if (handler != null)
            {
                SettingChangedEventArgs args = new SettingChangedEventArgs(changedEntry);
                // A failing listener is logged, as the loader would; the others still hear of it.
                foreach (Delegate d in handler.GetInvocationList())
                {
                    try
                    {
                        ((EventHandler<SettingChangedEventArgs>)d)(sender, args);
                    }
                    catch (Exception e)
                    {
                        Log.LogError(e);
                    }
                }
            }
            if (SaveOnConfigSet) Save();
        }
    }
}
