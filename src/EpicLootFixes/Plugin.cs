/*
 * Loads as a BepInEx plugin that binds the settings and Harmony patches of several Epic Loot fix
 * modules, and adds Lucky Loot extras: an on-screen message, trophy handling and procs on birds.
 * Around Epic Loot's Lucky Loot postfix, BeforeLucky snapshots the shard's static pending owner
 * and stamp and AfterLucky compares them against it. A proc on this CharacterDrop is then
 * broadcast through SendLucky and handed to LateTrophies through _luckyDrop and _luckyMultiplier.
 * LateTrophies runs as a late GenerateDropList postfix and consumes that state for the same drop
 * only. Bird kills use _birdMultiplier, which a DropOnDestroyed prefix sets and the DropTable
 * postfix consumes, and receivers show the message through OnLucky, registered in Awake and again
 * after Game.Start.
 */
namespace EpicLootFixes;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Utils;
using HarmonyLib;
using FentetorCore;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency(EpicLootGuid, BepInDependency.DependencyFlags.SoftDependency)]

public class Plugin : FentetorModule {

	public const string Guid = "fentetor.valheim.epiclootfixes";
	public const string Name = "Fentetor's Epic Loot Fixes";
	public const string Version = "1.4.1";

	/// <summary>
	/// Soft dependency: when Epic Loot is absent, the type lookups below return null and Awake
	/// skips the Lucky Loot patches with a warning.
	/// </summary>
	private const string EpicLootGuid = "randyknapp.mods.epicloot";

	private const string LuckyRpc = "Fentetor_LuckyLoot";
	/// <summary>
	/// OnLucky shows the message only when the local player is within this many units of the kill.
	/// </summary>
	private const float LuckyRange = 100f;

	public enum TrophyRule { Never, SecondChance, Multiply }

	private static ConfigEntry<bool>? _luckyMessage;
	private static ConfigEntry<MessageHud.MessageType>? _luckyPosition;
	private static ConfigEntry<bool>? _luckyBirds;
	private static ConfigEntry<TrophyRule>? _luckyTrophies;
	private static ConfigEntry<int>? _luckyTrophyAmount;

	internal static ManualLogSource? Log;

