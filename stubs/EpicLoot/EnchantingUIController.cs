// Stand-in for the Epic Loot mod's enchanting window controller, written for this project from
// the bundle's callers: the lists the window shows (items to sacrifice by category, what they
// give, conversion recipes, unidentified items) built from the player's inventory, the inventory
// providers and the table's storage, and identifying items.
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.Crafting;
using EpicLoot_UnityLib;

namespace EpicLoot.CraftingV2
{
    public enum MaterialConversionType { Upgrade, Convert, Junk }

    public static class EnchantingUIController
    {
        // A fresh item of that prefab with the given stack, or null when the game has no such item.
        internal static ItemDrop.ItemData NewItem(string prefabName, int amount)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            return item;
        }

        private static bool InCategory(ItemDrop.ItemData item, SacrificeCategory category)
        {
            switch (category)
            {
                case SacrificeCategory.Trophies: return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
                case SacrificeCategory.Shardstones: return API.IsShardStone(item);
                case SacrificeCategory.Gear: return item.IsMagic() && !API.IsShardStone(item);
                default: return true;
            }
        }

        public static List<InventoryItemListElement> GetSacrificeItems(SacrificeCategory category)
        {
            var items = category == SacrificeCategory.TableStorage
                ? InventoryManagement.ActiveStash?.Snapshot() ?? new List<ItemDrop.ItemData>()
                : InventoryManagement.Instance.GetAllItems();
            return items.Where(i => i?.m_shared != null && !i.m_equipped && !i.IsUnidentified() && InCategory(i, category)
                    && EnchantCostsHelper.GetSacrificeProducts(i) != null)
                .Select(i => new InventoryItemListElement { Item = i }).ToList();
        }

        // What sacrificing that many of each item gives, one entry per product.
        public static List<InventoryItemListElement> GetSacrificeProducts(List<Tuple<ItemDrop.ItemData, int>> items)
        {
            var amounts = new Dictionary<string, int>();
            foreach (var entry in items)
            {
                foreach (var product in EnchantCostsHelper.GetSacrificeProducts(entry.Item1) ?? new List<ItemAmountConfig>())
                {
                    amounts.TryGetValue(product.Item, out int amount);
                    amounts[product.Item] = amount + product.Amount * entry.Item2;
                }
            }
            return amounts.Select(pair => NewItem(pair.Key, pair.Value)).Where(i => i != null)
                .Select(i => new InventoryItemListElement { Item = i }).ToList();
        }

        // The recipes of that kind whose items exist, each shown only when one of its costs is at hand.
        public static List<ConversionRecipeUnity> GetConversionRecipes(MaterialConversionType mode)
        {
            var recipes = new List<ConversionRecipeUnity>();
            foreach (var conversion in MaterialConversions.Conversions.GetValues(mode, true))
            {
                var product = NewItem(conversion.Product, 1);
                var costs = conversion.Resources.Select(r => new ConversionRecipeCostUnity { Item = NewItem(r.Item, 1), Amount = r.Amount }).ToList();
                if (product == null || costs.Any(c => c.Item == null) || !costs.Any(c => InventoryManagement.Instance.CountItem(c.Item) > 0)) continue;
                recipes.Add(new ConversionRecipeUnity { Product = product, Amount = conversion.Amount, Cost = costs });
            }
            return recipes;
        }

        public static List<InventoryItemListElement> GetUnidentifiedItems()
        {
            return InventoryManagement.Instance.GetAllItems().Where(i => i != null && i.IsUnidentified())
                .Select(i => new InventoryItemListElement { Item = i }).ToList();
        }

        // The identified items: copies of the selected ones with their effects rolled.
        public static List<InventoryItemListElement> LootRollSelectedItems(List<Tuple<ItemDrop.ItemData, int>> selectedItems)
        {
            var results = new List<InventoryItemListElement>();
            foreach (var entry in selectedItems)
            {
                if (!entry.Item1.IsMagic(out MagicItem magicItem)) continue;
                for (int i = 0; i < entry.Item2; i++)
                {
                    var item = entry.Item1.Clone();
                    item.m_stack = 1;
                    var rolled = new MagicItem { Rarity = magicItem.Rarity, SocketCount = magicItem.SocketCount };
                    LootRoller.RollEffects(item, rolled);
                    item.SaveMagicItem(rolled);
                    results.Add(new InventoryItemListElement { Item = item });
                }
            }
            return results;
        }
    }
}
