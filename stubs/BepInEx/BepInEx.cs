// Stand-in for the BepInEx loader (not the real one): plugin attributes, a chainloader that loads plugin
// types in dependency order, log sources that write to the console, and config entries kept in config/*.cfg files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        /// <summary>
        /// Gives the relative folder "config", so files land under the process's working directory;
        /// in BepInEx, ConfigPath is the config folder inside the BepInEx root folder.
        /// </summary>
        public static string ConfigPath => "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        internal static PluginInfo loading;
        protected BaseUnityPlugin()
        {
            Info = loading;
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A plugin class without BepInPlugin falls back to its type name for the log source
            // and the config file name here, unlike BepInEx, whose BaseUnityPlugin constructor
            // throws when the attribute is missing.
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata?.Name ?? GetType().Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, (metadata?.GUID ?? GetType().Name) + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// Loads the plugin types: those whose hard dependencies are missing are skipped, the rest are
        /// created in dependency order (soft ones first when present), each on its own GameObject, so that Awake runs.
        /// </summary>
        public static void LoadPlugins(IEnumerable<Type> pluginTypes)
        {
            var pending = pluginTypes.Select(t => (type: t, meta: (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin)),
                deps: t.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray()))
                .Where(p => p.meta != null).ToList();
            var known = new HashSet<string>(pending.Select(p => p.meta.GUID).Concat(PluginInfos.Keys));
            while (pending.Count > 0)
            {
                var ready = pending.FirstOrDefault(p => p.deps.All(d => PluginInfos.ContainsKey(d.DependencyGUID)
                    || (!known.Contains(d.DependencyGUID) && (d.Flags & BepInDependency.DependencyFlags.SoftDependency) != 0)));
                if (ready.type == null)
                {
                    foreach (var p in pending)
                        log.LogError($"Could not load [{p.meta.Name}]: missing dependencies {string.Join(", ", p.deps.Where(d => !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID))}");
                    break;
                }
                pending.Remove(ready);
                var info = new PluginInfo { Metadata = ready.meta, Dependencies = ready.deps, Location = ready.type.Assembly.Location };
                PluginInfos[ready.meta.GUID] = info;
                log.LogInfo($"Loading [{ready.meta.Name} {ready.meta.Version}]");
                BaseUnityPlugin.loading = info;
                try { info.Instance = (BaseUnityPlugin)new GameObject(ready.meta.Name).AddComponent(ready.type); }
                finally { BaseUnityPlugin.loading = null; }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes every message straight to the console, whatever its level; in BepInEx a log
        /// source hands messages to the registered listeners (console, disk log), which filter by
        /// the configured levels.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// acceptableValues and tags are dropped here, while BepInEx keeps them as AcceptableValues
        /// and Tags and uses the acceptable values to clamp or reject an entry's value.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) { Description = description; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public Type SettingType { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Changing a value only raises the events here and never rewrites the file, unlike
                // BepInEx, which saves the file on each change while SaveOnConfigSet is true, its
                // default.
                ConfigFile?.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal ConfigEntry(T initial) { value = initial; SettingType = typeof(T); }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    /// <summary>
    /// A config file: `[Section]` headers, `Key = value` lines and `#` comments. Read when it exists; written
    /// with each bound entry's value, default and description when it doesn't, and again at each bind.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // The file's values, kept as text until their entry is bound.
        readonly Dictionary<ConfigDefinition, string> fileValues = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split > 0) fileValues[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.Keys.Concat(fileValues.Keys).Select(d => d.Section).Distinct().OrderBy(n => n))
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in entries.Values.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description)) text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name).AppendLine("# Default value: " + Text(entry.DefaultValue));
                    text.AppendLine($"{entry.Definition.Key} = {Text(entry.BoxedValue)}").AppendLine();
                }
                foreach (var unbound in fileValues.Where(v => v.Key.Section == section && !entries.ContainsKey(v.Key)))
                    text.AppendLine($"{unbound.Key.Key} = {unbound.Value}").AppendLine();
            }
            var folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null) => Bind(new ConfigDefinition(section, key), defaultValue, description);
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
        {
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var initial = defaultValue;
            // Text is parsed with Convert.ChangeType, where BepInEx uses its TomlTypeConverter; an
            // enum setting, for one, throws InvalidCastException here, which the FormatException
            // catch does not stop.
            if (fileValues.TryGetValue(definition, out var text))
                try { initial = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            var entry = new ConfigEntry<T>(initial) { ConfigFile = this, Definition = definition, Description = description ?? ConfigDescription.Empty, DefaultValue = defaultValue };
            entries[definition] = entry;
            // Every bind writes the whole file, where BepInEx saves on bind only while
            // SaveOnConfigSet is true.
            Save();
            return entry;
        }
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }
}
