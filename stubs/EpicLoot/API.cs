// Stand-in for the Epic Loot mod's public API, written for this project from the bundle's
// callers: shardstone test, item changes made under a reason, and the inventory providers
// (other mods' item sources the enchanting table also draws from).
using System;
using System.Collections.Generic;
using EpicLoot_UnityLib;
using EpicLoot.ShardStones;

namespace EpicLoot
{
    public static class API
    {
        // The reason of the item change running now, for what saves the item.
        private static string _changeReason;

        public static bool IsShardStone(ItemDrop.ItemData item)
        {
            return item != null && item.IsMagic(out MagicItem magicItem) && magicItem.ShardType != ShardType.None;
        }

        public static void WithChangeReason(string reason, Action change)
        {
            string previous = _changeReason;
            _changeReason = reason;
            try { change(); }
            finally { _changeReason = previous; }
        }

        public static bool RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> getItems, Func<string, int> countItem,
            Func<string, int, int> removeItem, Func<ItemDrop.ItemData, int, int> removeExactItem)
        {
            if (string.IsNullOrEmpty(id) || getItems == null || countItem == null || removeItem == null) return false;
            return InventoryManagement.Instance.AddProvider(new InventoryManagement.Provider
            {
                Id = id, GetItems = getItems, CountItem = countItem, RemoveItem = removeItem, RemoveExactItem = removeExactItem
            });
        }

        public static bool UnregisterInventoryProvider(string id)
        {
            return InventoryManagement.Instance.RemoveProvider(id);
        }
    }
}
