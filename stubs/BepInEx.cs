/*
 * Replacement for the parts of the BepInEx mod loader that the plug-in calls: the plug-in base,
 * its settings file and its log. It is not BepInEx: a small working version written from the
 * plug-in's calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        // The host may point it elsewhere before it loads a plug-in.
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // The loader names the log and the settings file after the class's BepInPlugin attribute.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        // Reads the "Key = value" lines that an earlier start wrote or a user edited.
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (equals > 0 && !line.StartsWith("#"))
                    _saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// A section and key that were never bound give null in this stub, unlike BepInEx, whose
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// A value already in the file wins over the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry here, where BepInEx
            // returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_saved.TryGetValue(section + "." + key, out string text))
                entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so values read from the file but never bound are lost,
        /// unlike BepInEx, which writes such orphaned entries back; the setting-type and
        /// default-value lines that BepInEx writes are left out too.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using StreamWriter writer = new StreamWriter(_path);
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                    writer.WriteLine(Environment.NewLine + "## " + entry.Description.Description + Environment.NewLine +
                        entry.Key + " = " + entry.SerializedValue);
                writer.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;

        internal abstract string SerializedValue { get; }

        /// <summary>
        /// Sets the value from text in the invariant culture, as the settings file holds it.
        /// </summary>
        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// Kept within the acceptable values; a change is saved and raises SettingChanged.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null)
                    value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(value, _value))
                    return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string SerializedValue =>
            _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Text that does not convert throws here, while BepInEx logs a warning and keeps the old
        /// value.
        /// </summary>
        public override void SetSerializedValue(string value)
        {
            Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// There is no check that the minimum lies below the maximum, which the BepInEx constructor
        /// throws on.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0)
                return _min;
            return _max.CompareTo(value) < 0 ? _max : value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName)
        {
            _name = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        // One line each on standard output, where the game's console shows it.
        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _name + "] " + data);
        }
    }
}
