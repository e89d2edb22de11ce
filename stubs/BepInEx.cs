// Stand-in for BepInEx 5: the plugin attribute and base class, the settings file
// (BepInEx/config/<GUID>.cfg beside the running program), keyboard shortcuts and the log.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property here: setting it neither raises SettingChanged nor saves the file, as
        /// BepInEx does.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads the file once; each Bind takes the file's value for its key, else the default, and
    /// writes every bound setting back so a user can edit them.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, Func<string> value)> m_bound = new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    m_fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same key again adds a second setting here, where BepInEx returns the entry
        /// already bound. A value that fails to parse throws here, where BepInEx logs it and keeps
        /// the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (m_fileValues.TryGetValue((section, key), out string text))
            {
                entry.Value = (T)Parse(text, typeof(T));
            }
            m_bound.Add((section, key, description, () => Format(entry.Value)));
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only section, description and value lines; BepInEx also writes each setting's
        /// type and default value.
        /// </summary>
        private void Save()
        {
            var lines = new List<string>();
            foreach (var group in m_bound.GroupBy(b => b.section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var setting in group)
                {
                    lines.Add($"## {setting.description}");
                    lines.Add($"{setting.key} = {setting.value()}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllLines(m_path, lines);
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return text;
        }

        private static string Format(object value)
        {
            if (value is float f) return f.ToString(CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "true" : "false";
            return value.ToString();
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        internal static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{m_sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{m_sourceName}] {data}");
    }
}
