// Stand-in for the Epic Loot mod's effect code that the bundle reaches, written for this project
// from the bundle's callers: the Lucky Loot shard (a chance, from the best worn value of a
// player nearby, that a creature's drops are multiplied and extra magic items rolled), Darting
// Thoughts (less max eitr) and Reduce Eitr Cost (taken off what a cast uses).
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot.MagicItemEffects.Shards
{
    public static class LuckyLoot
    {
        private const float Range = 50f;
        private const int MaxMultiplier = 10;
        private const float BonusRollsMin = 1f;
        private const float BonusRollsMax = 3f;

        // The last lucky drop: whose it was, how many extra magic rolls it got, and when.
        private static CharacterDrop _pendingOwner;
        private static int _pendingRolls;
        private static float _pendingStamp;

        // The highest Lucky Loot value (a chance in percent) worn by a player in range.
        public static float BestNearbyValue(Vector3 position)
        {
            float best = 0f;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && Vector3.Distance(player.transform.position, position) <= Range)
                    best = Mathf.Max(best, player.GetTotalActiveMagicEffectValue(MagicEffectType.LuckyLoot));
            }
            return best;
        }

        // 2x from any value, one more for each 10 points, at most GetMaxMultiplier.
        public static int Multiplier(float value)
        {
            return value <= 0f ? 1 : Mathf.Clamp(1 + Mathf.CeilToInt(value / 10f), 2, GetMaxMultiplier());
        }

        public static int GetMaxMultiplier() => MaxMultiplier;

        public static float GetBonusRollsMin() => BonusRollsMin;

        public static float GetBonusRollsMax() => BonusRollsMax;

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        public class LuckyLoot_CharacterDrop_GenerateDropList_Patch
        {
            public static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                if (__instance == null || __result == null) return;
                float value = BestNearbyValue(__instance.transform.position);
                if (value <= 0f || Random.value >= value * 0.01f) return;
                int multiplier = Multiplier(value);
                // Trophies stay as they dropped.
                for (int i = 0; i < __result.Count; i++)
                {
                    var item = __result[i].Key != null ? __result[i].Key.GetComponent<ItemDrop>() : null;
                    if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) continue;
                    __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, __result[i].Value * multiplier);
                }
                _pendingOwner = __instance;
                _pendingRolls = Mathf.RoundToInt(GetBonusRollsMin() + (GetBonusRollsMax() - GetBonusRollsMin()) * Random.value);
                _pendingStamp = Time.time;
            }
        }
    }
}

namespace EpicLoot.Magic.MagicItemEffects
{
    public static class DartingThoughts
    {
        // Max eitr goes down by half the worn value, to nothing at 200%.
        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxEitr))]
        public static class ModifyMaxEitr
        {
            public static void Postfix(Player __instance, ref float __result)
            {
                if (__instance != null && __instance.HasActiveMagicEffect(MagicEffectType.DartingThoughts, out float value, 0.01f))
                    __result *= Mathf.Max(0f, 1f - value * 0.5f);
            }
        }
    }
}

namespace EpicLoot.MagicItemEffects
{
    public static class ReduceEitrCost
    {
        // What the player pays for a cast: the worn reductions come off.
        [HarmonyPatch(typeof(Player), nameof(Player.UseEitr))]
        public static class ReduceEitrCost_UseEitr_Patch
        {
            public static void Prefix(Player __instance, ref float __0)
            {
                float reduction = __instance.GetTotalActiveMagicEffectValue(MagicEffectType.ReduceEitrCost, 0.01f);
                if (reduction > 0f) __0 *= Mathf.Max(0f, 1f - reduction);
            }
        }
    }
}
