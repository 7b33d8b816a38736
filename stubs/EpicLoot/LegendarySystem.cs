// Stand-in for the Epic Loot mod's legendary and set items, written for this project from the
// bundle's callers: the uniques and sets it knows, which set piece fits which item, and the
// text of a set bonus.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EpicLoot.LegendarySystem
{
    public class LegendaryInfo
    {
        public string ID;
        public string Name;
        public bool IsSetItem;
        public MagicItemEffectRequirements Requirements;
    }

    public class GuaranteedMagicEffect
    {
        public string Type;
        public ValueDef Values;
    }

    public class SetBonusInfo
    {
        public int Count;
        public GuaranteedMagicEffect Effect;
    }

    public class LegendarySetInfo
    {
        public string ID;
        public string Name;
        // The lowest rarity whose items can be pieces of the set.
        public ItemRarity MinRarity = ItemRarity.Legendary;
        public List<string> LegendaryIDs = new List<string>();
        public List<SetBonusInfo> SetBonuses = new List<SetBonusInfo>();
    }

    public static class UniqueLegendaryHelper
    {
        public static readonly Dictionary<string, LegendaryInfo> AllUniques = new Dictionary<string, LegendaryInfo>();
        public static readonly Dictionary<string, LegendarySetInfo> AllSets = new Dictionary<string, LegendarySetInfo>();
        // Each set piece's legendary ID, with the set it belongs to.
        public static readonly Dictionary<string, LegendarySetInfo> ItemsToSetMap = new Dictionary<string, LegendarySetInfo>();

        public static void Initialize(IEnumerable<LegendaryInfo> uniques, IEnumerable<LegendarySetInfo> sets)
        {
            AllUniques.Clear();
            AllSets.Clear();
            ItemsToSetMap.Clear();
            foreach (var unique in uniques) AllUniques[unique.ID] = unique;
            foreach (var set in sets)
            {
                AllSets[set.ID] = set;
                foreach (string id in set.LegendaryIDs) ItemsToSetMap[id] = set;
            }
        }

        public static bool TryGetLegendaryInfo(string legendaryID, ref LegendaryInfo legendaryInfo)
        {
            legendaryInfo = legendaryID != null && AllUniques.TryGetValue(legendaryID, out var found) ? found : null;
            return legendaryInfo != null;
        }

        public static int GetFullSetCount(LegendarySetInfo setInfo)
        {
            return setInfo.LegendaryIDs.Distinct().Count();
        }

        public static List<ItemRarity> GetRarities(LegendarySetInfo setInfo)
        {
            return Enum.GetValues(typeof(ItemRarity)).Cast<ItemRarity>().Where(r => r >= setInfo.MinRarity).ToList();
        }

        public static bool IsEnabledAt(LegendarySetInfo setInfo, ItemRarity rarity)
        {
            return setInfo != null && rarity >= setInfo.MinRarity;
        }

        public static List<LegendaryInfo> GetDefinedSetPieces(LegendarySetInfo setInfo)
        {
            return setInfo.LegendaryIDs.Where(AllUniques.ContainsKey).Select(id => AllUniques[id]).ToList();
        }

        // A piece fits an item whose type (and skill) its requirements allow.
        public static bool PieceFits(LegendaryInfo piece, ItemDrop.ItemData item)
        {
            return piece.Requirements == null || piece.Requirements.CheckRequirements(item, null, null, true, false, false, false);
        }

        // The set pieces an item of that rarity can become.
        public static List<LegendaryInfo> GetAvailableSetPieces(ItemDrop.ItemData baseItem, ItemRarity rarity)
        {
            return ItemsToSetMap.Where(pair => IsEnabledAt(pair.Value, rarity) && AllUniques.ContainsKey(pair.Key))
                .Select(pair => AllUniques[pair.Key]).Where(piece => PieceFits(piece, baseItem)).ToList();
        }

        // The preferred piece of the set when it fits the item, else the first that does.
        public static bool TryGetSetPieceForItem(LegendarySetInfo set, ItemDrop.ItemData item, ItemRarity rarity, string preferredID, out LegendaryInfo piece)
        {
            piece = null;
            if (!IsEnabledAt(set, rarity)) return false;
            var fitting = GetDefinedSetPieces(set).Where(p => PieceFits(p, item)).ToList();
            piece = fitting.FirstOrDefault(p => p.ID == preferredID) ?? fitting.FirstOrDefault();
            return piece != null;
        }
    }

    public static class SetDescriptions
    {
        // "(2) +10% damage", with the value of each rarity asked for when the bonus has none of its own.
        public static string DescribeSetBonus(MagicItemEffectDefinition effectDef, SetBonusInfo bonus, List<ItemRarity> rarities)
        {
            string text;
            if (bonus.Effect.Values != null) text = MagicItem.GetEffectText(effectDef, bonus.Effect.Values.MaxValue);
            else if (effectDef.ValuesPerRarity == null) text = effectDef.GetName();
            else
            {
                var values = rarities.Select(effectDef.GetValuesForRarity).Where(v => v != null).Select(v => v.MaxValue).Distinct().ToList();
                text = values.Count == 0 ? effectDef.GetName()
                    : MagicItem.GetEffectText(effectDef, values[0]) + (values.Count > 1 ? " (" + string.Join("/", values.Select(v => v.ToString("0.#"))) + ")" : "");
            }
            return $"({bonus.Count}) {text}";
        }
    }
}
