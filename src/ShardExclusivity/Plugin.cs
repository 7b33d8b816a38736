using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using Jotunn.Utils;

namespace ShardExclusivity;

// Shardstones may ignore the effect exclusions that Epic Loot normally enforces when the shard is socketed into an item, but not when that item drops as loot or is enchanted.
[BepInDependency(FentetorCore.Plugin.Guid)]
[BepInDependency(EpicLootGuid)]
[BepInPlugin(Guid, Name, Version)]
[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.Minor)]
public class Plugin : FentetorModule
{
	public const string Guid = "fentetor.valheim.shardexclusivity";
	public const string Name = "Fentetor's Shard Exclusivity";
	public const string Version = "1.0.3";

	private const string EpicLootGuid = "randyknapp.mods.epicloot";

	private static ConfigEntry<bool> _enabled = null!;

	private static MethodInfo _resolve = null!;
	private static FieldInfo _exclusive = null!;
	private static object _noShardType = null!;

	// Count the nested checks caused by shard socketing while leaving normal enchanting and drop loot checks untouched.
	private static int _shardDepth;

	// Copy the old cfg into this plugin's own file so the player's settings carry over after the rename.
	private void MigrateConfig()
	{
		string oldPath = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
		// The copy happens only once, and an existing file for this plugin is never overwritten.
		if (File.Exists(Config.ConfigFilePath) || !File.Exists(oldPath)) return;
		File.Copy(oldPath, Config.ConfigFilePath);
		// Config has already been loaded from its own path, so it must reload to pick up the
		// copied values.
		Config.Reload();
	}

	private void Awake()
	{
		// This runs before Bind so the bound entry reads the carried-over value.
		MigrateConfig();

		_enabled = Config.Bind("General", "Ignore effect exclusions for shards", true, "Shardstones can be put into an item even when their effect normally clashes with an effect the item already has. Enchanting and loot keep the normal rules.");

		var socket = AccessTools.TypeByName("EpicLoot.ShardStones.ShardSocketManager");
		var requirements = AccessTools.TypeByName("EpicLoot.MagicItemEffectRequirements");
		// The shard type is looked up under two namespaces, so either location is found.
		var shardType = AccessTools.TypeByName("EpicLoot.ShardStones.ShardType") ?? AccessTools.TypeByName("EpicLoot.ShardType");
		_resolve = socket == null ? null : AccessTools.Method(socket, "ResolveSocketedEffect");
		_exclusive = requirements == null ? null : AccessTools.Field(requirements, "ExclusiveEffectTypes");
		_noShardType = shardType == null ? null : Enum.Parse(shardType, "None");

		var failure = AccessTools.TypeByName("EpicLoot.RequirementFailure");
		var requirementMethod = requirements == null || failure == null ? null : AccessTools.Method(requirements, "CheckRequirements", new Type[] { typeof(ItemDrop.ItemData), AccessTools.TypeByName("EpicLoot.MagicItem"), failure.MakeByRefType(), typeof(string).MakeByRefType(), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(bool) });

		// Without these internals the patches can't work, so leave the game alone and say so.
		if (_resolve == null || _exclusive == null || _noShardType == null || requirementMethod == null)
		{
			Logger.LogError("Disabled, Epic Loot's shard socket internals were not found.");
			return;
		}

		Harmony harmony = ModuleHarmony;

		// Mark the socketing calls so the checks they make can skip the exclusions.
		foreach (var name in new[] { "CanSocket", "CanCoexist", "AddShard" })
		{
			var method = AccessTools.Method(socket, name);
			if (method != null) harmony.Patch(method, prefix: Hook("SocketPrefix"), finalizer: Hook("SocketFinalizer"));
		}

		// Hide the exclusive list of the requirements while they are checked during socketing, and put it back afterwards.
		harmony.Patch(requirementMethod, prefix: Hook("CheckPrefix"), finalizer: Hook("CheckFinalizer"));

		// The shared helpers are also used outside socketing, so only answer for them while socketing.
		var excludesMethod = AccessTools.Method(requirements, "EffectsExclude", new Type[] { typeof(string), typeof(string) });
		if (excludesMethod != null) harmony.Patch(excludesMethod, prefix: Hook("ExcludesPrefix"));

		var excludingMethod = AccessTools.Method(requirements, "FindEffectExcluding");
		if (excludingMethod != null) harmony.Patch(excludingMethod, prefix: Hook("ExcludingPrefix"));

		Logger.LogInfo("Shardstones ignore effect exclusions when socketed.");
	}

	private static HarmonyMethod Hook(string name) => new(typeof(Plugin).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

	private static void SocketPrefix(ItemDrop.ItemData equipment, ItemDrop.ItemData input, out bool __state)
	{
		__state = false;
		if (!_enabled.Value || equipment == null || input == null) return;

		var args = new object[] { equipment, input, null!, null!, null! };
		try
		{
			// The call fills the trailing out slots of args; socketing is only marked when it
			// resolves and the value in args[3] is not the "None" shard type. If the call throws,
			// socketing is left unmarked and the normal rules apply.
			if (!(bool)_resolve.Invoke(null, args) || Equals(args[3], _noShardType)) return;
		}
		catch { return; }

		// The depth counts rather than flags, so a socketing call nested inside another keeps the
		// bypass active until the outermost one ends.
		_shardDepth++;
		// __state records that this call raised the depth, so the finalizer lowers it only for
		// calls that raised it.
		__state = true;
	}

	private static Exception? SocketFinalizer(Exception? __exception, bool __state)
	{
		// Finalizers run even when the patched method throws, so the depth cannot stay raised
		// after a failed socket. Returning __exception rethrows it unchanged.
		if (__state) _shardDepth--;
		return __exception;
	}

	private static void CheckPrefix(object __instance, out List<string>? __state)
	{
		__state = null;
		if (_shardDepth <= 0) return;

		var names = _exclusive.GetValue(__instance) as List<string>;
		// With a null or empty list there is nothing to hide, and a null __state tells the
		// finalizer not to restore anything.
		if (names == null || names.Count == 0) return;

		__state = names;
		// A new empty list replaces the original instead of clearing it, so the original entries
		// survive for restoring.
		_exclusive.SetValue(__instance, new List<string>());
	}

	private static Exception? CheckFinalizer(Exception? __exception, object __instance, List<string>? __state)
	{
		// This restores the list even when the check throws, so enchanting and loot never see it
		// left empty.
		if (__state != null) _exclusive.SetValue(__instance, __state);
		return __exception;
	}

	private static bool ExcludesPrefix(ref bool __result)
	{
		if (_shardDepth <= 0) return true;
		// Returning false skips Epic Loot's own method, so during socketing no two effects are
		// reported as excluding each other.
		__result = false;
		return false;
	}

	private static bool ExcludingPrefix(ref string? __result)
	{
		if (_shardDepth <= 0) return true;
		// A null result reports that no existing effect excludes the new one.
		__result = null;
		return false;
	}
}
