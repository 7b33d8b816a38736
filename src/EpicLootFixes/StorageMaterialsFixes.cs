/*
 * Two Harmony-based adjustments to how Epic Loot rolls magic effects. AugmentChoices works during
 * an augment roll: a prefix records the type of the effect being replaced when rerolling it cannot
 * change anything, a postfix on GetAvailableEffects removes that type from the candidates, and a
 * finalizer clears the record afterwards. DamageStacking edits damage and shot effect definitions
 * in place: their exclusions, selection weight and CostScale. It snapshots each definition's
 * loaded values on first sight so it can restore them, and it reapplies on Start, on any setting
 * change and after the definitions are initialized again; Stop unsubscribes and restores the
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using FentetorCore;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootFixes
{
    /// <summary>
    /// Augmenting an effect that has no value, or one fixed value it already has, no longer offers
    /// that same effect as a new choice.
    /// </summary>
    internal static class AugmentChoices
    {
        private static ConfigEntry<bool> _enabled;

        /// <summary>
        /// The prefix sets this and the GetAvailableEffects postfix reads it during the same call
        /// on the same thread, so a roll running on another thread never sees it.
        /// </summary>
        [ThreadStatic]
        private static string _skip;

        internal static void Bind(ModuleConfig config)
        {
            _enabled = config.Bind("Augment", "No identical augment choice", true,
                "Augmenting an effect without a value (Glowing, Auto Mead, ...) or with one fixed value no longer offers that same effect again as a new choice (it would change nothing); another effect is offered instead. Effects with a range of values can still be rerolled.");
        }

        [HarmonyPatch(typeof(LootRoller), nameof(LootRoller.RollAugmentEffects))]
        [HarmonyPrefix]
        private static void BeforeRoll(MagicItem magicItem, int effectIndex)
        {
            // Cleared first so a type left from an earlier roll never applies when this roll takes
            // the early return.
            _skip = null;
            // With a missing effect list or an out-of-range index nothing is skipped, and the roll
            // runs as usual.
            if (!_enabled.Value || magicItem?.Effects == null || effectIndex < 0 || effectIndex >= magicItem.Effects.Count)
            {
                return;
            }

            MagicItemEffect effect = magicItem.Effects[effectIndex];
            if (effect != null && Unchangeable(effect, magicItem.Rarity))
            {
                _skip = effect.EffectType;
            }
        }

        /// <summary>
        /// A finalizer runs whether or not the roll threw, so the type is cleared either way;
        /// returning __exception rethrows it unchanged, or returns null when there was none.
        /// </summary>
        [HarmonyPatch(typeof(LootRoller), nameof(LootRoller.RollAugmentEffects))]
        [HarmonyFinalizer]
        private static Exception AfterRoll(Exception __exception)
        {
            _skip = null;
            return __exception;
        }

        [HarmonyPatch(typeof(MagicItemEffectDefinitions), nameof(MagicItemEffectDefinitions.GetAvailableEffects))]
        [HarmonyPostfix]
        private static void LeaveOut(List<MagicItemEffectDefinition> __result)
        {
            // Outside an augment roll _skip is null, so calls made for drops or plain enchanting
            // are left alone.
            if (_skip != null)
            {
                // Every definition of the skipped type is removed; null entries are kept.
                __result?.RemoveAll(x => x != null && x.Type == _skip);
            }
        }

        /// <summary>
        /// No value at all, or one fixed value that the effect already has.
        /// </summary>
        private static bool Unchangeable(MagicItemEffect effect, ItemRarity rarity)
        {
            if (MagicItemEffectDefinitions.IsValuelessEffect(effect.EffectType))
            {
                return true;
            }

            MagicItemEffectDefinition definition = MagicItemEffectDefinitions.Get(effect.EffectType);
            // Without per-rarity values the effect counts as changeable and is still offered.
            if (definition?.ValuesPerRarity == null)
            {
                return false;
            }

            MagicItemEffectDefinition.ValueDef values = definition.GetValuesForRarity(rarity);
            // With min 5 and max 5 for this rarity, an effect at 5 is unchangeable; at 3 it is
            // not, since a reroll could reach 5; with min 5 and max 10 it is changeable. No value
            // entry for the rarity also counts as unchangeable.
            return values == null || (Mathf.Approximately(values.MinValue, values.MaxValue) && Mathf.Approximately(effect.EffectValue, values.MinValue));
        }
    }

    /// <summary>
    /// Host-set switches: damage effects no longer exclude each other, Double Magic Shot and Triple
    /// Shot get a higher selection weight, and the shots' extra projectiles cost the normal amount.
    /// The values the definitions were loaded with are remembered, so either switch can be turned
    /// back without a restart.
    /// </summary>
    internal static class DamageStacking
    {
        /// <summary>
        /// A floor, not a fixed value: Mathf.Max below keeps any loaded weight that is higher.
        /// </summary>
        private const float ShotWeight = 4;

        /// <summary>"Damage effects stack": off puts Epic Loot's own exclusions and weights back.</summary>
        private static ConfigEntry<bool> _stack;

        /// <summary>"Normal cost": on sets the shots' CostScale to 0, off restores the loaded one.</summary>
        private static ConfigEntry<bool> _costFix;

        private const float FixedCostScale = 0;

        internal static void Bind(ModuleConfig config)
        {
            _stack = config.Bind("Damage stacking", "Damage effects stack", true,
                new ConfigDescription("On: a weapon can roll several damage enchantments together (fire and frost and +% damage, even the same one twice); Epic Loot normally allows only one. Double Magic Shot and Triple Shot then get twice their chance, so their odds stay as before. Off: Epic Loot's own rules. Only changes new rolls (drops, enchanting, augmenting). Set by the host, the same for everyone.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _costFix = config.Bind("Double and Triple Shot", "Normal cost", true,
                new ConfigDescription("When Double Magic Shot (staffs) or Triple Shot (bows, crossbows) fires its extra projectiles, Epic Loot charges 2x the eitr or stamina. On: just the normal cost, so these rare enchantments are an upgrade, not a trade. Triple Shot still uses 3 arrows. Set by the host, the same for everyone.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The same Apply runs on any change to either switch, so both are always applied
            // together.
            _stack.SettingChanged += OnChanged;
            _costFix.SettingChanged += OnChanged;
        }

        internal static void Start()
        {
            Apply(_stack.Value, _costFix.Value);
        }

        internal static void Stop()
        {
            _stack.SettingChanged -= OnChanged;
            _costFix.SettingChanged -= OnChanged;
            // Writes the snapshot values back to every matching definition; a CostScale key that
            // was not in the loaded definition is removed.
            Apply(false, false);
        }

        private static void OnChanged(object sender, EventArgs e)
        {
            Apply(_stack.Value, _costFix.Value);
        }

        /// <summary>
        /// Originals is keyed by definition instance, so definitions that are new objects after
        /// initialization get their own snapshot before Apply changes them.
        /// </summary>
        [HarmonyPatch(typeof(MagicItemEffectDefinitions), nameof(MagicItemEffectDefinitions.Initialize))]
        [HarmonyPostfix]
        private static void Reloaded()
        {
            Apply(_stack.Value, _costFix.Value);
        }

        /// <summary>
        /// Exclusions between two types in this set are lifted when stacking is on; exclusions of
        /// other types stay.
        /// </summary>
        private static readonly HashSet<string> Damage = new HashSet<string>
        {
            "ModifyDamage", "ModifyPhysicalDamage", "ModifyElementalDamage", "ModifyDamageLowHealth",
            "AddBluntDamage", "AddSlashingDamage", "AddPiercingDamage", "AddFireDamage", "AddFrostDamage",
            "AddLightningDamage", "AddPoisonDamage", "AddSpiritDamage",
        };

        private static readonly HashSet<string> Shots = new HashSet<string> { "DoubleMagicShot", "TripleBowShot" };

        /// <summary>
        /// Copied out of the definition, including a fresh copy of the exclusion list, so later
        /// edits to the definition do not alter it.
        /// </summary>
        private sealed class Loaded
        {
            public List<string> Exclusive;
            public bool ExclusiveSelf;

            /// <summary>Selection weight as the definition was loaded.</summary>
            public float Weight;

            /// <summary>The loaded "CostScale", if the definition had one.</summary>
            public float? CostScale;
        }

        /// <summary>
        /// The values each definition had when first seen.
        /// </summary>
        private static readonly ConditionalWeakTable<MagicItemEffectDefinition, Loaded> Originals = new ConditionalWeakTable<MagicItemEffectDefinition, Loaded>();

        private static void Apply(bool on, bool costFix)
        {
            foreach (MagicItemEffectDefinition definition in MagicItemEffectDefinitions.AllDefinitions.Values)
            {
                if (definition == null || definition.Type == null)
                {
                    continue;
                }

                bool damage = Damage.Contains(definition.Type);
                if (!damage && !Shots.Contains(definition.Type))
                {
                    continue;
                }

                // A definition without requirements gets an empty object, so the snapshot below
                // records no exclusions and the writes have a target.
                definition.Requirements = definition.Requirements ?? new MagicItemEffectRequirements();
                // The factory runs only the first time an instance is seen, before this method has
                // changed it; the weak table does not keep dropped definitions alive.
                Loaded original = Originals.GetValue(definition, d => new Loaded
                {
                    Exclusive = d.Requirements.ExclusiveEffectTypes != null ? new List<string>(d.Requirements.ExclusiveEffectTypes) : new List<string>(),
                    ExclusiveSelf = d.Requirements.ExclusiveSelf,
                    Weight = d.SelectionWeight,
                    CostScale = d.Config != null && d.Config.TryGetValue("CostScale", out float value) ? (float?)value : null,
                });

                if (damage)
                {
                    // Only the other damage types are taken out of the exclusions
                    definition.Requirements.ExclusiveEffectTypes = on ? new List<string>(System.Linq.Enumerable.Where(original.Exclusive, t => !Damage.Contains(t))) : new List<string>(original.Exclusive);
                    // On also lets the same damage effect roll twice; off restores the loaded
                    // flag. Exclusions go from [AddFireDamage, X] to [X] when on and back to
                    // [AddFireDamage, X] when off.
                    definition.Requirements.ExclusiveSelf = !on && original.ExclusiveSelf;
                }
                else
                {
                    // A loaded weight of 2 becomes 4 when on; a loaded weight of 6 stays 6. Off
                    // always restores the loaded weight.
                    definition.SelectionWeight = on ? Mathf.Max(original.Weight, ShotWeight) : original.Weight;
                }

                // Without the fix the loaded CostScale comes back, or none if there was none
                if (Shots.Contains(definition.Type))
                {
                    // The CostScale branch runs for the shot types whatever the stacking switch
                    // says; a Config dictionary created here stays, even empty.
                    definition.Config = definition.Config ?? new Dictionary<string, float>();
                    if (costFix)
                    {
                        definition.Config["CostScale"] = FixedCostScale;
                    }
                    else if (original.CostScale.HasValue)
                    {
                        definition.Config["CostScale"] = original.CostScale.Value;
                    }
                    else
                    {
                        definition.Config.Remove("CostScale");
                    }
                }
            }
        }
    }
}
