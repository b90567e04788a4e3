// Stand-in for BepInEx (assembly BepInEx), written for JallaFen: BaseUnityPlugin, the plug-in attributes and PluginInfo. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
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
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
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

        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        public string TypeName { get; internal set; }

        public override string ToString()
        {
            return Metadata?.Name + " " + Metadata?.Version;
        }

        internal static PluginInfo Of(Type pluginType)
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (metadata == null)
            {
                return null;
            }
            return new PluginInfo
            {
                Metadata = metadata,
                Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(pluginType, typeof(BepInDependency)),
                Location = pluginType.Assembly.Location,
                TypeName = pluginType.FullName
            };
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            PluginInfo loaded;
            PluginInfo info = PluginInfo.Of(GetType());
            if (info == null)
            {
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName
                    + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            }
            // BepInEx reuses the chainloader's PluginInfo whenever the GUID is registered; this
            // stub also requires the same type name and no instance yet, and otherwise builds a
            // new PluginInfo pointing at this instance.
            if (Chainloader.PluginInfos.TryGetValue(info.Metadata.GUID, out loaded) && loaded.TypeName == info.TypeName
                && (object)loaded.Instance == null)
            {
                // Created by the chainloader: it sets Instance once AddComponent returns.
                info = loaded;
            }
            else
            {
                info.Instance = this;
            }
            Info = info;
            Logger = new ManualLogSource(info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"), false, info.Metadata);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
