// Stand-in for the Boss Stars After Defeat mod's trophy rule that the bundle looks up by name:
// a trophy chance (percent) by a creature's stars, applied by its patch on a creature's drop list,
// written for this project from the bundle's callers.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BossStarsAfterDefeat
{
    public static class Plugin
    {
        public static float[] _trophyChanceTable = { 0f, 25f, 50f };

        // Puts the mod's patch on CharacterDrop.GenerateDropList, as the mod does when it loads.
        public static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(Postfix)));
        }

        // A trophy that did not drop gets one more roll at the chance for the creature's stars.
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result, Character ___m_character)
        {
            if (__result == null || ___m_character == null || _trophyChanceTable == null || _trophyChanceTable.Length == 0) return;
            int stars = Mathf.Clamp(___m_character.GetLevel() - 1, 0, _trophyChanceTable.Length - 1);
            float chance = _trophyChanceTable[stars] / 100f;
            foreach (CharacterDrop.Drop drop in __instance.m_drops)
            {
                if (drop.m_prefab == null || __result.Exists(pair => pair.Key == drop.m_prefab)) continue;
                ItemDrop item = drop.m_prefab.GetComponent<ItemDrop>();
                if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                if (Random.value < chance) __result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, 1));
            }
        }
    }
}
