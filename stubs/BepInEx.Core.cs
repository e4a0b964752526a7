// Stand-in for BepInEx.Core (BepInEx 6): the plug-in attribute, Paths, the .cfg config file and the
// log source, in small working form. Only what src/ and the example host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the .cfg files; the host sets it before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = "config";
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        public T Value { get; internal set; }
    }

    /// <summary>
    /// A plain .cfg file: "[Section]" headers, and for each setting "## description",
    /// "# Default value: x" and "Key = value". Bind reads a value found in the file, else keeps the
    /// default, and writes every bound setting back.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new();
        private readonly List<(string Section, string Key, string Description, string Default, string Value)> _bound = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && equals > 0) _read[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue);
            // A value that does not parse as T leaves the default in force.
            if (_read.TryGetValue(section + "." + key, out string text))
                try { entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { }
            _bound.Add((section, key, description, Format(defaultValue), Format(entry.Value)));
            Save();
            return entry;
        }

        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _bound.GroupBy(b => b.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (var b in section)
                    text.AppendLine().AppendLine("## " + b.Description).AppendLine("# Default value: " + b.Default).AppendLine(b.Key + " = " + b.Value);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line to the console as BepInEx does: "[Info   :Source] text".</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}
