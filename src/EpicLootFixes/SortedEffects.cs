/*
 * Runs as a Harmony postfix on Epic Loot's TooltipGatherer.GatherEffects, patched only when that
 * method exists, and reorders the returned list in place. The setting is read on every call, so
 * switching it takes effect with the next tooltip.
 */
namespace EpicLootFixes;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using FentetorCore;

// Tooltips list the magic effects by stars, then by name; the item itself keeps its order.
internal static class SortedEffects {
	private static ConfigEntry<bool>? _enabled;

	/// <summary>
	/// Strips rich-text tags such as &lt;b&gt; so markup does not affect the name order.
	/// </summary>
	private static readonly Regex Tags = new Regex("<[^>]*>");

	internal static void Bind(ModuleConfig config) {
		_enabled = config.Bind("Tooltip", "Sort effects", true, "Item tooltips show the magic effects with the most stars first, then by name. Only the tooltip: the item itself keeps its order, and the augment window its list.");
	}

	internal static void Patch(Harmony harmony, ManualLogSource log) {
		MethodInfo? gather = AccessTools.Method(AccessTools.TypeByName("EpicLoot.TooltipGatherer"), "GatherEffects");
		if (gather == null) {
			log.LogWarning("Sort effects: this Epic Loot version has no TooltipGatherer.GatherEffects, so effects stay unsorted.");
			return;
		}
		harmony.Patch(gather, postfix: new HarmonyMethod(typeof(SortedEffects), nameof(Sort)));
	}

	private static void Sort(List<EpicLoot.TooltipEffect> __result) {
		// A list of fewer than two entries has nothing to sort.
		if (!_enabled!.Value || __result == null || __result.Count < 2) { return; }
		int count = __result.Count;
		int[] stars = new int[count];
		string[] names = new string[count];
		int[] order = new int[count];
		for (int i = 0; i < count; i++) {
			order[i] = i;
			EpicLoot.MagicItemEffectDefinitions.AllDefinitions.TryGetValue(__result[i].EffectType, out EpicLoot.MagicItemEffectDefinition definition);
			stars[i] = EpicLoot.MagicEffectRarity.GetTier(definition);
			// Names are compared as displayed, localized and without tags.
			names[i] = Tags.Replace(Localization.instance.Localize(__result[i].Text ?? ""), "");
		}
		// most stars first, then by name, then as they came
		Array.Sort(order, (a, b) => {
			int result = stars[b].CompareTo(stars[a]);
			if (result == 0) { result = string.Compare(names[a], names[b], StringComparison.OrdinalIgnoreCase); }
			// Comparing the original indices last keeps equal entries in their incoming order,
			// which Array.Sort alone does not promise.
			return result != 0 ? result : a.CompareTo(b);
		});
		List<EpicLoot.TooltipEffect> sorted = new List<EpicLoot.TooltipEffect>(count);
		foreach (int index in order) { sorted.Add(__result[index]); }
		// The list is refilled rather than replaced, because the postfix gets the list Epic Loot
		// returned and not a reference it could reassign.
		__result.Clear();
		__result.AddRange(sorted);
	}
}
