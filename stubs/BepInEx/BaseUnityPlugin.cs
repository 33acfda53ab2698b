// Stand-in for BepInEx.BaseUnityPlugin (BepInEx 5): the base class of every plug-in, a MonoBehaviour.
// When the component is created it reads its [BepInPlugin] metadata and gets its Info (the loader's
// entry for it, or a new one pointing at the class's assembly), a Logger named after the plug-in and a
// Config file <Paths.ConfigPath>/<GUID>.cfg.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Type type = GetType();
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + type.FullName + " because it has no BepInPlugin attribute");

            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info) || info.TypeName != type.FullName)
                info = Chainloader.CreatePluginInfo(type, metadata, type.Assembly.Location);
            info.Instance = this;
            Info = info;

            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
