// Stand-in for BepInEx 6 (BepInEx.Core / BepInEx.Unity.Mono): plugin attributes, PluginInfo, Paths and BaseUnityPlugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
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
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        // A version range such as "1.0.3" or ">=1.0.3 <2.0.0"; kept as written, never checked here.
        public string VersionRange { get; }
        public BepInDependency(string DependencyGUID, string VersionRange)
        {
            this.DependencyGUID = DependencyGUID;
            this.VersionRange = VersionRange;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        // Path of the assembly file that holds the plugin.
        public string Location { get; internal set; }
        public override string ToString() => Metadata == null ? base.ToString() : Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        static string configPath;
        // Folder of the .cfg files; null (the default) means BepInEx/config under the current directory.
        public static string ConfigPath
        {
            // When no path has been set, this stub falls back to BepInEx/config under the current
            // working directory and lets any caller set the folder. In BepInEx the folder comes
            // from its own root folder, and the property has no public setter.
            get => configPath ?? Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            set => configPath = value;
        }
    }
}

namespace BepInEx.Unity.Mono
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }
    }
}
