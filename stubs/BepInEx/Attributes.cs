// Stand-in for the BepInEx 5 plug-in attributes (BepInEx): BepInPlugin, BepInDependency, BepInProcess.
// Written from the callers; the Chainloader stand-in reads them to order and load plug-ins.
using System;

namespace BepInEx
{
    /// <summary>Marks a BaseUnityPlugin class as a loadable plug-in: GUID, display name, version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        /// <summary>Parsed version; null when the text is not a valid System.Version.</summary>
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version ?? "", out parsed) ? parsed : null;
        }
    }

    /// <summary>Kind of a dependency: a hard one must be loaded first, a soft one only orders loading.</summary>
    [Flags]
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    /// <summary>Declares that a plug-in depends on another plug-in (by GUID).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        /// <summary>Lowest accepted version of the dependency (0.0 when any version will do).</summary>
        public Version MinimumVersion { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version(0, 0);
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
            : this(DependencyGUID)
        {
            MinimumVersion = new Version(MinimumDependencyVersion);
        }
    }

    /// <summary>
    /// Restricts a plug-in to a game process by executable name. The stand-in records it in
    /// PluginInfo.Processes but does not filter on it (the host process has its own name).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; protected set; }

        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }
    }
}
