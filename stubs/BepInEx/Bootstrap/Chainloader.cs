// Stand-in for BepInEx (assembly BepInEx), written for JallaFen: the chainloader's loaded-plug-in list and the host's loading of plug-in types. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Host side: what BepInEx's chainloader does with the plug-in classes it found: order them by
        // dependency, skip those missing a hard dependency, and add each to a GameObject of its own.
        public static void Load(params Type[] pluginTypes)
        {
            ManualLogSource log = ManualLogSource.BepInEx;
            // A plug-in destroyed by the host (UnityEngine.Host.Reset) is no longer loaded.
            foreach (string gone in PluginInfos.Where(pair => (object)pair.Value.Instance != null && !pair.Value.Instance)
                .Select(pair => pair.Key).ToList())
            {
                PluginInfos.Remove(gone);
            }

            List<PluginInfo> found = new List<PluginInfo>();
            Dictionary<PluginInfo, Type> types = new Dictionary<PluginInfo, Type>();
            foreach (Type type in pluginTypes)
            {
                PluginInfo info = typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract ? PluginInfo.Of(type) : null;
                if (info == null)
                {
                    log.LogWarning("Skipping over type [" + type.FullName + "] as no metadata attribute is specified");
                    continue;
                }
                found.Add(info);
                types[info] = type;
            }
            log.LogInfo(found.Count + " plugin" + (found.Count == 1 ? "" : "s") + " to load");

            HashSet<string> invalid = new HashSet<string>();
            foreach (PluginInfo info in DependencyOrder(found))
            {
                string guid = info.Metadata.GUID;
                if (PluginInfos.ContainsKey(guid))
                {
                    log.LogWarning("Skipping [" + info + "] because a plugin with a similar GUID (" + guid + ") has been already loaded.");
                    continue;
                }
                List<string> missing = new List<string>();
                bool dependsOnInvalid = false;
                // Unlike BepInEx, which also compares a hard dependency's version with its
                // required minimum and checks incompatibilities, this stub treats a hard
                // dependency as met as soon as its GUID is loaded.
                foreach (BepInDependency dependency in info.Dependencies)
                {
                    if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) == 0
                        || PluginInfos.ContainsKey(dependency.DependencyGUID))
                    {
                        continue;
                    }
                    if (invalid.Contains(dependency.DependencyGUID))
                    {
                        dependsOnInvalid = true;
                    }
                    else
                    {
                        missing.Add(dependency.DependencyGUID);
                    }
                }
                if (dependsOnInvalid)
                {
                    invalid.Add(guid);
                    log.LogWarning("Skipping [" + info + "] because it has a dependency that was not loaded. See previous errors for details.");
                    continue;
                }
                if (missing.Count > 0)
                {
                    invalid.Add(guid);
                    log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                try
                {
                    log.LogInfo("Loading [" + info + "]");
                    PluginInfos[guid] = info;
                    // BepInEx adds every plug-in component to one shared manager GameObject; this
                    // stub gives each plug-in a GameObject of its own, named after its GUID.
                    GameObject holder = new GameObject(guid);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    info.Instance = (BaseUnityPlugin)holder.AddComponent(types[info]);
                }
                catch (Exception error)
                {
                    invalid.Add(guid);
                    PluginInfos.Remove(guid);
                    log.LogError("Error loading [" + info + "] : " + error.Message);
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        // Dependencies (hard or soft) among the given plug-ins come before the plug-ins that need them.
        private static List<PluginInfo> DependencyOrder(List<PluginInfo> plugins)
        {
            List<PluginInfo> ordered = new List<PluginInfo>();
            HashSet<PluginInfo> visited = new HashSet<PluginInfo>();
            void Visit(PluginInfo info)
            {
                if (!visited.Add(info))
                {
                    return;
                }
                foreach (BepInDependency dependency in info.Dependencies)
                {
                    foreach (PluginInfo other in plugins.Where(p => p.Metadata.GUID == dependency.DependencyGUID))
                    {
                        Visit(other);
                    }
                }
                ordered.Add(info);
            }
            foreach (PluginInfo info in plugins)
            {
                Visit(info);
            }
            return ordered;
        }
    }
}
