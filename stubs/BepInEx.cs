// Stand-in for BepInEx's plug-in base, config file and log, which can't be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version is kept as the raw string here, whereas BepInEx parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
    }

    /// <summary>
    /// BepInEx fills its paths from the game folder at start-up, and plug-ins can only read them.
    /// Here the config path has a public setter.
    /// </summary>
    public static class Paths
    {
        // Set by the host; a relative path is taken from the current directory.
        public static string ConfigPath { get; set; } = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
            Logger = new ManualLogSource(info.Name);
        }
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    interface IEntry { IEnumerable<string> Lines(string key); }

    public class ConfigFile
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly string _path;
        // Keys by section in order of first appearance, so a rewrite keeps the layout.
        readonly List<(string Section, string Key)> _order = new();
        // Text read from the file, kept as is until the key is bound; then its entry.
        readonly Dictionary<(string Section, string Key), object> _values = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            string section = "";
            foreach (string line in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                string t = line.Trim();
                int eq = t.IndexOf('=');
                if (t.StartsWith("[") && t.EndsWith("]")) section = t.Trim('[', ']', ' ');
                else if (eq > 0 && t[0] != '#') _values[Note(section, t.Substring(0, eq).Trim())] = t.Substring(eq + 1).Trim();
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // This binds only bool, int and float settings. BepInEx also binds strings, enums and
            // other types.
            if (Format(defaultValue) == null) throw new NotSupportedException(typeof(T).Name);
            var id = Note(section, key);
            _values.TryGetValue(id, out object old);
            if (old is IEntry) return (ConfigEntry<T>)old;
            T value = Parse(typeof(T), old as string) is T v ? v : defaultValue;
            var entry = new ConfigEntry<T>(this, defaultValue, value, description);
            _values[id] = entry;
            Save();
            return entry;
        }

        (string, string) Note(string section, string key)
        {
            var id = (section, key);
            int last = _order.FindLastIndex(o => o.Section == section);
            if (!_order.Contains(id)) _order.Insert(last < 0 ? _order.Count : last + 1, id);
            return id;
        }

        internal void Save()
        {
            var lines = new List<string>();
            string section = null;
            foreach (var id in _order)
            {
                if (lines.Count > 0) lines.Add("");
                if (id.Section != section && (section = id.Section).Length > 0) lines.AddRange(new[] { "[" + section + "]", "" });
                if (_values[id] is IEntry e) lines.AddRange(e.Lines(id.Key));
                else lines.Add(id.Key + " = " + _values[id]);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, lines);
        }

        internal static string Format(object v) => v is bool b ? (b ? "true" : "false")
            : v is float f ? f.ToString("R", Inv) : v is int i ? i.ToString(Inv) : null;

        static object Parse(Type t, string s) => t == typeof(bool) && bool.TryParse(s, out bool b) ? b
            : t == typeof(int) && int.TryParse(s, NumberStyles.Integer, Inv, out int i) ? i
            : t == typeof(float) && float.TryParse(s, NumberStyles.Float, Inv, out float f) ? (object)f : null;
    }

    public sealed class ConfigEntry<T> : IEntry
    {
        readonly ConfigFile _file; readonly string _description; T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, T value, string description)
        { _file = file; DefaultValue = defaultValue; _value = value; _description = description; }

        public T DefaultValue { get; }
        // Saved at once, so the file shows what the plug-in runs with.
        public T Value { get => _value; set { _value = value; _file.Save(); } }

        IEnumerable<string> IEntry.Lines(string key)
        {
            foreach (string d in (_description ?? "").Split('\n'))
                if (d.Length > 0) yield return "## " + d.TrimEnd('\r');
            yield return "# Setting type: " + typeof(T).Name;
            yield return "# Default value: " + ConfigFile.Format(DefaultValue);
            yield return key + " = " + ConfigFile.Format(_value);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// This writes straight to standard output. In BepInEx the message goes to the registered
        /// log listeners, such as the console and the log file.
        /// </summary>
        void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
