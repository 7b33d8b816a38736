using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using EpicLoot;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static ItemDrop;

namespace EpicLootStorageMaterials {
  /// Epic Loot consumes enchanting materials from the enchanting table's own inventory. This module
  /// registers an additional inventory provider through Epic Loot's API
  /// (EpicLoot.API.RegisterInventoryProvider): nearby chests become usable material storage.
  /// Chests that are inactive, not placed by a player, belong to ships or carts, are not owned
  /// locally, are in use, or deny access to the player, are skipped.
  /// The Sacrifice tab also lists trophies from nearby chests, and with their settings shardstones
  /// and gear from nearby chests; the Identify mode also lists unidentified items from chests.
  /// With the "Roll double output per item" setting, the table's double-output chance is rolled
  /// for each sacrificed item rather than once per batch.
  public class Plugin : FentetorModule {
    public const string Guid = "fentetor.valheim.epiclootstoragematerials";
    public const string Name = "Fentetor's Epic Loot Storage Materials";
    public const string Version = "1.5.0";

    private const string EpicLootGuid = "randyknapp.mods.epicloot";
    private const string ProviderId = "welravan.nearbychests";

    /// <summary>Loaded chests, kept in a set rather than found by a scan on each query. Destroyed
    /// chests are dropped from the set.</summary>
    private static readonly HashSet<Container> Containers = new();
    /// <summary>The usable chests of the current frame, cached since several queries land
    /// in the same frame.</summary>
    private static readonly List<Container> FrameChests = new();
    private static int _frameChestsFrame = -1;

    private static ConfigEntry<bool> _enabled, _trophies, _shardstones, _gear, _unidentified, _perItemDouble;
    private static ManualLogSource _log;
    private static ConfigEntry<float> _range;
    private static MethodInfo _checkAccess, _unregister;

