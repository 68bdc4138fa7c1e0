// Stand-in for BepInEx 5, the plugin loader: plugin metadata and dependency attributes, the plugin
// base class with its Info and Logger, and a log source writing to the console.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) =>
            MinimumVersion = new Version(MinimumDependencyVersion);
    }

    public sealed class PluginInfo {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        // The metadata comes from the plugin's own attribute and its DLL, as the loader finds them.
        protected BaseUnityPlugin() {
            Info = new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>(), Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
    }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// This writes straight to the console, unlike BepInEx, whose log source raises an event
        /// that its registered listeners write out.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
