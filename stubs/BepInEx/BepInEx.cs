// Stand-in for BepInEx's plug-in surface: the plug-in attributes, BaseUnityPlugin, Paths,
// PluginInfo and UnityInput (keys that the host or a test presses).
using System;
using System.Collections.Generic;
using System.IO;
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
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Set here from the working directory and writable by any caller, whereas BepInEx sets it
        /// privately from its own install folder at start-up.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // A type without [BepInPlugin] fails with a NullReferenceException here, where BepInEx
            // throws InvalidOperationException naming the type; the fallback PluginInfo also
            // leaves Dependencies null.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta };
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    /// <summary>
    /// Keys are pressed by the host or a test with Press; a key pressed before a frame is "down"
    /// during that frame only.
    /// </summary>
    public static class UnityInput
    {
        public static KeyInput Current { get; } = new KeyInput();

        public class KeyInput
        {
            readonly Dictionary<KeyCode, int> _down = new Dictionary<KeyCode, int>();

            public void Press(KeyCode key) => _down[key] = Time.frameCount + 1;
            public bool GetKeyDown(KeyCode key) => _down.TryGetValue(key, out var frame) && frame == Time.frameCount;
        }
    }
}
