// Stand-in for the Store Nearby mod's hooks that the bundle looks up by name: the call made before
// it stores items from the player's sources, and its test for whether an item may be sent,
// written for this project from the bundle's callers; plus its store action, which makes that call.
using System.Collections.Generic;
using UnityEngine;

namespace StoreNearby
{
    public static class Plugin
    {
        // The store action: the player's inventory and open backpack are the sources; after
        // BeforeStore, each sendable item goes to the nearest chest in range that already holds
        // its kind and has room. Returns how many items were stored.
        public static int Store(Player player, float range)
        {
            if (player == null) return 0;
            var sources = new List<Inventory> { player.GetInventory() };
            var backpack = AdventureBackpacks.API.ABAPI.GetEquippedBackpackInventory(player);
            if (backpack != null) sources.Add(backpack);
            BeforeStore(player, sources, range);
            var origin = player.transform.position;
            var chests = new List<Container>();
            foreach (var chest in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (chest.GetInventory() != null && !chest.IsInUse() && chest.CheckAccess(player.GetPlayerID())
                    && (chest.transform.position - origin).sqrMagnitude <= range * range) chests.Add(chest);
            }
            chests.Sort((a, b) => (a.transform.position - origin).sqrMagnitude.CompareTo((b.transform.position - origin).sqrMagnitude));
            int stored = 0;
            foreach (var source in sources)
            {
                foreach (var item in new List<ItemDrop.ItemData>(source.GetAllItems()))
                {
                    if (!Sendable(item, source)) continue;
                    foreach (var chest in chests)
                    {
                        var into = chest.GetInventory();
                        if (into.CountItems(item.m_shared.m_name) <= 0) continue;
                        int stack = item.m_stack;
                        into.MoveItemToThis(source, item);
                        if (!source.ContainsItem(item))
                        {
                            stored += stack;
                            break;
                        }
                    }
                }
            }
            return stored;
        }

        // Runs before items from sources are stored in chests within range of the player.
        public static void BeforeStore(Player player, List<Inventory> sources, float range)
        {
            sources.RemoveAll(source => source == null);
        }

        // Worn items stay with the player; anything else still in its inventory may be sent.
        public static bool Sendable(ItemDrop.ItemData item, Inventory from)
        {
            return item != null && !item.m_equipped && from != null && from.ContainsItem(item);
        }
    }
}
