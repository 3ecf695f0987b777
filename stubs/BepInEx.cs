// Stand-in for the BepInEx mod loader, which can't be had here: plug-in attributes, settings kept
// in memory, a log on the console, the table of loaded plug-ins, and loading a plug-in as the
// loader does.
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
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            // Settings here stay in memory under the GUID name, whereas BepInEx gives each plug-in
            // a ConfigFile backed by a .cfg file on disk named after its GUID.
            Config = new ConfigFile(meta.GUID);
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

            // As the loader does: the plug-in is added to a kept GameObject, so its Awake runs.
            public static T Load<T>() where T : BaseUnityPlugin
            {
                var meta = typeof(T).GetCustomAttribute<BepInPlugin>();
                var manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                var info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
                return (T)(info.Instance = manager.AddComponent<T>());
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// There is no check here that min lies below max; BepInEx's constructor throws an
        /// ArgumentException when it does not.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public class ConfigEntry<T>
    {
        T value;
        public ConfigDescription Description { get; }
        public event EventHandler SettingChanged;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Description = description;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    // Settings kept in memory; binding a key again gives its entry.
    public class ConfigFile
    {
        readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();
        public string Name { get; }
        public ConfigFile(string name) { Name = name; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.TryGetValue((section, key), out var e)) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(defaultValue, description);
            entries[(section, key)] = entry;
            return entry;
        }
    }
}
