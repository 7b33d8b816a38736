// Stand-in for BepInEx's chainloader: finds the [BepInPlugin] BaseUnityPlugin types in the given
// assemblies, orders them by dependency, skips one whose hard dependency is missing, and creates
// the rest as components of one manager object.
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
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads only the assemblies passed in, whereas BepInEx's Start takes no arguments and
        /// scans its plugins folder.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            PluginInfos.Clear();
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.FullName);
            // Two plug-ins with the same GUID make ToDictionary throw here; BepInEx keeps the
            // newest version and skips the rest with a warning.
            var found = types.Values.Select(t => new PluginInfo
                {
                    Metadata = t.GetCustomAttribute<BepInPlugin>(),
                    Dependencies = t.GetCustomAttributes<BepInDependency>().ToList(),
                    TypeName = t.FullName,
                })
                .ToDictionary(p => p.Metadata.GUID);
            Log.LogInfo($"{found.Count} plugins to load");

            // Depth-first: each plug-in's dependencies that are present are loaded before it.
            var order = new List<PluginInfo>();
            var visited = new HashSet<string>();
            void Visit(PluginInfo plugin)
            {
                if (!visited.Add(plugin.Metadata.GUID)) return;
                foreach (var dependency in plugin.Dependencies)
                    if (found.TryGetValue(dependency.DependencyGUID, out var other)) Visit(other);
                order.Add(plugin);
            }
            foreach (var plugin in found.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(plugin);

            var manager = new GameObject("BepInEx_Manager");
            foreach (var plugin in order)
            {
                // Only the presence of a hard dependency is checked here; BepInEx also refuses one
                // older than the attribute's minimum version and honours BepInIncompatibility and
                // BepInProcess.
                var missing = plugin.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{plugin.Metadata.Name} {plugin.Metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                Log.LogInfo($"Loading [{plugin.Metadata.Name} {plugin.Metadata.Version}]");
                PluginInfos[plugin.Metadata.GUID] = plugin;
                try
                {
                    plugin.Instance = (BaseUnityPlugin)manager.AddComponent(types[plugin.TypeName]);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(plugin.Metadata.GUID);
                    Log.LogError($"Error loading [{plugin.Metadata.Name}]: {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
