// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), which can't
// be had here: only what src/ calls. Settings live in memory, found again by section and key; log
// lines are printed with their level and kept.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile();
        }

        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(configDescription, defaultValue);
            // Binding the same section and key again replaces the old entry here, whereas BepInEx
            // hands back the entry already bound.
            _entries[section + "." + key] = entry;
            return entry;
        }

        // The setting bound under that section and key, or null.
        public ConfigEntryBase this[string section, string key]
        {
            // An unbound key gives null in this stub, unlike BepInEx, whose indexer throws for it.
            get { return _entries.TryGetValue(section + "." + key, out var entry) ? entry : null; }
        }
    }

    public abstract class ConfigEntryBase
    {
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigDescription _description;
        private T _value;

        internal ConfigEntry(ConfigDescription description, T value) { _description = description; Value = value; }

        // A value outside the acceptable range is brought back into it, as the loader does.
        public T Value
        {
            get { return _value; }
            set { _value = _description.AcceptableValues != null ? (T)_description.AcceptableValues.Clamp(value) : value; }
        }

        public override Type SettingType { get { return typeof(T); } }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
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
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line logged through any source, as printed.
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            var line = "[" + level + ": " + SourceName + "] " + data;
            Lines.Add(line);
            System.Console.WriteLine(line);
        }
    }
}
