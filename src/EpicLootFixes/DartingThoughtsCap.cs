using BepInEx.Configuration;
using FentetorCore;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootFixes
{
    /// <summary>
    /// Darting Thoughts lowers max eitr by half its value, and worn items add up. With the
    /// setting below 100 the total penalty stops at that percentage. If this Epic Loot
    /// version has no Darting Thoughts code, the module stays off.
    /// </summary>
    internal static class DartingThoughtsCap
    {
        private static ConfigEntry<int> _limit;
        /// <summary>
        /// Total 2.13 (213%) gives a penalty of 1.065, which takes all max eitr without the cap.
        /// </summary>
        private const float PenaltyRatio = 0.5f; // half the effect's value

        internal static void Bind(ModuleConfig config)
        {
            _limit = config.Bind("Darting Thoughts", "Max eitr penalty limit (%)", 75,
                new ConfigDescription(
                    "Darting Thoughts lowers max eitr by half its value, and worn items add up: 3 items at 213% took all of it (max eitr 0). The penalty stops here, so with 75 you always keep a quarter of your max eitr. The extra eitr regen is not changed. 100 = no limit (Epic Loot's own).",
                    new AcceptableValueRange<int>(0, 100)));
        }

        internal static void Patch(Harmony harmony, BepInEx.Logging.ManualLogSource log)
        {
            var method = AccessTools.Method(
                AccessTools.TypeByName("EpicLoot.Magic.MagicItemEffects.DartingThoughts+ModifyMaxEitr"),
                "Postfix");
            if (method != null)
            {
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(DartingThoughtsCap), nameof(Limited)));
            }
            else
            {
                log.LogWarning("Darting Thoughts limit is off: this Epic Loot version has no Darting Thoughts code we know.");
            }
        }

        /// <summary>
        /// __0 and __1 are the first two arguments of Epic Loot's postfix. Returning false skips
        /// that postfix, so the penalty is applied only here.
        /// </summary>
        private static bool Limited(Player __0, ref float __1)
        {
            if (_limit.Value >= 100)
            {
                return true; // Epic Loot's own
            }
            if (__0 != null && __0.HasActiveMagicEffect(MagicEffectType.DartingThoughts, out var total))
            {
                // The penalty is clamped to the limit: 1.065 with a limit of 75 becomes 0.75, so
                // max eitr is multiplied by 0.25. A limit of 0 leaves max eitr unchanged.
                __1 *= 1f - Mathf.Clamp(total * DartingThoughtsCap.PenaltyRatio, 0f, _limit.Value / 100f);
            }
            return false;
        }
    }
}
