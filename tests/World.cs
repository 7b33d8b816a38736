using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    /// <summary>
    /// Builds the game state a job needs: the local player, item prefabs, items and chests.
    /// </summary>
    internal static class World
    {
        public static Player Player(Vector3 at = default)
        {
            var player = new GameObject("Player").AddComponent<Player>();
            player.transform.position = at;
            player.SetLocalPlayer();
            return player;
        }

        /// <summary>
        /// An item prefab registered in ObjectDB (created when missing), kept inactive as the
        /// game's prefabs are.
        /// </summary>
        public static GameObject Prefab(string name, string token, ItemType type = ItemType.Material, int maxStack = 50)
        {
            if (ObjectDB.instance == null) new GameObject("ObjectDB").AddComponent<ObjectDB>();
            var existing = ObjectDB.instance.GetItemPrefab(name);
            if (existing != null) return existing;

            var prefab = new GameObject(name);
            prefab.SetActive(false);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_dropPrefab = prefab;
            ObjectDB.instance.m_items.Add(prefab);
            return prefab;
        }

        public static ItemDrop.ItemData Item(string name, int stack = 1, ItemType type = ItemType.Material, int maxStack = 50)
        {
            var item = Prefab(name, "$item_" + name.ToLowerInvariant(), type, maxStack).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        /// <summary>
        /// A chest the local player built, holding the items.
        /// </summary>
        public static Container Chest(Vector3 at, params ItemDrop.ItemData[] items)
        {
            var holder = new GameObject("Chest");
            holder.transform.position = at;
            holder.AddComponent<Piece>().SetCreator(global::Player.m_localPlayer.GetPlayerID());
            var chest = holder.AddComponent<Container>();
            foreach (var item in items) chest.GetInventory().AddItem(item);
            return chest;
        }
    }
}
