// Stand-in for the BepInEx 5 mod loader: the plug-in attributes, base class, config file and log source the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx keeps it as the plug-in's
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        /// <summary>
        /// Both arguments are ignored in this stub, whereas BepInEx stores them and its loader
        /// skips a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // The path here is relative to the working directory, while BepInEx puts the config
            // folder under the game's own folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly List<string> _lines;

        public ConfigFile(string path)
        {
            _path = path;
            _lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Finds the section, then the key inside it, and the line where the section ends.
            int sectionEnd = -1;
            for (int i = 0; i < _lines.Count; i++)
            {
                string line = _lines[i].Trim();
                if (line.StartsWith("["))
                {
                    if (sectionEnd >= 0)
                        break;
                    if (line == "[" + section + "]")
                        sectionEnd = i + 1;
                    continue;
                }

                if (sectionEnd < 0)
                    continue;
                sectionEnd = i + 1;
                int equals = line.IndexOf('=');
                if (line.StartsWith("#") || equals < 0 || line.Substring(0, equals).Trim() != key)
                    continue;

                T value = (T)Convert.ChangeType(line.Substring(equals + 1).Trim(), typeof(T), CultureInfo.InvariantCulture);
                if (description.AcceptableValues is AcceptableValueRange<T> range)
                    value = range.Clamp(value);
                return new ConfigEntry<T>(value);
            }

            string[] entry = { "# " + description.Description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture), "" };
            if (sectionEnd < 0)
                _lines.AddRange(new[] { "[" + section + "]", "" });
            _lines.InsertRange(sectionEnd < 0 ? _lines.Count : sectionEnd, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, _lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value has only a getter in this stub; in BepInEx it can also be set at run time.
        /// </summary>
        public T Value { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public object AcceptableValues { get; }
    }

    public sealed class AcceptableValueRange<T>
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public T Clamp(T value)
        {
            if (Comparer<T>.Default.Compare(value, _minValue) < 0)
                return _minValue;
            return Comparer<T>.Default.Compare(value, _maxValue) > 0 ? _maxValue : value;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + _sourceName + "] " + data);
        }
    }
}
