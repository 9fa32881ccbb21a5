// Stand-in for BepInEx (plug-in attributes and PluginInfo): the metadata a plug-in declares and
// the loader's record of each loaded plug-in.
using System;
using System.Collections.Generic;

namespace BepInEx
{
    /// <summary>Marks a BaseUnityPlugin class as a plug-in the loader should start.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }

        /// <summary>The version string parsed; null when it is not a valid version.</summary>
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
        }
    }

    /// <summary>Another plug-in this one needs (hard) or can use when present (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>What the loader knows about one plug-in (the value type of Chainloader.PluginInfos).</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        /// <summary>The DLL the plug-in came from (null for one the host only listed).</summary>
        public string Location { get; internal set; }

        /// <summary>The plug-in component once it was added (null for one the host only listed).</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString()
        {
            return Metadata == null ? "(no metadata)" : Metadata.Name + " " + Metadata.Version;
        }
    }
}
