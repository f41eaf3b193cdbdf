// Stand-in for the mod loader's plug-in model (BepInEx.BepInPlugin, BepInDependency, PluginInfo,
// BaseUnityPlugin, MetadataHelper, Bootstrap.Chainloader): plug-ins are MonoBehaviours marked with
// [BepInPlugin]; the chainloader's PluginInfos maps each loaded GUID to its PluginInfo (a plug-in
// enters itself there when created, as the chainloader does; the host may add others).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            this.MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out var v) ? v : new Version(0, 0);
        }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; } = new Version(0, 0);
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];
        public string Location { get; set; } = "";
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => Metadata == null ? "(no metadata)" : Metadata.Name + " " + Metadata.Version;
    }

    public static partial class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType)
            => (BepInPlugin)pluginType?.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
        public static BepInPlugin GetMetadata(object plugin) => plugin == null ? null : GetMetadata(plugin.GetType());
        public static IEnumerable<BepInDependency> GetDependencies(Type plugin)
            => plugin.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>();
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource logger;
        ConfigFile config;

        protected BaseUnityPlugin()
        {
            var metadata = MetadataHelper.GetMetadata(this)
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + ": it has no BepInPlugin attribute");
            // Unlike BepInEx, which reuses any existing entry for the GUID, this stub reuses the
            // entry only when its instance is unset or destroyed, and otherwise puts a new entry
            // in its place.
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) && (info.Instance == null || !info.Instance))
                info.Instance = this;
            else
            {
                info = new PluginInfo { Metadata = metadata, Instance = this, Dependencies = MetadataHelper.GetDependencies(GetType()).ToList(),
                    Location = GetType().Assembly.Location };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            Info = info;
        }

        public PluginInfo Info { get; }
        /// <summary>
        /// The log source here and the settings file below are made on first use. BepInEx's
        /// BaseUnityPlugin makes both in its constructor, so there the settings file is opened as
        /// soon as the plug-in is created.
        /// </summary>
        protected ManualLogSource Logger => logger ?? (logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name));
        /// <summary>The plug-in's own settings file, [ConfigPath]/[GUID].cfg, opened on first use.</summary>
        public ConfigFile Config => config ?? (config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata));
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID. The host fills it (each plug-in also enters itself when created).</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