    /// <summary>Set while a Sacrifice with per-item double-output rolls runs.</summary>
    [ThreadStatic]
    private static bool _sacrificing;
    private static float _doubleChance; // Epic Loot's double-output chance at the table being used
    /// <summary>The items and amounts Epic Loot removed during the current Sacrifice.</summary>
    private static readonly List<Tuple<ItemData, int>> Sacrificed = new();
    private static readonly MethodInfo ProductsMethod = AccessTools.Method(AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController"), "GetSacrificeProducts", new[] { typeof(List<Tuple<ItemData, int>>) });
    private static readonly MethodInfo GiveMethod = AccessTools.Method(typeof(EnchantingTableUIPanelBase), "GiveItemsToPlayer");
    private static readonly MethodInfo RefreshSacrifice = AccessTools.Method(typeof(SacrificeUI), "RefreshAvailableItems");

    /// <summary>Set while Epic Loot builds the Sacrifice list, so chest shardstones and gear are
    /// only offered there.</summary>
    private static bool _buildingSacrificeList;

    /// <summary>Copies the settings file of the module's former id when this id has none yet.</summary>
    private void MigrateConfig() {
      // The former settings file has the same name with the old prefix in place of the new one.
      string old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
      // An existing file under the new id is never overwritten; after the copy, Reload makes the
      // values that follow read the copied settings.
      if (!File.Exists(Config.ConfigFilePath) && File.Exists(old)) { File.Copy(old, Config.ConfigFilePath); Config.Reload(); }
    }

    private void Awake() {
      MigrateConfig();
      _enabled = Config.Bind("General", "Enabled", true, "The enchanting table also uses materials from nearby chests (for enchanting, upgrading, sacrificing, ...).");
      _range = Config.Bind("General", "Range (m)", 50f, new ConfigDescription("Chests up to this many meters from you are used.", new AcceptableValueRange<float>(5f, 100f)));
      _trophies = Config.Bind("General", "Chest trophies in Sacrifice", true, "The Sacrifice tab also lists trophies from nearby chests. Same as the \"Include trophies\" checkbox in that tab.");
      _shardstones = Config.Bind("General", "Chest shardstones in Sacrifice", false, "The Sacrifice tab also lists shardstones from nearby chests (they turn into shards). Off by default, so \"Select All\" cannot sacrifice your stored shardstones by accident; shardstones in your inventory are always listed, and the table's own Storage under Epic Loot's \"Table Storage\" category. Same as the \"Include shardstones\" checkbox in that tab.");
      _gear = Config.Bind("General", "Chest gear in Sacrifice", false, "The Sacrifice tab also lists weapons, armour, shields and tools from nearby chests that can be sacrificed (Epic Loot decides which: its magic items), for bulk sacrificing. Off by default: with it on, \"Select All\" also selects every such item in the chests in range. Same as the \"Include gear\" checkbox in that tab.");
      _unidentified = Config.Bind("General", "Chest unidentified items in Identify", true, "The Identify mode of the Sacrifice tab also lists unidentified items from nearby chests. Identifying one takes it from its chest; what it turns into goes to your inventory.");
      _perItemDouble = Config.Bind("Sacrifice", "Roll double output per item", true, "The table's chance of double output is rolled for each sacrificed item, instead of once for the whole batch (all doubled or nothing). Same average, no all-or-nothing gamble.");
      StoreNearbyTable.Bind(Config);
      DepositFromChests.Bind(Config);
      SacrificeRarityButtons.Bind(Config);
      ShardDowngrade.Bind(Config);
      BossSummons.Bind(Config);
      _log = Logger;
      _checkAccess = AccessTools.Method(typeof(Container), nameof(Container.CheckAccess), new[] { typeof(long) });
      var api = AccessTools.TypeByName("EpicLoot.API");
      var registerProvider = api == null ? null : AccessTools.Method(api, "RegisterInventoryProvider");
      // Without the API or CheckAccess nothing is patched or registered, so the module does
      // nothing instead of failing partway.
      if (registerProvider == null || _checkAccess == null) { Logger.LogError("Disabled, Epic Loot's inventory provider API or Container.CheckAccess was not found."); return; }
      var harmony = ModuleHarmony;
      harmony.PatchAll(typeof(ContainerRegistry));
      // Chests woken before the Awake postfix was patched are not caught by ContainerRegistry, so
      // those already loaded are added here once; the HashSet keeps a chest added both ways from
      // counting twice.
      foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) Containers.Add(container);
      harmony.PatchAll(typeof(SacrificePatch));
      harmony.PatchAll(typeof(FeatureValuePatch));
      harmony.PatchAll(typeof(RemovedPatch));
      harmony.PatchAll(typeof(ChestToggleUi));
      harmony.PatchAll(typeof(SacrificeListPatch));
      PatchIdentify(harmony);
      // Each feature's Patch runs after ContainerRegistry is patched and the loaded chests are
      // seeded, so those chests are in the set from the start.
      StoreNearbyTable.Patch(harmony, Logger);
      DepositFromChests.Patch(harmony, Logger);
      SacrificeRarityButtons.Patch(harmony, Logger);
      ShardDowngrade.Patch(harmony, Logger);
      BossSummons.Patch(harmony, Logger);
      _unregister = AccessTools.Method(api, "UnregisterInventoryProvider");
      // A provider left under the same id is removed first, so registering again on reload does
      // not clash with it.
      _unregister?.Invoke(null, new object[] { ProviderId });
      // The four delegates are handed over by reflection, so their signatures must match what Epic
      // Loot's RegisterInventoryProvider expects, or Invoke throws.
      bool ok = (bool)registerProvider.Invoke(null, new object[] { ProviderId, (Func<List<ItemData>>)ChestItems, (Func<string, int>)CountItem, (Func<string, int, int>)RemoveItem, (Func<ItemData, int, int>)RemoveExactItem });
      Logger.LogInfo(ok ? "Epic Loot can now use materials from nearby chests." : "Epic Loot refused the inventory provider.");
    }

