/*
 * Adds four Epic Loot fixes through Harmony, each kept in its own static class: a cap on the
 * Darting Thoughts max eitr penalty, a cheaper eitr check and tooltip total for Reduce Eitr Cost,
 * minimum star counts for chosen effects, and a combined Lucky Loot line in tooltips. Each class
 * has a Bind that creates its config entries. DartingThoughtsCap, ExtraStars and LuckyTotal also
 * have a Patch that finds its target by reflection and logs a warning instead of patching when the
 * target is missing. EitrCost is patched only through its attributes. The hooks read the config
 * fields without null checks, so Bind has to run before any patched method is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootFixes
{
    // Darting Thoughts lowers max eitr by half its value, and worn items add up,
    // so the penalty is capped at a configurable share.
    internal static class DartingThoughtsCap
    {
        /// <summary>
        /// Epic Loot's penalty is half the effect value, so this ratio reproduces its formula
        /// before the cap is applied.
        /// </summary>
        private const float PenaltyRatio = 0.5f;
        private static ConfigEntry<int> _limit;

        internal static void Bind(ModuleConfig config)
        {
            _limit = config.Bind("Darting Thoughts", "Max eitr penalty limit (%)", 75,
                new ConfigDescription(
                    "Darting Thoughts lowers max eitr by half its value, and worn items add up: 3 items " +
                    "at 213% took all of it (max eitr 0). The penalty stops here, so with 75 you always " +
                    "keep a quarter of your max eitr. The extra eitr regen is not changed. " +
                    "100 = no limit (Epic Loot's own).",
                    new AcceptableValueRange<int>(0, 100)));
        }

        internal static void Patch(Harmony harmony, ManualLogSource log)
        {
            MethodInfo postfix = AccessTools.Method(AccessTools.TypeByName(
                "EpicLoot.Magic.MagicItemEffects.DartingThoughts+ModifyMaxEitr"), "Postfix");
            if (postfix != null)
            {
                harmony.Patch(postfix,
                    prefix: new HarmonyMethod(typeof(DartingThoughtsCap), nameof(Limited)));
                return;
            }
            log.LogWarning("Darting Thoughts limit is off: this Epic Loot version has no Darting Thoughts code we know.");
        }

        /// <summary>
        /// Prefix on Epic Loot's own Postfix: __0 is the player and __1 is the max eitr it would
        /// lower. Returning false skips Epic Loot's code, so when the limit is below 100 this
        /// method alone applies the penalty.
        /// </summary>
        private static bool Limited(Player __0, ref float __1)
        {
            // At 100 the original postfix runs unchanged, giving Epic Loot's uncapped result.
            if (_limit.Value >= 100)
            {
                return true;
            }
            if (__0 != null && __0.HasActiveMagicEffect(MagicEffectType.DartingThoughts, out var value, 0.01f, null))
            {
                // Example with limit 75 and a summed value of 2.13: 2.13 × 0.5 = 1.065, clamped to
                // 0.75, so max eitr is multiplied by 0.25. If no effect is active, nothing is
                // multiplied and max eitr stays as it is.
                __1 *= 1f - Mathf.Clamp(value * PenaltyRatio, 0f, _limit.Value / 100f);
            }
            return false;
        }
    }

    internal static class EitrCost
    {
        private const string Section = "Reduce Eitr Cost";
        private static ConfigEntry<bool> _tooltip;
        private static ConfigEntry<bool> _check;

        internal static void Bind(ModuleConfig config)
        {
            _tooltip = config.Bind(Section, "Show cost with your gear", true,
                "A staff's eitr cost also shows what a cast costs with the Reduce Eitr Cost shards " +
                "you wear, e.g. \"Use eitr: 35.2 (Total:16.7)\". Epic Loot takes it off when you " +
                "pay, but the line only counted the staff's own enchantments.");
            _check = config.Bind(Section, "Check the reduced cost", true,
                "Casting needs only as much eitr as it really takes. Epic Loot checked the full cost " +
                "first, so with -50% you needed 30 eitr for a cast that took 15.");
        }

        /// <summary>
        /// The result is used as a fraction: 0.5 halves a cost and 1 or more brings it to zero.
        /// </summary>
        private static float Reduction(Player player)
        {
            return player.GetTotalActiveMagicEffectValue(MagicEffectType.ReduceEitrCost, 0.01f, null);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveEitr))]
        [HarmonyPrefix]
        private static void ReducedCheck(Player __instance, ref float amount)
        {
            if (!_check.Value || amount <= 0 || __instance != Player.m_localPlayer)
            {
                return;
            }
            var reduction = Reduction(__instance);
            if (reduction > 0)
            {
                // Math.Max keeps the factor at zero or above when the summed reductions go past
                // 100%, so the amount can never turn negative.
                amount *= Math.Max(0, 1 - reduction);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AddTotal(ref string __result, ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            if (!_tooltip.Value || player == null || item == null || string.IsNullOrEmpty(__result))
            {
                return;
            }
            var reduction = Reduction(player);
            // Reduction only counts effects active on the player. For an item that is not
            // equipped, its own Reduce Eitr Cost is added so the total previews the cost once the
            // item is worn. An equipped item is already included.
            var worn = item.GetMagicItem();
            if (worn != null && !player.IsItemEquiped(item))
            {
                reduction += worn.GetTotalEffectValue(MagicEffectType.ReduceEitrCost, 0.01f, true);
            }
            if (reduction <= 0)
            {
                return;
            }
            var match = Line.Match(__result);
            // The number is parsed with the current culture, the same culture used to write it. A
            // tooltip without a matching line, or with text that does not parse, is left
            // unchanged.
            if (!match.Success || !float.TryParse(match.Groups[1].Value.Trim(),
                    NumberStyles.Float, CultureInfo.CurrentCulture, out var cost))
            {
                return;
            }
            // Example: cost 35.2 with reduction 0.525 gives 35.2 × 0.475 = 16.72, which prints as
            // 16.7 with the 0.# format, right after the closing color tag.
            var total = cost * Math.Max(0, 1 - reduction);
            __result = __result.Insert(match.Index + match.Length,
                string.Format(" ($item_total:<color=#add8e6ff>{0:0.#}</color>)", total));
        }

        /// <summary>
        /// Group 1 captures the text between the color tags on the eitr use line. The leading \n
        /// means the line must follow a line break.
        /// </summary>
        private static readonly Regex Line = new Regex(
            @"\n\$item_eitruse: <color=[^>]+>([^<]+)</color>",
            RegexOptions.Compiled);
    }

    internal static class ExtraStars
    {
        private static ConfigEntry<string> _stars;
        /// <summary>
        /// Maps effect type names to minimum star counts. Lookups ignore case, so "doublemagicshot"
        /// matches "DoubleMagicShot".
        /// </summary>
        private static readonly Dictionary<string, int> Stars =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal static void Bind(ModuleConfig config)
        {
            _stars = config.Bind("Tooltip", "Extra stars",
                "DoubleMagicShot:2",
                "Effects shown with at least this many stars (1 to 3), as EffectType:stars, " +
                "separated by commas (the types are the names in Epic Loot's magiceffects.json). " +
                "Only the look: how often an effect rolls stays the same. " +
                "Empty: Epic Loot's own stars only.");
            // Re-parsing on SettingChanged lets an edited config take effect without a restart.
            _stars.SettingChanged += (_, __) => Read();
            Read();
        }

        /// <summary>
        /// Rebuilds the map from scratch. "A:2, B:5" gives A→2 and B→3 because counts are capped at
        /// 3. Entries without exactly one colon, with an empty name, or with a count that is not a
        /// positive integer are skipped. If a name appears twice, the later entry wins.
        /// </summary>
        private static void Read()
        {
            Stars.Clear();
            foreach (var entry in (_stars.Value ?? "").Split(new[] { ',' }))
            {
                var parts = entry.Split(':');
                if (parts.Length == 2 && parts[0].Trim().Length > 0
                    && int.TryParse(parts[1].Trim(), out var value) && value > 0)
                {
                    Stars[parts[0].Trim()] = Math.Min(3, value);
                }
            }
        }

        internal static void Patch(Harmony harmony, ManualLogSource log)
        {
            var getTier = AccessTools.Method(typeof(MagicEffectRarity), "GetTier",
                new[] { typeof(MagicItemEffectDefinition) });
            if (getTier == null)
            {
                log.LogWarning("Extra stars: this Epic Loot version has no MagicEffectRarity.GetTier, so stars stay as Epic Loot draws them.");
                return;
            }
            harmony.Patch(getTier,
                postfix: new HarmonyMethod(typeof(ExtraStars), nameof(AtLeast)));
        }

        /// <summary>
        /// Postfix on GetTier that can only raise the tier, never lower it. If GetTier returns 1
        /// and the map asks for 2, the result becomes 2. If it returns 3, it stays 3.
        /// </summary>
        private static void AtLeast(MagicItemEffectDefinition effectDef, ref int __result)
        {
            if (effectDef?.Type == null || Stars.Count == 0 || !Stars.TryGetValue(effectDef.Type, out var wanted))
            {
                return;
            }
            if (__result < wanted)
            {
                __result = wanted;
            }
        }
    }

    internal static class LuckyTotal
    {
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// These are filled by Patch through reflection because the shard type is looked up by
        /// name. AddTotal runs only if all four were found.
        /// </summary>
        private static MethodInfo _multiplier;
        private static MethodInfo _maxMultiplier;
        private static MethodInfo _rollsMin;
        private static MethodInfo _rollsMax;

        internal static void Bind(ModuleConfig config)
        {
            _enabled = config.Bind("Lucky Loot", "Lucky Loot total in tooltip", true,
                "With more than one Lucky Loot shard worn, the tooltip of a worn item with Lucky Loot " +
                "also shows what they add up to: the chance, the drop multiplier (Epic Loot caps it at " +
                "10x) and the extra magic item rolls. Each shard's own line shows only that " +
                "shard.");
        }

        internal static void Patch(Harmony harmony, ManualLogSource log)
        {
            var shardType = AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.LuckyLoot");
            _multiplier = shardType == null ? null : AccessTools.Method(shardType, "Multiplier", new[] { typeof(float) });
            _maxMultiplier = shardType == null ? null : AccessTools.Method(shardType, "GetMaxMultiplier");
            _rollsMin = shardType == null ? null : AccessTools.Method(shardType, "GetBonusRollsMin");
            _rollsMax = shardType == null ? null : AccessTools.Method(shardType, "GetBonusRollsMax");
            // Picks the public static GetTooltip overload with the most parameters whose first
            // parameter is an ItemData, so AddTotal's __0 is always the item.
            var tooltip = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Static | BindingFlags.Public)
                .Where(mi => mi.Name == nameof(ItemDrop.ItemData.GetTooltip)
                    && mi.ReturnType == typeof(string)
                    && mi.GetParameters().Length != 0
                    && mi.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))
                .OrderByDescending(mi => mi.GetParameters().Length).FirstOrDefault();
            if (_multiplier == null || _maxMultiplier == null || _rollsMin == null || _rollsMax == null || tooltip == null)
            {
                log.LogWarning("Lucky Loot total in tooltip is off: this Epic Loot version has no Lucky Loot code we know.");
                return;
            }
            harmony.Patch(tooltip, postfix: new HarmonyMethod(typeof(LuckyTotal), nameof(AddTotal))
            {
                priority = Priority.Last,
            });
        }

        private static void AddTotal(ItemDrop.ItemData __0, ref string __result)
        {
            try
            {
                // Both the item's own equipped flag and the player's IsItemEquiped must agree, so
                // tooltips of items that are not worn by the local player get no total.
                if (!_enabled.Value || __0 == null || __result == null || !__0.m_equipped || !__0.IsMagic())
                {
                    return;
                }
                var player = Player.m_localPlayer;
                if (player == null || !player.IsItemEquiped(__0))
                {
                    return;
                }
                // Only items that carry Lucky Loot themselves show the line, even when other worn
                // items provide it.
                var mine = __0.GetMagicItem()?.GetEffects(MagicEffectType.LuckyLoot, true);
                if (mine == null || mine.Count == 0)
                {
                    return;
                }
                // With fewer than two active effects, the total would just repeat the shard's own
                // line.
                var count = player.GetAllActiveMagicEffects(MagicEffectType.LuckyLoot).Count;
                if (count < 2)
                {
                    return;
                }
                // Unlike the 0.01f scale used elsewhere, this sums at scale 1f, and the value is
                // printed as a percent. The display is capped at 100 while the uncapped value goes
                // to Multiplier.
                var chance = player.GetTotalActiveMagicEffectValue(MagicEffectType.LuckyLoot, 1f, null);
                if (chance <= 0)
                {
                    return;
                }
                var mult = (int)_multiplier.Invoke(null, new object[] { chance });
                // The multiplier is marked "(max)" when it reaches the value returned by
                // GetMaxMultiplier.
                var capped = mult >= (int)_maxMultiplier.Invoke(null, null);
                // The reflected results are unboxed as int and float. A different return type
                // throws here, and the catch below swallows it.
                var rollsMin = Mathf.RoundToInt((float)_rollsMin.Invoke(null, null));
                var rollsMax = Mathf.RoundToInt((float)_rollsMax.Invoke(null, null));
                __result += string.Format(
                    "\n\n<color=#FFD700>All your Lucky Loot ({0} shards): {1:0.#}% chance of ", count, Mathf.Min(100f, chance)) +
                    string.Format("{0}x drops{1}, {2}-{3} extra magic rolls</color>", mult, capped ? " (max)" : "", rollsMin, rollsMax);
            }
            catch
            {
                // Display only: leave the tooltip as is.
            }
        }
    }
}
