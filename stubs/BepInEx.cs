// Stand-in for BepInEx, the mod loader that hosts the plug-in: the plug-in base class with its
// logger and config file, the plug-in attributes, Paths, the chainloader's plug-in table, and the
// log source. The host (the example program) sets Paths.ConfigPath and fills Chainloader.PluginInfos.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// Both arguments are dropped in this stub, while BepInEx's attribute keeps the dependency
        /// GUID and its flags for the chainloader to read.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        /// <summary>The BepInEx/config folder; set by the host.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    /// <summary>Logger and Config come from the class's BepInPlugin attribute, as the plug-in is constructed.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        static BaseUnityPlugin() { HarmonyLib.HarmonyXRules.Apply(); }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>GUID to plug-in, for every plug-in loaded.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = 63
    }

    /// <summary>Prints each line as "[Level:Name] message" to the console.</summary>
    public sealed class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName) { m_sourceName = sourceName; }

        /// <summary>
        /// This stub writes straight to the console, while BepInEx passes each entry to its
        /// registered log listeners.
        /// </summary>
        public void Log(LogLevel level, object data) { Console.WriteLine("[" + level + ":" + m_sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        /// <summary>
        /// Setting Value here only changes this object, while BepInEx's entry also saves the config
        /// file and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>Reads "Key = value" lines under "[Section]"; a setting the file lacks is written with its default and description.</summary>
    public sealed class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>(StringComparer.Ordinal);

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) m_read[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Each call here gives a new entry, and a missing key is appended again, while BepInEx
        /// hands back the entry already bound for that section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (m_read.TryGetValue(section + "\n" + key, out string text))
            {
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { value = defaultValue; }
            }
            else
            {
                string shown = defaultValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
                File.AppendAllText(m_path, "[" + section + "]\n\n## " + description + "\n# Setting type: " + typeof(T).Name + "\n# Default value: " + shown + "\n" + key + " = " + shown + "\n\n", new UTF8Encoding(false));
            }
            return new ConfigEntry<T>(value);
        }
    }
}
