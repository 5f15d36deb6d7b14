// Stand-in for BepInEx, the plug-in loader: the plug-in attribute, its base class, the console log
// and the config file, with only the members that the plug-in calls.
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx's attribute keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");

        /// <summary>
        /// Goes straight to the console here, while BepInEx passes log events to its listeners,
        /// which decide where they are written.
        /// </summary>
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription { }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>A plain config file: [Section] lines, then Key = value lines.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<(string section, string key, string value)> settings = new List<(string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (equals > 0 && !line.StartsWith("#")) settings.Add((section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
            }
        }

        /// <summary>
        /// The description is ignored in this stub, while BepInEx writes it into the file as
        /// comment lines above the setting.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var setting = settings.FirstOrDefault(s => s.section == section && s.key == key);
            if (setting.key != null) return new ConfigEntry<T> { Value = (T)Convert.ChangeType(setting.value, typeof(T)) };

            settings.Add((section, key, defaultValue is bool ? defaultValue.ToString().ToLowerInvariant() : defaultValue.ToString()));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, settings.GroupBy(s => s.section).SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(s => $"{s.key} = {s.value}")).Concat(new[] { "" })));
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
