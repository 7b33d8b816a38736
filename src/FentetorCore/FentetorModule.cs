using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FentetorCore
{
    /// <summary>
    /// One module of a FentetorPlugin. It is a plain component, not a BepInEx plug-in, so BepInEx
    /// never loads it on its own; its Config and Logger are ready before its own Awake runs.
    /// </summary>
    public abstract class FentetorModule : MonoBehaviour
    {
        /// <summary>
        /// Set by FentetorPlugin while it creates the module.
        /// </summary>
        internal static ModuleInfo Pending;

        public ModuleInfo Info { get; }
        public ModuleConfig Config { get; }
        protected ManualLogSource Logger { get; }
        public Harmony ModuleHarmony { get; }

        protected FentetorModule()
        {
            Info = Pending;
            Config = new ModuleConfig(Path.Combine(Paths.ConfigPath, Info.Guid + ".cfg"));
            Logger = new ManualLogSource(Info.Name);
            ModuleHarmony = new Harmony(Info.Guid);
        }

        /// <summary>
        /// Applies the type's [HarmonyPatch] attributes with this module's Harmony.
        /// </summary>
        protected Harmony PatchModule(System.Type type)
        {
            ModuleHarmony.PatchAll(type);
            return ModuleHarmony;
        }

        /// <summary>
        /// True the first time it is asked for this key in this module, remembered across
        /// restarts in &lt;module guid&gt;.seen beside the module's config.
        /// </summary>
        protected bool FirstTime(string key)
        {
            var path = Path.ChangeExtension(Config.ConfigFilePath, ".seen");
            var seen = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            if (seen.Contains(key)) return false;
            File.AppendAllLines(path, new[] { key });
            return true;
        }
    }
}
