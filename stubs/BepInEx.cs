// Stand-in for BepInEx, the mod loader that starts the plug-in: the attribute, the plug-in base
// class with its logger and .cfg file, the config folder, and the Harmony fork's UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder, the working directory.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads "key = value" lines under "[section]" headers. A key that the file lacks is appended
    /// with its default and description, so the player finds it there to edit.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private string _lastSection;

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) _lastSection = line.Substring(1, line.Length - 2).Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                _values[_lastSection + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            if (_values.TryGetValue(section + "." + key, out text))
                return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };

            // Only a missing key is written here, appended to the end of the file; BepInEx by
            // default saves the whole file again, every bound entry under its section, when an
            // entry is bound.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            string header = section == _lastSection ? "" : $"[{section}]{Environment.NewLine}";
            string comment = "## " + description.Replace("\n", Environment.NewLine + "## ");
            File.AppendAllText(_path, $"{header}{Environment.NewLine}{comment}{Environment.NewLine}{key} = " +
                Convert.ToString(defaultValue, CultureInfo.InvariantCulture) + Environment.NewLine);
            _lastSection = section;
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, whereas in BepInEx the setter also raises
        /// SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace HarmonyLib
{
    /// <summary>BepInEx's Harmony fork has UnpatchSelf; Lib.Harmony has UnpatchAll(id).</summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
