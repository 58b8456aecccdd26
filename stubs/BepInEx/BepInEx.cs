// Stand-in for BepInEx 5: BaseUnityPlugin, [BepInPlugin], the Chainloader (loads the [BepInPlugin] classes
// of an assembly as BepInEx does), Paths (all under one root: the BEPINEX_ROOT environment variable or
// Paths.SetRoot), logging to the console and LogOutput.log, and HarmonyX's Harmony.PatchAll(Type).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        private static string _root;
        public static string BepInExRootPath => _root ??= Environment.GetEnvironmentVariable("BEPINEX_ROOT") ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        /// <summary>Stand-in only: puts every folder under another root.</summary>
        public static void SetRoot(string root) { _root = root; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] fails here with a NullReferenceException, whereas
            // BepInEx 5 throws an InvalidOperationException that names the class.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            // A plugin created outside the Chainloader gets a PluginInfo whose Instance and
            // Location stay null, whereas BepInEx 5 sets Instance to the new plugin in that case.
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = meta };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject _manager;

        /// <summary>Stand-in only: loads every assembly in the plugins folder.</summary>
        public static void Start()
        {
            Directory.CreateDirectory(Paths.PluginPath);
            // Plugins load in the order their files are found, with none of the [BepInDependency]
            // sorting or checks that BepInEx 5 does.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly asm;
                try { asm = Assembly.LoadFrom(dll); }
                catch (Exception e) { Logger.Chainloader.LogError("Could not load " + dll + ": " + e.Message); continue; }
                LoadAssembly(asm);
            }
        }

        /// <summary>Stand-in only: adds each [BepInPlugin] class of the assembly to the manager object.</summary>
        public static void LoadAssembly(Assembly asm)
        {
            foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                Load(t);
        }

        /// <summary>Stand-in only: loads one [BepInPlugin] class, unless its GUID is loaded already.</summary>
        public static PluginInfo Load(Type t)
        {
            BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
            if (meta == null || PluginInfos.ContainsKey(meta.GUID)) return null;
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            var info = new PluginInfo { Metadata = meta, Location = t.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            Logger.Chainloader.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            info.Instance = (BaseUnityPlugin)_manager.AddComponent(t);
            return info;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This enum has no All member, which BepInEx 5 defines as every level combined.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    /// <summary>
    /// This class has no LogFatal or LogMessage, which BepInEx 5's ManualLogSource has; Log with
    /// those levels still records the line.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString() ?? "null");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public struct Record
        {
            public LogLevel Level;
            public string Source, Message;
            public override string ToString() => $"[{Level,-7}:{Source,10}] {Message}";
        }

        /// <summary>Stand-in only: every line logged since start, debug lines included.</summary>
        public static readonly List<Record> Records = new List<Record>();
        internal static readonly ManualLogSource Chainloader = new ManualLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);

        internal static void Write(LogLevel level, string source, string message)
        {
            var r = new Record { Level = level, Source = source, Message = message };
            lock (Records) Records.Add(r);
            // As BepInEx's default settings: debug lines reach neither the console nor the disk log.
            if (level == LogLevel.Debug) return;
            Console.WriteLine(r);
            try
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), r + Environment.NewLine);
            }
            catch (IOException) { }
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The HarmonyX call BepInEx ships and Lib.Harmony lacks.</summary>
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
