// Stand-in for the Epic Loot mod's magic items, written for this project from the bundle's
// callers: a MagicItem (rarity, effects, set, sockets and the shards in them) kept as JSON in
// the item's custom data, the item and player extension methods that read it, and the effect
// type names the callers use.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EpicLoot.ShardStones;

namespace EpicLoot
{
    public static class MagicEffectType
    {
        public const string DartingThoughts = "DartingThoughts";
        public const string ReduceEitrCost = "ReduceEitrCost";
        public const string LuckyLoot = "LuckyLoot";
    }

    public class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;

        public MagicItemEffect() { }

        public MagicItemEffect(string effectType, float effectValue)
        {
            EffectType = effectType;
            EffectValue = effectValue;
        }
    }

    public class MagicItem
    {
        public ItemRarity Rarity;
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
        public string DisplayName;
        public string LegendaryID;
        public string SetID;
        public bool IsUnidentified;
        public int SocketCount;
        // The effects of the shards socketed into the item, one per filled socket.
        public List<MagicItemEffect> Sockets = new List<MagicItemEffect>();
        // Not None for a shardstone: an item that carries one effect to be socketed.
        public ShardType ShardType;

        public List<MagicItemEffect> GetEffects(string effectType = null, bool includeSockets = false)
        {
            IEnumerable<MagicItemEffect> all = includeSockets ? Effects.Concat(Sockets) : Effects;
            return all.Where(e => e != null && (effectType == null || e.EffectType == effectType)).ToList();
        }

        public float GetTotalEffectValue(string effectType, float scale = 1.0f, bool includeSockets = false)
        {
            return GetEffects(effectType, includeSockets).Sum(e => e.EffectValue) * scale;
        }

        public static string GetEffectText(MagicItemEffectDefinition effectDef, float value)
        {
            string text = string.IsNullOrEmpty(effectDef.Description) ? effectDef.GetName() + " {0:0.#}" : effectDef.Description;
            return string.Format(text, value);
        }
    }

    public static class ItemDataExtensions
    {
        private const string Key = "EpicLoot.MagicItem";
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        public static MagicItem GetMagicItem(this ItemDrop.ItemData itemData)
        {
            if (itemData?.m_customData == null || !itemData.m_customData.TryGetValue(Key, out string json)) return null;
            return JsonSerializer.Deserialize<MagicItem>(json, Json);
        }

        public static void SaveMagicItem(this ItemDrop.ItemData itemData, MagicItem magicItem)
        {
            if (magicItem == null) itemData.m_customData.Remove(Key);
            else itemData.m_customData[Key] = JsonSerializer.Serialize(magicItem, Json);
        }

        public static bool IsMagic(this ItemDrop.ItemData itemData)
        {
            return itemData.GetMagicItem() != null;
        }

        public static bool IsMagic(this ItemDrop.ItemData itemData, out MagicItem magicItem)
        {
            magicItem = itemData.GetMagicItem();
            return magicItem != null;
        }

        public static bool IsUnidentified(this ItemDrop.ItemData itemData)
        {
            return itemData.IsMagic(out MagicItem magicItem) && magicItem.IsUnidentified;
        }

        public static bool HasMagicEffect(this ItemDrop.ItemData itemData, string effectType, bool includeSockets = false)
        {
            return itemData.IsMagic(out MagicItem magicItem) && magicItem.GetEffects(effectType, includeSockets).Count > 0;
        }

        // The prefab name of the item, from its drop prefab or else its name token.
        internal static string PrefabName(this ItemDrop.ItemData itemData)
        {
            return itemData.m_dropPrefab != null ? Utils.GetPrefabName(itemData.m_dropPrefab) : itemData.m_shared.m_name.TrimStart('$');
        }

        // Dust, essence, reagent, runestone and shard of a rarity: what the enchanting table works with.
        public static bool IsMagicCraftingMaterial(this ItemDrop.ItemData itemData)
        {
            string name = itemData.PrefabName();
            return new[] { "Dust", "Essence", "Reagent", "Runestone", "Shard" }.Any(kind => name.StartsWith(kind)
                && System.Enum.TryParse(name.Substring(kind.Length), out ItemRarity _));
        }

        // Gear that is magic and not a shardstone takes shards in its sockets.
        public static bool IsSocketable(this ItemDrop.ItemData itemData)
        {
            if (!itemData.IsMagic(out MagicItem magicItem) || magicItem.ShardType != ShardType.None) return false;
            switch (itemData.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Trophy:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Misc:
                    return false;
                default:
                    return true;
            }
        }

        public static string GetDecoratedName(this ItemDrop.ItemData itemData, string colorOverride = null)
        {
            if (!itemData.IsMagic(out MagicItem magicItem)) return itemData.m_shared.m_name;
            string name = string.IsNullOrEmpty(magicItem.DisplayName) ? itemData.m_shared.m_name : magicItem.DisplayName;
            return $"<color={colorOverride ?? EpicLoot.GetRarityColor(magicItem.Rarity)}>{name}</color>";
        }
    }

    public static class PlayerExtensions
    {
        // The effects of that type on everything the player wears, shards included.
        public static List<MagicItemEffect> GetAllActiveMagicEffects(this Player player, string effectType = null, ItemDrop.ItemData ignoreThisItem = null)
        {
            var effects = new List<MagicItemEffect>();
            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (item != ignoreThisItem && item.m_equipped && item.IsMagic(out MagicItem magicItem))
                    effects.AddRange(magicItem.GetEffects(effectType, true));
            }
            return effects;
        }

        public static float GetTotalActiveMagicEffectValue(this Player player, string effectType, float scale = 1.0f, ItemDrop.ItemData ignoreThisItem = null)
        {
            return player.GetAllActiveMagicEffects(effectType, ignoreThisItem).Sum(e => e.EffectValue) * scale;
        }

        public static bool HasActiveMagicEffect(this Player player, string effectType, out float effectValue, float scale = 1.0f, ItemDrop.ItemData ignoreThisItem = null)
        {
            var effects = player.GetAllActiveMagicEffects(effectType, ignoreThisItem);
            effectValue = effects.Sum(e => e.EffectValue) * scale;
            return effects.Count > 0;
        }
    }
}
