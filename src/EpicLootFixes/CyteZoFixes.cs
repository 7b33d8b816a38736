using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using EpicLoot;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace EpicLootFixes
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.epiclootfixes";
        public const string Name = "Fentetor's Epic Loot Fixes";
        public const string Version = "1.4.0";

        /// <summary>
        /// The Epic Loot plugin's BepInEx id, the one it registers under.
        /// </summary>
        const string EpicLootGuid = "randyknapp.mods.epicloot";

        static ConfigEntry<bool> _luckyMessage;
        static ConfigEntry<bool> _luckyBirds;
        // What a lucky kill does with trophies (Epic Loot's own rule is Never, trophies are never multiplied)
        public enum TrophyRule
        {
            Never,        // an Epic Loot lack, left as it is
            SecondChance, // a trophy a kill did not drop rolls for itself, with the Lucky chance and multiplier; the trophies of a lucky kill
                          // are multiplied by the set amount (2), a boss's trophy (always dropped) is left as it is
            Multiply,     // the trophies of a kill are multiplied by the Lucky multiplier (a boss's excepted) like the other loot
        }
        static ConfigEntry<TrophyRule> _luckyTrophies;
        static ConfigEntry<int> _luckyTrophyAmount;

        internal static ManualLogSource Log;

        static ConfigEntry<MessageHud.MessageType> _luckyPosition;

        const string LuckyRpc = "Fentetor_LuckyLoot";
        const float LuckyRange = 100f;

        // Lucky proc: the prefix remembers who was rolling; if the postfix finds a new owner the roll was for this loot
        static readonly Type Lucky = AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.LuckyLoot");
        /// <summary>
        /// Epic Loot's own Lucky Loot postfix on GenerateDropList; it is patched around so the
        /// static owner, rolls and stamp can be compared before and after it runs.
        /// </summary>
        static readonly MethodInfo LuckyPostfix = AccessTools.Method(AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.LuckyLoot+LuckyLoot_CharacterDrop_GenerateDropList_Patch"), "Postfix");
        static readonly FieldInfo PendingOwner = Lucky == null ? null : AccessTools.Field(Lucky, "_pendingOwner");
        static readonly FieldInfo PendingRolls = Lucky == null ? null : AccessTools.Field(Lucky, "_pendingRolls");
        static readonly FieldInfo PendingStamp = Lucky == null ? null : AccessTools.Field(Lucky, "_pendingStamp");
        static readonly MethodInfo BestNearbyValue = Lucky == null ? null : AccessTools.Method(Lucky, "BestNearbyValue");
        static readonly MethodInfo Multiplier = Lucky == null ? null : AccessTools.Method(Lucky, "Multiplier");
        /// <summary>
        /// The creature a CharacterDrop belongs to; its position places the message and its level
        /// drives the trophy chance.
        /// </summary>
        static readonly AccessTools.FieldRef<CharacterDrop, Character> CreatureOf = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");

        sealed class LuckyBefore
        {
            public object Owner;
            public float Stamp; // the owner entry's timestamp: a new loot keeps the owner but has a new one, which is when the roll is fresh
        }

        // Lucky Loot trophies; boss stars after defeat
        static readonly Type BossStars = AccessTools.TypeByName("BossStarsAfterDefeat.Plugin");
        static readonly FieldInfo BossStarsTable = BossStars == null ? null : AccessTools.Field(BossStars, "_trophyChanceTable");

        // set on a Lucky Loot kill, for its trophies
        static CharacterDrop _luckyDrop;
        static int _luckyMultiplier;

        // Lucky Loot multiplies the drops of birds too (an Epic Loot lack, it only does creatures)
        // set when a lucky bird is about to drop its loot (the drop list is generated synchronously, in OnDestroyed)
        static int _birdMultiplier;
        [HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
        [HarmonyPrefix]
        static void BirdDropsBefore(DropOnDestroyed __instance)
        {
            // Reset first so a bird that is not lucky never inherits a multiplier from an earlier
            // one.
            _birdMultiplier = 0;
            if (!_luckyBirds.Value || BestNearbyValue == null || Multiplier == null) return;
            if (__instance.GetComponentInParent<RandomFlyingBird>() == null && __instance.GetComponentInChildren<RandomFlyingBird>() == null) return;
            var pos = __instance.transform.position;
            float value = (float)BestNearbyValue.Invoke(null, new object[] { pos });
            // The nearby value is a percent: 25 gives a 0.25 chance per bird.
            if (value <= 0f || UnityEngine.Random.value >= value * 0.01f) return;
            int m = (int)Multiplier.Invoke(null, new object[] { value });
            if (m <= 1) return;
            _birdMultiplier = m;
            string name = Utils.GetPrefabName(__instance.gameObject);
            // The name is only used for the log and the message text.
            if (name == "Seagal") name = "Seagull"; // the prefab is misspelled
            Log?.LogInfo($"Lucky Loot proc on bird {name}: {m}x drops (value {value}).");
            SendLucky(pos, name, m, 0);
        }

        // with no drop list (no loot table, or chance rolled false) the flag must not linger on the next kill
        [HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
        [HarmonyFinalizer]
        static System.Exception BirdDropsAfter(System.Exception __exception)
        {
            _birdMultiplier = 0;
            return __exception;
        }

        // copies the list as it was before adding the extra copies
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { typeof(int) })]
        [HarmonyPostfix]
        static void MultiplyBirdDrops(ref List<GameObject> __result)
        {
            if (_birdMultiplier <= 1 || __result == null || __result.Count == 0) return;
            var original = new List<GameObject>(__result);
            // Caps the total near 100 items: a list of 30 drops allows at most a 3x multiplier,
            // and 101 or more drops leave it at 1x.
            int m = Mathf.Min(_birdMultiplier, Mathf.Max(1, 100 / original.Count));
            for (int i = 1; i < m; i++) __result.AddRange(original);
            // Cleared once used, so a second GetDropList during the same destruction is not
            // multiplied.
            _birdMultiplier = 0;
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        static void RegisterRpc()
        {
            // Registered on every Game.Start, since every peer must be able to receive the
            // message.
            ZRoutedRpc.instance?.Register<ZPackage>(LuckyRpc, OnLucky);
        }

        static void OnLucky(long sender, ZPackage package)
        {
            var pos = package.ReadVector3();
            string name = package.ReadString();
            int multiplier = package.ReadInt();
            int rolls = package.ReadInt();

            var local = Player.m_localPlayer;
            // Each peer filters for itself, because the message is broadcast to everyone.
            if (!_luckyMessage.Value || local == null || Vector3.Distance(local.transform.position, pos) > LuckyRange) return;

            string display = Localization.instance != null ? Localization.instance.Localize(name) : name;
            string text = "Lucky Loot! " + display + ":" +
                (multiplier > 1 ? $" {multiplier}x drops" : " more drops") +
                (rolls > 0 ? $", +{rolls} magic item roll{(rolls == 1 ? "" : "s")}" : "");
            local.Message(_luckyPosition.Value, text);
        }

        void MigrateConfig()
        {
            // renamed from welravan.valheim.*; the old file is copied over once if the new one does not exist
            string old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // An existing new file always wins, so the copy happens at most once.
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(old)) return;
            File.Copy(old, Config.ConfigFilePath);
            Config.Reload();
        }

        void Awake()
        {
            MigrateConfig();

            // lucky loot message and trophies are bound even if their patches do not load (Epic Loot version mismatch), so the setting exists
            _luckyMessage = Config.Bind("Lucky Loot", "Show Lucky Loot message", true,
                "Show a message when the Lucky Loot shard multiplies a creature's drops (e.g. \"Lucky Loot! Boar: 6x drops, +2 magic item rolls\").");
            _luckyPosition = Config.Bind("Lucky Loot", "Message position", MessageHud.MessageType.Center,
                "Center: big message in the middle of the screen. TopLeft: small line in the top left corner.");
            _luckyBirds = Config.Bind("Lucky Loot", "Lucky Loot on birds", true,
                "Birds (crows, seagulls) can get Lucky Loot too, with the same chance and drop multiplier as creatures. (Epic Loot itself only does creatures.)");
            _luckyTrophies = Config.Bind("Lucky Loot", "Trophies", TrophyRule.SecondChance,
                "What Lucky Loot does with trophies. " +
                "Never: Epic Loot's own rule, trophies are never multiplied. " +
                "SecondChance: a lucky kill that did not drop its trophy rolls it once more, at its drop chance times the Lucky multiplier (at most 100%), and a lucky kill's trophies are multiplied by the setting below (2 = double); a boss's trophy (always dropped) stays as it is. The chance and amount include stars and Boss Stars After Defeat (Combat and Loot). " +
                "Multiply: trophies are multiplied by the Lucky multiplier like the other loot, except a boss's trophy. Decided by the game that rolls the drops, like Lucky Loot itself.");
            _luckyTrophyAmount = Config.Bind("Lucky Loot", "Trophy amount on lucky kills (x)", 2,
                new ConfigDescription("SecondChance only: a lucky kill's trophies (dropped normally or by the second roll) are multiplied by this. 1 = the normal amount. Never a boss's trophy.", new AcceptableValueRange<int>(1, 10)));

            Log = Logger;

            DamageStacking.Bind(Config);
            SummonLimit.Bind(Config);
            AugmentChoices.Bind(Config);
            EitrCost.Bind(Config);
            DartingThoughtsCap.Bind(Config);
            SortedEffects.Bind(Config);

            // The Plugin patch class also carries the bird patches; its Harmony instance is reused
            // for the manual patches below.
            Harmony harmony = PatchModule(typeof(Plugin));
            PatchModule(typeof(DamageStacking));
            PatchModule(typeof(SummonLimit));
            PatchModule(typeof(AugmentChoices));
            PatchModule(typeof(EitrCost));
            DartingThoughtsCap.Patch(harmony, Logger);
            SortedEffects.Patch(harmony, Logger);
            DamageStacking.Start();

            // All four members are needed together; without any of them the proc cannot be
            // detected, so both the message and the trophies stay off.
            if (LuckyPostfix != null && PendingOwner != null && PendingRolls != null && PendingStamp != null)
            {
                var before = new HarmonyMethod(typeof(Plugin), nameof(BeforeLucky));
                var after = new HarmonyMethod(typeof(Plugin), nameof(AfterLucky));
                harmony.Patch(LuckyPostfix, prefix: before, postfix: after);

                var mGenerate = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
                // Priority -100 makes this run after the other GenerateDropList postfixes,
                // including Lucky Loot's own multiplying and Boss Stars', so the trophies it sees
                // are final.
                harmony.Patch(mGenerate, postfix: new HarmonyMethod(typeof(Plugin), nameof(LateTrophies)) { priority = -100 });
            }
            else
            {
                Logger.LogWarning("Lucky Loot message and trophies are off: this Epic Loot version has no Lucky Loot shard code we know.");
            }
        }

        void OnDestroy()
        {
            DamageStacking.Stop();
        }

        static void SendLucky(Vector3 position, string name, int multiplier, int rolls)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(position);
            pkg.Write(name);
            pkg.Write(multiplier);
            pkg.Write(rolls);
            // Target 0 sends the message to every peer, the sender included.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, LuckyRpc, pkg);
        }

        static void BeforeLucky(out LuckyBefore __state)
        {
            // Taken before Epic Loot's postfix runs, so the after-patch can tell whether the
            // postfix wrote a new record.
            __state = new LuckyBefore {
                Owner = PendingOwner.GetValue(null),
                Stamp = (float)PendingStamp.GetValue(null),
            };
        }

        static void AfterLucky(CharacterDrop __0, LuckyBefore __state)
        {
            // The first argument is the CharacterDrop Epic Loot's postfix was called for.
            if (__0 == null || CreatureOf(__0) == null) return;
            var owner = PendingOwner.GetValue(null) as CharacterDrop;
            float stamp = (float)PendingStamp.GetValue(null);
            // a new owner is a new kill record; a new loot from the same killer keeps the owner but has a new stamp, which is when the roll is fresh
            if (owner != __0 || (__state.Owner == (object)owner && stamp == __state.Stamp)) return;
            var killer = CreatureOf(__0);
            var pos = killer.transform.position;
            int mult = 0;
            if (BestNearbyValue != null && Multiplier != null)
                mult = (int)Multiplier.Invoke(null, new object[] { (float)BestNearbyValue.Invoke(null, new object[] { pos }) });
            if (mult > 1)
            {
                _luckyDrop = __0;
                _luckyMultiplier = mult;
            }
            // Sent even when the multiplier is 1 or less, with the magic item rolls counted.
            SendLucky(pos, killer.m_name ?? "", mult, (int)PendingRolls.GetValue(null));
        }

        static void LateTrophies(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            // Only the kill AfterLucky marked; any other CharacterDrop passes through untouched.
            if (_luckyDrop == null || _luckyDrop != __instance) return;
            int m = _luckyMultiplier;
            // Cleared before the early returns, so a stale kill is never reused.
            _luckyDrop = null;
            var killer = CreatureOf(__instance);
            if (__result == null || killer == null || __instance.m_drops == null) return;

            var rule = _luckyTrophies.Value;
            if (rule == TrophyRule.Never) return;

            // Level 1 means no stars; values below 1 are raised to 1.
            int level = Mathf.Max(1, killer.GetLevel());
            foreach (var drop in __instance.m_drops)
            {
                // One-per-player trophies are skipped in both rules.
                if (drop == null || drop.m_prefab == null || drop.m_onePerPlayer || !IsTrophy(drop.m_prefab)) continue;
                var prefab = drop.m_prefab;
                // The last matching entry is used; -1 means the kill did not drop this trophy.
                int last = __result.FindIndex(p => p.Key == prefab);

                if (rule == TrophyRule.Multiply)
                {
                    // a lucky kill's trophies are multiplied like the other loot (a boss's are not)
                    if (last >= 0 && !killer.IsBoss())
                    {
                        // Amounts are capped at 100 per stack, so 40 x 3 gives 100.
                        __result[last] = new KeyValuePair<GameObject, int>(prefab, Mathf.Min(100, __result[last].Value * m));
                        Log?.LogInfo($"Lucky Loot: {killer.m_name} trophy x{m}.");
                    }
                    continue;
                }

                if (killer.IsBoss()) continue; // a boss always drops its own trophy, nothing to second-roll

                string how = "dropped anyway";
                if (last < 0)
                {
                    // chance as GenerateDropList rolled it, by star level
                    float chance = drop.m_levelMultiplier ? drop.m_chance * ChanceFactor(level) : drop.m_chance;
                    // Boss Stars After Defeat's trophy chance, if higher
                    chance = Mathf.Max(chance, BossStarsChance(level - 1));
                    // A chance of 0 can never drop, and a chance of 1 or more already dropped, so
                    // neither gets a second roll.
                    if (chance <= 0f || chance >= 1f) continue;
                    // For example a 10% chance with a 6x multiplier gives 60%, capped at 100%.
                    float boosted = Mathf.Min(1f, chance * m);
                    if (UnityEngine.Random.value >= boosted) continue; // the second roll
                    int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
                    if (drop.m_levelMultiplier || SlsBool("ScaleAllLootByLevel"))
                    {
                        // The amount is rounded to a whole factor; with the plain fallback, 2
                        // stars give 4x.
                        if (!drop.m_levelMultiplierNotAmount) amount *= Mathf.RoundToInt(AmountFactor(level));
                    }
                    __result.Add(new KeyValuePair<GameObject, int>(prefab, Mathf.Clamp(amount, 1, 100)));
                    last = __result.Count - 1;
                    // LuckyRange is 100 and doubles as the percent factor here.
                    how = $"second chance {chance * LuckyRange:0.#}% x {m} = {boosted * LuckyRange:0}%";
                }

                // Clamped again to 1 to 10, in case the setting goes past its range.
                int boost = Mathf.Clamp(_luckyTrophyAmount.Value, 1, 10);
                if (boost > 1) __result[last] = new KeyValuePair<GameObject, int>(prefab, Mathf.Min(100, __result[last].Value * boost));
                Log?.LogInfo($"Lucky Loot second chance: {killer.m_name} dropped {__result[last].Value} trophy ({how}, x{boost}).");
            }
        }

        static bool IsTrophy(GameObject prefab)
        {
            var drop = prefab.GetComponent<ItemDrop>();
            return drop != null && drop.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }

        // Boss Stars After Defeat's table index is the boss's level minus one (level 1 = 0 stars)
        static float BossStarsChance(int stars)
        {
            // Without the Boss Stars plugin, or with an empty table, it adds nothing (0).
            if (BossStarsTable == null || !(BossStarsTable.GetValue(null) is float[] table) || table.Length == 0) return 0f;
            // only if its patch is still on the method; a patching error would otherwise raise every kill's trophy chance
            var mGenerate = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
            var info = Harmony.GetPatchInfo(mGenerate);
            if (info == null || !info.Postfixes.Any(p => p.PatchMethod?.DeclaringType == BossStars)) return 0f;
            // Out-of-range star counts are clamped to the table's ends.
            return table[Mathf.Clamp(stars, 0, table.Length - 1)] / 100f;
        }

        // Star Level System's loot scaling settings (StarLevelSystem.common.ValConfig)
        static readonly Type SlsConfig = AccessTools.TypeByName("StarLevelSystem.common.ValConfig");
        /// <summary>
        /// Read by reflection so that Star Level System stays optional; null when it is missing.
        /// </summary>
        static object SlsValue(string name) => SlsConfig == null ? null : (AccessTools.Field(SlsConfig, name)?.GetValue(null) as ConfigEntryBase)?.BoxedValue;
        static bool SlsBool(string name) => SlsValue(name) is bool b && b;

        static float AmountFactor(int level)
        {
            // ScaleAllLootByLevel is checked by the caller
            if (level <= 1) return 1f;
            string type = SlsValue("LootDropCalculationType") as string;
            // Without Star Level System the factor doubles per level: level 3 gives 4.
            if (type == null || !(SlsValue("PerLevelLootScale") is float scale)) return Mathf.Pow(2f, level - 1);
            float value = type == "Exponential" ? Mathf.Pow(1f + scale, level - 1)
                : level * scale;
            return Mathf.Max(1f, Mathf.Round(value));
        }

        static float ChanceFactor(int level)
        {
            string type = SlsValue("LootDropCalculationType") as string;
            if (type == "ChancePerLevel" && SlsValue("ChanceBaseChancePerLevel") is float baseChance && SlsValue("PerLevelLootChanceScale") is float chanceScale)
                return baseChance + chanceScale * level;
            return AmountFactor(level); // without ChancePerLevel the loot multiplier by level decides the chance
        }
    }

    internal static class SummonLimit
    {
        static ConfigEntry<bool> _double;

        internal static void Bind(ModuleConfig config)
        {
            _double = config.Bind("Double and Triple Shot", "Double Magic Shot doubles the summon limit", true,
                new ConfigDescription("A summoning staff (the Staff of the Wild's roots) allows 10 summons around at once. Double Magic Shot fires two per cast, so it hits that limit twice as fast. On: with Double Magic Shot on the staff the limit is 20. Set by the host, the same for everyone.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
        [HarmonyPrefix]
        static void Setup(SpawnAbility __instance, ItemDrop.ItemData item)
        {
            var sa = __instance;
            // A limit of 0 stays 0, and the doubling applies to this staff's setup only.
            if (_double.Value && item != null && sa.m_maxSpawned > 0 && item.HasMagicEffect("DoubleMagicShot", true))
            {
                // Double Magic Shot doubles the cast, so the limit doubles too
                sa.m_maxSpawned *= 2;
            }
        }
    }
}
