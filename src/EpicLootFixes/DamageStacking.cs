/*
 * Rewrites, in place, the effect definitions of a fixed set of damage types and two shot types. It
 * runs at Start, whenever either setting changes, after the definitions are initialized again, and
 * once more with both settings off at Stop. The first time Apply meets a definition object, it
 * records that object's exclusion list, self-exclusion flag, selection weight and CostScale entry.
 * Every later Apply works from that record rather than from its own earlier output. Bind must run
 * before Start, because Start and the handlers read both config entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using FentetorCore;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootFixes
{
    /// <summary>
    /// On: the damage effects no longer exclude each other or themselves, so a weapon can
    /// roll several together. Off: Epic Loot's own rules. Double Magic Shot and Triple Shot
    /// get a selection weight of at least 4 while it is on. The cost setting sets their
    /// CostScale to 0, otherwise their own value is restored.
    /// </summary>
    internal static class DamageStacking
    {
        /// <summary>
        /// Only definitions whose type is in this set get their exclusion rules changed. Lists on
        /// definitions outside both sets are never touched, so a non-damage effect that excludes a
        /// damage type still excludes it.
        /// </summary>
        private static readonly HashSet<string> Damage = new HashSet<string>
        {
            "ModifyDamage",
            "ModifyPhysicalDamage",  // +% blunt/slashing/piercing
            "ModifyElementalDamage", // +% fire/frost/lightning/poison/spirit
            "ModifyDamageLowHealth",
            "AddBluntDamage",
            "AddSlashingDamage",
            "AddPiercingDamage",
            "AddFireDamage",
            "AddFrostDamage",
            "AddLightningDamage",
            "AddPoisonDamage",
            "AddSpiritDamage"
        };

        /// <summary>
        /// Shot types keep their exclusion lists; only their selection weight and CostScale entry
        /// are changed.
        /// </summary>
        private static readonly HashSet<string> Shots = new HashSet<string>
        {
            "DoubleMagicShot",
            "TripleBowShot"
        };

        /// <summary>
        /// What each affected definition had before the first change, read once.
        /// </summary>
        private sealed class Loaded
        {
            /// <summary>
            /// A copy of the definition's list, so Apply's later writes never alter the record; a
            /// missing list is recorded as empty.
            /// </summary>
            public List<string> Exclusive;
            public bool ExclusiveSelf;
            public float Weight;
            /// <summary>
            /// Null when the definition had no Config or no CostScale key; Apply then removes the
            /// key instead of writing a value.
            /// </summary>
            public float? CostScale;
        }

        /// <summary>
        /// Keyed by object identity, so each definition object is recorded once, on the first Apply
        /// that sees it.
        /// </summary>
        private static readonly ConditionalWeakTable<MagicItemEffectDefinition, Loaded> Originals =
            new ConditionalWeakTable<MagicItemEffectDefinition, Loaded>();
        /// <summary>
        /// With stacking on, a shot weight of 1 becomes 4 and a weight of 6 stays 6.
        /// </summary>
        private const float ShotWeight = 4f;
        private const float FixedCostScale = 0f;
        private static ConfigEntry<bool> _stack;
        private static ConfigEntry<bool> _costFix;

        internal static void Bind(ModuleConfig config)
        {
            _stack = config.Bind("Damage stacking", "Damage effects stack", true,
                new ConfigDescription(
                    "On: a weapon can roll several damage enchantments together (fire and frost and " +
                    "+% damage, even the same one twice); Epic Loot normally allows only one. Double " +
                    "Magic Shot and Triple Shot then get twice their chance, so their odds stay as " +
                    "before. Off: Epic Loot's own rules. Only changes new rolls (drops, enchanting, " +
                    "augmenting). Set by the host, the same for everyone.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _costFix = config.Bind("Double and Triple Shot", "Normal cost", true,
                new ConfigDescription(
                    "When Double Magic Shot (staffs) or Triple Shot (bows, crossbows) fires its " +
                    "extra projectiles, Epic Loot charges 2x the eitr or stamina. On: just the " +
                    "normal cost, so these rare enchantments are an upgrade, not a trade. Triple " +
                    "Shot still uses 3 arrows. Set by the host, the same for everyone.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Apply always takes both settings, so a change to either one re-applies everything.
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
            Apply(false, false); // restore Epic Loot's own rules before it leaves
        }

        private static void OnChanged(object sender, System.EventArgs e)
        {
            Apply(_stack.Value, _costFix.Value);
        }

        /// <summary>The effect definitions were loaded again: re-apply.</summary>
        [HarmonyPatch(typeof(MagicItemEffectDefinitions), nameof(MagicItemEffectDefinitions.Initialize))]
        [HarmonyPostfix]
        private static void Reloaded()
        {
            // Objects recorded before the reload keep their entries; any object not seen before is
            // recorded from its freshly loaded state.
            Apply(_stack.Value, _costFix.Value);
        }

        private static void Apply(bool on, bool costFix)
        {
            foreach (var def in MagicItemEffectDefinitions.AllDefinitions.Values)
            {
                if (def == null || def.Type == null)
                {
                    continue;
                }
                var damage = Damage.Contains(def.Type);
                if (!damage && !Shots.Contains(def.Type))
                {
                    continue;
                }
                // An empty Requirements lets the recording and the writes below go ahead; it
                // records as an empty list with ExclusiveSelf false.
                if (def.Requirements == null)
                {
                    def.Requirements = new MagicItemEffectRequirements();
                }
                // The factory runs only for an object that has no entry yet, so values Apply wrote
                // earlier are never recorded as originals.
                var loaded = Originals.GetValue(def, d => new Loaded
                {
                    Exclusive = d.Requirements.ExclusiveEffectTypes != null
                        ? new List<string>(d.Requirements.ExclusiveEffectTypes)
                        : new List<string>(),
                    ExclusiveSelf = d.Requirements.ExclusiveSelf,
                    Weight = d.SelectionWeight,
                    CostScale = d.Config != null && d.Config.TryGetValue("CostScale", out var cs) ? cs : (float?)null
                });
                // For example, [AddFireDamage, X] becomes [X] with stacking on and a fresh copy of
                // [AddFireDamage, X] with it off; each write is a new list, so the record is never
                // shared.
                if (damage)
                {
                    // On: the other damage types leave the exclusion list.
                    def.Requirements.ExclusiveEffectTypes = on
                        ? loaded.Exclusive.Where(t => !Damage.Contains(t)).ToList()
                        : new List<string>(loaded.Exclusive);
                    // With stacking on this is false, so the same damage effect can roll twice;
                    // off, it takes back the recorded flag.
                    def.Requirements.ExclusiveSelf = !on && loaded.ExclusiveSelf;
                }
                else
                {
                    def.SelectionWeight = on ? Mathf.Max(loaded.Weight, ShotWeight) : loaded.Weight;
                }
                if (Shots.Contains(def.Type))
                {
                    // Created so that the key can be written; the dictionary stays, possibly
                    // empty, after the key is removed.
                    if (def.Config == null)
                    {
                        def.Config = new Dictionary<string, float>();
                    }
                    if (costFix)
                    {
                        def.Config["CostScale"] = FixedCostScale;
                    }
                    else if (loaded.CostScale.HasValue)
                    {
                        def.Config["CostScale"] = loaded.CostScale.Value;
                    }
                    else
                    {
                        def.Config.Remove("CostScale");
                    }
                }
            }
        }
    }
}
