// Stand-in for BepInEx, the plug-in loader, which is not served: the plug-in attributes, the base
// plug-in with its logger and config file, and the game's plugins folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInProcess : Attribute
    {
        public string ProcessName;

        public BepInProcess(string processName)
        {
            ProcessName = processName;
        }
    }

    public static class Paths
    {
        // The game's folder is that of the running host program.
        public static string PluginPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // "Section.Key" to the text of its value.
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && eq >= 0)
                {
                    values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // A key that the file lacks keeps its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // The description is ignored and nothing is ever written to the file, unlike BepInEx,
            // which saves bound entries with their defaults and descriptions to the config file.
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out string text))
            {
                entry.Value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Every line is written to the console directly; in BepInEx a source's messages reach the
        /// console only through its registered log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
