/*
 * Lets Epic Loot's enchanting table use items in player-built chests near the local player, by
 * registering an inventory provider whose callbacks list, count and remove items from those
 * chests. Chests are tracked in a static set, filled by a Container.Awake postfix plus a scan at
 * startup, then filtered once per frame by range, ownership and access. Harmony patches around
 * Sacrifice, Identify and their payment set static flags that decide which kinds of chest items
 * the provider lists. They also replace the table's single double-output roll with one roll per
 * sacrificed item. Awake must bind settings, patch and register in that order, and Start adds the
 * store-nearby patch afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using EpicLoot;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootStorageMaterials
{
    /// <summary>
    /// Epic Loot and the core library must load before this plugin, because their types are used
    /// directly and Epic Loot's API is looked up by reflection in Awake.
    /// </summary>
    [BepInDependency(EpicLootGuid)]
    [BepInDependency(AssemblyUtils.PluginGuid)]
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// MigrateConfig builds the older config file name from this value.
        /// </summary>
        public const string Guid = "fentetor.valheim.epiclootstoragematerials";
        public const string Name = "Fentetor's Epic Loot Storage Materials";
        public const string Version = "1.6.1";

        const string EpicLootGuid = "randyknapp.mods.epicloot";
        /// <summary>
        /// Key for the inventory provider: Awake unregisters any provider under it before
        /// registering, and OnDestroy removes it again.
        /// </summary>
        const string ProviderId = "welravan.nearbychests";

        /// <summary>
        /// Each of these is read through .Value at the moment it is needed, by the provider
        /// callbacks and patches, not cached.
        /// </summary>
        static ConfigEntry<bool> _enabled, _trophies, _shardstones, _gear, _unidentified, _perItemDouble;
        static ManualLogSource _log;
        static ConfigEntry<float> _range;
        /// <summary>
        /// Found by reflection. IsUsable calls _checkAccess for every candidate chest; _unregister
        /// stays null if Epic Loot has no such method.
        /// </summary>
        static MethodInfo _checkAccess, _unregister;
        /// <summary>
        /// True only when Awake got past the API check, so Start adds the store-nearby patch only
        /// when the rest of the plugin is active.
        /// </summary>
        bool _hookStoreNearby;

        void MigrateConfig()
        {
            // The file name is the Guid with its "fentetor.valheim." prefix replaced by
            // "welravan.valheim.".
            var old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // Copies at most once: nothing happens if the current file already exists or the older
            // one is absent, so an existing config is never overwritten.
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(old)) return;
            File.Copy(old, Config.ConfigFilePath);
            // Reloading makes the values bound afterwards in Awake read the copied file.
            Config.Reload();
        }

        void Awake()
        {
            // Must come before the Bind calls below, or they would create defaults instead of
            // reading the migrated file.
            MigrateConfig();

            _enabled = Config.Bind("General", "Enabled", true, "The enchanting table also uses materials from nearby chests (for enchanting, upgrading, sacrificing, ...).");
            _range = Config.Bind("General", "Range (m)", 50f, new ConfigDescription("Chests up to this many meters from you are used.", new AcceptableValueRange<float>(5f, 100f)));
            _trophies = Config.Bind("General", "Chest trophies in Sacrifice", true, "The Sacrifice tab also lists trophies from nearby chests. Same as the \"Include trophies\" checkbox in that tab.");
            _shardstones = Config.Bind("General", "Chest shardstones in Sacrifice", false, "The Sacrifice tab also lists shardstones from nearby chests and from the enchanting table's own Storage (they turn into shards). Off by default, so \"Select All\" cannot sacrifice your stored shardstones by accident; shardstones in your inventory are always listed (and Epic Loot's \"Table Storage\" category always shows the Storage). Same as the \"Include shardstones\" checkbox in that tab.");
            _gear = Config.Bind("General", "Chest gear in Sacrifice", false, "The Sacrifice tab also lists weapons, armour, shields and tools from nearby chests that can be sacrificed (Epic Loot decides which: its magic items), for bulk sacrificing. Off by default: with it on, \"Select All\" also selects every such item in the chests in range. Same as the \"Include gear\" checkbox in that tab.");
            _unidentified = Config.Bind("General", "Chest unidentified items in Identify", true, "The Identify mode of the Sacrifice tab also lists unidentified items from nearby chests. Identifying one takes it from its chest; what it turns into goes to your inventory.");
            _perItemDouble = Config.Bind("Sacrifice", "Roll double output per item", true, "The table's chance of double output is rolled for each sacrificed item, instead of once for the whole batch (all doubled or nothing). Same average, no all-or-nothing gamble.");
            StoreNearbyTable.Bind(Config);
            DepositFromChests.Bind(Config);
            SacrificeRarityButtons.Bind(Config);
            if (FirstTime("star defaults")) SacrificeRarityButtons.StarDefaults();
            ShardDowngrade.Bind(Config);
            BossSummons.Bind(Config);
            SacrificeWishbone.Bind(Config);

            _log = Logger;

            // If either reflective lookup fails, Awake stops here. Settings stay bound, but
            // nothing is patched or registered.
            _checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
            var api = AccessTools.TypeByName("EpicLoot.API");
            var register = api == null ? null : AccessTools.Method(api, "RegisterInventoryProvider");
            if (register == null || _checkAccess == null)
            {
                Logger.LogError("Disabled, Epic Loot's inventory provider API or Container.CheckAccess was not found.");
                return;
            }

            var harmony = ModuleHarmony;
            harmony.PatchAll(typeof(ContainerRegistry));
            // Chests that woke before the Awake patch existed are picked up by this scene scan.
            // The HashSet drops any that the patch also adds.
            foreach (var c in FindObjectsByType<Container>(FindObjectsSortMode.None)) Containers.Add(c);
            harmony.PatchAll(typeof(SacrificePatch));
            harmony.PatchAll(typeof(IdentifyCheckPatch));
            harmony.PatchAll(typeof(FeatureValuePatch));
            // PatchPayment sets _payThen, which decides whether the per-item double is given in
            // SacrificePatch.Postfix or in the wrapped PayThen callback.
            PatchPayment(harmony);
            harmony.PatchAll(typeof(ChestToggleUi));
            harmony.PatchAll(typeof(SacrificeListPatch));
            PatchIdentify(harmony);
            _hookStoreNearby = true;
            DepositFromChests.Patch(harmony, Logger);
            SacrificeRarityButtons.Patch(harmony, Logger);
            ShardDowngrade.Patch(harmony, Logger);
            BossSummons.Patch(harmony, Logger);
            SacrificeWishbone.Patch(harmony, Logger);

            // Removing any provider already under ProviderId before registering makes a second
            // registration with the same id replace the first.
            _unregister = AccessTools.Method(api, "UnregisterInventoryProvider");
            _unregister?.Invoke(null, new object[] { ProviderId });
            // Callbacks in the order the API takes them: the listed chest items, a count by item
            // name, a removal by name, and a removal of one exact item instance. The API's bool
            // result is only logged.
            var added = (bool)register.Invoke(null,
                new object[] { ProviderId, (System.Func<List<ItemDrop.ItemData>>)ChestItems, (System.Func<string, int>)CountItem, (System.Func<string, int, int>)RemoveItem, (System.Func<ItemDrop.ItemData, int, int>)RemoveExactItem });
            Logger.LogInfo(added ? "Epic Loot can now use materials from nearby chests." : "Epic Loot refused the inventory provider.");
        }

        void Start()
        {
            // StoreNearbyTable is patched here, after Awake, and only when Awake finished its
            // setup.
            if (_hookStoreNearby) StoreNearbyTable.Patch(ModuleHarmony, Logger);
        }

        void OnDestroy()
        {
            // A failure to unregister is logged as a warning instead of escaping OnDestroy.
            try { _unregister?.Invoke(null, new object[] { ProviderId }); }
            catch (System.Exception e) { Logger.LogWarning("Could not remove the nearby chests from Epic Loot: " + e.Message); }
        }

        /// <summary>
        /// Every Container seen since startup. Destroyed ones compare equal to null in Unity and
        /// are pruned in CollectChests.
        /// </summary>
        static readonly HashSet<Container> Containers = new HashSet<Container>();
        static readonly List<Container> FrameChests = new List<Container>();
        /// <summary>
        /// Starts at -1 so the first call in any frame fills the cache.
        /// </summary>
        static int _frameChestsFrame = -1;

        /// <summary>
        /// Chests in range that the local player can use; collected once per frame.
        /// </summary>
        static List<Container> UsableChests()
        {
            // Calls in the same frame get the same list instance, so a caller that changed it
            // would change the result for every later caller in that frame.
            if (_frameChestsFrame == Time.frameCount) return FrameChests;
            _frameChestsFrame = Time.frameCount;
            FrameChests.Clear();
            var player = Player.m_localPlayer;
            // With the feature off or no local player, the empty list is still cached for this
            // frame.
            if (!_enabled.Value || player == null) return FrameChests;
            CollectChests(FrameChests, player);
            return FrameChests;
        }

        /// <summary>
        /// The same chests, for a different player.
        /// </summary>
        internal static List<Container> ChestsNear(Player player)
        {
            var list = new List<Container>();
            CollectChests(list, player);
            return list;
        }

        /// <summary>
        /// Compares squared distances to avoid square roots. With range 50, maxSq is 2500; a chest
        /// offset by (30, 0, 40) has sqrMagnitude 2500, which is not greater, so it is included.
        /// </summary>
        static void CollectChests(List<Container> into, Player player)
        {
            var origin = player.transform.position;
            var maxSq = _range.Value * _range.Value;
            Containers.RemoveWhere(c => c == null);
            foreach (var c in Containers)
            {
                if ((c.transform.position - origin).sqrMagnitude > maxSq || !IsUsable(c, player)) continue;
                into.Add(c);
            }
            // nearest chests first.
            into.Sort((a, b) => (a.transform.position - origin).sqrMagnitude.CompareTo((b.transform.position - origin).sqrMagnitude));
        }

        /// <summary>
        /// A chest qualifies only if it is active, has an inventory, and belongs to a piece placed
        /// by a player. It must not be on a wagon or ship, must be owned by this client's network
        /// view and not in use, and CheckAccess must pass for the player's id.
        /// </summary>
        static bool IsUsable(Container chest, Player player)
        {
            if (!chest.isActiveAndEnabled || chest.GetInventory() == null) return false;
            var piece = chest.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) return false;
            if (chest.m_wagon != null || chest.GetComponentInParent<Ship>() != null) return false;
            if (!chest.IsOwner() || chest.IsInUse()) return false;
            return (bool)_checkAccess.Invoke(chest, new object[] { player.GetPlayerID() });
        }

        /// <summary>
        /// Sums the count across all usable chests; with no chests in range it returns 0.
        /// </summary>
        static int CountItem(string name)
        {
            var count = 0;
            foreach (var chest in UsableChests()) count += chest.GetInventory().CountItems(name);
            return count;
        }

        /// <summary>
        /// Runs before Sacrifice or Identify to repair selected rows whose item objects no longer
        /// match what is in the inventories. A row whose item another row already holds is
        /// deselected. A row whose item is still in the player inventory, the table stash or a
        /// chest is kept. The rest are rematched to an equal item in a chest, or deselected. Errors
        /// are only logged.
        /// </summary>
        static void CheckSelection(SacrificeUI ui, string what)
        {
            try
            {
                var list = ui?.AvailableItems;
                var player = Player.m_localPlayer;
                if (list == null || player == null) return;
                var stash = StashField?.GetValue(null) as EnchantingTableStash;
                var chests = UsableChests();
                var claimed = new HashSet<ItemDrop.ItemData>();
                var later = new List<KeyValuePair<MultiSelectItemListElement, InventoryItemListElement>>();
                var rows = 0;
                var duplicates = 0;
                var fixedByContent = 0;
                var stale = 0;
                list.ForeachVisibleElement((_, element) =>
                {
                    // Skips rows that are not selected or are not inventory rows with an item.
                    if (element.GetSelectedQuantity() <= 0 || !(element.GetListElement() is InventoryItemListElement entry) || entry.Item == null) return;
                    rows++;
                    if (claimed.Contains(entry.Item))
                    {
                        element.Deselect(true);
                        duplicates++;
                    }
                    else if (player.GetInventory().ContainsItem(entry.Item) || (stash != null && stash.TryGetSnapshotPrefab(entry.Item, out _)) || chests.Any(c => c.GetInventory().ContainsItem(entry.Item)))
                        claimed.Add(entry.Item);
                    else
                        later.Add(new KeyValuePair<MultiSelectItemListElement, InventoryItemListElement>(element, entry));
                });
                // Rematching waits until every row is seen, so a stale row cannot take an item
                // that a still-valid later row holds.
                foreach (var pair in later)
                {
                    var old = pair.Value.Item;
                    // Takes the first unclaimed match in nearest-first chest order and hands it to
                    // the row in place of the old item.
                    var found = chests.SelectMany(c => c.GetInventory().GetAllItems()).FirstOrDefault(i => !claimed.Contains(i) && Same(i, old));
                    if (found != null)
                    {
                        pair.Value.Item = found;
                        claimed.Add(found);
                        fixedByContent++;
                    }
                    else
                    {
                        pair.Key.Deselect(true);
                        stale++;
                    }
                }
                // When nothing changed, the toggle is not refreshed and nothing is logged.
                if (duplicates + fixedByContent + stale == 0) return;
                list.RefreshSelectAllToggle();
                // Diagnostic: the largest number of tracked containers that share one ZDO uid. Max
                // over an empty group gives null, which becomes 0.
                var objectsInOneChest = Containers.Where(c => c != null).Select(c => c.GetComponent<ZNetView>()).Where(v => v != null && v.GetZDO() != null).GroupBy(v => v.GetZDO().m_uid).Max(g => (int?)g.Count()) ?? 0;
                _log?.LogWarning(what + ": " + rows + " selected; " + duplicates + " listed twice (one kept), " + fixedByContent + " found again in a chest, " + stale + " no longer there (left out). Chests in range " + chests.Count + ", most objects for one chest " + objectsInOneChest + ".");
            }
            catch (System.Exception e) { _log?.LogWarning("Could not check the " + what.ToLowerInvariant() + " selection: " + e.Message); }
        }

        static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a?.m_shared == null || b?.m_shared == null || a.m_shared.m_name != b.m_shared.m_name || a.m_quality != b.m_quality || a.m_variant != b.m_variant || a.m_stack < b.m_stack) return false;
            var left = a.m_customData;
            var right = b.m_customData;
            // A null dictionary counts as empty, so null and an empty dictionary match.
            if ((left?.Count ?? 0) != (right?.Count ?? 0)) return false;
            // Counts are equal here, so if either dictionary is null both are empty.
            if (left == null || right == null) return true;
            foreach (var pair in left) if (!right.TryGetValue(pair.Key, out var value) || value != pair.Value) return false;
            return true;
        }

        /// <summary>
        /// Items and amounts taken by RemoveExactItem during the current sacrifice, filled by
        /// Removed and read by SacrificePatch.Postfix.
        /// </summary>
        static readonly List<System.Tuple<ItemDrop.ItemData, int>> Sacrificed = new List<System.Tuple<ItemDrop.ItemData, int>>();
        /// <summary>
        /// ThreadStatic, so only code on the thread that set it sees it as true.
        /// </summary>
        [System.ThreadStatic] static bool _sacrificing;
        /// <summary>
        /// The table's sacrifice double chance as a fraction, saved in SacrificePatch.Prefix.
        /// </summary>
        static float _doubleChance;
        static bool _payThen;
        // Set when PayThen took over the current sacrifice or identification.
        static bool _handedToPay;
        // Set while SacrificeUI.SacrificeItems runs or its payment is pending.
        static bool _takingSacrifice;
        // Set while IdentifyItems runs or its payment is pending.
        static bool _identifyPaying;
        /// <summary>
        /// True while Epic Loot builds the Sacrifice list, so ChestItems may include shardstones
        /// and gear.
        /// </summary>
        static bool _buildingSacrificeList;
        /// <summary>
        /// True while the identify list or roll methods run, so ChestItems may include unidentified
        /// items.
        /// </summary>
        static bool _identifying;

        /// <summary>
        /// Looked up by reflection. If it or GiveMethod is missing, the per-item double is skipped
        /// entirely.
        /// </summary>
        static readonly MethodInfo ProductsMethod = AccessTools.Method(AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController"), "GetSacrificeProducts",
            new[] { typeof(List<System.Tuple<ItemDrop.ItemData, int>>) });
        static readonly MethodInfo GiveMethod = AccessTools.Method(typeof(EnchantingTableUIPanelBase), "GiveItemsToPlayer");
        static readonly MethodInfo RefreshSacrifice = AccessTools.Method(typeof(SacrificeUI), "RefreshAvailableItems");
        static readonly FieldInfo StashField = AccessTools.Field(typeof(InventoryManagement), "ActiveStash");
        /// <summary>
        /// Read by ExactItems to see which exact items a payment takes.
        /// </summary>
        static readonly FieldInfo PaymentLines = AccessTools.Field(typeof(InventoryManagement.Payment), "Lines");

        [HarmonyPatch(typeof(Container), "Awake")]
        static class ContainerRegistry
        {
            static void Postfix(Container __instance) { Containers.Add(__instance); }
        }

        [HarmonyPatch(typeof(SacrificeUI), nameof(SacrificeUI.SacrificeItems))]
        static class SacrificePatch
        {
            static void Prefix(SacrificeUI __instance)
            {
                CheckSelection(__instance, "Sacrifice");
                Sacrificed.Clear();
                _handedToPay = false;
                // The flag stays set after the method returns when PayThen takes over; the wrapped
                // callback clears it.
                _takingSacrifice = true; // while the ui's own event is on the stack
                // The per-item double only runs when the setting is on and both reflected methods
                // were found; the flags above are set either way.
                if (!_perItemDouble.Value || ProductsMethod == null || GiveMethod == null) return;
                var table = EnchantingTableUI.instance?.SourceTable;
                if (table == null) return;
                // Read before _sacrificing is set, so FeatureValuePatch does not turn this read
                // into NaN. For example, a value of 25 gives a chance of 0.25.
                var current = table.GetFeatureCurrentValue(EnchantingFeature.Sacrifice).Item1;
                _doubleChance = float.IsNaN(current) ? 0f : current / 100f;
                _sacrificing = true;
            }

            static void Postfix(SacrificeUI __instance)
            {
                // If PayThen took over, _takingSacrifice stays set until the payment's callback
                // clears it.
                if (!_handedToPay) _takingSacrifice = false;
                _handedToPay = false;
                if (!_sacrificing) return;
                _sacrificing = false;
                // With PayThen patched, the doubles are given in its onPaid wrapper instead, after
                // the payment has gone through.
                if (_payThen) return;
                // without the PayThen patch the double is rolled here, once per sacrificed item.
                var products = new List<System.Tuple<ItemDrop.ItemData, int>>();
                foreach (var item in Sacrificed)
                {
                    var extras = 0;
                    // One independent roll per unit. For example, 4 of an item at 0.25 chance
                    // gives 1 extra on average, anywhere from 0 to 4.
                    for (var i = 0; i < item.Item2; i++) if (UnityEngine.Random.value < _doubleChance) extras++;
                    if (extras > 0) products.Add(System.Tuple.Create(item.Item1, extras));
                }
                if (products.Count == 0) return;
                // Epic Loot turns the extra sacrificed amounts into their products, which are then
                // given to the player.
                var side = ProductsMethod.Invoke(null, new object[] { products });
                EnchantingTableUI.instance?.PlayEnchantBonusSFX();
                if (__instance.BonusPanel != null) __instance.BonusPanel.Show();
                GiveMethod.Invoke(null, new[] { side });
                RefreshSacrifice?.Invoke(__instance, null);
            }

            static System.Exception Finalizer(System.Exception __exception)
            {
                // Always cleared, so a later read of the feature value is not NaN. The two payment
                // flags are dropped only when the method threw.
                _sacrificing = false;
                if (__exception != null) _takingSacrifice = _handedToPay = false;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(SacrificeUI), nameof(SacrificeUI.IdentifyItems))]
        static class IdentifyCheckPatch
        {
            static void Prefix(SacrificeUI __instance) { CheckSelection(__instance, "Identify"); }
        }

        // While sacrificing, the table's own double chance reads as none, so only the per-item roll applies.
        [HarmonyPatch(typeof(EnchantingTable), nameof(EnchantingTable.GetFeatureCurrentValue))]
        static class FeatureValuePatch
        {
            static void Postfix(EnchantingFeature feature, ref System.Tuple<float, float> __result)
            {
                if (_sacrificing && feature == EnchantingFeature.Sacrifice) __result = System.Tuple.Create(float.NaN, float.NaN);
            }
        }

        [HarmonyPatch(typeof(SacrificeUI), "OnEnable")]
        static class ChestToggleUi
        {
            static void Postfix(SacrificeUI __instance)
            {
                try
                {
                    var selectAll = __instance.AvailableItems?.SelectAllToggle;
                    if (selectAll == null) return;
                    // Rows 1 to 3 stack the three checkboxes above Select All.
                    AddToggle(__instance, selectAll, "IncludeChestsToggle", "Include trophies", 1, _trophies);
                    AddToggle(__instance, selectAll, "IncludeShardstonesToggle", "Include shardstones", 2, _shardstones);
                    AddToggle(__instance, selectAll, "IncludeGearToggle", "Include gear", 3, _gear);
                }
                catch (System.Exception e) { _log?.LogWarning("Could not add the Sacrifice tab checkboxes: " + e.Message); }
            }

            /// <summary>
            /// Reuses a checkbox already made by an earlier OnEnable and only rebinds it. Otherwise
            /// it clones Select All, renames it, moves it up by row times the row height plus 4,
            /// for example 2 × (30 + 4) = 68 for a 30-high toggle, and relabels every text in it.
            /// </summary>
            static void AddToggle(SacrificeUI ui, Toggle selectAll, string name, string label, int row, ConfigEntry<bool> setting)
            {
                var parent = selectAll.transform.parent;
                var existing = parent.Find(name);
                if (existing != null)
                {
                    Bind(ui, existing.GetComponent<Toggle>(), setting);
                    return;
                }
                var copy = Object.Instantiate(selectAll.gameObject, parent, false);
                copy.name = name;
                var rect = (RectTransform)copy.transform;
                var original = (RectTransform)selectAll.transform;
                rect.anchoredPosition = original.anchoredPosition + new Vector2(0f, row * (original.rect.height + 4f));
                foreach (var text in copy.GetComponentsInChildren<Text>(true)) text.text = label;
                foreach (var text in copy.GetComponentsInChildren<TMP_Text>(true)) text.text = label;
                Bind(ui, copy.GetComponent<Toggle>(), setting);
            }

            static void Bind(SacrificeUI ui, Toggle toggle, ConfigEntry<bool> setting)
            {
                if (toggle == null) return;
                // A new event drops listeners cloned from Select All and any listener from an
                // earlier Bind, so a click runs only the listener below.
                toggle.onValueChanged = new Toggle.ToggleEvent();
                // Set without notify so that showing the setting does not write it back or refresh
                // the list.
                toggle.SetIsOnWithoutNotify(setting.Value);
                toggle.interactable = true;
                toggle.onValueChanged.AddListener(on =>
                {
                    // Writes the setting, then rebuilds the list so the change shows at once.
                    setting.Value = on;
                    RefreshSacrifice?.Invoke(ui, null);
                });
            }
        }

        [HarmonyPatch]
        static class SacrificeListPatch
        {
            /// <summary>
            /// Set while AddStorageShardstones calls the same method again, so the nested run's
            /// Postfix does not recurse or filter twice.
            /// </summary>
            [System.ThreadStatic] static bool _addingStorage;

            static MethodBase TargetMethod()
            {
                return AccessTools.Method(AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController"), "GetSacrificeItems");
            }

            /// <summary>
            /// Lets ChestItems list chest shardstones and gear while the list is built; the
            /// Finalizer clears it even on error.
            /// </summary>
            static void Prefix() { _buildingSacrificeList = true; }

            /// <summary>
            /// __0 is the category argument, compared by its name. Shardstones from the table's
            /// storage are added only for the All and Shardstones categories.
            /// </summary>
            static void Postfix(List<InventoryItemListElement> __result, object __0, MethodBase __originalMethod)
            {
                if (__result == null) return;
                var category = __0?.ToString();
                if (_shardstones.Value && !_addingStorage && (category == "All" || category == "Shardstones"))
                    AddStorageShardstones(__result, __originalMethod, __0.GetType());
                if (!SacrificeRarityButtons.IncludeSetPieces)
                    __result.RemoveAll(e => e?.Item != null && e.Item.IsMagic(out var magic) && !string.IsNullOrEmpty(magic.SetID));
                if (SacrificeRarityButtons.LeavesOutAny)
                    __result.RemoveAll(e => e?.Item != null && e.Item.IsMagic(out var magic) && HasLeftOutStars(magic));
                // Skipped in the nested storage call, so it runs once, on the outer list.
                if (!_addingStorage) SacrificeWishbone.KeepOne(__result, UsableChests());
            }

            /// <summary>
            /// Effects without a known definition do not count.
            /// </summary>
            static bool HasLeftOutStars(MagicItem magic)
            {
                if (magic?.Effects == null) return false;
                foreach (var effect in magic.Effects)
                    if (effect != null && MagicItemEffectDefinitions.AllDefinitions.TryGetValue(effect.EffectType, out var definition) && SacrificeRarityButtons.LeavesOut(MagicEffectRarity.GetTier(definition)))
                        return true;
                return false;
            }

            static void AddStorageShardstones(List<InventoryItemListElement> into, MethodBase method, System.Type categoryType)
            {
                try
                {
                    _addingStorage = true;
                    // Calls the patched method again for the TableStorage category. Enum.Parse
                    // throws if that name is missing, which the catch logs.
                    if (!(method.Invoke(null, new[] { System.Enum.Parse(categoryType, "TableStorage") }) is List<InventoryItemListElement> storage)) return;
                    foreach (var element in storage)
                        if (element?.Item != null && API.IsShardStone(element.Item) && !into.Any(e => e?.Item == element.Item))
                            into.Add(element);
                }
                catch (System.Exception ex) { _log?.LogWarning("Could not add the table's shardstones to the Sacrifice list: " + ex.Message); }
                finally { _addingStorage = false; }
            }

            static System.Exception Finalizer(System.Exception __exception)
            {
                _buildingSacrificeList = false;
                return __exception;
            }
        }

        /// <summary>
        /// Harmony postfix on InventoryManagement.RemoveExactItem; item must keep the parameter
        /// name of the patched method. It records only positive removals made during a sacrifice.
        /// </summary>
        static void Removed(ItemDrop.ItemData item, int __result)
        {
            if (_sacrificing && item != null && __result > 0) Sacrificed.Add(System.Tuple.Create(item, __result));
        }

        // Records what RemoveExactItem takes during a sacrifice, and wraps the callbacks of PayThen.
        static void PatchPayment(Harmony harmony)
        {
            var remove = AccessTools.Method(typeof(InventoryManagement), "RemoveExactItem");
            if (remove != null) harmony.Patch(remove, postfix: new HarmonyMethod(typeof(Plugin), nameof(Removed)));
            var pay = AccessTools.Method(typeof(EnchantingTableUIPanelBase), "PayThen");
            if (pay != null)
            {
                harmony.Patch(pay, prefix: new HarmonyMethod(typeof(Plugin), nameof(PayThenPrefix)));
                // _payThen is set only when PayThen exists, so without it the sacrifice postfix
                // gives the doubles.
                _payThen = true;
            }
            // bracketing IdentifyItems marks the payment it makes.
            var identify = AccessTools.Method(typeof(SacrificeUI), nameof(SacrificeUI.IdentifyItems));
            // Patched only when PayThen exists, because the flag it sets is only cleared by the
            // wrapped PayThen callbacks or by the finalizer.
            if (identify != null && pay != null)
            {
                harmony.Patch(identify,
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(IdentifyPayStart)),
                    finalizer: new HarmonyMethod(typeof(Plugin), nameof(IdentifyPayEnd)));
            }
            // Warns only when both methods are missing.
            if (remove == null && pay == null) _log?.LogWarning("Epic Loot's sacrifice payment was not found: no per-item double, chest items may not be taken.");
        }

        static void IdentifyPayStart()
        {
            _handedToPay = false; // a handover left over from an aborted payment must not cover this one
            _identifyPaying = true;
        }

        static System.Exception IdentifyPayEnd(System.Exception __exception)
        {
            // With no handover, or on an exception, the identify payment is over, so the flag is
            // cleared here.
            if (__exception != null || !_handedToPay) _identifyPaying = false; // a payment still in flight when IdentifyItems unwinds keeps the flag until its callbacks run
            _handedToPay = false;
            return __exception;
        }

        /// <summary>
        /// Only payments started by Sacrifice or Identify are touched. Everything needed later is
        /// copied into locals, because the callbacks may run after the flags and _doubleChance
        /// change. _handedToPay tells the surrounding finalizers to leave the flags set.
        /// </summary>
        static void PayThenPrefix(object __instance, InventoryManagement.Payment payment, ref System.Action<InventoryManagement.Receipt> onPaid, ref System.Action onFailed)
        {
            var sacrifice = _takingSacrifice; // the ui's own sacrifice button
            var identify = _identifyPaying; // Epic Loot identifying the selection
            if (!sacrifice && !identify) return;
            _handedToPay = true;
            // Exact items are only gathered when the per-item double is active for this sacrifice.
            var items = sacrifice && _sacrificing ? ExactItems(payment) : null;
            var chance = _doubleChance;
            var panel = __instance as SacrificeUI;
            var paid = onPaid;
            var failed = onFailed;
            // the flags are cleared when the payment ends, paid or failed
            void Clear()
            {
                // Clears only the flags this payment captured, so one finished payment does not
                // end another flow.
                if (sacrifice) _takingSacrifice = false;
                if (identify) _identifyPaying = false;
            }
            onPaid = receipt =>
            {
                try
                {
                    paid?.Invoke(receipt);
                    // The doubles come after the original callback, so they are only given once
                    // the payment has gone through.
                    if (items != null && items.Count > 0) GiveDoubles(panel, items, chance);
                }
                finally { Clear(); }
            };
            onFailed = () =>
            {
                try { failed?.Invoke(); }
                finally { Clear(); }
            };
        }

        static List<System.Tuple<ItemDrop.ItemData, int>> ExactItems(InventoryManagement.Payment payment)
        {
            var items = new List<System.Tuple<ItemDrop.ItemData, int>>();
            // A null payment, or a Lines field that is missing or not enumerable, yields an empty
            // list.
            if (!(payment != null && PaymentLines?.GetValue(payment) is IEnumerable lines)) return items;
            foreach (var line in lines)
            {
                var traverse = Traverse.Create(line);
                var exact = traverse.Field("Exact").GetValue<ItemDrop.ItemData>();
                var amount = traverse.Field("Amount").GetValue<int>();
                // Lines without an exact item or with no positive amount are skipped.
                if (exact != null && amount > 0) items.Add(System.Tuple.Create(exact, amount));
            }
            return items;
        }
        // Rolls the double chance once per sacrificed item and gives the extra products.
        static void GiveDoubles(SacrificeUI panel, List<System.Tuple<ItemDrop.ItemData, int>> items, float chance)
        {
            // A chance of 0 or below, as when the table value read as NaN, gives nothing.
            if (ProductsMethod == null || GiveMethod == null || chance <= 0f) return;
            var products = new List<System.Tuple<ItemDrop.ItemData, int>>();
            foreach (var item in items)
            {
                var extras = 0;
                for (var i = 0; i < item.Item2; i++) if (UnityEngine.Random.value < chance) extras++;
                if (extras > 0) products.Add(System.Tuple.Create(item.Item1, extras));
            }
            if (products.Count == 0) return;
            var side = ProductsMethod.Invoke(null, new object[] { products });
            EnchantingTableUI.instance?.PlayEnchantBonusSFX();
            if (panel != null && panel.BonusPanel != null) panel.BonusPanel.Show();
            GiveMethod.Invoke(null, new[] { side });
            if (panel != null) RefreshSacrifice?.Invoke(panel, null);
        }

        static void PatchIdentify(Harmony harmony)
        {
            var controller = AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController");
            var patched = 0;
            foreach (var name in new[] { "GetUnidentifiedItems", "LootRollSelectedItems" })
            {
                var method = controller == null ? null : AccessTools.Method(controller, name);
                if (method == null) continue;
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(IdentifyStart)),
                    finalizer: new HarmonyMethod(typeof(Plugin), nameof(IdentifyEnd)));
                patched++;
            }
            // Warns when no identify method was patched, or when only one was and
            // SacrificeUI.IdentifyItems is not found either.
            if (patched == 0 || (patched < 2 && AccessTools.Method(typeof(SacrificeUI), nameof(SacrificeUI.IdentifyItems)) == null)) _log?.LogWarning("Epic Loot's identify methods were not found: the Identify list shows no chest items.");
        }

        static void IdentifyStart() { _identifying = true; }

        static System.Exception IdentifyEnd(System.Exception __exception)
        {
            _identifying = false;
            return __exception;
        }

        /// <summary>
        /// The provider's list callback. Trophies are listed in every flow while their setting is
        /// on. Shardstones and gear are listed only while the Sacrifice list is built or paid for,
        /// and unidentified items only while identifying. When none apply, no chest is read.
        /// </summary>
        static List<ItemDrop.ItemData> ChestItems()
        {
            var items = new List<ItemDrop.ItemData>();
            var shardstones = _shardstones.Value && (_buildingSacrificeList || _takingSacrifice);
            var gear = _gear.Value && (_buildingSacrificeList || _takingSacrifice);
            var unidentified = _unidentified.Value && (_identifying || _identifyPaying);
            if (!_trophies.Value && !shardstones && !gear && !unidentified) return items;
            foreach (var chest in UsableChests())
                foreach (var item in chest.GetInventory().GetAllItems())
                {
                    if (item?.m_shared == null) continue;
                    // The else-if chain adds each item at most once, under the first category it
                    // matches.
                    if (_trophies.Value && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) items.Add(item);
                    else if (shardstones && API.IsShardStone(item)) items.Add(item);
                    else if (unidentified && item.IsUnidentified()) items.Add(item);
                    else if (gear && IsGear(item)) items.Add(item);
                }
            return items;
        }

        // Equippable gear types: weapons, armour, shields, tools, torches, utility items and trinkets.
        internal static bool IsGear(ItemDrop.ItemData item)
        {
            // Any type not listed, such as Trophy, falls to false.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        // per-item variant of RemoveItem.
        static int RemoveExactItem(ItemDrop.ItemData item, int amount)
        {
            // Touches only the first chest that holds this exact item. For a stack of 5, asking
            // for 3 leaves 2 and returns 3; asking for 8 removes the item and returns 5.
            if (item == null || amount <= 0) return 0;
            foreach (var chest in UsableChests())
            {
                var inventory = chest.GetInventory();
                if (!inventory.ContainsItem(item)) continue;
                var before = item.m_stack;
                inventory.RemoveItem(item, Mathf.Min(amount, before));
                // If the item left the inventory its whole former stack counts as removed;
                // otherwise the drop in its stack counts.
                return before - (inventory.ContainsItem(item) ? item.m_stack : 0);
            }
            return 0;
        }

        /// <summary>
        /// Takes from chests nearest first until the amount is met, counting what each chest
        /// actually lost. For example, for 10 with chests holding 4 and 20, it takes 4 and then 6
        /// and returns 10. It returns less when the chests hold too little.
        /// </summary>
        static int RemoveItem(string name, int amount)
        {
            var removed = 0;
            foreach (var chest in UsableChests())
            {
                if (removed >= amount) break;
                var inventory = chest.GetInventory();
                var count = inventory.CountItems(name);
                if (count > 0)
                {
                    inventory.RemoveItem(name, Mathf.Min(count, amount - removed), -1, true);
                    removed += count - inventory.CountItems(name);
                }
            }
            return removed;
        }
    }
}
