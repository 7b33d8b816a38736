/*
 * Prefixes the deposit plugin's Run, but only when every required reflected member resolves in
 * Patch; Patch also stores the log. Each run passes several gates, then collects enchanting tables
 * within the deposit range that allow deposits and grant access, nearest first. It gathers
 * eligible stashable items from the inventory and, when open, the backpack. For each table it
 * removes, per prefab name, up to the stash's room from those items and sends the request, with a
 * callback that refunds whatever was not applied. Items leave the inventories before Run
 * continues, so the chests only see what is left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace EpicLootStorageMaterials
{
    /// <summary>
    /// The Store Nearby button of Local Craft From Storage Prime also fills the Storage of
    /// nearby enchanting tables, nearest first. It runs as a prefix of the deposit, so the
    /// tables are served before the chests get the rest. A table takes only kinds it already
    /// holds unless every kind is allowed, and no more than its Storage level's room. The
    /// sources are the inventory and, while it is open, the backpack. Without Local Craft
    /// From Storage Prime or Epic Loot's table storage it is off.
    /// </summary>
    internal static class StoreNearbyTable
    {
        /// <summary>
        /// Lets Activator.CreateInstance reach a non-public constructor of the operation type.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _allKinds;
        private static ManualLogSource _log;

        /// <summary>
        /// Members of the deposit plugin, found by name once in Patch; null means a member was not
        /// found.
        /// </summary>
        private static PropertyInfo _settings;
        private static PropertyInfo _settingsEnabled;
        private static PropertyInfo _settingsDepositEnabled;
        private static PropertyInfo _settingsRange;
        private static PropertyInfo _busy;
        private static Type _operation;
        private static MethodInfo _eligible;
        private static MethodInfo _send;
        private static MethodInfo _refund;
        private static MethodInfo _decide;
        private static FieldInfo _source;
        private static FieldInfo _policy;
        private static FieldInfo _identities;
        private static FieldInfo _backpackIsOpen;
        /// <summary>
        /// Read access to the inventory screen's private current container.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        internal static void Bind(ModuleConfig config)
        {
            _enabled = config.Bind("General", "Store Nearby fills the enchanting table", true,
                "The Store Nearby button (Local Craft From Storage) also puts enchanting materials into " +
                "the Storage of nearby enchanting tables that already hold them, up to the room its Storage " +
                "level allows. From your inventory and your open backpack. The rest goes to chests.");
            _allKinds = config.Bind("General", "Store Nearby puts every enchanting material in the table", true,
                "Enchanting materials and shardstones go into the nearest enchanting table's Storage even " +
                "when it holds none of that kind yet, up to the room its Storage level allows. " +
                "Off: only kinds it already holds (as Store Nearby does with chests).");
        }

        internal static void Patch(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            var deposit = AccessTools.TypeByName("LocalCraftFromStoragePrime.DepositAction");
            var run = deposit == null ? null : AccessTools.Method(deposit, "Run", null, null);
            var plugin = AccessTools.TypeByName("LocalCraftFromStoragePrime.Plugin");
            var settings = AccessTools.TypeByName("LocalCraftFromStoragePrime.RuntimeSettings");
            var access = AccessTools.TypeByName("LocalCraftFromStoragePrime.ContainerAccessService");
            var policy = AccessTools.TypeByName("LocalCraftFromStoragePrime.DepositPolicy");
            _operation = AccessTools.TypeByName("LocalCraftFromStoragePrime.DepositOperation");
            _settings = plugin == null ? null : AccessTools.Property(plugin, "Settings");
            _settingsEnabled = settings == null ? null : AccessTools.Property(settings, "Enabled");
            _settingsDepositEnabled = settings == null ? null : AccessTools.Property(settings, "DepositEnabled");
            _settingsRange = settings == null ? null : AccessTools.Property(settings, "DepositRange");
            _busy = access == null ? null : AccessTools.Property(access, "Busy");
            _eligible = _operation == null ? null : AccessTools.Method(_operation, "Eligible", new[] { typeof(ItemDrop.ItemData) }, null);
            _source = _operation == null ? null : AccessTools.Field(_operation, "_source");
            _policy = _operation == null ? null : AccessTools.Field(_operation, "_policy");
            _identities = _operation == null ? null : AccessTools.Field(_operation, "_identities");
            _decide = policy == null ? null : AccessTools.Method(policy, "Decide", null, null);
            _send = AccessTools.Method(typeof(EpicLoot_UnityLib.EnchantingTableStash), "Send", null, null);
            _refund = AccessTools.Method(typeof(EpicLoot_UnityLib.EnchantingTableStash), "RefundUnapplied", null, null);
            // The backpack and keep-list members are not required here; _operation needs no check
            // of its own, because _eligible is null without it.
            if (run == null || _settings == null || _settingsEnabled == null || _settingsDepositEnabled == null ||
                _settingsRange == null || _busy == null || _eligible == null || _send == null || _refund == null)
            {
                log.LogInfo("Store Nearby into the enchanting table is off: Local Craft From Storage Prime or Epic Loot's table storage was not found.");
                return;
            }
            var backpack = AccessTools.TypeByName("AdventureBackpacks.Patches.InventoryGuiPatches");
            // Backpack support is on only when the backpack type and every keep-list member were
            // found. Otherwise OpenBackpack returns null and only the inventory is used.
            _backpackIsOpen = backpack == null || _source == null || _policy == null
                                                 || _identities == null || _decide == null
                ? null
                : AccessTools.Field(backpack, "BackpackIsOpen");
            harmony.Patch(run, prefix: new HarmonyMethod(typeof(StoreNearbyTable), nameof(BeforeStoreNearby)) { priority = 800 });
        }

        /// <summary>Before the deposit to the chests runs.</summary>
        private static void BeforeStoreNearby()
        {
            // Any exception from reflection or table code is logged here, and the prefix returns
            // normally, so Run still goes on to the chests.
            try
            {
                if (_enabled.Value)
                {
                    Deposit();
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("Store Nearby into the enchanting table failed: " + e.Message);
            }
        }

        private static void Deposit()
        {
            var player = Player.m_localPlayer;
            var gui = InventoryGui.instance;
            var settings = _settings.GetValue(null);
            // Follows the plugin's own switches and busy flag, read fresh on each run, so it
            // stores nothing when the plugin's deposit wouldn't run either.
            if (player == null || gui == null || settings == null || !InventoryGui.IsVisible()
                || player.IsDead() || player.IsTeleporting() || !(bool)_settingsEnabled.GetValue(settings)
                || !(bool)_settingsDepositEnabled.GetValue(settings) || (bool)_busy.GetValue(null))
            {
                return;
            }
            // A container other than an open backpack is shown: skip.
            var openBackpack = OpenBackpack(gui);
            // Any open container other than the backpack makes the whole run skip.
            if (CurrentContainer.Invoke(gui) != null && openBackpack == null)
            {
                return;
            }
            // The range comes back boxed and is compared squared to avoid a square root: a range
            // of 10 admits tables up to a squared distance of 100.
            var range = (float)_settingsRange.GetValue(settings);
            var origin = player.transform.position;
            var tables = new List<EpicLoot_UnityLib.EnchantingTable>();
            foreach (var table in UnityEngine.Object.FindObjectsByType<EpicLoot_UnityLib.EnchantingTable>(FindObjectsSortMode.None))
            {
                var stash = table.Stash;
                if (stash != null && stash.CanDeposit && stash.HasAccess()
                    && (table.transform.position - origin).sqrMagnitude <= range * range)
                {
                    tables.Add(table);
                }
            }
            if (tables.Count == 0)
            {
                return;
            }
            // Ascending squared distance gives the nearest table the first pick of every item.
            tables.Sort((a, b) =>
            {
                var da = (a.transform.position - origin).sqrMagnitude;
                var db = (b.transform.position - origin).sqrMagnitude;
                return da.CompareTo(db);
            });
            // Eligible items from the inventory, and from the backpack while it is open.
            var sources = new List<Entry>();
            // Inventory entries come before backpack entries, so each table is offered inventory
            // stacks first.
            AddEligible(sources, player, gui, player.GetInventory(), backpack: false);
            if (openBackpack != null)
            {
                AddEligible(sources, player, gui, openBackpack, backpack: true);
            }
            if (sources.Count == 0)
            {
                return;
            }
            // Sums the units requested from all tables, for the message below.
            var stored = 0;
            foreach (var table in tables)
            {
                var stash = table.Stash;
                // Running totals per prefab name for this table. With a room of 50 and stacks of
                // 30 and 40, the first stack gives 30 and the second min(40, 50 − 30) = 20.
                var requested = new Dictionary<string, int>();
                var wanted = 0;
                foreach (var entry in sources)
                {
                    var item = entry.Item;
                    if (item.m_stack <= 0 || !entry.From.ContainsItem(item))
                    {
                        continue; // taken already (an earlier table, or the same stack seen twice)
                    }
                    var name = EpicLoot_UnityLib.StashCatalog.GetPrefabName(item);
                    // Reads as name == null || (!_allKinds.Value && count <= 0), so with every
                    // kind allowed, only an unnamed item is passed over.
                    if (name == null || !_allKinds.Value && stash.GetCount(name) <= 0)
                    {
                        continue;
                    }
                    requested.TryGetValue(name, out var have);
                    // GetRoom is read again for each stack; subtracting what was already requested
                    // keeps the sum within the room before Send applies it.
                    var amount = Mathf.Min(item.m_stack, stash.GetRoom(name) - have);
                    if (amount <= 0)
                    {
                        continue;
                    }
                    // The units leave their inventory before Send; the callback hands
                    // RefundUnapplied both the request and what was applied, so the difference can
                    // be returned.
                    entry.From.RemoveItem(item, amount);
                    requested[name] = have + amount;
                    wanted += amount;
                }
                if (wanted == 0)
                {
                    continue;
                }
                // Reflective call on the table's stash; RefundUnapplied is static, so it is
                // invoked with a null target.
                _send.Invoke(stash, new object[]
                {
                    requested,
                    new Action<Dictionary<string, int>>(
                        applied => { _refund.Invoke(null, new object[] { requested, applied }); })
                });
                // Counts what was requested from this table, before the table reports what it
                // applied.
                stored += wanted;
            }
            if (stored > 0 && Localization.instance != null)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$mod_epicloot_storage_deposited", stored.ToString()));
            }
        }

        /// <summary>The backpack the inventory screen is switched to, if it is open and built.</summary>
        private static Inventory OpenBackpack(InventoryGui gui)
        {
            // The flag is a static field, read on each call.
            if (_backpackIsOpen == null || !(bool)_backpackIsOpen.GetValue(null))
            {
                return null;
            }
            var container = CurrentContainer.Invoke(gui);
            return container == null ? null : container.GetInventory();
        }

        /// <summary>
        /// Pairs each item with the inventory it came from, so the ContainsItem checks and removals
        /// go to the right one.
        /// </summary>
        private sealed class Entry
        {
            public Inventory From;
            public ItemDrop.ItemData Item;
        }

        /// <summary>Items Eligible accepts; in a backpack's top row, not equipped and no quest item, the keep list's verdict.</summary>
        private static void AddEligible(List<Entry> into, Player player, InventoryGui gui, Inventory from, bool backpack)
        {
            // A fresh operation for each source. For the backpack, its source field is pointed at
            // the backpack so that Eligible judges against it; _source is always set whenever a
            // backpack is open.
            var operation = Activator.CreateInstance(_operation, Any, null, new object[] { player, gui }, null);
            if (backpack)
            {
                _source.SetValue(operation, from);
            }
            foreach (var item in from.GetAllItems())
            {
                if (item?.m_shared == null || !EpicLoot_UnityLib.StashCatalog.IsStashable(item))
                {
                    continue;
                }
                var ok = (bool)_eligible.Invoke(operation, new object[] { item });
                // Only a backpack's top-row items that aren't equipped and aren't quest items get
                // a second chance, through the keep list.
                if (!ok && backpack && item.m_gridPos.y == 0 && !item.m_equipped && !item.m_shared.m_questItem)
                {
                    ok = KeepListAllows(operation, item);
                }
                if (ok)
                {
                    into.Add(new Entry { From = from, Item = item });
                }
            }
        }

        /// <summary>True when the deposit policy's decision for the item is its first move.</summary>
        private static bool KeepListAllows(object operation, ItemDrop.ItemData item)
        {
            // Reads the policy and the item-to-identity map held by the operation; an item missing
            // from the map is refused.
            var policy = _policy.GetValue(operation);
            var identities = _identities.GetValue(operation) as IDictionary;
            if (policy == null || identities == null || !identities.Contains(item))
            {
                return false;
            }
            // Decide is called with the item's identity, false and null; the result is read as a
            // tuple through its Item1 field, and the item counts only when that value converts to
            // 0.
            var decision = _decide.Invoke(policy, new object[] { identities[item], false, null });
            var move = decision?.GetType().GetField("Item1")?.GetValue(decision);
            return move != null && Convert.ToInt32(move) == 0;
        }
    }
}
