/*
 * Reorders the effect list that Epic Loot's tooltip gatherer returns, after the gatherer has built
 * it. Bind must run before Patch, because Sort reads the setting on every call. When the gatherer
 * method is not found, nothing is patched and tooltips keep Epic Loot's order.
 */
using BepInEx.Configuration;
using FentetorCore;
using EpicLoot;
using HarmonyLib;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EpicLootFixes
{
    // item tooltips list the magic effects with the most stars first, then by name;
    // only the tooltip is touched - the item itself keeps its order
    internal static class SortedEffects
    {
        static ConfigEntry<bool> _enabled;
        internal static void Bind(ModuleConfig config)
        {
            _enabled = config.Bind("Tooltip", "Sort effects", true, "Item tooltips show the magic effects with the most stars first, then by name. Only the tooltip: the item itself keeps its order, and the augment window its list.");
        }

        internal static void Patch(Harmony harmony, ManualLogSource log)
        {
            var mGather = AccessTools.Method(AccessTools.TypeByName("EpicLoot.TooltipGatherer"), "GatherEffects");
            if (mGather == null) { log.LogWarning("Sort effects: this Epic Loot version has no TooltipGatherer.GatherEffects, so effects stay unsorted."); return; }
            harmony.Patch(mGather, postfix: new HarmonyMethod(typeof(SortedEffects), nameof(Sort)));
        }

        /// <summary>
        /// Strips rich-text tags such as colour markup, so they do not change how names compare.
        /// </summary>
        static readonly Regex Tags = new Regex("<[^>]*>");

        static void Sort(List<TooltipEffect> __result)
        {
            // A list with fewer than two entries has nothing to reorder.
            if (!_enabled.Value || __result == null || __result.Count < 2) return;
            int n = __result.Count;
            var stars = new int[n];
            var names = new string[n];
            var order = new int[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
                EpicLoot.MagicItemEffectDefinitions.AllDefinitions.TryGetValue(__result[i].EffectType, out var definition);
                stars[i] = MagicEffectRarity.GetTier(definition);
                names[i] = Tags.Replace(Localization.instance.Localize(__result[i].Text ?? ""), "");
            }
            // Array.Sort is not stable, so ties fall back to the original index. Example: stars
            // [1,3,3] with names B,C,A give the order [2,1,0].
            Array.Sort(order, (a, b) =>
            {
                int c = stars[b].CompareTo(stars[a]);
                if (c == 0) c = string.Compare(names[a], names[b], StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : a.CompareTo(b);
            });
            var sorted = new List<TooltipEffect>(n);
            foreach (int i in order) sorted.Add(__result[i]);
            // __result is not passed by ref, so the same list is refilled; assigning a new list
            // would not reach the caller.
            __result.Clear();
            __result.AddRange(sorted);
        }
    }
}
