// Stand-in for BepInEx, the loader: plugin attributes and base, logger and config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;

        /// <summary>
        /// The version argument is dropped in this stub; BepInEx's attribute keeps it as its
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        /// <summary>
        /// Both arguments are ignored here, unlike in BepInEx, whose chainloader reads them and
        /// skips a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected readonly ManualLogSource Logger;
        public readonly ConfigFile Config;

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }

    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + source + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + source + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<string[]> bound = new List<string[]>();

        // Reads what the user wrote under each [section] as key = value.
        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string[] pair = line.Split('=', 2, StringSplitOptions.TrimEntries);
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']', ' ');
                }
                else if (pair.Length == 2 && !line.StartsWith("#"))
                {
                    stored[section + "." + pair[0]] = pair[1];
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) where T : IComparable
        {
            T value = stored.TryGetValue(section + "." + key, out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            if (configDescription.AcceptableValues is AcceptableValueRange<T> range)
            {
                value = value.CompareTo(range.min) < 0 ? range.min : value.CompareTo(range.max) > 0 ? range.max : value;
            }
            bound.Add(new[] { section, "# " + configDescription.Description, key + " = " + Convert.ToString(value, CultureInfo.InvariantCulture), "" });
            // Written back at each bind so that the file shows every setting to edit.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, bound.GroupBy(entry => entry[0]).SelectMany(group => group.SelectMany(entry => entry.Skip(1)).Prepend("[" + group.Key + "]")));
            return new ConfigEntry<T> { Value = value };
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Only this assembly can set Value in this stub; in BepInEx the setter is public and
        /// raises SettingChanged.
        /// </summary>
        public T Value { get; internal set; }
    }

    public sealed class ConfigDescription
    {
        public readonly string Description;
        public readonly object AcceptableValues;

        public ConfigDescription(string description, object acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public sealed class AcceptableValueRange<T> where T : IComparable
    {
        internal readonly T min;
        internal readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }
    }
}
