// Stand-in for BepInEx's plug-in side: the BepInPlugin and BepInDependency attributes, the BaseUnityPlugin base with
// its Logger and Config, the plug-in info and the folder its config files go to.
using System;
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

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // Names a plug-in that must be made before this one; a soft one may be missing.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }
}
