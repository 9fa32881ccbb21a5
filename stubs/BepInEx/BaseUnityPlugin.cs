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
        private ManualLogSource logger;
        private ConfigFile config;

        /// <summary>A log source named after the plug-in's name.</summary>
        protected ManualLogSource Logger
        {
            get
            {
                if (logger == null) logger = new ManualLogSource(MetadataOf(GetType()).Name);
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
                    BepInPlugin metadata = MetadataOf(GetType());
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
