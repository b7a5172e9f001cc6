// Stand-in for the mod loader (BepInEx): plug-in start, the loader's config file and log, its folders, and
// the loading of plug-in DLLs from the plugins folder.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }

    public static class Paths
    {
        // The host's part: the game folder the loader lives in.
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// BepInEx's own Chainloader.Start returns nothing and orders plug-ins by their declared
    /// dependencies. This one returns the plug-ins it started and orders them only by ordinal file
    /// path.
    /// </summary>
    public static class Chainloader
    {
        // Loads every DLL under the plugins folder, each start in a load context of its own, and adds each
        // [BepInPlugin] class in them to a new GameObject, which starts it.
        public static List<BaseUnityPlugin> Start()
        {
            // netstandard2.1 has no AssemblyLoadContext; the runtime's own is reached by name.
            Type contextType = typeof(object).Assembly.GetType("System.Runtime.Loader.AssemblyLoadContext", true);
            object context = Activator.CreateInstance(contextType, "plugins", false);
            MethodInfo load = contextType.GetMethod("LoadFromAssemblyPath");
            var plugins = new List<BaseUnityPlugin>();
            Directory.CreateDirectory(Paths.PluginPath);
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal))
            {
                var assembly = (Assembly)load.Invoke(context, new object[] { Path.GetFullPath(path) });
                foreach (Type type in assembly.GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin), false)))
                {
                    plugins.Add((BaseUnityPlugin)new GameObject(type.Name).AddComponent(type));
                }
            }

            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// In BepInEx, LogLevel is a flags enum with None and All and power-of-two values; here the
    /// members are plain sequential numbers.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug,
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// BepInEx's ManualLogSource raises a log event that its listeners handle. This one writes
        /// every message straight to standard output as [Level:Source] text.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// The setter is internal here, while BepInEx lets plug-ins set Value, which raises
        /// SettingChanged.
        /// </summary>
        public T Value { get; internal set; }
    }

    // The loader's .cfg file: [Section] headers, "## description" lines and "Key = value" settings. Read when
    // present, written again with every setting bound so far.
    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string section, string key), string> read = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, Func<string> value, Func<string> defaultValue, string description, Type type)> bound =
            new List<(string, string, Func<string>, Func<string>, string, Type)>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#", StringComparison.Ordinal) && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    read[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (read.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    entry.Value = defaultValue;
                }
            }

            bound.Add((section, key, () => Write(entry.Value), () => Write(defaultValue), description, typeof(T)));
            Save();
            return entry;
        }

        private static string Write(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            var text = new StringBuilder()
                .AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}")
                .AppendLine($"## Plugin GUID: {owner.GUID}");
            foreach (var group in bound.GroupBy(setting => setting.section))
            {
                text.AppendLine().AppendLine($"[{group.Key}]");
                foreach (var setting in group)
                {
                    text.AppendLine().AppendLine($"## {setting.description}")
                        .AppendLine($"# Setting type: {setting.type.Name}")
                        .AppendLine($"# Default value: {setting.defaultValue()}")
                        .AppendLine($"{setting.key} = {setting.value()}");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
