// Stand-in for the BepInEx mod loader, which cannot be had here: the plug-in attribute and base
// class, the chainloader that creates plug-ins, config files of "key = value" lines, keyboard
// shortcuts read from the stand-in input, and a log source writing to the console and to
// LogOutput.log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
    /// <summary>The loader's folders; the host chooses the root.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string LogPath => Path.Combine(BepInExRootPath, "LogOutput.log");
    }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // BepInEx throws an explanatory exception when the BepInPlugin attribute is missing;
            // here metadata is null and the logger line below throws a NullReferenceException.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        /// <summary>Creates every plug-in type of the assembly on the loader's one game object.</summary>
        public static void LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var guid = type.GetCustomAttribute<BepInPlugin>().GUID;
                if (PluginInfos.ContainsKey(guid)) continue;
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() }; PluginInfos[guid] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public ConfigFile(string path)
        {
            ConfigFilePath = path; var section = "";
            if (!File.Exists(path)) return;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("=")) { var at = line.IndexOf('='); read[section + "." + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim(); }
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (read.TryGetValue(section + "." + key, out var text)) try { entry.BoxedValue = Convert(text, typeof(T)); } catch (FormatException) { } catch (ArgumentException) { }
            entries.Add(entry); Save(); return entry;
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine("[" + group.Key + "]"); writer.WriteLine();
                foreach (var e in group) { writer.WriteLine("## " + e.Description); writer.WriteLine("# Default value: " + Text(e.DefaultValue)); writer.WriteLine(e.Key + " = " + Text(e.BoxedValue)); writer.WriteLine(); }
            }
        }
        internal static string Text(object value) => value is float f ? f.ToString(CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : value.ToString();
        static object Convert(string text, Type type) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text) :
            System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description) { ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }
    /// <summary>A bound setting; setting a new value writes the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) : base(file, section, key, defaultValue, description) { value = defaultValue; }
        public T Value { get => value; set { if (Equals(this.value, value)) return; this.value = value; ConfigFile.Save(); } }
        /// <summary>
        /// In BepInEx, setting BoxedValue goes through Value, so it saves the file and raises the
        /// change event; this stub only stores the value, which lets Bind load a value from the
        /// file without writing it.
        /// </summary>
        public override object BoxedValue { get => value; set => this.value = (T)value; }
    }

    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        static readonly KeyCode[] ModifierKeys = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        readonly KeyCode[] modifiers;
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers ?? new KeyCode[0]; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];
        /// <summary>The main key went down this frame with exactly these modifiers held.</summary>
        public bool IsDown()
        {
            var held = Modifiers.ToArray(); var main = MainKey;
            return main != KeyCode.None && Input.GetKeyDown(main) && held.All(Input.GetKey) && ModifierKeys.All(k => k == main || held.Contains(k) || !Input.GetKey(k));
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0).Select(k => Enum.TryParse<KeyCode>(k, out var code) ? code : KeyCode.None).ToArray();
            return keys.Length == 0 || keys.Contains(KeyCode.None) ? Empty : new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => (int)MainKey;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data)
        {
            var line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath); File.AppendAllText(Paths.LogPath, line + Environment.NewLine);
        }
    }
}
