// Stand-in for the mod loader (BepInEx, IL2CPP build): the plug-in base, its attributes, the .cfg
// config file and the log source. The start (stubs/Host) sets Paths.BepInExRootPath and calls Load.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string guid, string version) : Attribute
    {
        public string DependencyGUID { get; } = guid;
        public string VersionRange { get; } = version;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Writes straight to standard output, unlike BepInEx, where a log source hands each entry
        /// to the registered log listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();

        // IL2CPP components are made through their (IntPtr) constructor; the engine then runs them.
        public T AddComponent<T>() where T : MonoBehaviour =>
            Frames.Add((T)Activator.CreateInstance(typeof(T), IntPtr.Zero));
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plain record with no checks on its names, unlike BepInEx. There, ConfigDefinition throws
    /// ArgumentException for a section or key holding characters such as '=', '[' or a line break.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description ?? "";
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// Takes any pair of bounds, unlike BepInEx, whose constructor throws ArgumentException when
    /// the minimum is not below the maximum.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public Type SettingType { get; } = type;
        public object DefaultValue { get; } = defaultValue;
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;
        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        public string GetSerializedValue() => Serialize(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = Parse(value, SettingType);

        internal static string Serialize(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text ?? "";
            // A number that names no key is refused too, so the file only ever holds real keys.
            if (type.IsEnum)
                return Enum.TryParse(type, text, true, out var named) && Enum.IsDefined(type, named)
                    ? named : throw new FormatException($"'{text}' is not a {type.Name}");
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = Clamp(value);

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                ConfigFile.Save();
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T value) => Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
    }

    public sealed class ConfigFile
    {
        static readonly ManualLogSource Logger = new("BepInEx");
        readonly List<ConfigEntryBase> _entries = new();
        // Every value last read from the file, bound or not, so a key no one binds is kept on save.
        Dictionary<ConfigDefinition, string> _read = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Accepts any T and reads it through Convert.ChangeType, unlike BepInEx, whose Bind throws
        /// ArgumentException for a type its TOML converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (Find(definition) is { } bound) return (ConfigEntry<T>)bound;
            var value = defaultValue;
            if (_read.TryGetValue(definition, out var text))
            {
                try { value = (T)ConfigEntryBase.Parse(text, typeof(T)); }
                catch (Exception error) { Warn(definition, text, error); }
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, value, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            Save();
            return entry;
        }

        public bool ContainsKey(ConfigDefinition key) => Find(key) != null;

        public ConfigEntryBase this[ConfigDefinition key] =>
            Find(key) ?? throw new KeyNotFoundException($"no setting {key.Section}.{key.Key}");

        /// <summary>Takes in what the file on disk says now; each changed value raises its SettingChanged.</summary>
        public void Reload()
        {
            Read();
            foreach (var entry in _entries.ToList())
            {
                if (!_read.TryGetValue(entry.Definition, out var text) || text == entry.GetSerializedValue()) continue;
                try { entry.SetSerializedValue(text); }
                catch (Exception error) { Warn(entry.Definition, text, error); }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            // Sections come out in the order they are first met, bound entries first, unlike
            // BepInEx, which writes them sorted by name.
            var sections = _entries.Select(entry => entry.Definition.Section).Concat(_read.Keys.Select(key => key.Section)).Distinct();
            foreach (var section in sections)
            {
                text.Append('[').Append(section).AppendLine("]");
                foreach (var entry in _entries.Where(entry => entry.Definition.Section == section))
                {
                    text.AppendLine();
                    foreach (var line in entry.Description.Description.Split('\n')) text.Append("## ").AppendLine(line.TrimEnd('\r'));
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(ConfigEntryBase.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues is { } range) text.AppendLine(range.ToDescriptionString());
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                }
                foreach (var (key, value) in _read.Where(pair => pair.Key.Section == section && Find(pair.Key) == null))
                    text.AppendLine().Append(key.Key).Append(" = ").AppendLine(value);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        ConfigEntryBase Find(ConfigDefinition key) => _entries.FirstOrDefault(entry => entry.Definition == key);

        void Read()
        {
            var read = new Dictionary<ConfigDefinition, string>();
            var section = "";
            if (File.Exists(ConfigFilePath))
            {
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                    var equals = line.IndexOf('=');
                    if (equals > 0) read[new ConfigDefinition(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            }
            _read = read;
        }

        static void Warn(ConfigDefinition key, string text, Exception error) =>
            Logger.LogWarning($"{key.Section}.{key.Key} = {text} is not used: {error.Message}");
    }
}
