// Stand-in for BepInEx (BaseUnityPlugin): the base of every plug-in. It is a MonoBehaviour the
// loader adds to a GameObject; it gives the plug-in its Logger and its Config file.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Made on first use, so they exist in Awake however the component was created.
        private PluginInfo info;
        private ManualLogSource logger;
        private ConfigFile config;

        /// <summary>This plug-in's metadata (from its BepInPlugin attribute) and instance.</summary>
        public PluginInfo Info
        {
            get
            {
                if (info == null)
                {
                    BepInPlugin metadata = MetadataOf(GetType());
                    // Added by the loader: share the record it keeps in PluginInfos.
                    PluginInfo listed;
                    if (Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out listed)
                        && (listed.Instance == null || ReferenceEquals(listed.Instance, this)))
                    {
                        listed.Instance = this;
                        info = listed;
                        return info;
                    }
                    info = new PluginInfo
                    {
                        Metadata = metadata,
                        Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(GetType(), typeof(BepInDependency), true),
                        Location = GetType().Assembly.Location,
                        Instance = this,
                    };
                }
                return info;
            }
            internal set { info = value; }
        }

        /// <summary>A log source named after the plug-in's name.</summary>
        protected ManualLogSource Logger
        {
            get
            {
                if (logger == null) logger = new ManualLogSource(Info.Metadata.Name);
                return logger;
            }
        }

        /// <summary>The plug-in's settings, in Paths.ConfigPath/GUID.cfg.</summary>
        public ConfigFile Config
        {
            get
            {
                if (config == null)
                {
                    if (Paths.ConfigPath == null)
                        throw new InvalidOperationException("BepInEx stand-in: call Paths.SetGameRoot before a plug-in uses its Config.");
                    BepInPlugin metadata = Info.Metadata;
                    config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
                }
                return config;
            }
        }

        internal static BepInPlugin MetadataOf(Type type)
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), true);
            if (metadata == null)
                throw new InvalidOperationException("The plug-in type " + type.FullName + " has no BepInPlugin attribute.");
            return metadata;
        }
    }
}
