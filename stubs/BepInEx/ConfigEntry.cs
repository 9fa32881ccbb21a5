// Stand-in for BepInEx (BepInEx.Configuration): the setting types. A ConfigEntry holds one typed
// value, clamps it to its acceptable range, and tells its ConfigFile when it changes.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting; two definitions with the same pair are equal.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; private set; }
        public string Key { get; private set; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, "section");
            Check(key, "key");
            Section = section;
            Key = key;
        }

        // A name with these characters could not be written to, or read back from, the .cfg file.
        private static void Check(string value, string what)
        {
            if (value == null) throw new ArgumentNullException(what);
            if (value.Trim().Length != value.Length || value.Length == 0)
                throw new ArgumentException("The " + what + " can't be empty or start or end with a space: \"" + value + "\"");
            if (value.IndexOfAny(new[] { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("The " + what + " contains a character that can't be written to a .cfg file: \"" + value + "\"");
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && other.Section == Section && other.Key == Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    /// <summary>The text shown above a setting and, optionally, the values it may take.</summary>
    public class ConfigDescription
    {
        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
        public object[] Tags { get; private set; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty
        {
            get { return new ConfigDescription("", null); }
        }
    }

    /// <summary>The values a setting may take.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; private set; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        /// <summary>The nearest acceptable value to the given one.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The comment line written to the .cfg file above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>A closed range [MinValue, MaxValue]; values outside are moved to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigValueText.ToText(MinValue, typeof(T))
                + " to " + ConfigValueText.ToText(MaxValue, typeof(T));
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; private set; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    /// <summary>One setting of a ConfigFile, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; private set; }
        public ConfigDefinition Definition { get; private set; }
        public ConfigDescription Description { get; private set; }
        public Type SettingType { get; private set; }
        public object DefaultValue { get; private set; }

        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            if (configDescription != null && configDescription.AcceptableValues != null
                && !settingType.IsAssignableFrom(configDescription.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of type " + configDescription.AcceptableValues.ValueType
                    + ", the setting is of type " + settingType);
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        /// <summary>The value as written in the .cfg file.</summary>
        public string GetSerializedValue()
        {
            return ConfigValueText.ToText(BoxedValue, SettingType);
        }

        /// <summary>Sets the value from its .cfg text; text that does not parse is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            if (!TryParse(value, out parsed)) return;
            BoxedValue = parsed;
        }

        internal bool TryParse(string value, out object parsed)
        {
            try
            {
                parsed = ConfigValueText.FromText(value, SettingType);
                return true;
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
                parsed = null;
                return false;
            }
        }

        /// <summary>Sets the value without raising SettingChanged (used while binding, from the file).</summary>
        internal abstract void SetQuietly(object value);

        protected object ClampValue(object value)
        {
            if (Description.AcceptableValues != null) return Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>The lines written to the .cfg file for this setting.</summary>
        public void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                {
                    sb.Append("## ").Append(line).Append('\n');
                }
            }
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ConfigValueText.ToText(DefaultValue, SettingType)).Append('\n');
            // Unlike BepInEx, an enum setting with no acceptable values gets no "# Acceptable
            // values:" line listing the enum's names, and a flags enum gets no note on combining
            // them.
            if (Description.AcceptableValues != null)
            {
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
        }
    }

    /// <summary>One typed setting.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        /// <summary>Raised when this entry's value changes.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = (T)ClampValue(defaultValue);
        }

        /// <summary>Setting it clamps to the acceptable range; a real change raises SettingChanged and saves.</summary>
        public T Value
        {
            get { return typedValue; }
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(typedValue, clamped)) return;
                typedValue = clamped;
                EventHandler handler = SettingChanged;
                if (handler != null) handler(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal override void SetQuietly(object value)
        {
            typedValue = (T)ClampValue(value);
        }
    }

    /// <summary>
    /// How values are written as .cfg text and read back: bool as true/false, numbers in the
    /// invariant culture, enums by name, strings with backslash escapes so they stay on one line.
    /// </summary>
    internal static class ConfigValueText
    {
        internal static bool CanConvert(Type t)
        {
            // Only strings, bools, enums, primitive numbers and decimal convert here. For any
            // other type, FromText throws and ToText falls back to Convert.ToString. BepInEx's
            // TomlTypeConverter also handles Unity's Color, Vector2, Vector3, Vector4 and
            // Quaternion, along with any converters added to it.
            return t == typeof(string) || t == typeof(bool) || t.IsEnum || t.IsPrimitive || t == typeof(decimal);
        }

        internal static string ToText(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(string)) return Escape((string)value);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            if (t == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (t == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object FromText(string text, Type t)
        {
            if (text == null) throw new ArgumentNullException("text");
            if (t == typeof(string)) return Unescape(text);
            text = text.Trim();
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
