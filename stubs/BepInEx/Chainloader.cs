// Stand-in for BepInEx's chainloader: it finds the plug-in classes among the given types (as
// BepInEx does in its plugins folder), lists them all in PluginInfos, then makes each one on a
// manager object, so that its Awake runs.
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

        public static void Start(params Type[] types)
        {
            var found = types
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type => (type, info: new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() }))
                .ToList();
            foreach (var (_, info) in found)
            {
                PluginInfos[info.Metadata.GUID] = info;
            }
            var manager = new GameObject("BepInEx_Manager");
            foreach (var (type, info) in found)
            {
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }
}
