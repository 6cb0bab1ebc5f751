// Stand-in for BepInEx, the loader: the plugin attribute, the IL2CPP plugin base with its log and
// its config file, the log source, and a small real .cfg file with bound entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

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
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        // Values in the file that no entry is bound to yet; they are kept on saving.
        private Dictionary<(string, string), string> orphans;
        internal readonly object Sync = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            orphans = Read();
        }

        public string ConfigFilePath { get; }

        // The value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (Sync)
            {
                // Binding the same section and key again adds a second entry in this stub; BepInEx
                // returns the entry already bound to them.
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                if (orphans.Remove((section, key), out string? text)) entry.SetSerializedValue(text);
                entries.Add(entry);
                Save();
                return entry;
            }
        }

        // Reads the file again into the bound entries, without saving.
        public void Reload()
        {
            lock (Sync)
            {
                orphans = Read();
                foreach (var entry in entries)
                    if (orphans.Remove((entry.Section, entry.Key), out string? text)) entry.SetSerializedValue(text);
            }
        }

        internal void Save()
        {
            lock (Sync)
            {
                var sb = new StringBuilder();
                string? section = null;
                foreach (var entry in entries)
                {
                    if (entry.Section != section)
                    {
                        section = entry.Section;
                        sb.Append('[').Append(section).Append("]\n\n");
                    }
                    // Only the description and the value are written here; BepInEx also writes a
                    // header and the setting's type and default value as comments.
                    sb.Append("## ").Append(entry.Description).Append('\n');
                    sb.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                foreach (var orphan in orphans) sb.Append('[').Append(orphan.Key.Item1).Append("]\n").Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).Append("\n\n");
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description) { value = defaultValue; }

        // Setting the value saves the file.
        public T Value
        {
            get => value;
            // No SettingChanged event is raised here, unlike BepInEx's ConfigEntry.
            set { lock (ConfigFile.Sync) { this.value = value; ConfigFile.Save(); } }
        }

        public override string GetSerializedValue()
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        // Text that does not parse leaves the value as it is.
        public override void SetSerializedValue(string text)
        {
            try
            {
                value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException) { }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject? manager;

        // Named and filed after the plugin's own attribute, as the loader does.
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(
                Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        public Logging.ManualLogSource Log { get; }
        public Configuration.ConfigFile Config { get; }

        public abstract void Load();

        // Added to one kept object, so the engine calls its Update each frame.
        public T AddComponent<T>() where T : Component
        {
            manager ??= new GameObject("BepInEx_Manager");
            return manager.AddComponent<T>();
        }
    }
}
