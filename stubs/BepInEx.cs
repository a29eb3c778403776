// Stand-in for the BepInEx loader, which no registry serves: the plug-in attributes, BasePlugin and
// its log, the chainloader's table of loaded plug-ins, and a log source that writes to the console.
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public sealed class PluginInfo { public object Instance { get; set; } }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>The log is named by the plug-in's BepInPlugin name, as the loader names it.</summary>
        protected BasePlugin() => Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        public ManualLogSource Log { get; }
        public abstract void Load();
    }

    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        /// <summary>Loaded plug-ins by GUID.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}
