using System.Collections.Generic;
using BepInEx.Configuration;
using FentetorCore;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootFixes
{
    /// <summary>
    /// Augmenting rolls new choices. An effect is kept out of an augment only when it cannot
    /// change: it has no value at all, or its range at that rarity is a single value and
    /// already that value. Effects with a range are left to the game.
    /// </summary>
    internal static class AugmentChoices
    {
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// ThreadStatic keeps the note on the thread running the roll, so GetAvailableEffects calls
        /// on other threads are never filtered.
        /// </summary>
        [System.ThreadStatic]
        private static string _skip;

        internal static void Bind(ModuleConfig config)
        {
            _enabled = config.Bind("Augment", "No identical augment choice", true,
                "Augmenting an effect without a value (Glowing, Auto Mead, ...) or with one fixed " +
                "value no longer offers that same effect again as a new choice (it would change " +
                "nothing); another effect is offered instead. Effects with a range of " +
                "values can still be rerolled.");
        }

        /// <summary>
        /// Unchangeable effects: no value per rarity at all, or a range that is a single
        /// value at this rarity.
        /// </summary>
        private static bool Unchangeable(MagicItemEffect effect, ItemRarity rarity)
        {
            if (MagicItemEffectDefinitions.IsValuelessEffect(effect.EffectType))
            {
                return true;
            }
            var def = MagicItemEffectDefinitions.Get(effect.EffectType);
            // An effect that has values but no ValuesPerRarity is treated as changeable and left
            // to the game.
            if (def?.ValuesPerRarity == null)
            {
                return false;
            }
            var range = def.GetValuesForRarity(rarity);
            // A missing range for this rarity counts as unchangeable. Approximately absorbs float
            // noise, so a 5–5 range with a value of 5.0000001 still matches.
            return range == null
                   || (Mathf.Approximately(range.MinValue, range.MaxValue)
                       && Mathf.Approximately(effect.EffectValue, range.MinValue));
        }

        /// <summary>
        /// Notes the effect being replaced when it cannot change, so the new choices leave it out.
        /// </summary>
        [HarmonyPatch(typeof(LootRoller), nameof(LootRoller.RollAugmentEffects))]
        [HarmonyPrefix]
        private static void BeforeRoll(MagicItem magicItem, int effectIndex)
        {
            // Cleared first, so a note from an earlier roll can never filter this one.
            _skip = null;
            if (!_enabled.Value || magicItem?.Effects == null
                                || effectIndex < 0 || effectIndex >= magicItem.Effects.Count)
            {
                return;
            }
            var old = magicItem.Effects[effectIndex];
            if (old != null && Unchangeable(old, magicItem.Rarity))
            {
                _skip = old.EffectType;
            }
        }

        [HarmonyPatch(typeof(LootRoller), nameof(LootRoller.RollAugmentEffects))]
        [HarmonyFinalizer]
        private static System.Exception AfterRoll(System.Exception __exception)
        {
            // A finalizer runs even when the roll throws, so the note never outlives the roll.
            _skip = null;
            return __exception; // pass the original's exception through untouched
        }

        /// <summary>
        /// Removes the noted effect from the available effects while the augment roll runs.
        /// </summary>
        [HarmonyPatch(typeof(MagicItemEffectDefinitions), nameof(MagicItemEffectDefinitions.GetAvailableEffects))]
        [HarmonyPostfix]
        private static void LeaveOut(List<MagicItemEffectDefinition> __result)
        {
            if (_skip != null)
            {
                __result?.RemoveAll(x => x != null && x.Type == _skip);
            }
        }
    }
}
