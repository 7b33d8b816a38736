// Stand-in for the Epic Loot mod's loot roller, written for this project from the bundle's
// callers: rolling effects by selection weight within a rarity's value range, the augment
// choices for one effect of an item, and the most sockets a rarity allows.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot
{
    public static class LootRoller
    {
        private const int AugmentChoices = 3;

        public static int GetMaxSocketCountForRarity(ItemRarity rarity)
        {
            return (int)rarity + 1;
        }

        // A value in the definition's range for the rarity, on its increment; 0 for a valueless effect.
        internal static MagicItemEffect RollEffect(MagicItemEffectDefinition effectDef, ItemRarity rarity)
        {
            var range = effectDef.GetValuesForRarity(rarity);
            float value = 0f;
            if (range != null)
            {
                value = range.MinValue + (range.MaxValue - range.MinValue) * Random.value;
                if (range.Increment > 0f) value = range.MinValue + Mathf.Round((value - range.MinValue) / range.Increment) * range.Increment;
            }
            return new MagicItemEffect(effectDef.Type, value);
        }

        // New choices for the effect at effectIndex: distinct effects the item can take, picked by weight.
        public static List<MagicItemEffect> RollAugmentEffects(ItemDrop.ItemData item, MagicItem magicItem, int effectIndex)
        {
            return Pick(MagicItemEffectDefinitions.GetAvailableEffects(item, magicItem, effectIndex), AugmentChoices, magicItem.Rarity);
        }

        // The effects of an item being identified: one more than its rarity's index, as far as the item allows.
        internal static void RollEffects(ItemDrop.ItemData item, MagicItem magicItem)
        {
            for (int i = 0; i <= (int)magicItem.Rarity; i++)
            {
                var picked = Pick(MagicItemEffectDefinitions.GetAvailableEffects(item, magicItem), 1, magicItem.Rarity);
                if (picked.Count == 0) break;
                magicItem.Effects.Add(picked[0]);
            }
        }

        // Up to count distinct definitions, each picked by its selection weight, with rolled values.
        private static List<MagicItemEffect> Pick(List<MagicItemEffectDefinition> available, int count, ItemRarity rarity)
        {
            var choices = new List<MagicItemEffect>();
            while (choices.Count < count && available.Count > 0)
            {
                float roll = Random.value * available.Sum(d => d.SelectionWeight);
                var picked = available.Last();
                foreach (var definition in available)
                {
                    roll -= definition.SelectionWeight;
                    if (roll < 0f) { picked = definition; break; }
                }
                available.Remove(picked);
                choices.Add(RollEffect(picked, rarity));
            }
            return choices;
        }
    }
}
