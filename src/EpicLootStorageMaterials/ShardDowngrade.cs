/*
 * A Harmony postfix on EnchantingUIController.GetConversionRecipes appends shard downgrade recipes
 * to the list it returns, but only in Convert mode. For each adjacent pair of rarities, it finds
 * the EpicLoot upgrade conversion that makes the higher shard from the lower one and adds the
 * reverse recipe: the upgrade's product amount of higher shards in, and lower shards out. The
 * output is the upgrade's lower-shard cost, or ceil(feature value × product amount) when the
 * table's ConvertMaterials feature value is positive and both shards are magic crafting materials.
 * Recipes are added only for shards the player holds, and Bind must run before the postfix fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootStorageMaterials;

/// <summary>
/// Adds one-way shard downgrades to the Convert tab's Convert list: a shard becomes shards
/// one rarity lower, based on the upgrade recipe that makes the higher shard from the lower one.
/// </summary>
internal static class ShardDowngrade
{
    /// <summary>
    /// The method is looked up again on every access. Patch uses it once.
    /// </summary>
    private static System.Reflection.MethodBase Target
        => AccessTools.Method(typeof(EnchantingUIController), nameof(EnchantingUIController.GetConversionRecipes));

    private static ConfigEntry<bool> _enabled;
    /// <summary>
    /// Each entry is the next rarity up from the one before it, so the loop pairs index i with
    /// index i − 1.
    /// </summary>
    private static readonly ItemRarity[] Rarities =
        { ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Epic, ItemRarity.Legendary, ItemRarity.Mythic, ItemRarity.Ashen };
    private static ManualLogSource _log;

    internal static void Bind(ModuleConfig config)
    {
        _enabled = config.Bind("Convert", "Downgrade shards", true,
            "The Convert tab's Convert list also turns a shard into shards one rarity lower (Rare " +
            "into Magic, ...): as many as upgrading them costs at this table (5 at Convert level 0, " +
            "down to 1 at level 7). Coins paid for upgrades are not returned.");
    }

    internal static void Patch(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        harmony.Patch(Target, postfix: new HarmonyMethod(typeof(ShardDowngrade), nameof(AddDowngrades)));
    }

    private static void AddDowngrades(MaterialConversionType mode, List<ConversionRecipeUnity> __result)
    {
        // Other conversion modes, a null result and the disabled setting all leave the list
        // unchanged.
        if (mode != MaterialConversionType.Convert || __result == null || !_enabled.Value) return;
        try
        {
            EnchantingTable table = EnchantingTableUI.instance != null ? EnchantingTableUI.instance.SourceTable : null;
            if (table == null || InventoryManagement.Instance == null) return;

            // The table's current value for the material conversion feature.
            var level = table.GetFeatureCurrentValue(EnchantingFeature.ConvertMaterials);
            // A NaN feature value becomes −1, which turns off the scaled amount below.
            float crafting = float.IsNaN(level.Item1) ? -1f : level.Item1;

            // Each downgrade is the inverse of the upgrade that makes the higher shard from the lower one.
            List<MaterialConversion> conversions = MaterialConversions.Conversions.GetValues(MaterialConversionType.Upgrade, true);
            // Walks downward, so the highest pair's recipe is appended first and Rare to Magic
            // last.
            for (int i = Rarities.Length - 1; i > 0; i--)
            {
                string higher = "Shard" + Rarities[i], lower = "Shard" + Rarities[i - 1];

                MaterialConversion upgrade = conversions.FirstOrDefault(c =>
                    c != null && c.Product == higher && c.Resources != null &&
                    c.Resources.Any(r => r != null && r.Item == lower));
                // The upgrade's product amount becomes the downgrade's cost. A value below 1 would
                // make an empty cost, so that pair is skipped.
                if (upgrade == null || upgrade.Amount < 1) continue;

                ItemDrop.ItemData higherItem = Item(higher), lowerItem = Item(lower);
                if (higherItem == null || lowerItem == null ||
                    InventoryManagement.Instance.CountItem(higherItem) < 1) continue;

                int amount = upgrade.Resources.First(r => r != null && r.Item == lower).Amount;
                // With a feature value, the amount is that value times the upgrade's product amount.
                if (crafting > 0f && higherItem.IsMagicCraftingMaterial() && lowerItem.IsMagicCraftingMaterial())
                    amount = Mathf.CeilToInt(crafting * upgrade.Amount);
                if (amount < 1) continue;

                __result.Add(new ConversionRecipeUnity
                {
                    Product = lowerItem,
                    Amount = amount,
                    Cost = new List<ConversionRecipeCostUnity>
                        { new ConversionRecipeCostUnity { Item = higherItem, Amount = upgrade.Amount } }
                });
            }
        }
        catch (Exception e)
        {
            _log?.LogWarning("Could not add the shard downgrades to the Convert tab: " + e.Message);
        }
    }

    private static ItemDrop.ItemData Item(string prefabName)
    {
        GameObject original = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = original != null ? original.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        // The prefab's own item data gets its drop prefab set before it is cloned, so the returned
        // copy refers back to the prefab.
        drop.m_itemData.m_dropPrefab = original;
        return drop.m_itemData.Clone();
    }
}
