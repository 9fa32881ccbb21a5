// Stand-in for BepInEx (BepInEx.Bootstrap.Chainloader): the plug-in loader. The host calls Start
// once the game folder is laid out; it loads the plug-ins found in Paths.PluginPath.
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
        /// <summary>The GUID under which LethalConfig is listed when the host asks for it.</summary>
        public const string LethalConfigGUID = "ainavt.lc.lethalconfig";

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Every loaded plug-in by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in only: loads every plug-in in Paths.PluginPath (and its sub-folders). Each type that
        /// derives from BaseUnityPlugin and carries [BepInPlugin] is added to a new GameObject of its
        /// own, so its Awake runs. A DLL whose assembly is already loaded in the process is used as
        /// loaded. Plug-ins already in PluginInfos are skipped, so a second call only adds new ones.
        /// withLethalConfig lists LethalConfig in PluginInfos (no component: it is only a menu). A new
        /// LogOutput.log is started, as a game launch does.
        /// </summary>
        public static void Start(bool withLethalConfig = false)
        {
            if (Paths.PluginPath == null)
                throw new InvalidOperationException("BepInEx stand-in: call Paths.SetGameRoot before Chainloader.Start.");
            BepInEx.Logging.Logger.NewLogFile();
            Log.LogMessage("Chainloader started");

            if (withLethalConfig && !PluginInfos.ContainsKey(LethalConfigGUID))
            {
                PluginInfos[LethalConfigGUID] = new PluginInfo
                {
                    Metadata = new BepInPlugin(LethalConfigGUID, "LethalConfig", "1.0.0"),
                    Dependencies = new BepInDependency[0],
                };
            }

            List<KeyValuePair<Type, string>> found = FindPluginTypes();
            Log.LogInfo(found.Count + " plugin" + (found.Count == 1 ? "" : "s") + " to load");

            // Dependencies before dependants: a plug-in is taken once all its hard dependencies that
            // are among the found ones have been taken.
            List<KeyValuePair<Type, string>> pending = new List<KeyValuePair<Type, string>>(found);
            while (pending.Count > 0)
            {
                int index = pending.FindIndex(p => Dependencies(p.Key).All(d =>
                    PluginInfos.ContainsKey(d.DependencyGUID)
                    || !pending.Any(q => BaseUnityPlugin.MetadataOf(q.Key).GUID == d.DependencyGUID)));
                if (index < 0) index = 0; // a cycle: take them in the order found
                KeyValuePair<Type, string> next = pending[index];
                pending.RemoveAt(index);
                Load(next.Key, next.Value);
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static BepInDependency[] Dependencies(Type type)
        {
            return (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency), true);
        }

        private static List<KeyValuePair<Type, string>> FindPluginTypes()
        {
            List<KeyValuePair<Type, string>> result = new List<KeyValuePair<Type, string>>();
            if (!Directory.Exists(Paths.PluginPath)) return result;
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                try
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(dll);
                    assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name)
                        ?? Assembly.LoadFrom(dll);
                }
                catch (BadImageFormatException)
                {
                    continue; // not a .NET assembly
                }
                catch (Exception e)
                {
                    Log.LogWarning("Could not load " + dll + ": " + e.Message);
                    continue;
                }

                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type t in types)
                {
                    if (!t.IsClass || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    if (Attribute.GetCustomAttribute(t, typeof(BepInPlugin), true) == null) continue;
                    result.Add(new KeyValuePair<Type, string>(t, dll));
                }
            }
            return result;
        }

        private static void Load(Type type, string location)
        {
            BepInPlugin metadata = BaseUnityPlugin.MetadataOf(type);
            if (PluginInfos.ContainsKey(metadata.GUID))
            {
                if (PluginInfos[metadata.GUID].Instance == null || PluginInfos[metadata.GUID].Instance.GetType() != type)
                    Log.LogWarning("Skipping [" + metadata.Name + "] because a plugin with the GUID " + metadata.GUID + " is already loaded");
                return;
            }
            BepInDependency[] dependencies = Dependencies(type);
            List<string> missing = dependencies
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                Log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                return;
            }

            Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            PluginInfo info = new PluginInfo { Metadata = metadata, Dependencies = dependencies, Location = location };
            PluginInfos[metadata.GUID] = info;
            try
            {
                GameObject go = new GameObject(metadata.Name);
                BaseUnityPlugin plugin = (BaseUnityPlugin)go.AddComponent(type);
                info.Instance = plugin;
            }
            catch (Exception e)
            {
                Log.LogError("Error loading [" + metadata.Name + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
            }
        }
    }
}
