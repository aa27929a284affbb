// Stand-in for BepInEx's plug-in base (BepInEx): BaseUnityPlugin, the plug-in attributes, PluginInfo and Paths.
// A small working replacement: the plug-in gets its settings file, its log source and its PluginInfo on construction.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Base class of a plug-in. The host creates it as a component (AddComponent), so Awake runs as usual.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            // The host may have registered the plug-in (with the dll's path) before creating it.
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info == null)
            {
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
                Bootstrap.Chainloader.PluginInfos[meta.GUID] = info;
            }
            if (info.Metadata == null) info.Metadata = meta;
            if (string.IsNullOrEmpty(info.Location)) info.Location = GetType().Assembly.Location;
            info.TypeName = GetType().FullName;
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }

    /// <summary>Marks a plug-in class with its GUID, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>Declares another plug-in this one needs. Kept as metadata only; the stand-in loads nothing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>What the loader knows about a plug-in: its attribute, its dll and its instance.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        /// <summary>Full path of the plug-in's dll.</summary>
        public string Location { get; set; }
        public string TypeName { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    /// <summary>
    /// The loader's folders. The host sets the root (stand-in's own: assign BepInExRootPath or call SetRoot);
    /// by default it is "BepInEx" under the current directory.
    /// </summary>
    public static class Paths
    {
        private static string root = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string BepInExRootPath
        {
            get => root;
            set => root = Path.GetFullPath(value);
        }

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Stand-in's own: the host's way to say where the BepInEx folder is.</summary>
        public static void SetRoot(string path) => BepInExRootPath = path;
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's registry of plug-ins by GUID. The host may add a PluginInfo before creating the plug-in.</summary>
    public static class Chainloader
    {
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } =
            new System.Collections.Generic.Dictionary<string, PluginInfo>();
    }
}
