/*
 * Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, the config path, log sources writing to
 * the console, the plug-in base class, and the chainloader's part that loads a plug-in assembly.
 */
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx's config folder; the host's part sets it.</summary>
        public static string ConfigPath { get; set; } = "";
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        static GameObject _manager;

        protected BasePlugin() => Log = new(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        public ManualLogSource Log { get; }
        public abstract void Load();

        /// <summary>Adds the component to BepInEx's manager object, which is kept across scene loads.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (_manager == null)
            {
                _manager = new("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            return _manager.AddComponent<T>();
        }
    }

    public static class IL2CPPChainloader
    {
        /// <summary>Loads each plug-in of an assembly as BepInEx does: creates it and calls its Load.</summary>
        public static List<BasePlugin> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<BasePlugin>();
            foreach (var type in assembly.GetTypes())
                if (type.IsSubclassOf(typeof(BasePlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                {
                    var plugin = (BasePlugin)Activator.CreateInstance(type);
                    plugin.Load();
                    loaded.Add(plugin);
                }
            return loaded;
        }
    }
}
