// Stand-in for the BepInEx 5 chainloader (BepInEx.dll), namespace BepInEx.Bootstrap: sets up the
// BepInEx folders and loads every plugin DLL under BepInEx/plugins into its own GameObject.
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

        public static GameObject ManagerObject { get; private set; }

        static ManualLogSource Log { get { return BepInEx.Logging.Logger.Internal; } }

        /// <summary>Stand-in: points <see cref="Paths"/> at gameRootPath/BepInEx and creates the
        /// config and plugins folders.</summary>
        public static void Initialize(string gameRootPath)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRootPath);
            Paths.BepInExRootPath = Path.Combine(Paths.GameRootPath, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
        }

        /// <summary>Stand-in: loads and starts every plugin found under <see cref="Paths.PluginPath"/>.</summary>
        public static void Start()
        {
            if (Paths.PluginPath == null) throw new InvalidOperationException("Chainloader.Initialize has not run");
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var found = new Dictionary<string, PluginInfo>();
            string[] files = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                foreach (PluginInfo info in FindPlugins(file))
                {
                    // This stub keeps the first DLL in path order and skips later ones with the
                    // same GUID; BepInEx 5 instead keeps the plugin with the highest version and
                    // skips the rest as older.
                    if (found.ContainsKey(info.Metadata.GUID))
                        Log.LogWarning("Skipping [" + info + "] at " + file + ": a plugin with the same GUID was already found");
                    else
                        found[info.Metadata.GUID] = info;
                }
            }
            Log.LogInfo(found.Count + " plugin" + (found.Count == 1 ? "" : "s") + " to load");

            foreach (PluginInfo info in SortByDependencies(found))
            {
                // Only hard dependencies that did not load are checked here; BepInEx 5 also
                // enforces a dependency's MinimumVersion and the BepInIncompatibility and
                // BepInProcess attributes, which this stub ignores.
                string missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    Log.LogError("Could not load [" + info + "] because it has a missing dependency: " + missing);
                    continue;
                }
                try
                {
                    Log.LogInfo("Loading [" + info + "]");
                    PluginInfos[info.Metadata.GUID] = info;
                    // Each plugin gets its own child GameObject here, whereas BepInEx 5 adds every
                    // plugin component to the BepInEx_Manager object itself.
                    var go = new GameObject(info.Metadata.GUID);
                    go.transform.SetParent(ManagerObject.transform, false);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(info.PluginType);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError("Error loading [" + info + "]: " + e);
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        static IEnumerable<PluginInfo> FindPlugins(string file)
        {
            var result = new List<PluginInfo>();
            Assembly asm;
            try
            {
                asm = LoadAssembly(file);
            }
            catch (BadImageFormatException)
            {
                return result;
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not load " + file + ": " + e.Message);
                return result;
            }
            if (asm == null) return result;

            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
                Log.LogWarning("Some types of " + Path.GetFileName(file) + " failed to load: " + e.LoaderExceptions.FirstOrDefault()?.Message);
            }

            foreach (Type t in types)
            {
                try
                {
                    if (!t.IsClass || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    result.Add(new PluginInfo
                    {
                        Metadata = meta,
                        Dependencies = t.GetCustomAttributes<BepInDependency>().ToArray(),
                        Location = file,
                        PluginType = t
                    });
                }
                catch (Exception e)
                {
                    Log.LogError("Skipping type " + t.FullName + " in " + Path.GetFileName(file) + ": " + e.Message);
                }
            }
            return result;
        }

        // A DLL whose assembly is already loaded (or is one of the host's own assemblies) is used as
        // loaded instead of being loaded a second time from the plugins folder.
        static Assembly LoadAssembly(string file)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(file);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));
            if (loaded != null) return loaded;
            string tpa = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string;
            if (tpa != null && tpa.Split(Path.PathSeparator).Any(p =>
                    string.Equals(Path.GetFileNameWithoutExtension(p), name.Name, StringComparison.OrdinalIgnoreCase)))
                return Assembly.Load(new AssemblyName(name.Name));
            return Assembly.LoadFrom(file);
        }

        // Ordered by GUID, then each plugin after the plugins it depends on (hard or soft).
        static List<PluginInfo> SortByDependencies(Dictionary<string, PluginInfo> plugins)
        {
            var order = new List<PluginInfo>();
            var state = new Dictionary<string, int>(); // 1 = visiting, 2 = done
            foreach (string guid in plugins.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid, plugins, state, order);
            return order;
        }

        static void Visit(string guid, Dictionary<string, PluginInfo> plugins, Dictionary<string, int> state, List<PluginInfo> order)
        {
            if (!plugins.TryGetValue(guid, out PluginInfo info)) return;
            state.TryGetValue(guid, out int s);
            if (s == 2) return;
            if (s == 1)
            {
                Log.LogWarning("Dependency cycle through [" + info + "]");
                return;
            }
            state[guid] = 1;
            foreach (BepInDependency dep in info.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                Visit(dep.DependencyGUID, plugins, state, order);
            state[guid] = 2;
            order.Add(info);
        }
    }
}
