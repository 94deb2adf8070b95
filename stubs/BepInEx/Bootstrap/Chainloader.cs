// Stand-in for BepInEx's Chainloader, written from the plug-in's calls: loads the plug-ins of the assemblies the host names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Finds the BepInPlugin types of the assemblies and adds each, dependencies first, onto its own GameObject.</summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            Dictionary<string, Type> found = new Dictionary<string, Type>();
            foreach (Type type in assemblies.Distinct().SelectMany(a => a.GetTypes()))
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                if (PluginInfos.ContainsKey(meta.GUID) || found.ContainsKey(meta.GUID))
                {
                    Log.LogWarning("Skipping " + meta.Name + ": a plug-in with GUID " + meta.GUID + " is already loaded.");
                    continue;
                }
                found[meta.GUID] = type;
            }

            List<Type> order = new List<Type>();
            HashSet<string> visited = new HashSet<string>();
            foreach (string guid in found.Keys) Visit(guid, found, visited, order);

            foreach (Type type in order)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                // Only the presence of a hard dependency is checked. BepInEx also checks minimum
                // versions, incompatibilities and process filters, which this stub ignores.
                BepInDependency missing = type.GetCustomAttributes<BepInDependency>().FirstOrDefault(d =>
                    (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError("Could not load " + meta.Name + ": it needs " + missing.DependencyGUID + ", which is not loaded.");
                    continue;
                }

                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Type = type };
                try
                {
                    // Each plug-in gets its own GameObject here, whereas BepInEx adds every
                    // plug-in component to its single BepInEx_Manager object.
                    GameObject go = new GameObject("BepInEx_Manager_" + meta.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.AddComponent(type);
                    Log.LogInfo("Loaded " + meta.Name + " " + meta.Version);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    Log.LogError("Error loading " + meta.Name + ": " + (e.InnerException ?? e));
                }
            }
        }

        private static void Visit(string guid, Dictionary<string, Type> found, HashSet<string> visited, List<Type> order)
        {
            Type type;
            if (!found.TryGetValue(guid, out type) || !visited.Add(guid)) return;
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
                Visit(dep.DependencyGUID, found, visited, order);
            order.Add(type);
        }
    }
}
