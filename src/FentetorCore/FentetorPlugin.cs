using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace FentetorCore
{
    /// <summary>
    /// A plug-in that is a bundle of modules: each module has an on/off setting in the bundle's
    /// config (section "Modules") and is created only when it is on and every GUID it needs is
    /// loaded.
    /// </summary>
    public abstract class FentetorPlugin : BaseUnityPlugin
    {
        protected abstract ModuleInfo[] Modules { get; }

        private readonly List<(ModuleInfo Info, GameObject Holder)> _loaded = new List<(ModuleInfo, GameObject)>();

        protected virtual void Awake()
        {
            foreach (var info in Modules)
            {
                if (!Config.Bind("Modules", info.Name, true, info.Description).Value)
                {
                    Logger.LogInfo($"{info.Name} is switched off.");
                    continue;
                }

                var missing = info.Needs.Where(guid => !Chainloader.PluginInfos.ContainsKey(guid)).ToArray();
                if (missing.Length > 0)
                {
                    Logger.LogWarning($"{info.Name} is left out: it needs {string.Join(", ", missing)}.");
                    continue;
                }

                var holder = new GameObject(info.Name);
                holder.transform.SetParent(transform, false);
                FentetorModule.Pending = info;
                var module = (FentetorModule)holder.AddComponent(info.Type);
                FentetorModule.Pending = null;
                // A module that binds no setting still gets its own file.
                module?.Config.Save();
                _loaded.Add((info, holder));
                Logger.LogInfo($"{info.Name} loaded.");
            }
        }

        /// <summary>
        /// Removing the bundle removes its modules and their patches.
        /// </summary>
        protected virtual void OnDestroy()
        {
            foreach (var (info, holder) in _loaded)
            {
                if (holder != null) DestroyImmediate(holder);
                new Harmony(info.Guid).UnpatchAll(info.Guid);
            }
            _loaded.Clear();
        }
    }
}
