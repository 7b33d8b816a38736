// Stand-in for the Epic Loot mod's enchanting table and its storage, written for this project
// from the bundle's callers: the table's features with a level each and a value per level, and
// its Storage, which holds enchanting materials and shardstones by prefab up to the room its
// level allows, behind the ward's access check.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.CraftingV2;
using UnityEngine;

namespace EpicLoot_UnityLib
{
    public enum EnchantingFeature { Sacrifice, ConvertMaterials, Enchant, Augment, Disenchant, Rune, Storage, Upgrade }

    public class EnchantingTable : MonoBehaviour
    {
        // Each feature's value at levels 0 to 7: Sacrifice the chance of double output in
        // percent, ConvertMaterials the lower materials one upgrade costs, Storage the room per
        // kind of material (infinite at the top).
        private static readonly Dictionary<EnchantingFeature, float[]> Values = new Dictionary<EnchantingFeature, float[]>
        {
            { EnchantingFeature.Sacrifice, new[] { 0f, 5f, 10f, 15f, 20f, 25f, 30f, 35f } },
            { EnchantingFeature.ConvertMaterials, new[] { 5f, 5f, 4f, 4f, 3f, 3f, 2f, 1f } },
            { EnchantingFeature.Storage, new[] { 0f, 50f, 100f, 200f, 400f, 800f, 1600f, float.PositiveInfinity } },
        };

        private readonly Dictionary<EnchantingFeature, int> _levels = new Dictionary<EnchantingFeature, int>();
        private EnchantingTableStash _stash;

        public EnchantingTableStash Stash => _stash ??= new EnchantingTableStash(this);

        public int GetFeatureLevel(EnchantingFeature feature)
        {
            return _levels.TryGetValue(feature, out int level) ? level : 0;
        }

        public void SetFeatureLevel(EnchantingFeature feature, int level)
        {
            _levels[feature] = Mathf.Clamp(level, 0, 7);
        }

        // The value at the current level and at the next; NaN for a feature without values.
        public Tuple<float, float> GetFeatureCurrentValue(EnchantingFeature feature)
        {
            if (!Values.TryGetValue(feature, out float[] values)) return Tuple.Create(float.NaN, float.NaN);
            int level = GetFeatureLevel(feature);
            return Tuple.Create(values[level], values[Mathf.Min(level + 1, values.Length - 1)]);
        }
    }

    public class EnchantingTableStash
    {
        private readonly EnchantingTable _table;
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
        // The items last listed for the storage, with the prefab each stands for.
        private readonly ConditionalWeakTable<ItemDrop.ItemData, string> _snapshots = new ConditionalWeakTable<ItemDrop.ItemData, string>();

        public EnchantingTableStash(EnchantingTable table)
        {
            _table = table;
        }

        private int Capacity
        {
            get
            {
                float room = _table.GetFeatureCurrentValue(EnchantingFeature.Storage).Item1;
                return float.IsInfinity(room) ? int.MaxValue : (int)room;
            }
        }

        public bool CanDeposit => Capacity > 0;

        public bool HasAccess(bool flash)
        {
            return PrivateArea.CheckAccess(_table.transform.position, 0f, flash);
        }

        public int GetCount(string prefab)
        {
            return _counts.TryGetValue(prefab, out int count) ? count : 0;
        }

        public int GetRoom(string prefab)
        {
            return Capacity == int.MaxValue ? int.MaxValue : Mathf.Max(0, Capacity - GetCount(prefab));
        }

        // Applies the changes as far as the room allows and reports what was applied.
        public void Send(Dictionary<string, int> deltas, Action<Dictionary<string, int>> onApplied)
        {
            var applied = new Dictionary<string, int>();
            foreach (var pair in deltas)
            {
                int change = pair.Value >= 0 ? Mathf.Min(pair.Value, GetRoom(pair.Key)) : -Withdraw(pair.Key, -pair.Value);
                if (pair.Value >= 0) _counts[pair.Key] = GetCount(pair.Key) + change;
                applied[pair.Key] = change;
            }
            onApplied?.Invoke(applied);
        }

        // What was asked for and not applied goes back to the local player.
        public static void RefundUnapplied(Dictionary<string, int> requested, Dictionary<string, int> applied)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            foreach (var pair in requested)
            {
                applied.TryGetValue(pair.Key, out int done);
                var item = pair.Value > done ? EnchantingUIController.NewItem(pair.Key, pair.Value - done) : null;
                if (item != null && !player.GetInventory().AddItem(item))
                    ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        internal int Withdraw(string prefab, int amount)
        {
            int taken = Mathf.Min(amount, GetCount(prefab));
            _counts[prefab] = GetCount(prefab) - taken;
            return taken;
        }

        // Whether the item is one listed for the storage, with the hash of its prefab's name.
        public bool TryGetSnapshotPrefab(ItemDrop.ItemData item, out int prefabHash)
        {
            prefabHash = 0;
            if (item == null || !_snapshots.TryGetValue(item, out string prefab)) return false;
            prefabHash = prefab.GetStableHashCode();
            return true;
        }

        // One item per kind the storage holds, with its count as the stack.
        internal List<ItemDrop.ItemData> Snapshot()
        {
            var items = new List<ItemDrop.ItemData>();
            foreach (var pair in _counts.Where(p => p.Value > 0))
            {
                var item = EnchantingUIController.NewItem(pair.Key, pair.Value);
                if (item == null) continue;
                _snapshots.AddOrUpdate(item, pair.Key);
                items.Add(item);
            }
            return items;
        }
    }

    public static class StashCatalog
    {
        public static bool IsStashable(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && (item.IsMagicCraftingMaterial() || API.IsShardStone(item));
        }

        public static string GetPrefabName(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : null;
        }
    }
}
