/*
 * Stand-in for the BepInEx plugin loader: the [BepInPlugin] attribute, BaseUnityPlugin with its
 * Config and Logger, the loader's paths, and the chainloader that creates every plugin of the
 * given assemblies on one manager object, as the loader does when the game starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>
        /// Unlike the BepInEx chainloader, plugins come only from the given assemblies, in assembly
        /// and type order, with no dependency sorting and no duplicate-GUID check.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes())
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                    Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
                }
        }

        public static void Stop()
        {
            if (ManagerObject != null) UnityEngine.Object.Destroy(ManagerObject);
            ManagerObject = null;
            Plugins.Clear();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}
