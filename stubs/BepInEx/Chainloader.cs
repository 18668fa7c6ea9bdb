// Stand-in for BepInEx.Bootstrap: loads the plugins folder and starts each plugin on its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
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

        public static void Start(string pluginsDir, string configDir)
        {
            PluginInfos.Clear();
            Paths.PluginPath = Path.GetFullPath(pluginsDir);
            Paths.ConfigPath = Path.GetFullPath(configDir);
            Directory.CreateDirectory(Paths.ConfigPath);
            var found = new List<PluginInfo>();
            string[] files = Directory.Exists(Paths.PluginPath)
                ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories) : new string[0];
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                Type[] types;
                try
                {
                    types = Load(file).GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Skipping " + file + ": " + ex.Message);
                    continue;
                }
                foreach (Type t in types)
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    if (PluginInfos.ContainsKey(meta.GUID))
                    {
                        Log.LogWarning("Skipping [" + meta.Name + " " + meta.Version + "]: a plugin with GUID " + meta.GUID + " is already loaded.");
                        continue;
                    }
                    var info = new PluginInfo { Metadata = meta, Location = t.Assembly.Location, Type = t };
                    PluginInfos[meta.GUID] = info;
                    found.Add(info);
                }
            }
            Log.LogInfo(found.Count + " plugins to load");
            var started = new HashSet<PluginInfo>();
            foreach (PluginInfo info in found) Run(info, started);
        }

        // A plugin starts after the plugins it depends on.
        private static void Run(PluginInfo info, HashSet<PluginInfo> started)
        {
            if (!started.Add(info)) return;
            foreach (BepInDependency dep in info.Type.GetCustomAttributes(typeof(BepInDependency), true))
            {
                PluginInfo other;
                // A dependency GUID that is not found is passed over here and the plugin still
                // starts, whereas BepInEx does not load a plugin whose hard dependency is missing.
                if (PluginInfos.TryGetValue(dep.DependencyGUID, out other)) Run(other, started);
            }
            Log.LogInfo("Loading [" + info + "]");
            try
            {
                // Each plugin gets its own GameObject in this stub, whereas BepInEx adds every
                // plugin as a component of one shared manager object.
                var go = new GameObject(info.Metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(info.Type);
            }
            catch (Exception ex)
            {
                Log.LogError("Error loading [" + info + "]: " + (ex.InnerException ?? ex));
            }
        }

        // An assembly already in the process (the stand-ins, Harmony) is used as it is, not loaded twice.
        private static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            return loaded ?? Assembly.LoadFrom(file);
        }
    }
}
