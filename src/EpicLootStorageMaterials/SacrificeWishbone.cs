/*
 * Extends Epic Loot's enchanting in three ways. SacrificeWishbone adds sacrifice products for the
 * Wishbone through a postfix and offers KeepOne, which can take one Wishbone out of a Sacrifice
 * list. StoreNearbyTable patches Store Nearby's BeforeStore, found by reflection, so that
 * stashable materials from the given sources move into the Storage of enchanting tables within
 * range, nearest first. TableSend resolves EnchantingTableStash.Send and RefundUnapplied once,
 * removes items from their inventories, sends each table's batch and, if sending fails, gives the
 * batch back before rethrowing. The patch is only installed when TableSend.Ready succeeds, and for
 * each table every Take happens before its Send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;
using ItemRarity = EpicLoot.ItemRarity;

namespace EpicLootStorageMaterials
{
    /// <summary>
    /// Lets the Wishbone be sacrificed for 2 Epic Dust, 1 Epic Essence and 1 Epic Reagent, and keeps
    /// the last one out of the Sacrifice list.
    /// </summary>
    internal static class SacrificeWishbone
    {
        /// <summary>
        /// Compared with m_shared.m_name, the item's localization token, not with a prefab name.
        /// </summary>
        private const string Token = "$item_wishbone";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _keepOne;

        internal static void Bind(ModuleConfig config)
        {
            _enabled = config.Bind("Sacrifice", "Wishbone can be sacrificed", true,
                "Bonemass's Wishbone can be sacrificed for 2 Epic Dust, 1 Epic Essence and 1 Epic Reagent (Epic Loot gives the other boss drops a sacrifice: a Swamp Key gives the Rare ones, a Dragon Tear the Legendary ones).");
            _keepOne = config.Bind("Sacrifice", "Keep one wishbone", true,
                "The Sacrifice list always leaves you one Wishbone: one you wear, carry or keep in a nearby chest stays out of it.");
        }

        internal static void Patch(Harmony harmony, ManualLogSource log)
        {
            // Found by name and parameter type; without it the feature stays off after a warning.
            MethodInfo products = AccessTools.Method(typeof(EnchantCostsHelper), "GetSacrificeProducts", new Type[] { typeof(ItemDrop.ItemData) });
            if (products == null)
            {
                log.LogWarning("Epic Loot's sacrifice products were not found: the Wishbone cannot be sacrificed.");
                return;
            }

            harmony.Patch(products, postfix: new HarmonyMethod(typeof(SacrificeWishbone), nameof(Products)));
        }

        private static void Products(ItemDrop.ItemData item, ref List<ItemAmountConfig> __result)
        {
            // Products are filled in only when Epic Loot returned none, so an existing products
            // entry for the Wishbone is kept.
            if (__result != null || !_enabled.Value || item?.m_shared?.m_name != Token)
            {
                return;
            }

            // A new list on each call, so callers cannot change a shared one.
            __result = new List<ItemAmountConfig>
            {
                new ItemAmountConfig { Item = "DustEpic", Amount = 2 },
                new ItemAmountConfig { Item = "EssenceEpic", Amount = 1 },
                new ItemAmountConfig { Item = "ReagentEpic", Amount = 1 },
            };
        }

        /// <summary>
        /// When every wishbone the player owns is in the list, one of them (preferably one in the
        /// player's inventory) is taken out of it.
        /// </summary>
        internal static void KeepOne(List<InventoryItemListElement> list, IEnumerable<Container> chests)
        {
            // Only works when both switches are on.
            if (list == null || !_enabled.Value || !_keepOne.Value)
            {
                return;
            }

            List<InventoryItemListElement> wishbones = list.Where(e => e?.Item?.m_shared?.m_name == Token).ToList();
            if (wishbones.Count == 0)
            {
                return;
            }

            HashSet<ItemDrop.ItemData> inList = new HashSet<ItemDrop.ItemData>(wishbones.Select(e => e.Item));
            Player player = Player.m_localPlayer;
            // A Wishbone in the inventory that is not in the list will remain after sacrificing,
            // so nothing needs removing.
            if (player != null && player.GetInventory().GetAllItems().Any(item => item?.m_shared?.m_name == Token && !inList.Contains(item)))
            {
                return;
            }

            // The same check over the nearby chests; chests must not be null, since foreach throws
            // on null.
            foreach (Container chest in chests)
            {
                if (chest != null && chest.GetInventory() != null && chest.GetInventory().GetAllItems().Any(item => item?.m_shared?.m_name == Token && !inList.Contains(item)))
                {
                    return;
                }
            }

            // Example: the list holds A from a chest and B from the inventory, and no Wishbone
            // exists elsewhere: B is removed. With none in the inventory, the first in list order
            // goes. Only one entry is removed.
            InventoryItemListElement keep = wishbones.FirstOrDefault(e => player != null && player.GetInventory().ContainsItem(e.Item)) ?? wishbones[0];
            list.Remove(keep);
        }
    }

    /// <summary>
    /// Before Store Nearby stores anything, enchanting materials from the player's sources go into
    /// the Storage of nearby enchanting tables, nearest first, up to the room each one has.
    /// </summary>
    internal static class StoreNearbyTable
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _allKinds;
        private static ManualLogSource _log;
        /// <summary>
        /// Store Nearby's own per-item filter, so an item it would not store is not taken for a
        /// table either.
        /// </summary>
        private static MethodInfo _sendable;

        internal static void Bind(ModuleConfig config)
        {
            _enabled = config.Bind("General", "Store Nearby fills the enchanting table", true,
                "The Store Nearby button also puts enchanting materials into the Storage of nearby enchanting tables, up to the room its Storage level allows. From your inventory and your open backpack. The rest goes to chests.");
            _allKinds = config.Bind("General", "Store Nearby puts every enchanting material in the table", true,
                "Enchanting materials and shardstones go into the nearest enchanting table's Storage even when it holds none of that kind yet, up to the room its Storage level allows. Off: only kinds it already holds (as Store Nearby does with chests).");
        }

        internal static void Patch(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            // Store Nearby is looked up by type name; if it, either method or the table storage is
            // missing, the feature is off and only an info line is logged.
            Type plugin = AccessTools.TypeByName("StoreNearby.Plugin");
            MethodInfo before = plugin != null ? AccessTools.Method(plugin, "BeforeStore", new Type[] { typeof(Player), typeof(List<Inventory>), typeof(float) }) : null;
            _sendable = plugin != null ? AccessTools.Method(plugin, "Sendable", new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory) }) : null;
            if (before == null || _sendable == null || !TableSend.Ready(log))
            {
                log.LogInfo("Store Nearby into the enchanting table is off: Store Nearby (Inventory and QoL) or Epic Loot's table storage was not found.");
                return;
            }

            // VeryHigh places this prefix before lower-priority prefixes; it returns void, so
            // BeforeStore itself still runs afterwards.
            harmony.Patch(before, prefix: new HarmonyMethod(typeof(StoreNearbyTable), nameof(BeforeStoreNearby)) { priority = Priority.VeryHigh });
        }

        /// <summary>
        /// The tables are filled before Store Nearby goes on to the chests.
        /// </summary>
        private static void BeforeStoreNearby(Player player, List<Inventory> sources, float range)
        {
            // Any failure, including one rethrown by TableSend.Send, is logged here so it does not
            // stop Store Nearby.
            try
            {
                if (_enabled.Value)
                {
                    Deposit(player, sources, range);
                }
            }
            catch (Exception exception)
            {
                _log?.LogWarning("Store Nearby into the enchanting table failed: " + exception.Message);
            }
        }

        private static void Deposit(Player player, List<Inventory> sources, float range)
        {
            if (player == null || sources == null || player.IsDead() || player.IsTeleporting())
            {
                return;
            }

            Vector3 origin = player.transform.position;
            List<EnchantingTable> tables = new List<EnchantingTable>();
            foreach (EnchantingTable table in UnityEngine.Object.FindObjectsByType<EnchantingTable>(FindObjectsSortMode.None))
            {
                EnchantingTableStash stash = table.Stash;
                // A table counts only if it has a stash that accepts deposits and passes the
                // access check.
                if (stash != null && stash.CanDeposit && stash.HasAccess(false))
                {
                    // Squared distances skip the square root: a range of 10 compares against 100.
                    if ((table.transform.position - origin).sqrMagnitude <= range * range)
                    {
                        tables.Add(table);
                    }
                }
            }

            if (tables.Count == 0)
            {
                return;
            }

            // Nearest first, so the closest table takes what fits before farther ones get
            // anything.
            tables.Sort((table, other) =>
                (table.transform.position - origin).sqrMagnitude.CompareTo((other.transform.position - origin).sqrMagnitude));

            // Gathered once for all tables; a stack partly taken at one table is offered to the
            // next with what is left.
            List<Entry> offered = new List<Entry>();
            foreach (Inventory inventory in sources)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Sendable is called by reflection with the item and its own inventory, and
                    // its result is cast to bool.
                    if (item?.m_shared != null && StashCatalog.IsStashable(item) && (bool)_sendable.Invoke(null, new object[] { item, inventory }))
                    {
                        offered.Add(new Entry { From = inventory, Item = item });
                    }
                }
            }

            if (offered.Count == 0)
            {
                return;
            }

            int total = 0;
            List<TableSend.Taken> taken = new List<TableSend.Taken>();
            foreach (EnchantingTable table in tables)
            {
                EnchantingTableStash stash = table.Stash;
                // Amount per prefab in this table's batch, passed to Send as the change to apply.
                Dictionary<string, int> deltas = new Dictionary<string, int>();
                int moved = 0;
                // Per table, so a failed send gives back only this table's batch.
                taken.Clear();
                foreach (Entry entry in offered)
                {
                    ItemDrop.ItemData item = entry.Item;
                    // Skipped when an earlier table used up the stack or its inventory no longer
                    // holds it.
                    if (item.m_stack <= 0 || !entry.From.ContainsItem(item))
                    {
                        continue;
                    }

                    string prefab = StashCatalog.GetPrefabName(item);
                    // With the all-kinds switch off, only kinds the stash already counts above
                    // zero are accepted.
                    if (prefab == null || (!_allKinds.Value && stash.GetCount(prefab) <= 0))
                    {
                        continue;
                    }

                    deltas.TryGetValue(prefab, out int already);
                    // already is what this batch has claimed for the prefab, so several stacks of
                    // one kind share the room. Room 50, already 30, stack 40: min(40, 20) = 20.
                    int amount = Mathf.Min(item.m_stack, stash.GetRoom(prefab) - already);
                    if (amount <= 0)
                    {
                        continue;
                    }

                    // Items leave their inventory before sending; Send gives them back if it
                    // fails.
                    TableSend.Take(entry.From, item, amount, taken);
                    deltas[prefab] = already + amount;
                    moved += amount;
                }

                if (moved != 0)
                {
                    // If Send fails it throws after giving back; the exception leaves the loop, so
                    // later tables get nothing in this call.
                    TableSend.Send(stash, deltas, taken, player);
                    total += moved;
                }
            }

            // One message totals the units moved to all tables.
            if (total > 0 && Localization.instance != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$mod_epicloot_storage_deposited", total.ToString()));
            }
        }

        private sealed class Entry
        {
            public Inventory From;
            public ItemDrop.ItemData Item;
        }
    }

    /// <summary>
    /// Sends taken items into a table's Storage; if sending fails, they go back where they came
    /// from, or fall at the player's feet when there is no room.
    /// </summary>
    internal static class TableSend
    {
        private static MethodInfo _send;
        private static MethodInfo _refund;
        /// <summary>
        /// Template of arguments for Send: the first two are set on each call, the others hold
        /// their declared defaults.
        /// </summary>
        private static object[] _args;
        /// <summary>
        /// Resolution is done once; later calls return the cached result, true only when the
        /// template was built.
        /// </summary>
        private static bool _resolved;

        internal static bool Ready(ManualLogSource log)
        {
            if (_resolved)
            {
                return _args != null;
            }

            _resolved = true;
            _send = AccessTools.Method(typeof(EnchantingTableStash), nameof(EnchantingTableStash.Send));
            _refund = AccessTools.Method(typeof(EnchantingTableStash), nameof(EnchantingTableStash.RefundUnapplied), new Type[] { typeof(Dictionary<string, int>), typeof(Dictionary<string, int>) });
            if (_send == null || _refund == null)
            {
                return false;
            }

            ParameterInfo[] parameters = _send.GetParameters();
            // Send must start with the delta dictionary and a callback taking a dictionary;
            // otherwise nothing is deposited.
            if (parameters.Length < 2 || parameters[0].ParameterType != typeof(Dictionary<string, int>) || parameters[1].ParameterType != typeof(Action<Dictionary<string, int>>))
            {
                log?.LogWarning("Epic Loot's table storage changed (Send has an unknown shape): nothing is put into enchanting tables.");
                return false;
            }

            object[] args = new object[parameters.Length];
            // Every parameter after the first two must be optional, so the call can be made
            // without knowing them.
            for (int index = 2; index < parameters.Length; index++)
            {
                if (!parameters[index].IsOptional)
                {
                    log?.LogWarning("Epic Loot's table storage changed (Send needs more): nothing is put into enchanting tables.");
                    return false;
                }

                // DBNull marks a parameter with no default value; null is passed for it.
                args[index] = parameters[index].DefaultValue is System.DBNull ? null : parameters[index].DefaultValue;
            }

            _args = args;
            return true;
        }

        internal static void Take(Inventory from, ItemDrop.ItemData item, int amount, List<Taken> taken)
        {
            // The clone records the amount taken, so the batch can be restored whatever RemoveItem
            // does to the original stack.
            ItemDrop.ItemData clone = item.Clone();
            clone.m_stack = amount;
            from.RemoveItem(item, amount);
            taken.Add(new Taken { From = from, Item = clone });
        }

        internal static void Send(EnchantingTableStash stash, Dictionary<string, int> deltas, List<Taken> taken, Player player)
        {
            try
            {
                if (_args == null)
                {
                    throw new InvalidOperationException("Epic Loot's table storage was not found");
                }

                // Each call fills its own copy, so the shared template is never changed.
                object[] args = (object[])_args.Clone();
                args[0] = deltas;
                // The callback passes this batch's deltas and the amounts Epic Loot reports as
                // applied to RefundUnapplied.
                args[1] = (Action<Dictionary<string, int>>)(applied =>
                {
                    _refund.Invoke(null, new object[] { deltas, applied });
                });
                // Called through reflection, so an exception from Send arrives wrapped in a
                // TargetInvocationException.
                _send.Invoke(stash, args);
            }
            catch
            {
                // On any failure, a missing template included, the batch goes back first and the
                // exception is then rethrown.
                GiveBack(player, taken);
                throw;
            }
        }

        private static void GiveBack(Player player, List<Taken> taken)
        {
            foreach (Taken entry in taken)
            {
                try
                {
                    // Back in the source inventory when AddItem succeeds; when it returns false or
                    // throws, the item is dropped below instead.
                    if (entry.From.AddItem(entry.Item))
                    {
                        continue;
                    }
                }
                catch (Exception)
                {
                }

                // A drop needs the player's position; with no player the entry is passed over.
                if (player == null)
                {
                    continue;
                }

                // One unit ahead of the player and one unit up.
                Vector3 position = player.transform.position + player.transform.forward + Vector3.up;
                ItemDrop.DropItem(entry.Item, entry.Item.m_stack, position, Quaternion.identity);
            }

            // Cleared so the same batch cannot be given back twice.
            taken.Clear();
        }

        internal sealed class Taken
        {
            public Inventory From;
            public ItemDrop.ItemData Item;
        }
    }
}
