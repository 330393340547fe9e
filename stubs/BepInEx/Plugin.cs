// Stand-in for BepInEx: the plug-in base class, the plug-in attributes and the config folder.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        // The host (or a test) points this at its own folder before the plug-in starts.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // A log source named after the plug-in, and its config file <ConfigPath>/<GUID>.cfg.
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    // Only imported by src (no member named); marks the namespace.
    internal static class Chainloader { }
}
