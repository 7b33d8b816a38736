using System;

namespace FentetorCore
{
    /// <summary>
    /// One module of a bundle: its component type, display name, own GUID (its config file and
    /// Harmony id), description and the plug-in GUIDs it needs.
    /// </summary>
    public class ModuleInfo
    {
        public Type Type { get; }
        public string Name { get; }
        public string Guid { get; }
        public string Description { get; }
        public string[] Needs { get; }

        public ModuleInfo(Type type, string name, string guid, string description, string[] needs)
        {
            Type = type;
            Name = name;
            Guid = guid;
            Description = description;
            Needs = needs ?? new string[0];
        }
    }

    /// <summary>
    /// The core's own GUID, which modules that once shipped alone name as a dependency.
    /// </summary>
    public static class Plugin
    {
        public const string Guid = "fentetor.valheim.core";
    }

    public static class AssemblyUtils
    {
        public const string PluginGuid = Plugin.Guid;
    }
}
