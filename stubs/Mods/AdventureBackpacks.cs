// Stand-in for the Adventure Backpacks mod's API that the bundle looks up by name: the inventory
// of the backpack a player wears, written for this project from the bundle's callers.
using System.Collections.Generic;

namespace AdventureBackpacks.API
{
    public static class ABAPI
    {
        // Each backpack item's own inventory.
        public static readonly Dictionary<ItemDrop.ItemData, Inventory> Backpacks = new Dictionary<ItemDrop.ItemData, Inventory>();

        public static Inventory GetEquippedBackpackInventory(Player player)
        {
            if (player == null || player.GetInventory() == null) return null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_equipped && Backpacks.TryGetValue(item, out Inventory backpack)) return backpack;
            }
            return null;
        }
    }
}
