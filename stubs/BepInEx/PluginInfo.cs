// Stand-in for BepInEx.PluginInfo (BepInEx 5): what the loader knows about one plug-in.
using System.Collections.Generic;

namespace BepInEx
{
    /// <summary>Metadata, declared dependencies, file location and live instance of one plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInProcess> Processes { get; internal set; } = new BepInProcess[0];
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        /// <summary>Full path of the plug-in's .dll file.</summary>
        public string Location { get; internal set; }
        /// <summary>The plug-in component, once it has been created.</summary>
        public BaseUnityPlugin Instance { get; internal set; }
        /// <summary>Full name of the plug-in class.</summary>
        public string TypeName { get; internal set; }

        public override string ToString()
        {
            return Metadata == null ? base.ToString() : Metadata.Name + " " + Metadata.Version;
        }
    }
}
