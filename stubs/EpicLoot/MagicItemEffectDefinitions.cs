// Stand-in for the Epic Loot mod's effect definitions, written for this project from the
// bundle's callers: each definition with its requirements, selection weight, values per rarity
// and config; the table of all of them; and the exclusion checks between effects.
using System.Collections.Generic;
using System.Linq;

namespace EpicLoot
{
    public enum RequirementFailure { None, ItemType, Skill, Rarity, Exclusive, Duplicate }

    public class MagicItemEffectRequirements
    {
        public List<string> AllowedItemTypes = new List<string>();
        public List<Skills.SkillType> AllowedSkillTypes = new List<Skills.SkillType>();
        public List<ItemRarity> AllowedRarities = new List<ItemRarity>();
        public bool? ItemHasNoParryPower;
        public List<string> ExclusiveEffectTypes = new List<string>();
        public bool ExclusiveSelf = true;

        public bool CheckRequirements(ItemDrop.ItemData itemData, MagicItem magicItem, string magicEffectType = null,
            bool checkItemType = true, bool checkExclusivity = true, bool allowDuplicates = false, bool checkRarity = true)
        {
            return CheckRequirements(itemData, magicItem, out _, out _, magicEffectType, checkItemType, checkExclusivity, allowDuplicates, checkRarity);
        }

        public bool CheckRequirements(ItemDrop.ItemData itemData, MagicItem magicItem, out RequirementFailure failure, out string failureDetail,
            string magicEffectType, bool checkItemType, bool checkExclusivity, bool allowDuplicates, bool checkRarity)
        {
            failure = RequirementFailure.None;
            failureDetail = null;
            var shared = itemData?.m_shared;
            if (checkItemType && shared != null)
            {
                if (AllowedItemTypes.Count > 0 && !AllowedItemTypes.Contains(shared.m_itemType.ToString()))
                    failure = RequirementFailure.ItemType;
                else if (AllowedSkillTypes.Count > 0 && !AllowedSkillTypes.Contains(shared.m_skillType))
                    failure = RequirementFailure.Skill;
            }
            if (failure == RequirementFailure.None && checkRarity && magicItem != null && AllowedRarities.Count > 0 && !AllowedRarities.Contains(magicItem.Rarity))
                failure = RequirementFailure.Rarity;
            if (failure == RequirementFailure.None && magicItem != null)
            {
                foreach (var effect in magicItem.GetEffects(null, true))
                {
                    if (checkExclusivity && ExclusiveEffectTypes.Contains(effect.EffectType))
                    {
                        failure = RequirementFailure.Exclusive;
                        failureDetail = effect.EffectType;
                        break;
                    }
                    if (!allowDuplicates && ExclusiveSelf && magicEffectType != null && effect.EffectType == magicEffectType)
                    {
                        failure = RequirementFailure.Duplicate;
                        failureDetail = effect.EffectType;
                        break;
                    }
                }
            }
            return failure == RequirementFailure.None;
        }

        // Whether either effect's definition names the other as exclusive.
        public static bool EffectsExclude(string effectA, string effectB)
        {
            return MagicItemEffectDefinitions.Get(effectA)?.Requirements?.ExclusiveEffectTypes.Contains(effectB) == true
                || MagicItemEffectDefinitions.Get(effectB)?.Requirements?.ExclusiveEffectTypes.Contains(effectA) == true;
        }

        // The first effect on the item that excludes the new one, or null.
        public static string FindEffectExcluding(MagicItem magicItem, string effectType)
        {
            return magicItem?.GetEffects(null, true).Select(e => e.EffectType).FirstOrDefault(t => EffectsExclude(t, effectType));
        }
    }

    public class ValueDef
    {
        public float MinValue;
        public float MaxValue;
        public float Increment;
    }

    public class ValuesPerRarityDef
    {
        public ValueDef Magic, Rare, Epic, Legendary, Mythic, Ashen;
    }

    public class MagicItemEffectDefinition
    {
        public string Type;
        public string DisplayText;
        public string Description;
        public MagicItemEffectRequirements Requirements = new MagicItemEffectRequirements();
        public float SelectionWeight = 1f;
        public ValuesPerRarityDef ValuesPerRarity;
        public Dictionary<string, float> Config = new Dictionary<string, float>();

        public ValueDef GetValuesForRarity(ItemRarity rarity)
        {
            if (ValuesPerRarity == null) return null;
            switch (rarity)
            {
                case ItemRarity.Magic: return ValuesPerRarity.Magic;
                case ItemRarity.Rare: return ValuesPerRarity.Rare;
                case ItemRarity.Epic: return ValuesPerRarity.Epic;
                case ItemRarity.Legendary: return ValuesPerRarity.Legendary;
                case ItemRarity.Mythic: return ValuesPerRarity.Mythic;
                default: return ValuesPerRarity.Ashen;
            }
        }

        public string GetName()
        {
            return string.IsNullOrEmpty(DisplayText) ? Type : Localization.instance.Localize(DisplayText);
        }
    }

    public static class MagicItemEffectDefinitions
    {
        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new Dictionary<string, MagicItemEffectDefinition>();

        public static void Initialize(IEnumerable<MagicItemEffectDefinition> definitions)
        {
            AllDefinitions.Clear();
            foreach (var definition in definitions) AllDefinitions[definition.Type] = definition;
        }

        public static MagicItemEffectDefinition Get(string type)
        {
            return type != null && AllDefinitions.TryGetValue(type, out var definition) ? definition : null;
        }

        public static bool TryGet(string type, out MagicItemEffectDefinition definition)
        {
            definition = Get(type);
            return definition != null;
        }

        public static bool IsValuelessEffect(string type)
        {
            return TryGet(type, out var definition) && definition.ValuesPerRarity == null;
        }

        // The definitions an item can still roll, leaving out the effect at ignoreEffectIndex
        // (the one an augment replaces) when checking against the item's effects.
        public static List<MagicItemEffectDefinition> GetAvailableEffects(ItemDrop.ItemData itemData, MagicItem magicItem, int ignoreEffectIndex = -1)
        {
            MagicItem others = magicItem;
            if (magicItem != null && ignoreEffectIndex >= 0 && ignoreEffectIndex < magicItem.Effects.Count)
            {
                others = new MagicItem { Rarity = magicItem.Rarity, Effects = magicItem.Effects.Where((_, i) => i != ignoreEffectIndex).ToList(), Sockets = magicItem.Sockets };
            }
            return AllDefinitions.Values.Where(d => d.SelectionWeight > 0 && (d.ValuesPerRarity == null || d.GetValuesForRarity(others?.Rarity ?? ItemRarity.Magic) != null)
                && (d.Requirements == null || d.Requirements.CheckRequirements(itemData, others, d.Type))).ToList();
        }
    }

    // The stars an effect shows: rarer effects (a lower selection weight) get more of them.
    public static class MagicEffectRarity
    {
        private static char _tierGlyph;

        public static void ResolveGlyph()
        {
            if (_tierGlyph == '\0') _tierGlyph = '\u2605';
        }

        public static int GetTier(MagicItemEffectDefinition effectDef)
        {
            if (effectDef == null) return 0;
            if (effectDef.SelectionWeight < 1f) return 3;
            if (effectDef.SelectionWeight < 3f) return 2;
            return effectDef.SelectionWeight < 6f ? 1 : 0;
        }

        internal static string Stars(MagicItemEffectDefinition effectDef)
        {
            ResolveGlyph();
            int tier = GetTier(effectDef);
            return tier > 0 ? new string(_tierGlyph, tier) : "";
        }
    }
}
