using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootStorageMaterials;

/// <summary>
/// The boss summoning items as conversion offerings in the Salvage Junk list, each made from
/// a common drop of the boss's biome. Disable it to keep your list as it is; the cost multiplier
/// scales the cost of them all.
///
/// The Deer Trophy for Eikthyr is already there; these are the rest.
///
/// Purely additive: it saves nothing of its own, so turning it off (or removing the mod) returns
/// the list to what it was.
/// </summary>
internal static class BossSummons
{
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<float> _cost = null!;
    private static ManualLogSource? _log;

    // Offering, then the ingredient it is made from, then how many of it one offering costs.
    private static readonly string[][] Recipes =
    {
        new[] { "AncientSeed", "GreydwarfEye", "10" },
        new[] { "WitheredBone", "Entrails", "5" },
        new[] { "DragonEgg", "FreezeGland", "10" },
        new[] { "GoblinTotem", "TrophyGoblin", "2" },
        new[] { "TrophySeekerBrute", "Mandible", "10" },
        new[] { "BellFragment", "CharredBone", "15" },
        new[] { "HatefulBlood", "OrbThunderBlood", "5" },
    };

    internal static void Bind(ModuleConfig config)
    {
        _enabled = config.Bind("Salvage Junk", "Boss offerings", true,
            "The Salvage Junk list also makes every boss's offering from a common drop of its biome: " +
            "Ancient Seed (10 Greydwarf Eyes), Withered Bone (5 Entrails), Dragon Egg (10 Freeze Glands), " +
            "Fuling Totem (2 Fuling Trophies), Seeker Soldier Trophy (10 Mandibles), Bell Fragment (15 " +
            "Charred Bones) and Malicious Blood (5 Thunderblood Essences). The Deer Trophy for Eikthyr " +
            "was already there.");
        _cost = config.Bind("Salvage Junk", "Boss offering cost multiplier", 1f,
            new ConfigDescription("Ingredients per offering, times this (rounded up): 0.5 = half, 2 = double.",
                new AcceptableValueRange<float>(0.1f, 5f)));
    }

    internal static void Patch(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        harmony.Patch(
            AccessTools.Method(typeof(EpicLoot.CraftingV2.EnchantingUIController), "GetConversionRecipes"),
            postfix: new HarmonyMethod(typeof(BossSummons), nameof(AddOfferings)));
    }

    // Adds the offerings to the Salvage Junk list of the enchanting table.
    private static void AddOfferings(EpicLoot.CraftingV2.MaterialConversionType mode,
        List<ConversionRecipeUnity> __result)
    {
        // Only the Junk conversion mode is extended; other modes and a missing inventory manager
        // are left untouched.
        if (mode != EpicLoot.CraftingV2.MaterialConversionType.Junk || __result == null || !_enabled.Value ||
            InventoryManagement.Instance == null)
            return;

        // A failure stops adding further offerings but leaves the list the game built intact, with
        // the ones added so far.
        try
        {
            foreach (var recipe in Recipes)
            {
                var product = Item(recipe[0]);
                var ingredient = Item(recipe[1]);
                // A missing prefab skips only its own recipe, so the rest are still added.
                if (product == null || ingredient == null) continue;

                // Only when the ingredient is at hand.
                if (InventoryManagement.Instance.CountItem(ingredient) <= 0) continue;

                // The cost is scaled and rounded up, never below 1. Example: 15 Charred Bones at
                // 0.5 gives ceil(7.5) = 8; 2 Fuling Trophies at 0.1 gives ceil(0.2) = 1.
                var amount = Mathf.Max(1, Mathf.CeilToInt(int.Parse(recipe[2]) * _cost.Value));
                __result.Add(new ConversionRecipeUnity
                {
                    Product = product,
                    Amount = 1,
                    Cost = new List<ConversionRecipeCostUnity>
                    {
                        new() { Item = ingredient, Amount = amount }
                    }
                });
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning("Could not add the boss offerings to the Salvage Junk list: " + ex.Message);
        }
    }

    // An item of the game by prefab name, with its drop prefab set, as a copy.
    private static ItemDrop.ItemData? Item(string prefabName)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        var component = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (component == null) return null;

        // The drop prefab is set on the prefab's shared item data before cloning so the copy
        // carries it.
        component.m_itemData.m_dropPrefab = prefab;
        return component.m_itemData.Clone();
    }
}
