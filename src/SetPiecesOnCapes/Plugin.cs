using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using EpicLoot.LegendarySystem;
using HarmonyLib;
using ItemData = ItemDrop.ItemData;

namespace SetPiecesOnCapes;

/// <summary>
/// A set's weapon or shield piece can also be a cape or backpack: it is offered in drops, when
/// enchanting to legendary or better, and when etching a set rune. It keeps its own effects,
/// which work from the cape slot too.
///
/// Uses: Epic Loot.
/// </summary>
public class Plugin : FentetorModule
{
    public const string Guid = "fentetor.valheim.setpiecesoncapes";
    public const string Name = "Fentetor's Set Pieces On Capes";
    public const string Version = "1.0.0";

    private static ConfigEntry<bool> _enabled = null!;

    private void Awake()
    {
        _enabled = Config.Bind("General", "Weapon and shield pieces on capes", true,
            "A set's weapon or shield piece (Thor's maul, Heimdall's tower shield, Egil's " +
            "bow, ...) can also be a cape or backpack: in drops, when enchanting to legendary " +
            "or better, and when etching a set rune. It keeps its own effects, which work from " +
            "the cape slot too.");

        PatchModule(typeof(Plugin));
    }

    private static readonly HashSet<string> ArmorTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Helmet", "Chest", "Legs", "Shoulder"
    };

    /// <summary>
    /// An off piece is a set item whose allowed item types are listed and include no armor slot; a
    /// set item with no listed types is not counted as one.
    /// </summary>
    private static bool IsOffPiece(LegendaryInfo? piece)
    {
        var allowed = piece?.Requirements?.AllowedItemTypes;
        if (piece == null || !piece.IsSetItem || allowed == null || allowed.Count == 0) return false;

        foreach (var type in allowed)
            if (ArmorTypes.Contains(type)) return false;

        return true;
    }

    private static bool IsShoulder(ItemData item) => item?.m_shared != null &&
        item.m_shared.m_itemType == ItemData.ItemType.Shoulder;

    // The set pieces a cape or backpack can roll also hold every enabled weapon or shield piece.
    [HarmonyPatch(typeof(UniqueLegendaryHelper), "GetAvailableSetPieces")]
    [HarmonyPostfix]
    private static void AvailablePieces(ItemData baseItem, EpicLoot.ItemRarity rarity,
        List<LegendaryInfo> __result)
    {
        if (!_enabled.Value || __result == null || !IsShoulder(baseItem)) return;

        foreach (var pair in UniqueLegendaryHelper.ItemsToSetMap)
        {
            if (!UniqueLegendaryHelper.IsEnabledAt(pair.Value, rarity)) continue;
            if (!UniqueLegendaryHelper.AllUniques.TryGetValue(pair.Key, out var piece)) continue;
            // The check skips pieces Epic Loot already returned, so none is added twice.
            if (!IsOffPiece(piece) || __result.Contains(piece)) continue;

            __result.Add(piece);
        }
    }

    // A weapon or shield piece fits a cape or backpack.
    [HarmonyPatch(typeof(UniqueLegendaryHelper), "PieceFits")]
    [HarmonyPostfix]
    private static void PieceFits(LegendaryInfo piece, ItemData item, ref bool __result)
    {
        // This only widens fit; a piece the game already accepts is never rejected.
        if (!__result && _enabled.Value && IsShoulder(item) && IsOffPiece(piece))
            __result = true;
    }

    // When a set piece is picked for a cape or backpack, a weapon or shield piece is kept only
    // when it is the preferred one; otherwise the set's first other piece that fits is taken.
    [HarmonyPatch(typeof(UniqueLegendaryHelper), "TryGetSetPieceForItem")]
    [HarmonyPostfix]
    private static void PreferOwnPiece(LegendarySetInfo set, ItemData item, EpicLoot.ItemRarity rarity,
        string? preferredID, ref LegendaryInfo? piece, bool __result)
    {
        // A preferred weapon or shield piece is kept as chosen, as is any piece on a non-cape
        // item.
        if (!__result || !IsShoulder(item) || !IsOffPiece(piece) || piece!.ID == preferredID) return;

        // This item only carries the rarity for the requirement check; it is not kept.
        var dummy = new EpicLoot.MagicItem { Rarity = rarity };

        foreach (var defined in UniqueLegendaryHelper.GetDefinedSetPieces(set))
        {
            if (IsOffPiece(defined)) continue;

            // A piece with no requirements counts as fitting. If no other piece fits, the weapon
            // or shield piece already picked is kept.
            if (defined.Requirements == null ||
                defined.Requirements.CheckRequirements(item, dummy, null, true, false, false, true))
            {
                piece = defined;
                return;
            }
        }
    }
}
