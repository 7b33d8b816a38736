// Stand-in for the Store Nearby mod's hooks that the bundle looks up by name: the call made before
// it stores items from the player's sources, and its test for whether an item may be sent,
// written for this project from the bundle's callers.
using System.Collections.Generic;

namespace StoreNearby
{
    public static class Plugin
    {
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
