// Stand-in for the Epic Loot mod's plug-in class and its rarities, written for this project
// from the bundle's callers: its start loads the effect definitions, the legendary sets, the
// material conversions and the English texts, and applies its own Harmony patches.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using EpicLoot.Crafting;
using EpicLoot.LegendarySystem;
using EpicLoot.Magic.MagicItemEffects;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using EpicLoot.ShardStones;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic, Ashen }

    [BepInPlugin(PluginId, "Epic Loot", "0.11.0")]
    public class EpicLoot : BaseUnityPlugin
    {
        public const string PluginId = "randyknapp.mods.epicloot";

        // One colour per rarity, in the order of ItemRarity.
        private static readonly string[] RarityColors = { "#00abff", "#ffff75", "#d078ff", "#18e7a9", "#ff9f40", "#e0504a" };

        internal static readonly Dictionary<string, string> English = new Dictionary<string, string>();

        private void Awake()
        {
            MagicItemEffectDefinitions.Initialize(DefaultData.Effects());
            UniqueLegendaryHelper.Initialize(DefaultData.Uniques(), DefaultData.Sets());
            MaterialConversions.Initialize(DefaultData.Conversions());
            LoadEnglish();

            var harmony = new Harmony(PluginId);
            harmony.PatchAll(typeof(TooltipGatherer.TooltipPatch));
            harmony.PatchAll(typeof(LuckyLoot.LuckyLoot_CharacterDrop_GenerateDropList_Patch));
            harmony.PatchAll(typeof(DartingThoughts.ModifyMaxEitr));
            harmony.PatchAll(typeof(ReduceEitrCost.ReduceEitrCost_UseEitr_Patch));
            harmony.PatchAll(typeof(SocketOverlayInput.SocketOverlayInput_InventoryGui_Update_Patch));
            harmony.PatchAll(typeof(MagicItemVisuals.MagicItemVisuals_EquipItem_Patch));
            harmony.PatchAll(typeof(MagicItemVisuals.MagicItemVisuals_UnequipItem_Patch));
            Logger.LogInfo($"Epic Loot: {MagicItemEffectDefinitions.AllDefinitions.Count} effects, {UniqueLegendaryHelper.AllSets.Count} sets.");
        }

        // Removing the mod removes its patches, so a later start does not apply them twice.
        private void OnDestroy()
        {
            new Harmony(PluginId).UnpatchAll(PluginId);
        }

        // The mod's English texts, read from its embedded localization and handed to the game.
        private static void LoadEnglish()
        {
            using var stream = typeof(EpicLoot).Assembly.GetManifestResourceStream("EpicLoot.localizations.English.json");
            if (stream == null) return;
            using var reader = new StreamReader(stream);
            foreach (Match match in Regex.Matches(reader.ReadToEnd(), "\"([A-Za-z0-9][A-Za-z0-9_]*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
            {
                English[match.Groups[1].Value] = Regex.Unescape(match.Groups[2].Value);
                Localization.instance?.AddWord(match.Groups[1].Value, English[match.Groups[1].Value]);
            }
        }

        public static string GetRarityColor(ItemRarity rarity)
        {
            return RarityColors[Mathf.Clamp((int)rarity, 0, RarityColors.Length - 1)];
        }

        public static Color GetRarityColorARGB(ItemRarity rarity)
        {
            string hex = GetRarityColor(rarity);
            return new Color(System.Convert.ToInt32(hex.Substring(1, 2), 16) / 255f,
                System.Convert.ToInt32(hex.Substring(3, 2), 16) / 255f,
                System.Convert.ToInt32(hex.Substring(5, 2), 16) / 255f, 1f);
        }

        public static string GetRarityDisplayName(ItemRarity rarity)
        {
            return "$mod_epicloot_" + rarity.ToString().ToLowerInvariant();
        }
    }
}