	/// <summary>
	/// Private members of Epic Loot's Lucky Loot shard, found by name; if the postfix or any of the
	/// three pending fields is null, Awake leaves the message and trophy patches off.
	/// </summary>
	private static readonly Type? Lucky = AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.LuckyLoot");
	private static readonly MethodInfo? LuckyPostfix = AccessTools.Method(AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.LuckyLoot+LuckyLoot_CharacterDrop_GenerateDropList_Patch"), "Postfix");
	private static readonly FieldInfo? PendingOwner = Lucky == null ? null : AccessTools.Field(Lucky, "_pendingOwner");
	private static readonly FieldInfo? PendingRolls = Lucky == null ? null : AccessTools.Field(Lucky, "_pendingRolls");
	private static readonly FieldInfo? PendingStamp = Lucky == null ? null : AccessTools.Field(Lucky, "_pendingStamp");
	/// <summary>
	/// Holds the pending owner and stamp as read just before Epic Loot's postfix, handed to
	/// AfterLucky as Harmony's __state.
	/// </summary>
	private sealed class LuckyBefore { public object Owner; public float Stamp; }

	private static void BeforeLucky(out LuckyBefore __state) {
		__state = new LuckyBefore { Owner = PendingOwner.GetValue(null), Stamp = (float) PendingStamp.GetValue(null) };
	}

	private static readonly MethodInfo? BestNearbyValue = Lucky == null ? null : AccessTools.Method(Lucky, "BestNearbyValue");
	private static readonly MethodInfo? Multiplier = Lucky == null ? null : AccessTools.Method(Lucky, "Multiplier");

	private static readonly AccessTools.FieldRef<CharacterDrop, Character>? CreatureOf = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");

	private static void AfterLucky(CharacterDrop __0, LuckyBefore __state) {
		if (__0 == null || CreatureOf(__0) == null) { return; }
		CharacterDrop pending = PendingOwner.GetValue(null) as CharacterDrop;
		float stamp = (float) PendingStamp.GetValue(null);
		// A new proc for this drop shows as the pending owner now being this CharacterDrop with
		// the owner or the stamp differing from the snapshot; an unchanged pair is an entry left
		// from an earlier call.
		if (pending != __0 || (__state.Owner == pending && stamp == __state.Stamp)) { return; }
		Character creature = CreatureOf(__0);
		Vector3 position = creature.transform.position;
		int value = 0;
		if (BestNearbyValue != null && Multiplier != null) {
			// Multiplier is fed the best nearby Lucky value at the creature's position; when
			// either method is missing, value stays 0 and the message is still sent, just without
			// the Nx part.
			value = (int) Multiplier.Invoke(null, new object[] { (float) BestNearbyValue.Invoke(null, new object[] { position }) });
		}
		// Only a real multiplication, above 1, arms LateTrophies.
		if (value > 1) {
			_luckyDrop = __0;
			_luckyMultiplier = value;
		}
		SendLucky(position, creature.m_name ?? "", value, (int) PendingRolls.GetValue(null));
	}

	private static CharacterDrop? _luckyDrop;
	private static int _luckyMultiplier;
	private static int _birdMultiplier;

	private static void LateTrophies(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result) {
		// A drop list for another CharacterDrop leaves the armed state untouched; for the matching
		// one it is cleared at once, so one proc affects at most one drop list.
		if (_luckyDrop == null || _luckyDrop != __instance) { return; }
		int multiplier = _luckyMultiplier;
		_luckyDrop = null;
		Character creature = CreatureOf(__instance);
		if (__result == null || creature == null || __instance.m_drops == null) { return; }
		TrophyRule rule = _luckyTrophies!.Value;
		if (rule == TrophyRule.Never) { return; }
		// The level is at least 1 here, and level - 1 serves below as the star count.
		int level = Mathf.Max(1, creature.GetLevel());
		foreach (CharacterDrop.Drop drop in __instance.m_drops) {
			// Only trophy drops that are not one-per-player count; at is the trophy's index in the
			// rolled list, or -1 when it did not drop.
			if (drop == null || drop.m_prefab == null || drop.m_onePerPlayer || !IsTrophy(drop.m_prefab)) { continue; }
			GameObject prefab = drop.m_prefab;
			int at = __result.FindIndex(p => p.Key == prefab);
			if (rule == TrophyRule.Multiply) {
				// a lucky kill is just as lucky for its trophies
				if (at >= 0 && !creature.IsBoss()) {
					// Example: one trophy with multiplier 10 becomes 10; the product is capped at
					// 100.
					__result[at] = new KeyValuePair<GameObject, int>(prefab, Mathf.Min(100, __result[at].Value * multiplier));
					Log?.LogInfo($"Lucky Loot: {creature.m_name} trophy x{multiplier}.");
				}
				continue;
			}
			// SecondChance: a lucky kill that did not drop its trophy rolls once more, at its usual chance scaled
			// by the Lucky multiplier; a lucky kill's trophies are multiplied as well. Bosses are left alone.
			if (creature.IsBoss()) { continue; }
			string note = "dropped anyway";
			if (at < 0) {
				// A level-scaled chance is multiplied by ChanceFactor, and then raised to the Boss
				// Stars chance for level - 1 stars when that one is higher.
				float chance = drop.m_levelMultiplier ? drop.m_chance * ChanceFactor(level) : drop.m_chance;
				chance = Mathf.Max(chance, BossStarsChance(level - 1));
				if (chance <= 0f || chance >= 1f) { continue; } // configured 0 or 100%: vanilla decides
				// Example: chance 0.1 with multiplier 5 gives a roll of 0.5; chance 0.3 with
				// multiplier 5 caps at 1.
				float roll = Mathf.Min(1f, chance * multiplier);
				if (UnityEngine.Random.value >= roll) { continue; }
				// The integer Range excludes its upper bound, hence the + 1 so m_amountMax can be
				// drawn.
				int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
				if (drop.m_levelMultiplier || SlsBool("ScaleAllLootByLevel")) {
					if (!drop.m_levelMultiplierNotAmount) { amount *= Mathf.RoundToInt(AmountFactor(level)); }
				}
				// The amount is kept between 1 and 100, and at then points to the new entry so the
				// amount setting below applies to it as well.
				__result.Add(new KeyValuePair<GameObject, int>(prefab, Mathf.Clamp(amount, 1, 100)));
				at = __result.Count - 1;
				note = $"second chance {chance * 100f:0.#}% x {multiplier} = {roll * 100f:0}%";
			}
			// Applies both to a trophy already in the list and to one added by the second roll;
			// example: count 2 turns 3 trophies into 6, capped at 100.
			int count = Mathf.Clamp(_luckyTrophyAmount!.Value, 1, 10);
			if (count > 1) { __result[at] = new KeyValuePair<GameObject, int>(prefab, Mathf.Min(100, __result[at].Value * count)); }
			Log?.LogInfo($"Lucky Loot second chance: {creature.m_name} dropped {__result[at].Value} trophy ({note}, x{count}).");
		}
	}

	private static bool IsTrophy(GameObject prefab) {
		ItemDrop item = prefab.GetComponent<ItemDrop>();
		return item != null && item.m_itemData?.m_shared != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
	}

	// BossStarsAfterDefeat's trophy chance by stars (0 when the mod is absent)
	private static readonly Type? BossStars = AccessTools.TypeByName("BossStarsAfterDefeat.Plugin");
	private static readonly FieldInfo? BossStarsTable = BossStars == null ? null : AccessTools.Field(BossStars, "_trophyChanceTable");

	private static float BossStarsChance(int stars) {
		// Table entries are percents indexed by stars; stars beyond the table use its last entry,
		// so 5 stars with a three-entry table read entry 2.
		if (BossStarsTable == null || BossStarsTable.GetValue(null) is not float[] table || table.Length == 0) { return 0f; }
		// only counts while that mods patch is on CharacterDrop.GenerateDropList
		Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(CharacterDrop), "GenerateDropList"));
		if (info == null || !info.Postfixes.Any(p => p.PatchMethod?.DeclaringType == BossStars)) { return 0f; }
		return table[Mathf.Clamp(stars, 0, table.Length - 1)] / 100f;
	}

	private static readonly Type? SlsConfig = AccessTools.TypeByName("StarLevelSystem.common.ValConfig");

	private static object? SlsValue(string name) {
		// Reads the named static ConfigEntry from StarLevelSystem's config class and returns its
		// boxed value, or null when the class or field is missing or the field is not a config
		// entry.
		return SlsConfig == null ? null : (AccessTools.Field(SlsConfig, name)?.GetValue(null) as ConfigEntryBase)?.BoxedValue;
	}

	private static bool SlsBool(string name) { return SlsValue(name) is bool b && b; }

	// StarLevelSystem's loot scaling
	private static float AmountFactor(int level) {
		// Level 1, no stars, never scales amounts.
		if (level <= 1) { return 1f; }
		string type = SlsValue("LootDropCalculationType") as string;
		if (type != null && SlsValue("PerLevelLootScale") is float scale) {
			// Example with PerLevelLootScale 0.4 at level 3: Exponential gives 1.4^2 = 1.96,
			// rounded to 2; any other type gives 3 * 0.4 = 1.2, rounded to 1; the result is never
			// below 1.
			float amount = type == "Exponential" ? Mathf.Pow(1 + scale, level - 1) : level * scale;
			return Mathf.Max(1f, Mathf.Round(amount));
		}
		return Mathf.Pow(2, level - 1); // when StarLevelSystem's config is not readable
	}

	private static float ChanceFactor(int level) {
		if (SlsValue("LootDropCalculationType") as string == "ChancePerLevel" && SlsValue("ChanceBaseChancePerLevel") is float baseChance && SlsValue("PerLevelLootChanceScale") is float scale) {
			// Under ChancePerLevel the chance factor grows linearly with level; any other setup,
			// or a config that cannot be read, reuses the amount factor.
			return baseChance + scale * level;
		}
		return AmountFactor(level);
	}

	private void MigrateConfig() { // one-time move from the GUID this mod shipped under before
		string legacy = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
		// Copies only when the current file is missing, so an existing config is never
		// overwritten; Reload must come before the Bind calls in Awake so they read the copied
		// values.
		if (!File.Exists(Config.ConfigFilePath) && File.Exists(legacy)) {
			File.Copy(legacy, Config.ConfigFilePath);
			Config.Reload();
		}
	}

	private void Awake() {
		MigrateConfig();
		_luckyMessage = Config.Bind("Lucky Loot", "Show Lucky Loot message", true, "Show a short line when the Lucky Loot shard multiplies a creature's drops (e.g. \"Lucky Loot 10x: Boar (+3 magic rolls)\").");
		_luckyPosition = Config.Bind("Lucky Loot", "Message position", MessageHud.MessageType.TopLeft, "TopLeft: small line in the top left corner, like picked-up items. Center: big message in the middle of the screen.");
		// When FirstTime reports true for this key, a stored Center position is switched to
		// TopLeft.
		if (FirstTime("lucky message top left") && _luckyPosition.Value == MessageHud.MessageType.Center) { _luckyPosition.Value = MessageHud.MessageType.TopLeft; }
		_luckyBirds = Config.Bind("Lucky Loot", "Lucky Loot on birds", true, "Birds (crows, seagulls) can get Lucky Loot too, with the same chance and drop multiplier as creatures. (Epic Loot itself only does creatures.)");
		_luckyTrophies = Config.Bind("Lucky Loot", "Trophies", TrophyRule.SecondChance, "What Lucky Loot does with trophies. Never: Epic Loot's own rule, trophies are never multiplied. " +
			"SecondChance: a lucky kill that did not drop its trophy rolls it once more, at its drop chance times the Lucky multiplier (at most 100%), and a " +
			"lucky kill's trophies are multiplied by the setting below (2 = double); a boss's trophy (always dropped) stays as it is. The chance and amount " +
			"include stars and Boss Stars After Defeat (Combat and Loot). Multiply: trophies are multiplied by the Lucky multiplier like the other loot, except " +
			"a boss's trophy. Decided by the game that rolls the drops, like Lucky Loot itself.");
		_luckyTrophyAmount = Config.Bind("Lucky Loot", "Trophy amount on lucky kills (x)", 2, new ConfigDescription("SecondChance only: a lucky kill's trophies (dropped normally or by the second roll) are multiplied by this. 1 = the normal amount. Never a boss's trophy.", new AcceptableValueRange<int>(1, 10)));
		// Set before any patch is installed, since the patched methods log through it.
		Log = Logger;
		DamageStacking.Bind(Config);
		SummonLimit.Bind(Config);
		AugmentChoices.Bind(Config);
		EitrCost.Bind(Config);
		DartingThoughtsCap.Bind(Config);
		SortedEffects.Bind(Config);
		ExtraStars.Bind(Config);
		LuckyTotal.Bind(Config);
		WornSockets.Bind(Config);

		// The Harmony instance returned here is reused by the modules that patch by hand below.
		Harmony harmony = PatchModule(typeof(Plugin));
		PatchModule(typeof(DamageStacking));
		PatchModule(typeof(SummonLimit));
		PatchModule(typeof(AugmentChoices));
		PatchModule(typeof(EitrCost));
		DartingThoughtsCap.Patch(harmony, Logger);
		SortedEffects.Patch(harmony, Logger);
		ExtraStars.Patch(harmony, Logger);
		LuckyTotal.Patch(harmony, Logger);
		WornSockets.Patch(harmony, Logger);
		DamageStacking.Start();

		if (LuckyPostfix != null && PendingOwner != null && PendingRolls != null && PendingStamp != null) {
			// The prefix and postfix wrap Epic Loot's own Lucky Loot postfix, so the snapshot and
			// the comparison bracket exactly its work on the pending fields.
			harmony.Patch(LuckyPostfix, prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeLucky)), postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterLucky)));
			// Priority -100 places LateTrophies after postfixes of normal priority, so it sees the
			// drop list after Lucky Loot has multiplied it.
			harmony.Patch(AccessTools.Method(typeof(CharacterDrop), "GenerateDropList"), postfix: new HarmonyMethod(typeof(Plugin), nameof(LateTrophies)) { priority = -100 });
		} else {
			Logger.LogWarning("Lucky Loot message and trophies are off: this Epic Loot version has no Lucky Loot shard code we know.");
		}
		// Registers now if ZRoutedRpc already exists; otherwise the Game.Start postfix does it.
		RegisterRpc();
	}

	private void OnDestroy() {
		// Pairs with DamageStacking.Start in Awake.
		DamageStacking.Stop();
	}

	private static void SendLucky(Vector3 position, string name, int multiplier, int rolls) {
		if (ZRoutedRpc.instance == null) { return; }
		// Written in the order OnLucky reads them: position, name, multiplier, rolls.
		ZPackage package = new ZPackage();
		package.Write(position);
		package.Write(name);
		package.Write(multiplier);
		package.Write(rolls);
		ZRoutedRpc.instance.InvokeRoutedRPC(0L, LuckyRpc, package); // to everybody
	}

	[HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
	[HarmonyPrefix]
	private static void BirdDropsBefore(DropOnDestroyed __instance) {
		// Cleared on every destroy, so only a proc rolled for this object can multiply its drops.
		_birdMultiplier = 0;
		if (!_luckyBirds!.Value || BestNearbyValue == null || Multiplier == null) { return; }
		// Only objects with a RandomFlyingBird on themselves, a parent or a child take part.
		if (__instance.GetComponentInParent<RandomFlyingBird>() == null && __instance.GetComponentInChildren<RandomFlyingBird>() == null) { return; }
		Vector3 position = __instance.transform.position;
		float value = (float) BestNearbyValue.Invoke(null, new object[] { position });
		// Example: a value of 5 passes when Random.value is below 0.05, a 5% chance.
		if (value <= 0f || UnityEngine.Random.value >= value * 0.01f) { return; } // the value is the chance in percent
		int multiplier = (int) Multiplier.Invoke(null, new object[] { value });
		if (multiplier <= 1) { return; }
		_birdMultiplier = multiplier;
		string name = Utils.GetPrefabName(__instance.gameObject);
		if (name == "Seagal") { name = "Seagull"; }
		Log?.LogInfo($"Lucky Loot proc on bird {name}: {multiplier}x drops (value {value}).");
		// Rolls are 0, so the message has no magic-roll part.
		SendLucky(position, name, multiplier, 0);
	}

	[HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
	[HarmonyFinalizer]
	private static Exception? BirdDropsAfter(Exception? __exception) {
		// Runs even when OnDestroyed throws, so a multiplier that no drop list consumed cannot
		// carry over to a later one.
		_birdMultiplier = 0;
		return __exception;
	}

	[HarmonyPatch(typeof(DropTable), "GetDropList", typeof(int))]
	[HarmonyPostfix]
	private static void MultiplyBirdDrops(ref List<GameObject> __result) {
		if (_birdMultiplier <= 1 || __result == null || __result.Count == 0) { return; }
		List<GameObject> once = new List<GameObject>(__result);
		// Keeps the list near 100 items: 3 items with multiplier 50 give 100 / 3 = 33 copies, 99
		// items; 1 item with multiplier 10 gives 10.
		int times = Mathf.Min(_birdMultiplier, Mathf.Max(1, 100 / once.Count));
		for (int i = 1; i < times; i++) { __result.AddRange(once); }
		// Reset here, so only the first GetDropList during that destroy is multiplied.
		_birdMultiplier = 0;
	}

	[HarmonyPatch(typeof(Game), "Start")]
	[HarmonyPostfix]
	private static void RegisterRpc() {
		ZRoutedRpc instance = ZRoutedRpc.instance;
		if (instance == null) { return; }
		// drop an earlier handler before registering again
		(AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(instance) as IDictionary)?.Remove(LuckyRpc.GetStableHashCode());
		instance.Register<ZPackage>(LuckyRpc, OnLucky);
	}

	private static void OnLucky(long sender, ZPackage package) {
		Vector3 position = package.ReadVector3();
		string name = package.ReadString();
		int multiplier = package.ReadInt();
		int rolls = package.ReadInt();
		Player player = Player.m_localPlayer;
		// Shown only with the setting on and a local player within LuckyRange of the kill.
		if (!_luckyMessage!.Value || player == null || Vector3.Distance(player.transform.position, position) > LuckyRange) { return; }
		string creature = Localization.instance != null ? Localization.instance.Localize(name) : name;
		// Example: multiplier 4 and rolls 0 give "Lucky Loot 4x: Seagull"; multiplier 0 and rolls
		// 1 give "Lucky Loot: Boar (+1 magic roll)".
		string line = "Lucky Loot" + (multiplier > 1 ? $" {multiplier}x" : "") + ": " + creature + (rolls > 0 ? $" (+{rolls} magic roll{(rolls == 1 ? "" : "s")})" : "");
		player.Message(_luckyPosition!.Value, line);
	}
}
