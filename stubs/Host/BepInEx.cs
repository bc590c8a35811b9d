// Stand-in for the BepInEx mod loader's plug-in API (BepInEx, BepInEx.Configuration,
// BepInEx.Logging), and for the PatchAll(Type) overload of the Harmony fork that ships with
// it, which hands on to the real Harmony.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            // Version is dropped in this stub; the real attribute parses it and keeps it in a
            // Version property.
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    // The loader orders plug-ins by these; with one plug-in there is nothing to order.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2
        }

        /// <summary>
        /// Both arguments are ignored in this stub; the real attribute keeps them as DependencyGUID
        /// and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public static class Paths
    {
        // Relative, so it lies under the working directory; a test points it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min;
        private readonly T m_max;

        /// <summary>
        /// No check on the bounds in this stub; the real constructor throws when minValue is not
        /// lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (m_min.CompareTo(value) > 0) return m_min;
            if (m_max.CompareTo(value) < 0) return m_max;
            return value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string m_section;
        internal string m_key;
        internal ConfigDescription m_description;

        internal abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file)
        {
            m_file = file;
        }

        // Setting saves the file, as a change made in game is kept.
        public T Value
        {
            get { return m_value; }
            // Every set saves in this stub, even to the same value, and no SettingChanged event is
            // raised; the real entry returns early on an unchanged value and raises that event on
            // a change.
            set { BoxedValue = value; m_file.Save(); }
        }

        internal override object BoxedValue
        {
            get { return m_value; }
            set { m_value = (T)(m_description.AcceptableValues == null ? value : m_description.AcceptableValues.Clamp(value)); }
        }
    }

    // The file is plain text: [Section] headers, then each entry's description as "## " lines
    // above "Key = Value".
    public sealed class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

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
                    m_read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A value in the file wins over the default, clamped into its range; one that can't be
        // read keeps the default. The file is written back with every bound entry in it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry in this stub, which Save
            // then writes twice; the real ConfigFile hands back the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this) { m_section = section, m_key = key, m_description = configDescription };
            entry.BoxedValue = defaultValue;
            string text;
            if (m_read.TryGetValue((section, key), out text))
            {
                try
                {
                    entry.BoxedValue = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            // Only bound entries are written, so keys read from the file but not bound are
            // dropped, and no type, default or range lines are written; the real ConfigFile keeps
            // unbound keys and writes those lines.
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.m_section))
            {
                text.Append("[").Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                {
                    foreach (string line in entry.m_description.Description.Split('\n'))
                    {
                        text.Append("## ").Append(line).Append("\n");
                    }
                    object value = entry.BoxedValue;
                    text.Append(entry.m_key).Append(" = ").Append(value is bool ? value.ToString().ToLowerInvariant() :
                        Convert.ToString(value, CultureInfo.InvariantCulture)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllText(m_path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string m_name;

        public ManualLogSource(string sourceName)
        {
            m_name = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + m_name.PadLeft(10) + "] " + data);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyPatchAllType
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
