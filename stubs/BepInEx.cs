// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, the base plug-in with its log and
// its config file, and the log source. The config file is kept in BepInEx's plain form under
// BepInEx/config/ in the current folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            // The version argument is dropped here and the attribute has no Version property,
            // unlike BepInEx, whose attribute keeps the plug-in's version.
            this.GUID = GUID; this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, string description)
        {
            ConfigFile = file; Definition = definition; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Text => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        internal void SetText(string text) =>
            BoxedValue = Convert.ChangeType(text, DefaultValue.GetType(), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        // What the file held for entries not bound yet, by "Section/Key".
        private readonly Dictionary<string, string> orphans = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, while BepInEx hands
            // back the entry it already holds for that definition.
            var e = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            entries.Add(e);
            if (orphans.Remove(section + "/" + key, out var text)) try { e.SetText(text); } catch (FormatException) { }
            if (SaveOnConfigSet) Save();
            return e;
        }

        /// <summary>Reads the file again; an entry whose value changed raises SettingChanged.</summary>
        public void Reload() => Read();

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith('#') || eq < 0) continue;
                string key = line[..eq].Trim(), text = line[(eq + 1)..].Trim();
                var e = entries.FirstOrDefault(x => x.Definition.Section == section && x.Definition.Key == key);
                if (e == null) { orphans[section + "/" + key] = text; continue; }
                try { e.SetText(text); } catch (FormatException) { }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            // Only bound entries are written, so a key still held in orphans is lost from the file
            // at the next save; BepInEx writes orphaned entries back as well, and adds
            // setting-type and default-value lines that this stub leaves out.
            foreach (var g in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine($"[{g.Key}]");
                foreach (var e in g)
                {
                    w.WriteLine();
                    w.WriteLine("## " + e.Description);
                    w.WriteLine($"{e.Definition.Key} = {e.Text}");
                }
                w.WriteLine();
            }
        }

        internal void OnSettingChanged(ConfigEntryBase e)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
            if (SaveOnConfigSet) Save();
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject manager;

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds the component to BepInEx's own object, kept across scenes, so the
        /// frame loop updates it.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return manager.AddComponent<T>();
        }
    }
}
