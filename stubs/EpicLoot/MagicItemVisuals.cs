// Stand-in for the Epic Loot mod's looks of worn magic items, written for this project from the
// bundle's callers: under the wearer, one object per equipped magic item with a glow in its
// rarity's colour and, for a legendary, its look; shown on equip, removed on unequip.
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    public class MagicItemVisuals : MonoBehaviour
    {
        public GameObject Glow;
        public GameObject LegendaryLook;
        public ItemDrop.ItemData Item;

        private static MagicItemVisuals Find(Transform wearer, ItemDrop.ItemData item)
        {
            foreach (var visuals in wearer.GetComponentsInChildren<MagicItemVisuals>(true))
                if (visuals.Item == item) return visuals;
            return null;
        }

        public static MagicItemVisuals Show(Transform wearer, ItemDrop.ItemData item)
        {
            if (wearer == null || item == null || !item.IsMagic(out MagicItem magicItem)) return null;
            var visuals = Find(wearer, item);
            if (visuals != null) return visuals;
            visuals = new GameObject("MagicItemVisuals").AddComponent<MagicItemVisuals>();
            visuals.transform.SetParent(wearer, false);
            visuals.Item = item;
            visuals.Glow = new GameObject("Glow " + EpicLoot.GetRarityColor(magicItem.Rarity));
            visuals.Glow.transform.SetParent(visuals.transform, false);
            if (!string.IsNullOrEmpty(magicItem.LegendaryID))
            {
                visuals.LegendaryLook = new GameObject("Legendary " + magicItem.LegendaryID);
                visuals.LegendaryLook.transform.SetParent(visuals.transform, false);
            }
            return visuals;
        }

        public static void Hide(Transform wearer, ItemDrop.ItemData item)
        {
            var visuals = wearer != null ? Find(wearer, item) : null;
            if (visuals != null) DestroyImmediate(visuals.gameObject);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        public static class MagicItemVisuals_EquipItem_Patch
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData __0, bool __result)
            {
                if (__result) Show(__instance.transform, __0);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        public static class MagicItemVisuals_UnequipItem_Patch
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData __0)
            {
                if (__0 != null && !__0.m_equipped) Hide(__instance.transform, __0);
            }
        }
    }
}
