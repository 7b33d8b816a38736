// Stand-in for the Epic Loot mod's tooltip lines, written for this project from the bundle's
// callers: the magic effects of an item gathered one line each, and the patch that adds them,
// with their stars, to the game's item tooltip.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace EpicLoot
{
    public class TooltipEffect
    {
        public string EffectType;
        public string Text;
    }

    public static class TooltipGatherer
    {
        // The item's effects, then the effects of the shards in its sockets.
        public static List<TooltipEffect> GatherEffects(ItemDrop.ItemData item)
        {
            var effects = new List<TooltipEffect>();
            if (item == null || !item.IsMagic(out MagicItem magicItem) || magicItem.IsUnidentified) return effects;
            foreach (var effect in magicItem.GetEffects(null, true))
            {
                string text = MagicItemEffectDefinitions.TryGet(effect.EffectType, out var definition)
                    ? MagicItem.GetEffectText(definition, effect.EffectValue)
                    : effect.EffectType + " " + effect.EffectValue.ToString("0.#");
                effects.Add(new TooltipEffect { EffectType = effect.EffectType, Text = text });
            }
            return effects;
        }

        [HarmonyPatch]
        public static class TooltipPatch
        {
            // The static item tooltip with the most parameters.
            private static MethodBase TargetMethod()
            {
                return typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .Where(m => m.Name == nameof(ItemDrop.ItemData.GetTooltip) && m.ReturnType == typeof(string)
                        && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))
                    .OrderByDescending(m => m.GetParameters().Length).First();
            }

            private static void Postfix(ItemDrop.ItemData __0, ref string __result)
            {
                if (__0 == null || !__0.IsMagic(out MagicItem magicItem)) return;
                var text = new StringBuilder(__result);
                text.Append($"\n<color={EpicLoot.GetRarityColor(magicItem.Rarity)}>{EpicLoot.GetRarityDisplayName(magicItem.Rarity)}</color>");
                if (magicItem.IsUnidentified) text.Append("\n$mod_epicloot_unidentified");
                foreach (var effect in GatherEffects(__0))
                {
                    string stars = MagicEffectRarity.Stars(MagicItemEffectDefinitions.Get(effect.EffectType));
                    text.Append("\n\u2022 ").Append(effect.Text).Append(stars.Length > 0 ? " " + stars : "");
                }
                if (magicItem.SocketCount > 0) text.Append($"\n$mod_epicloot_sockets: {magicItem.Sockets.Count}/{magicItem.SocketCount}");
                __result = text.ToString();
            }
        }
    }
}
