// Stand-in for BepInEx.Bootstrap.Chainloader (BepInEx 5): finds plug-ins in a folder and starts them.
// Stand-in extra: LoadPlugins(pluginDir) — loads every *.dll under pluginDir (an assembly of the same
// name that is already loaded is reused), takes each BaseUnityPlugin class with [BepInPlugin], orders
// them so dependencies come first, skips (with an error log) any plug-in whose hard dependency is
// missing, too old or skipped itself, and adds the rest as components of one persistent
// "BepInEx_Manager" GameObject. Loaded plug-ins are listed in PluginInfos by GUID; entries whose
// plug-in object has been destroyed are dropped when LoadPlugins runs again.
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
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        /// <summary>One message per plug-in that could not be loaded because of its dependencies.</summary>
        public static List<string> DependencyErrors { get; } = new List<string>();
        /// <summary>The persistent object the plug-ins are attached to.</summary>
        public static GameObject ManagerObject { get; private set; }

        private const string ManagerObjectName = "BepInEx_Manager";
        private static readonly Dictionary<string, string> _assemblyFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static bool _resolverInstalled;

        internal static PluginInfo CreatePluginInfo(Type type, BepInPlugin metadata, string location)
        {
            return new PluginInfo
            {
                Metadata = metadata,
                TypeName = type.FullName,
                Location = location,
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
                Processes = type.GetCustomAttributes(typeof(BepInProcess), true).Cast<BepInProcess>().ToList(),
            };
        }

        /// <summary>Loads and starts the plug-ins found under pluginDir; returns those that were started.</summary>
        public static List<PluginInfo> LoadPlugins(string pluginDir)
        {
            var log = LoaderLog.Source;
            var started = new List<PluginInfo>();
            if (string.IsNullOrEmpty(pluginDir) || !Directory.Exists(pluginDir))
            {
                log.LogWarning("Plugin directory not found: " + pluginDir);
                return started;
            }

            // Plug-ins whose object has been destroyed (e.g. the engine stand-in was reset) are gone,
            // so a host can load the folder again in the same process.
            foreach (string gone in PluginInfos.Where(kv => kv.Value.Instance == null).Select(kv => kv.Key).ToList())
                PluginInfos.Remove(gone);
            DependencyErrors.Clear();

            string[] files = Directory.GetFiles(pluginDir, "*.dll", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            lock (_assemblyFiles)
            {
                foreach (string file in files)
                {
                    try { _assemblyFiles[AssemblyName.GetAssemblyName(file).Name] = file; }
                    catch (BadImageFormatException) { }
                }
            }
            InstallResolver();

            // Candidates by GUID, in file order.
            var candidates = new List<KeyValuePair<Type, PluginInfo>>();
            var byGuid = new Dictionary<string, PluginInfo>();
            foreach (string file in files)
            {
                Assembly assembly = LoadAssembly(file, log);
                if (assembly == null) continue;
                foreach (Type type in SafeGetTypes(assembly))
                {
                    if (type == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (metadata == null || string.IsNullOrEmpty(metadata.GUID)) continue;
                    if (byGuid.ContainsKey(metadata.GUID) || PluginInfos.ContainsKey(metadata.GUID))
                    {
                        log.LogWarning("Skipping [" + metadata.Name + "] from " + file + ": a plug-in with GUID " + metadata.GUID + " is already loaded");
                        continue;
                    }
                    var info = CreatePluginInfo(type, metadata, Path.GetFullPath(file));
                    byGuid[metadata.GUID] = info;
                    candidates.Add(new KeyValuePair<Type, PluginInfo>(type, info));
                }
            }
            log.LogInfo(candidates.Count + " plugin" + (candidates.Count == 1 ? "" : "s") + " to load");

            foreach (var candidate in SortByDependencies(candidates, byGuid, log))
            {
                PluginInfo info = candidate.Value;
                string blocked = FindBlockingDependency(info);
                if (blocked != null)
                {
                    string message = "Could not load [" + info + "] because " + blocked;
                    DependencyErrors.Add(message);
                    log.LogError(message);
                    continue;
                }

                log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info; // the plug-in's constructor picks its Info up here
                try
                {
                    var component = (BaseUnityPlugin)GetManagerObject().AddComponent(candidate.Key);
                    if (component == null) throw new InvalidOperationException("AddComponent returned null");
                    info.Instance = component;
                    started.Add(info);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    log.LogError("Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            log.LogMessage("Chainloader startup complete");
            return started;
        }

        private static GameObject GetManagerObject()
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject(ManagerObjectName);
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return ManagerObject;
        }

        // Returns why the plug-in cannot start, or null when all its hard dependencies are loaded.
        private static string FindBlockingDependency(PluginInfo info)
        {
            foreach (BepInDependency dep in info.Dependencies)
            {
                PluginInfo target;
                bool loaded = PluginInfos.TryGetValue(dep.DependencyGUID, out target);
                bool hard = (dep.Flags & DependencyFlags.HardDependency) != 0;
                if (!loaded)
                {
                    if (hard) return "it depends on " + dep.DependencyGUID + ", which is not loaded";
                    continue;
                }
                Version have = target.Metadata.Version ?? new Version(0, 0);
                if (dep.MinimumVersion != null && have < dep.MinimumVersion)
                    return "it needs " + dep.DependencyGUID + " v" + dep.MinimumVersion + " or newer (found v" + have + ")";
            }
            return null;
        }

        // Depth-first order: each plug-in after the candidates it depends on (hard or soft); a
        // dependency cycle is logged and its members are left out.
        private static List<KeyValuePair<Type, PluginInfo>> SortByDependencies(List<KeyValuePair<Type, PluginInfo>> candidates,
            Dictionary<string, PluginInfo> byGuid, ManualLogSource log)
        {
            var byInfo = candidates.ToDictionary(c => c.Value, c => c);
            var ordered = new List<KeyValuePair<Type, PluginInfo>>();
            var done = new HashSet<PluginInfo>();
            var visiting = new HashSet<PluginInfo>();
            var cyclic = new HashSet<PluginInfo>();

            Action<PluginInfo> visit = null;
            visit = info =>
            {
                if (done.Contains(info)) return;
                if (!visiting.Add(info))
                {
                    cyclic.Add(info);
                    return;
                }
                foreach (BepInDependency dep in info.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                {
                    PluginInfo target;
                    if (byGuid.TryGetValue(dep.DependencyGUID, out target)) visit(target);
                }
                visiting.Remove(info);
                done.Add(info);
                ordered.Add(byInfo[info]);
            };
            foreach (var c in candidates) visit(c.Value);

            if (cyclic.Count > 0)
            {
                foreach (var info in cyclic)
                {
                    string message = "Could not load [" + info + "] because it is part of a dependency cycle";
                    DependencyErrors.Add(message);
                    log.LogError(message);
                }
                ordered.RemoveAll(c => cyclic.Contains(c.Value));
            }
            return ordered;
        }

        private static Assembly LoadAssembly(string file, ManualLogSource log)
        {
            try
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(loaded.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                        return loaded;
                }
                // An assembly the host application itself ships (e.g. a project reference) is loaded
                // from there, so that the host and the plug-in folder share one copy of its types.
                if (IsHostAssembly(name)) return Assembly.Load(new AssemblyName(name));
                return Assembly.LoadFrom(file);
            }
            catch (BadImageFormatException)
            {
                return null; // not a managed assembly
            }
            catch (Exception e)
            {
                log.LogWarning("Could not load assembly " + file + ": " + e.Message);
                return null;
            }
        }

        private static bool IsHostAssembly(string name)
        {
            var list = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string;
            if (string.IsNullOrEmpty(list)) return false;
            foreach (string path in list.Split(Path.PathSeparator))
            {
                if (string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // Assemblies referenced by plug-ins are looked up among the .dll files of the plug-in folders.
        private static void InstallResolver()
        {
            if (_resolverInstalled) return;
            _resolverInstalled = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string name = new AssemblyName(args.Name).Name;
                string file;
                lock (_assemblyFiles)
                {
                    if (!_assemblyFiles.TryGetValue(name, out file)) return null;
                }
                try { return Assembly.LoadFrom(file); }
                catch { return null; }
            };
        }
    }
}
