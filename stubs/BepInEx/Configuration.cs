// Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg file of [Section] / Key = Value
// settings, read when bound and written back with every setting and its description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new();
        // Settings in the file that nothing has bound yet; kept and written back.
        readonly List<(string Section, string Key, string Value)> orphans = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) orphans.Add((section, line[..eq].Trim(), line[(eq + 1)..].Trim()));
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var bound = entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
            // A second bind of the same section and key returns the first entry. A type mismatch
            // throws InvalidCastException from this cast, where BepInEx throws ArgumentException.
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            int i = orphans.FindIndex(o => o.Section == section && o.Key == key);
            if (i >= 0) { entry.SetSerializedValue(orphans[i].Value); orphans.RemoveAt(i); }
            // Every new bind writes the file here; BepInEx saves on bind only while
            // SaveOnConfigSet is true.
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var all = entries.Select(e => (e.Definition.Section, e.Definition.Key, Value: e.GetSerializedValue(), Entry: e))
                .Concat(orphans.Select(o => (o.Section, o.Key, o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var section in all.GroupBy(x => x.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append($"[{section.Key}]\n\n");
                foreach (var x in section)
                {
                    x.Entry?.WriteDescription(sb);
                    sb.Append($"{x.Key} = {x.Value}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// No checks here; BepInEx's ConfigDefinition throws for characters such as '=', newlines
        /// or brackets and for leading or trailing whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// A null or empty list is accepted here, though BepInEx throws for both.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => ToText(BoxedValue);

        // A value that does not parse leaves the setting as it was.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType == typeof(string) ? Unescape(value)
                    : SettingType == typeof(bool) ? bool.Parse(value)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
            catch (OverflowException) { }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (Description.Description != "")
                foreach (string line in Description.Description.Split('\n')) sb.Append("## ").Append(line).Append('\n');
            sb.Append($"# Setting type: {SettingType.Name}\n# Default value: {ToText(DefaultValue)}\n");
            // BepInEx also lists an enum setting's names as its acceptable values; this stub
            // writes only an explicit acceptable-value list.
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
        }

        static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                if (c == 'n') sb.Append('\n');
                else if (c == 'r') sb.Append('\r');
                else if (c == 't') sb.Append('\t');
                else if (c == '\\') sb.Append('\\');
                else sb.Append('\\').Append(c);
            }
            return sb.ToString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => Value = defaultValue;

        // A value outside the acceptable values falls back to the default.
        public T Value
        {
            get => value;
            // Setting a value here neither raises a SettingChanged event nor saves the file, both
            // of which BepInEx does when the value changes.
            set => this.value = Description.AcceptableValues == null || Description.AcceptableValues.IsValid(value) ? value : (T)DefaultValue;
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
