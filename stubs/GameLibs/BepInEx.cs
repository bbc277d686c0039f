// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap) and for
// HarmonyX's Harmony.PatchAll(Type): paths from doorstop_config.ini, config files in BepInEx's layout,
// log sources, and the chainloader that starts the plugins found under the plugins folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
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
            this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>
    /// Empty in this stub, whereas BepInEx's BaseUnityPlugin gives each plugin its own Logger,
    /// Config and Info.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour { }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) => pluginType.GetCustomAttribute<BepInPlugin>();
    }

    public static class Utility
    {
        public static bool IsNullOrWhiteSpace(this string self) => string.IsNullOrWhiteSpace(self);
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string BepInExAssemblyDirectory => Path.Combine(BepInExRootPath, "core");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");

        /// <summary>
        /// Reads doorstop_config.ini's targetAssembly (relative to the game folder, '\' separated): BepInEx's root is
        /// the folder two levels above BepInEx.Preloader.dll. Its config, core, patchers and plugins folders are made when missing.
        /// </summary>
        public static void SetPaths(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar);
            string target = File.ReadAllLines(Path.Combine(GameRootPath, "doorstop_config.ini"))
                .LastOrDefault(l => l.StartsWith("targetAssembly="))?.Substring("targetAssembly=".Length) ?? @"BepInEx\core\BepInEx.Preloader.dll";
            string preloader = Path.GetFullPath(Path.Combine(GameRootPath, target.Replace('\\', Path.DirectorySeparatorChar)));
            BepInExRootPath = Path.GetDirectoryName(Path.GetDirectoryName(preloader));
            foreach (string dir in new[] { ConfigPath, BepInExAssemblyDirectory, PatcherPluginPath, PluginPath }) Directory.CreateDirectory(dir);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Writes straight to standard output in this stub, whereas BepInEx hands each log event to
        /// its registered log listeners, such as the console and the disk log.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        /// <summary>
        /// Only creates the source in this stub, whereas BepInEx also adds it to Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; }
        public abstract Type SettingType { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        T value;
        public T Value
        {
            get => value;
            // Saves on every set here, even when the value is unchanged, whereas BepInEx ignores a
            // set to an equal value and otherwise raises SettingChanged, saving only when
            // SaveOnConfigSet is on.
            set { this.value = value; File.Save(); }
        }
        internal void Load(T loaded) => value = loaded;
        public override object BoxedValue => value;
        public override Type SettingType => typeof(T);
    }

    /// <summary>
    /// A settings file in BepInEx's layout. Bind returns the value saved in the file when there is one, else the default;
    /// entries of the file that are not bound yet are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new();
        readonly List<(string Section, string Key, string Value)> orphans = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            path = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (System.IO.File.Exists(path))
            {
                string section = "";
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    string[] pair = line.Split(new[] { '=' }, 2);
                    if (pair.Length == 2) orphans.Add((section, pair[0].Trim(), pair[1].Trim()));
                }
            }
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Binding the same section and key again adds a second entry in this stub, whereas BepInEx
        /// hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Load(defaultValue);
            int saved = orphans.FindIndex(o => o.Section == section && o.Key == key);
            if (saved >= 0)
            {
                try { entry.Load((T)FromText(orphans[saved].Value, typeof(T))); } catch (Exception) { }
                orphans.RemoveAt(saved);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        static object FromText(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        static string TypeName(Type type) => type == typeof(float) ? "Single" : type == typeof(int) ? "Int32" : type.Name;

        public void Save()
        {
            var text = new StringBuilder();
            text.Append($"## Settings file was created by plugin {owner?.Name} v{owner?.Version}\n## Plugin GUID: {owner?.GUID}\n\n");
            var sections = entries.Select(e => e.Section).Concat(orphans.Select(o => o.Section)).Distinct();
            foreach (string section in sections)
            {
                text.Append($"[{section}]\n\n");
                foreach (var e in entries.Where(e => e.Section == section))
                    text.Append($"## {e.Description}\n# Setting type: {TypeName(e.SettingType)}\n# Default value: {ToText(e.DefaultValue)}\n{e.Key} = {ToText(e.BoxedValue)}\n\n");
                foreach (var o in orphans.Where(o => o.Section == section))
                    text.Append($"{o.Key} = {o.Value}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text.ToString());
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Loads every plugin DLL under the plugins folder (files that are not .NET assemblies are skipped) and creates
        /// one GameObject for each [BepInPlugin] type.
        /// </summary>
        public static void Start()
        {
            // Plugins start in ordinal path order in this stub, whereas BepInEx sorts them by
            // their declared dependencies and skips those whose dependencies, incompatibilities or
            // process filters are not met.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
            {
                Assembly assembly;
                try
                {
                    var name = AssemblyName.GetAssemblyName(dll);
                    assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name.FullName) ?? Assembly.LoadFrom(dll);
                }
                catch (Exception) { continue; }
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var metadata = MetadataHelper.GetMetadata(type);
                    if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
                    var info = new PluginInfo { Metadata = metadata, Location = Path.GetFullPath(dll) };
                    PluginInfos[metadata.GUID] = info;
                    Console.WriteLine($"[Info: BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                    // Each plugin gets its own GameObject in this stub, whereas BepInEx adds every
                    // plugin as a component of one shared manager object.
                    var host = new GameObject(metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    host.AddComponent(type);
                }
            }
            Console.WriteLine("[Message: BepInEx] Chainloader startup complete");
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's PatchAll(Type), handed on to Lib.Harmony's class processor.</summary>
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