    private void OnDestroy() {
      try { _unregister?.Invoke(null, new object[] { ProviderId }); }
      catch (Exception e) { Logger.LogWarning("Could not remove the nearby chests from Epic Loot: " + e.Message); }
    }

    /// <summary>The chests of the current frame, cached until the next frame (the provider is queried
    /// many times per frame). Empty when disabled.</summary>
    private static List<Container> UsableChests() {
      // One query per frame builds the list; later queries in the same frame reuse it, so a chest
      // emptied mid-frame stays listed until the next frame.
      if (_frameChestsFrame == Time.frameCount) return FrameChests;
      _frameChestsFrame = Time.frameCount;
      FrameChests.Clear();
      var player = Player.m_localPlayer;
      // The frame stamp is set before this check, so a disabled module or a missing player gives
      // an empty list for the whole frame.
      if (!_enabled.Value || player == null) return FrameChests;
      CollectChests(FrameChests, player);
      return FrameChests;
    }

    /// <summary>Nearby usable chests of the given player, not cached.</summary>
    internal static List<Container> ChestsNear(Player player) {
      var chests = new List<Container>();
      CollectChests(chests, player);
      return chests;
    }

    private static void CollectChests(List<Container> into, Player player) {
      var origin = player.transform.position;
      // Comparing squared distances avoids a square root per chest; with 50 m the limit is 2500.
      float max = _range.Value * _range.Value;
      // Unity's overloaded null check is true for destroyed chests, so destroyed ones leave the
      // set here before any member is read.
      Containers.RemoveWhere(c => c == null);
      foreach (var container in Containers) if ((container.transform.position - origin).sqrMagnitude <= max && IsUsable(container, player)) into.Add(container);
      // Nearest chests come first, so RemoveItem empties the closest chests before farther ones.
      into.Sort((a, b) => { var c = a.transform.position - origin; float la = c.sqrMagnitude; return la.CompareTo((b.transform.position - origin).sqrMagnitude); });
    }

    private static bool IsUsable(Container chest, Player player) {
      if (!chest.isActiveAndEnabled || chest.GetInventory() == null) return false;
      var piece = chest.GetComponentInParent<Piece>();
      if(piece == null || !piece.IsPlacedByPlayer()) return false;
      if (chest.m_wagon != null || chest.GetComponentInParent<Ship>() != null) return false;
      // Only chests owned locally and not open are used, so no other client is changing the same
      // inventory at the time.
      if (!chest.IsOwner() || chest.IsInUse()) return false;
      // CheckAccess is called by reflection and its bool result is unboxed; the method was checked
      // in Awake, so it is never null here.
      return (bool)_checkAccess.Invoke(chest, new object[] { player.GetPlayerID() });
    }

    private static int CountItem(string name) {
      int count = 0;
      foreach (var chest in UsableChests()) count += chest.GetInventory().CountItems(name);
      return count;
    }

