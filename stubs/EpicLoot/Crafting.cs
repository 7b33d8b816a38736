// Stand-in for the Epic Loot mod's crafting data, written for this project from the bundle's
// callers: material conversions by kind (upgrade, convert, junk) and what sacrificing an item
// gives.
using System.Collections.Generic;
using EpicLoot.CraftingV2;

namespace EpicLoot.Crafting
{
    public class ItemAmountConfig
    {
        public string Item;
        public int Amount = 1;
    }

    public class MaterialConversionRequirement
    {
        public string Item;
        public int Amount = 1;
    }

    public class MaterialConversion
    {
        public MaterialConversionType Type;
        public string Product;
        public int Amount = 1;
        public List<MaterialConversionRequirement> Resources = new List<MaterialConversionRequirement>();
    }

    public class MultiValueDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, List<TValue>> _values = new Dictionary<TKey, List<TValue>>();

        public void Add(TKey key, TValue value)
        {
            if (!_values.TryGetValue(key, out var list)) _values[key] = list = new List<TValue>();
            list.Add(value);
        }

        public void Clear() => _values.Clear();

        public List<TValue> GetValues(TKey key, bool returnEmptySet = false)
        {
            return _values.TryGetValue(key, out var list) ? list : returnEmptySet ? new List<TValue>() : null;
        }
    }

    public static class MaterialConversions
    {
        public static readonly MultiValueDictionary<MaterialConversionType, MaterialConversion> Conversions = new MultiValueDictionary<MaterialConversionType, MaterialConversion>();

        public static void Initialize(IEnumerable<MaterialConversion> conversions)
        {
            Conversions.Clear();
            foreach (var conversion in conversions) Conversions.Add(conversion.Type, conversion);
        }
    }

    public static class EnchantCostsHelper
    {
        // Boss drops with a sacrifice of their own, and the rarity of what they give.
        private static readonly Dictionary<string, ItemRarity> BossItems = new Dictionary<string, ItemRarity>
        {
            { "$item_cryptkey", ItemRarity.Rare },
            { "$item_dragontear", ItemRarity.Legendary },
        };

        // A shardstone gives its shard, a magic item dust and essence of its rarity, a trophy magic
        // dust; null for an item that cannot be sacrificed.
        public static List<ItemAmountConfig> GetSacrificeProducts(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return null;
            if (item.IsMagic(out MagicItem magicItem))
            {
                string rarity = magicItem.Rarity.ToString();
                if (API.IsShardStone(item)) return new List<ItemAmountConfig> { new ItemAmountConfig { Item = "Shard" + rarity } };
                return new List<ItemAmountConfig>
                {
                    new ItemAmountConfig { Item = "Dust" + rarity, Amount = 1 + magicItem.Effects.Count },
                    new ItemAmountConfig { Item = "Essence" + rarity },
                };
            }
            if (BossItems.TryGetValue(item.m_shared.m_name, out ItemRarity bossRarity))
            {
                return new List<ItemAmountConfig>
                {
                    new ItemAmountConfig { Item = "Dust" + bossRarity, Amount = 2 },
                    new ItemAmountConfig { Item = "Essence" + bossRarity },
                    new ItemAmountConfig { Item = "Reagent" + bossRarity },
                };
            }
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                return new List<ItemAmountConfig> { new ItemAmountConfig { Item = "DustMagic" } };
            return null;
        }
    }
}
