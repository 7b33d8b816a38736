/*
 * Two independent patches read the wearer's total Reduce Eitr Cost value through Reduction.
 * ReducedCheck scales the amount the local player's HaveEitr call asks for. AddTotal finds the
 * eitr-use line in an item tooltip, parses its number and appends that cost scaled by the
 * reduction.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using FentetorCore;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootFixes
{
    /// <summary>
    /// Reduce Eitr Cost: the local player's eitr check asks only for the reduced cost, and a
    /// staff's tooltip shows the cost with the worn reduction next to its own.
    /// </summary>
    internal static class EitrCost
    {
        private const string Section = "Reduce Eitr Cost";
        /// <summary>
        /// Matches a newline, the literal "$item_eitruse: " token as it stands in the result
        /// string, and a color tag, and captures the text up to the next '&lt;'; only the first
        /// match is used.
        /// </summary>
        private static readonly Regex Line = new Regex(@"\n\$item_eitruse: <color=[^>]+>([^<]+)</color>", RegexOptions.Compiled);
        private static ConfigEntry<bool> _tooltip;
        private static ConfigEntry<bool> _check;

        internal static void Bind(ModuleConfig config)
        {
            _tooltip = config.Bind(Section, "Show cost with your gear", true,
                "A staff's eitr cost also shows what a cast costs with the Reduce Eitr Cost shards you wear, " +
                "e.g. \"Use eitr: 35.2 (Total:16.7)\". Epic Loot takes it off when you pay, but the line only counted the staff's own enchantments.");
            _check = config.Bind(Section, "Check the reduced cost", true,
                "Casting needs only as much eitr as it really takes. Epic Loot checked the full cost first, " +
                "so with -50% you needed 30 eitr for a cast that took 15.");
        }

        private static float Reduction(Player player)
        {
            return player.GetTotalActiveMagicEffectValue(MagicEffectType.ReduceEitrCost);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveEitr))]
        [HarmonyPrefix]
        private static void ReducedCheck(Player __instance, ref float amount)
        {
            // Zero or negative amounts, and checks for any player other than the local one, pass
            // unchanged.
            if (!_check.Value || amount <= 0f || __instance != Player.m_localPlayer)
            {
                return;
            }
            var reduction = Reduction(__instance);
            if (reduction > 0f)
            {
                // For example, 30 with a reduction of 0.5 asks for 15; a reduction of 1 or more
                // clamps the factor to 0, so the check asks for nothing.
                amount *= Math.Max(0f, 1f - reduction);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                      typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)] // after every other mod's line in the same tooltip
        private static void AddTotal(ref string __result, ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            if (!_tooltip.Value || player == null || item == null || string.IsNullOrEmpty(__result))
            {
                return;
            }
            var reduction = Reduction(player);
            var magicItem = item.GetMagicItem();
            // The item's own value is added only when it isn't equipped, so a staff in the bag
            // shows its cost as if it were worn alongside the current gear.
            if (magicItem != null && !player.IsItemEquiped(item))
            {
                reduction += magicItem.GetTotalEffectValue(MagicEffectType.ReduceEitrCost, 0.01f, true);
            }
            if (reduction <= 0f)
            {
                return;
            }
            var match = Line.Match(__result);
            // Without such a line, or with text that doesn't parse as a number in the current
            // culture, the tooltip is left as it was.
            if (!match.Success
                || !float.TryParse(match.Groups[1].Value.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture,
                       out var cost))
            {
                return;
            }
            // For example, 35.2 with a reduction of 0.5 gives 17.6, inserted right after the
            // closing color tag; "0.#" shows at most one decimal.
            var total = cost * Math.Max(0f, 1f - reduction);
            __result = __result.Insert(match.Index + match.Length,
                string.Format(" ($item_total:<color=#add8e6ff>{0:0.#}</color>)", total));
        }
    }
}