    /// <summary>Flags the Identify mode's list building (GetUnidentifiedItems) and its rolling
    /// (LootRollSelectedItems), so ChestItems adds unidentified chest items meanwhile.</summary>
    private static void PatchIdentify(Harmony harmony) {
      var ui = AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController");
      int patched = 0;
      foreach (var name in new[] { "GetUnidentifiedItems", "LootRollSelectedItems" }) {
        var target = ui == null ? null : AccessTools.Method(ui, name);
        if (target == null) continue;
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(Plugin), nameof(IdentifyStart)), finalizer: new HarmonyMethod(typeof(Plugin), nameof(IdentifyEnd)));
        patched++;
      }
      if (patched < 2) _log?.LogWarning("Epic Loot's identify methods were not found: the Identify list shows no chest items.");
    }

    private static bool _identifying;

    /// <summary>Set while one of the patched identify methods runs; the finalizer clears it, also on
    /// an exception.</summary>
    private static void IdentifyStart() => _identifying = true;
    private static Exception IdentifyEnd(Exception __exception) { _identifying = false; return __exception; }

    /// <summary>The chest items offered to Epic Loot besides the table's materials: trophies, and
    /// while the Sacrifice list is built, shardstones and gear when enabled; while identifying,
    /// unidentified items when enabled.</summary>
    private static List<ItemData> ChestItems() {
      var items = new List<ItemData>();
      // Shardstones and gear are only offered while GetSacrificeItems runs, so other Epic Loot
      // queries never see them as materials.
      bool shards = _shardstones.Value && _buildingSacrificeList, gear = _gear.Value && _buildingSacrificeList;
      bool unidentified = _unidentified.Value && _identifying;
      // With every kind off, no chest is scanned at all.
      if (!_trophies.Value && !shards && !gear && !unidentified) return items;
      foreach (var chest in UsableChests()) foreach (var item in chest.GetInventory().GetAllItems()) {
        if (item?.m_shared == null) continue;
        // An item is added at most once: the first matching branch wins, so a trophy is never
        // counted again as gear.
        if (_trophies.Value && item.m_shared.m_itemType == ItemData.ItemType.Trophy) items.Add(item);
        else if (shards && API.IsShardStone(item)) items.Add(item);
        else if (unidentified && item.IsUnidentified()) items.Add(item);
        else if (gear && IsGear(item)) items.Add(item);
      }
      return items;
    }

    /// <summary>The equippable item types: weapons, bows, shields, armour, shoulders, torches,
    /// utility items, tools and trinkets.</summary>
    internal static bool IsGear(ItemData item) => item.m_shared.m_itemType == ItemData.ItemType.Bow || item.m_shared.m_itemType == ItemData.ItemType.Shield ||
      item.m_shared.m_itemType == ItemData.ItemType.Helmet || item.m_shared.m_itemType == ItemData.ItemType.Chest ||
      item.m_shared.m_itemType == ItemData.ItemType.Legs || item.m_shared.m_itemType == ItemData.ItemType.Shoulder ||
      item.m_shared.m_itemType == ItemData.ItemType.Hands || item.m_shared.m_itemType == ItemData.ItemType.Utility ||
      item.m_shared.m_itemType == ItemData.ItemType.OneHandedWeapon || item.m_shared.m_itemType == ItemData.ItemType.TwoHandedWeapon ||
      item.m_shared.m_itemType == ItemData.ItemType.Tool || item.m_shared.m_itemType == ItemData.ItemType.Torch || item.m_shared.m_itemType == ItemData.ItemType.Attach_Atgeir ||
      item.m_shared.m_itemType == ItemData.ItemType.TwoHandedWeaponLeft || item.m_shared.m_itemType == ItemData.ItemType.Trinket;

    /// <summary>Removes up to the amount of this exact item from the usable chest that holds it;
    /// returns how many were removed.</summary>
    private static int RemoveExactItem(ItemData item, int amount) {
      if (item == null || amount <= 0) return 0;
      foreach (var chest in UsableChests()) {
        var inventory = chest.GetInventory();
        if (!inventory.ContainsItem(item)) continue;
        // The stack is read before removal, since RemoveItem may shrink this same ItemData; if the
        // whole stack leaves the inventory, all of it counts as removed.
        int before = item.m_stack;
        // Asking for more than the stack holds is capped, so a request of 10 from a stack of 4
        // removes 4 and returns 4.
        inventory.RemoveItem(item, Mathf.Min(amount, before));
        // Only the first chest holding this exact item is used, since one ItemData lives in one
        // inventory.
        return before - (inventory.ContainsItem(item) ? item.m_stack : 0);
      }
      return 0;
    }

    /// <summary>Removes up to the amount of the named item from the usable chests, nearest first;
    /// returns how many were removed.</summary>
    private static int RemoveItem(string name, int amount) {
      int removed = 0;
      foreach (var chest in UsableChests()) {
        // Stops once enough was removed; a stack spread over chests, such as 3 and 5 for a request
        // of 6, takes 3 from the nearer chest and 3 from the next.
        if (removed >= amount) break;
        var inventory = chest.GetInventory();
        int count = inventory.CountItems(name);
        if (count <= 0) continue;
        inventory.RemoveItem(name, Mathf.Min(count, amount - removed));
        // The removed amount is counted by comparing before and after, not assumed from the
        // request.
        removed += count - inventory.CountItems(name);
      }
      return removed;
    }

    /// <summary>Adds every chest that wakes to the set.</summary>
    [HarmonyPatch(typeof(Container), "Awake", new Type[0])] private static class ContainerRegistry {
      private static void Postfix(Container __instance) => Containers.Add(__instance);
    }

    /// <summary>Replaces Epic Loot's single double-output roll per Sacrifice with one roll per
    /// sacrificed item.</summary>
    [HarmonyPatch(typeof(SacrificeUI), "SacrificeItems")] private static class SacrificePatch {
      private static void Prefix() {
        Sacrificed.Clear();
        // Sacrificed is cleared even when per-item rolls are off, so no items from an earlier
        // Sacrifice remain.
        if (!_perItemDouble.Value || ProductsMethod == null || GiveMethod == null) return;
        var table = EnchantingTableUI.instance?.SourceTable;
        if (table == null) return;
        var doubling = table.GetFeatureCurrentValue(EnchantingFeature.Sacrifice);
        // The Sacrifice value is a percentage; 25 becomes a chance of 0.25. A NaN value counts as
        // no chance.
        _doubleChance = float.IsNaN(doubling.Item1) ? 0f : doubling.Item1 / 100f;
        // From here on FeatureValuePatch reports NaN, so Epic Loot's own batch roll during
        // SacrificeItems finds no chance to double.
        _sacrificing = true;
      }

      /// <summary>Rolls the double-output chance for each sacrificed item and gives the products of
      /// the doubled ones, with the bonus sound and panel, then refreshes the list.</summary>
      private static void Postfix(SacrificeUI __instance) {
        if (!_sacrificing) return;
        _sacrificing = false;
        var extra = new List<Tuple<ItemData, int>>();
        foreach (var sacrificed in Sacrificed) {
          int doubled = 0;
          // Each unit of a stack is rolled on its own: a stack of 10 at 0.25 doubles about 2 or 3
          // units on average.
          for (int i = 0; i < sacrificed.Item2; i++) if (UnityEngine.Random.value < _doubleChance) doubled++;
          if (doubled > 0) extra.Add(Tuple.Create(sacrificed.Item1, doubled));
        }
        // With nothing doubled, no bonus sound, panel or extra items are given.
        if (extra.Count == 0 || ProductsMethod == null || GiveMethod == null) return;
        var products = ProductsMethod.Invoke(null, new object[] { extra });
        EnchantingTableUI.instance?.PlayEnchantBonusSFX();
        if (__instance.BonusPanel != null) __instance.BonusPanel.Show();
        GiveMethod.Invoke(null, new object[] { products });
        RefreshSacrifice?.Invoke(__instance, null);
      }

      /// <summary>
      /// Clears the flag even when SacrificeItems throws, so the table's Sacrifice value is not
      /// left reported as NaN.
      /// </summary>
      private static Exception Finalizer(Exception __exception) { _sacrificing = false; return __exception; }
    }

    [HarmonyPatch(typeof(EnchantingTable), nameof(EnchantingTable.GetFeatureCurrentValue))] private static class FeatureValuePatch {
      /// <summary>While a per-item Sacrifice runs, the table's Sacrifice values are reported as NaN.</summary>
      private static void Postfix(EnchantingFeature feature, ref Tuple<float, float> __result) {
        // NaN rather than 0 lets the prefix tell this override apart; it only applies between the
        // prefix and the postfix of SacrificeItems.
        if (_sacrificing && feature == EnchantingFeature.Sacrifice) __result = Tuple.Create(float.NaN, float.NaN);
      }
    }

    [HarmonyPatch(typeof(InventoryManagement), nameof(InventoryManagement.RemoveExactItem))] private static class RemovedPatch {
      /// <summary>Remembers each item and amount Epic Loot removes during Sacrifice.</summary>
      private static void Postfix(ItemData item, int __result) {
        // Only successful removals during a per-item Sacrifice are recorded, from the table, the
        // player or the chests alike.
        if (_sacrificing && item != null && __result > 0) Sacrificed.Add(Tuple.Create(item, __result));
      }
    }

    [HarmonyPatch(typeof(SacrificeUI), "OnEnable")] private static class ChestToggleUi {
      /// <summary>Adds copies of the "Select All" checkbox, one row apart from it, that switch the
      /// chest settings and refresh the list.</summary>
      private static void Postfix(SacrificeUI __instance) {
        try {
          var all = __instance.AvailableItems?.SelectAllToggle;
          if (all == null) return;
          AddToggle(__instance, all, "IncludeChestsToggle", "Include trophies", 1, _trophies);
          AddToggle(__instance, all, "IncludeShardstonesToggle", "Include shardstones", 2, _shardstones);
          AddToggle(__instance, all, "IncludeGearToggle", "Include gear", 3, _gear);
        } catch (Exception e) { _log?.LogWarning("Could not add the Sacrifice tab checkboxes: " + e.Message); }
      }

      private static void AddToggle(SacrificeUI ui, Toggle selectAll, string name, string label, int row, ConfigEntry<bool> setting) {
        var parent = selectAll.transform.parent;
        // The panel is enabled again each time the tab opens, so an existing copy is kept and not
        // cloned twice.
        if (parent.Find(name) != null) return;
        var clone = UnityEngine.Object.Instantiate(selectAll.gameObject, parent, false);
        clone.name = name;
        var box = (RectTransform)clone.transform;
        // Each row sits one checkbox height plus 4 units above Select All; with a height of 20,
        // row 2 is 48 units up.
        box.anchoredPosition = ((RectTransform)selectAll.transform).anchoredPosition + new Vector2(0, row * (((RectTransform)selectAll.transform).rect.height + 4));
        foreach (var text in clone.GetComponentsInChildren<Text>(true)) text.text = label;
        foreach (var tmp in clone.GetComponentsInChildren<TMPro.TMP_Text>(true)) tmp.text = label;
        var toggle = clone.GetComponent<Toggle>();
        // A fresh event drops the listeners copied from Select All, so the copy never selects or
        // clears the list.
        toggle.onValueChanged = new Toggle.ToggleEvent();
        // The box is set without notify, so showing the stored setting does not write it back or
        // refresh the list.
        toggle.SetIsOnWithoutNotify(setting.Value);
        toggle.interactable = true;
        toggle.onValueChanged.AddListener(on => { setting.Value = on; RefreshSacrifice?.Invoke(ui, null); });
      }
    }

    /// <summary>Flags the building of the Sacrifice list, and drops set items from it unless
    /// SacrificeRarityButtons includes set pieces.</summary>
    [HarmonyPatch] private static class SacrificeListPatch {
      private static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController"), "GetSacrificeItems");
      /// <summary>
      /// The finalizer clears the flag also when GetSacrificeItems throws, so chest shardstones and
      /// gear do not leak into other queries.
      /// </summary>
      private static void Prefix() => _buildingSacrificeList = true;

      private static void Postfix(List<InventoryItemListElement> __result) {
        if (__result == null || SacrificeRarityButtons.IncludeSetPieces) return;
        // Set pieces are magic items with a non-empty SetID; they are dropped from the list only
        // after Epic Loot built it.
        __result.RemoveAll(e => e?.Item != null && e.Item.IsMagic(out var magic) && !string.IsNullOrEmpty(magic.SetID));
      }

      private static Exception Finalizer(Exception __exception) { _buildingSacrificeList = false; return __exception; }
    }
  }
}
