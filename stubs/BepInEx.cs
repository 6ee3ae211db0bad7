// Stand-in for BepInEx, the plug-in loader, which can't be had here: the plug-in base class and its
// settings, kept in memory. The host's part creates the plug-in with GameObject.AddComponent.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();

        /// <summary>Gives the setting under that section and key, made with the default at its first bind.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!m_entries.TryGetValue(section + "." + key, out object entry))
                m_entries[section + "." + key] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
