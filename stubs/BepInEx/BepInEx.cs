// Stand-in for the BepInEx loader: plug-in discovery, a .cfg config file per plug-in and console logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        public static void Load(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (var type in assembly.GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin)))
                    continue;
                // Adds every concrete BaseUnityPlugin subclass that carries BepInPlugin, in type
                // order; unlike BepInEx, this stub refuses no duplicate GUID and applies no
                // dependency order.
                ManagerObject.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T> { ConfigFile = this, Section = section, Key = key, Description = description, value = defaultValue };
            entries.Add(entry);
            Load(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            Read();
            foreach (var entry in entries)
                Load(entry);
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                // The file is written without the plug-in header and without the setting type and
                // default value lines that BepInEx puts in its files.
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var e in section)
                    text.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n')
                        .Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        void Read()
        {
            stored.Clear();
            if (!File.Exists(ConfigFilePath))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (eq > 0 && !line.StartsWith('#'))
                    stored[section + "\n" + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        // A value that does not parse keeps the entry's current value.
        void Load(ConfigEntryBase entry)
        {
            // Only a FormatException is swallowed here; BepInEx catches any failure while reading
            // a value, logs a warning and keeps the old value.
            try
            {
                if (stored.TryGetValue(entry.Section + "\n" + entry.Key, out string text))
                    entry.SetSerializedValue(text);
            }
            catch (FormatException)
            {
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal T value;

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override string GetSerializedValue()
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public override void SetSerializedValue(string text)
        {
            value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data)
        {
            Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
            Console.Out.Flush();
        }
    }
}
