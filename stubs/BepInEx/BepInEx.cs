// Stand-in for the BepInEx loader: plug-in base class and attribute, config file and entries,
// keyboard shortcuts, log sources and the loaded-plug-in list. Written from ValheimCore's calls.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The GUID and flags are dropped in this stub. BepInEx keeps them as DependencyGUID and
        /// Flags, which its loader uses to order and gate plug-ins.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>
    /// ConfigPath has a public setter here. In BepInEx plug-ins cannot set it, and it is derived
    /// from the BepInEx folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder of the plug-ins' config files; the host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config; private ManualLogSource logger;
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)), Instance = this };
        }
        public PluginInfo Info { get; }
        /// <summary>
        /// This stub builds Config lazily on first access, with saveOnInit true, so a missing file
        /// is written at once. BepInEx builds it in the plug-in's constructor without saving on
        /// init. The path here comes from Paths.ConfigPath as it stands at that first access.
        /// </summary>
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
        protected ManualLogSource Logger => logger ??= Logging.Logger.CreateLogSource(Info.Metadata.Name);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by id; the host adds to it.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }
    public sealed class ManualLogSource
    {
        public ManualLogSource(string name) { SourceName = name; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => UnityEngine.Debug.Write(level + ":" + SourceName, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override bool IsValid(object value) => Clamp(value).Equals(value);
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty or null list is accepted here, and Clamp then fails on AcceptableValues[0].
        /// BepInEx's constructor throws for both.
        /// </summary>
        public AcceptableValueList(params T[] values) : base(typeof(T)) { AcceptableValues = values; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Contains(v);
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. " + e.Message); }
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            file.SettingChanged += (sender, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(sender, e); };
            value = (T)ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A config file: entries bound by section and key, read from and saved to a text file.
    /// Values of entries not bound (yet) are kept as read, and saved again.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        internal readonly ManualLogSource Log = new ManualLogSource("Config");
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string text)) { entry.SetSerializedValue(text); orphans.Remove(definition); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else orphans[def] = value;
            }
        }

        public void Save()
        {
            var all = entries.Select(e => (def: e.Key, value: e.Value.GetSerializedValue(), entry: e.Value))
                .Concat(orphans.Select(o => (def: o.Key, value: o.Value, entry: (ConfigEntryBase)null)));
            var text = new StringBuilder();
            foreach (var group in all.GroupBy(e => e.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (e.entry != null)
                    {
                        if (e.entry.Description.Description.Length > 0) text.Append("## ").Append(e.entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        text.Append("# Setting type: ").Append(e.entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(e.entry.DefaultValue, e.entry.SettingType)).Append('\n');
                        if (e.entry.Description.AcceptableValues != null) text.Append(e.entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    text.Append(e.def.Key).Append(" = ").Append(e.value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            // A throwing handler escapes here, out of the Value setter, and the Save below is
            // skipped. BepInEx invokes the handlers safely and logs their exceptions.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }

    /// <summary>Turns setting values into the file's text and back.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This supports fewer types than BepInEx, which also converts the other integer types,
        /// decimal, Vector3, Vector4 and Quaternion. Color passes this check but ConvertToValue has
        /// no branch for it, so reading one back throws and SetSerializedValue logs it as
        /// unparsable.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long) || t.IsEnum || t == typeof(KeyboardShortcut) || t == typeof(Vector2) || t == typeof(Color);
        public static string ConvertToString(object value, Type t)
        {
            if (t == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (t == typeof(double)) return ((double)value).ToString(CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(Vector2)) { var v = (Vector2)value; return "{\"x\":" + v.x.ToString(CultureInfo.InvariantCulture) + ",\"y\":" + v.y.ToString(CultureInfo.InvariantCulture) + "}"; }
            if (t == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public static object ConvertToValue(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(long)) return long.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (t == typeof(Vector2))
            {
                string[] parts = text.Trim('{', '}', ' ').Split(',');
                float Part(string name) => float.Parse(parts.First(p => p.Contains("\"" + name + "\"")).Split(':')[1], CultureInfo.InvariantCulture);
                return new Vector2(Part("x"), Part("y"));
            }
            throw new ArgumentException("Unsupported type " + t);
        }
    }

    /// <summary>A main key with modifier keys, all of which must be held.</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] allKeys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(m => m != KeyCode.None && m != mainKey).Distinct().OrderBy(m => m)).ToArray();
        }
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey => allKeys == null || allKeys.Length == 0 ? KeyCode.None : allKeys[0];
        public IEnumerable<KeyCode> Modifiers => allKeys == null ? Enumerable.Empty<KeyCode>() : allKeys.Skip(1);
        /// <summary>
        /// Only the listed modifiers are checked, so extra held keys still count: Ctrl held with a
        /// plain F4 shortcut fires it. BepInEx also requires every other key to be up.
        /// </summary>
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", allKeys.Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                // Only ArgumentException is caught, so a number too large for KeyCode (an
                // OverflowException from Enum.Parse) escapes. BepInEx catches more widely and logs
                // the failure before returning Empty.
                KeyCode[] keys = text.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException) { return Empty; }
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", allKeys.Select(k => k.ToString()));
        public override bool Equals(object o) => o is KeyboardShortcut k && MainKey == k.MainKey && Modifiers.SequenceEqual(k.Modifiers);
        public override int GetHashCode() => (int)MainKey;
    }
}
