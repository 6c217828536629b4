// Stand-in for BepInEx 5 (BepInEx.dll), namespace BepInEx: the plugin attributes, the plugin base
// class, PluginInfo and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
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

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        internal Type PluginType;

        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
        public static string PluginPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute");
            // This null check is made only in this stub and throws InvalidOperationException.
            // BepInEx makes no such check, so there an unset ConfigPath fails later, in
            // Path.Combine, when Config is built.
            if (Paths.ConfigPath == null)
                throw new InvalidOperationException("Chainloader.Initialize has not run (Paths.ConfigPath is null)");

            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = GetType().GetCustomAttributes<BepInDependency>(),
                    Location = GetType().Assembly.Location,
                    Instance = this
                };
            }
            // The plugin is its info's instance from construction on, so what it registers in its
            // own Awake can already be traced back to it.
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
