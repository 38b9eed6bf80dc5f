/*
 * Stand-in for BepInEx, the plug-in loader, which cannot be had here: the plug-in attributes,
 * BaseUnityPlugin with its Config and Logger, in-memory configuration entries (kept in no file)
 * whose values are clamped by their acceptable range, a log source that writes to the console, and
 * the chainloader's part of adding every plug-in class of an assembly to one GameObject.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        // The stand-in loads one assembly and has no load order to sort.
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Adds every [BepInPlugin] class of the assembly to the manager object, which wakes it.
        /// </summary>
        public static void LoadPlugins(Assembly assembly)
        {
            ManagerObject = ManagerObject ?? new GameObject("BepInEx_Manager");
            foreach (Type type in assembly.GetTypes())
            {
                if (type.GetCustomAttribute<BepInPlugin>() != null)
                {
                    ManagerObject.AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigEntryBase this[string section, string key] => m_entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!m_entries.TryGetValue((section, key), out ConfigEntryBase entry))
            {
                entry = new ConfigEntry<T>(defaultValue, configDescription);
                m_entries[(section, key)] = entry;
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(object defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            Description = description;
        }

        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(defaultValue, description)
        {
            m_value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// A new value is clamped to the acceptable range; SettingChanged is raised only when the
        /// stored value changes.
        /// </summary>
        public T Value
        {
            get => m_value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, m_value))
                {
                    return;
                }
                m_value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value)
        {
            AcceptableValueBase range = Description?.AcceptableValues;
            return range != null ? (T)range.Clamp(value) : value;
        }
    }

    public class ConfigDescription
    {
        // The description text is for a configuration manager's window, which the stand-in lacks.
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min;
        private readonly T m_max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (m_min.CompareTo(value) > 0)
            {
                return m_min;
            }
            return m_max.CompareTo(value) < 0 ? m_max : value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        // BepInEx's console format: level padded to the width of "Warning", then the source.
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
