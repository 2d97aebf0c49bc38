// Plain stand-in for BepInEx and Jotunn: the plugin attributes, the logger and the loaded-plugin table that HearthBird reads. Not those products.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public sealed class PluginInfo { public BepInPlugin Metadata; }

    public sealed class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// This stub writes each entry straight to standard output. BepInEx's ManualLogSource hands
        /// entries to its registered log listeners instead.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level}: {sourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        /// <summary>
        /// This stub sets only Logger. BepInEx's BaseUnityPlugin also provides Info and Config.
        /// </summary>
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace Jotunn
{
    public static class Main { public const string ModGuid = "jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility(CompatibilityLevel EnforceModOnClients, VersionStrictness EnforceSameVersion) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = EnforceModOnClients;
        public VersionStrictness EnforceSameVersion { get; } = EnforceSameVersion;
    }
}
