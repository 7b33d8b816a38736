// Stand-in for the Epic Loot mod's inventory management, written for this project from the
// bundle's callers: the items the enchanting table may use (the local player's inventory, then
// every registered inventory provider, and the open table's storage for exact items), counted
// and taken by name or as exact items, and payments made of such lines.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot_UnityLib
{
    public class InventoryManagement
    {
        public class Provider
        {
            public string Id;
            public Func<List<ItemDrop.ItemData>> GetItems;
            public Func<string, int> CountItem;
            public Func<string, int, int> RemoveItem;
            public Func<ItemDrop.ItemData, int, int> RemoveExactItem;
        }

        // One cost: an exact item, or an amount of items of that name.
        public class Line
        {
            public ItemDrop.ItemData Exact;
            public string Name;
            public int Amount;
        }

        public class Payment
        {
            public List<Line> Lines = new List<Line>();
        }

        public class Receipt
        {
            public List<Line> Paid = new List<Line>();
        }

        public static readonly InventoryManagement Instance = new InventoryManagement();

        // The storage of the table whose window is open.
        public static EnchantingTableStash ActiveStash;

        private readonly List<Provider> _providers = new List<Provider>();

        internal bool AddProvider(Provider provider)
        {
            if (_providers.Any(p => p.Id == provider.Id)) return false;
            _providers.Add(provider);
            return true;
        }

        internal bool RemoveProvider(string id)
        {
            return _providers.RemoveAll(p => p.Id == id) > 0;
        }

        private static Inventory PlayerInventory => Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;

        // The player's items first, then each provider's.
        public List<ItemDrop.ItemData> GetAllItems()
        {
            var items = new List<ItemDrop.ItemData>();
            if (PlayerInventory != null) items.AddRange(PlayerInventory.GetAllItems());
            foreach (var provider in _providers.ToList()) items.AddRange(provider.GetItems() ?? new List<ItemDrop.ItemData>());
            return items;
        }

        public int CountItem(string name)
        {
            int count = PlayerInventory != null ? PlayerInventory.CountItems(name) : 0;
            foreach (var provider in _providers.ToList()) count += provider.CountItem(name);
            return count;
        }

        public int CountItem(ItemDrop.ItemData item)
        {
            return CountItem(item.m_shared.m_name);
        }

        // Takes from the player first, then from the providers in turn; returns what was taken.
        public int RemoveItem(string name, int amount)
        {
            int removed = 0;
            var inventory = PlayerInventory;
            if (inventory != null)
            {
                int had = inventory.CountItems(name);
                inventory.RemoveItem(name, Mathf.Min(had, amount));
                removed = had - inventory.CountItems(name);
            }
            foreach (var provider in _providers.ToList())
            {
                if (removed >= amount) break;
                removed += provider.RemoveItem(name, amount - removed);
            }
            return removed;
        }

        // Takes up to amount of that very item from wherever it is; returns what was taken.
        public int RemoveExactItem(ItemDrop.ItemData item, int amount)
        {
            if (item == null || amount <= 0) return 0;
            var inventory = PlayerInventory;
            if (inventory != null && inventory.ContainsItem(item))
            {
                int before = item.m_stack;
                inventory.RemoveItem(item, Mathf.Min(amount, before));
                return before - (inventory.ContainsItem(item) ? item.m_stack : 0);
            }
            if (ActiveStash != null && ActiveStash.TryGetSnapshotPrefab(item, out _))
            {
                int taken = ActiveStash.Withdraw(StashCatalog.GetPrefabName(item), Mathf.Min(amount, item.m_stack));
                item.m_stack -= taken;
                return taken;
            }
            foreach (var provider in _providers.ToList())
            {
                int taken = provider.RemoveExactItem != null ? provider.RemoveExactItem(item, amount) : 0;
                if (taken > 0) return taken;
            }
            return 0;
        }

        public bool CanPay(Payment payment)
        {
            var all = GetAllItems();
            foreach (var line in payment.Lines)
            {
                if (line.Exact != null ? line.Exact.m_stack < line.Amount || !(all.Contains(line.Exact) || (ActiveStash != null && ActiveStash.TryGetSnapshotPrefab(line.Exact, out _)))
                    : CountItem(line.Name) < line.Amount) return false;
            }
            return true;
        }

        public Receipt Pay(Payment payment)
        {
            var receipt = new Receipt();
            foreach (var line in payment.Lines)
            {
                int taken = line.Exact != null ? RemoveExactItem(line.Exact, line.Amount) : RemoveItem(line.Name, line.Amount);
                receipt.Paid.Add(new Line { Exact = line.Exact, Name = line.Name, Amount = taken });
            }
            return receipt;
        }
    }
}
