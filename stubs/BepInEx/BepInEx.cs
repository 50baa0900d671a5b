// Stand-in for BepInEx: only the members src/ calls, plus the chainloader's LoadPlugins for the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPluginAttribute>();
            Info = meta != null && Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info
                : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            // The file name comes from the GUID and is resolved against the working directory,
            // whereas BepInEx keeps plugin configs in its own config folder.
            Config = new ConfigFile((meta?.GUID ?? GetType().FullName) + ".cfg", true);
        }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPluginAttribute : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        public BepInPluginAttribute(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependencyAttribute : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependencyAttribute(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }
    public partial class PluginInfo
    {
        public BepInPluginAttribute Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }
}
namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Reload();
            if (saveOnInit && !File.Exists(ConfigFilePath)) Save();
        }
        /// <summary>
        /// This refreshes only the raw key and value text. Entries that are already bound keep
        /// their values, whereas the BepInEx Reload pushes the reread values into them.
        /// </summary>
        public void Reload()
        {
            read.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var old = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (old != null) return old;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            // A stored value that fails to parse is dropped without a message and the default
            // stays, where BepInEx logs a warning.
            if (read.TryGetValue((section, key), out string text)) { try { entry.Load(ConfigEntryBase.Deserialize(text, typeof(T))); } catch (Exception) { } }
            else Save();
            return entry;
        }
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.Select(e => e.Definition.Section).Concat(read.Keys.Select(k => k.Item1)).Distinct())
            {
                text.Append('[').Append(group).Append("]\n\n");
                foreach (var e in entries.Where(e => e.Definition.Section == group))
                {
                    if (!string.IsNullOrEmpty(e.Description.Description)) text.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                    text.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var k in read.Keys.Where(k => k.Item1 == group && !entries.Any(e => e.Definition.Section == group && e.Definition.Key == k.Item2)))
                    text.Append(k.Item2).Append(" = ").Append(read[k]).Append("\n\n");
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
    public sealed partial class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }
    public partial class ConfigDescription
    {
        public string Description { get; }
        public object[] Tags { get; }
        /// <summary>
        /// acceptableValues is ignored, so no range or list limits a value, unlike BepInEx, which
        /// clamps entries to it.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) { Description = description ?? ""; Tags = tags; }
    }
    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract void Load(object value);
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description; }
        public string GetSerializedValue() => Serialize(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = Deserialize(value, SettingType);
        internal static string Serialize(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override void Load(object value) => this.value = (T)value;
    }
    public partial struct KeyboardShortcut
    {
        public UnityEngine.KeyCode MainKey { get; }
        public UnityEngine.KeyCode[] Modifiers { get; }
        public KeyboardShortcut(UnityEngine.KeyCode mainKey, params UnityEngine.KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new UnityEngine.KeyCode[0]; }
        /// <summary>
        /// Only the listed modifiers are tested. The BepInEx shortcut also fails when other
        /// modifier keys are held.
        /// </summary>
        public bool IsDown() => MainKey != UnityEngine.KeyCode.None && UnityEngine.Input.GetKeyDown(MainKey) && (Modifiers ?? new UnityEngine.KeyCode[0]).All(UnityEngine.Input.GetKey);
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new UnityEngine.KeyCode[0]));
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, where BepInEx logs an error and returns an empty
            // shortcut.
            var keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0).Select(k => (UnityEngine.KeyCode)Enum.Parse(typeof(UnityEngine.KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? default : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Lines go straight to the console rather than through the BepInEx log listeners and
        /// files.
        /// </summary>
        private void Write(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}
namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<BaseUnityPlugin>();
            // Plugins are created in the order GetTypes yields them and BepInDependency is never
            // read, whereas the chainloader sorts plugins by their dependencies and checks them.
            foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var meta = type.GetCustomAttribute<BepInPluginAttribute>();
                if (meta == null) continue;
                var info = new PluginInfo { Metadata = meta, Location = assembly.Location };
                PluginInfos[meta.GUID] = info;
                var host = new UnityEngine.GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(host);
                info.Instance = (BaseUnityPlugin)host.AddComponent(type);
                loaded.Add(info.Instance);
            }
            return loaded;
        }
    }
}
// BepInEx ships HarmonyX, whose Harmony has the instance method UnpatchSelf; Lib.Harmony lacks it. In the global namespace so every file sees it.
public static partial class HarmonyXExtensions
{
    public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
