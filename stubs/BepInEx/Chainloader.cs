// Stand-in for BepInEx's chainloader: it takes the given plug-in classes (those BepInEx finds in
// its plugins folder), lists them all in PluginInfos, then makes each one on a manager object, so
// that its Awake runs, those that depend on another loaded plug-in after the others.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start(IEnumerable<Type> plugins)
        {
            var found = plugins
                .Select(type => (type, info: new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() }))
                .ToList();
            foreach (var (_, info) in found)
            {
                PluginInfos[info.Metadata.GUID] = info;
            }
            var manager = new GameObject("BepInEx_Manager");
            foreach (var (type, info) in found.OrderBy(plugin => plugin.type.GetCustomAttributes<BepInDependency>().Any(dependency => PluginInfos.ContainsKey(dependency.DependencyGUID))))
            {
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }
}
