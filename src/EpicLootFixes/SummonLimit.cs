/*
 * Runs as a Harmony prefix on SpawnAbility.Setup, so the doubled m_maxSpawned is already in place
 * when Setup runs for a staff whose item carries the DoubleMagicShot effect.
 */
namespace EpicLootFixes;

using BepInEx.Configuration;
using HarmonyLib;
using FentetorCore;

// A summoning staff with Double Magic Shot may keep twice as many summons around.
internal static class SummonLimit {
	private static ConfigEntry<bool>? _double;

	internal static void Bind(ModuleConfig config) {
		_double = config.Bind("Double and Triple Shot", "Double Magic Shot doubles the summon limit", true, new ConfigDescription("A summoning staff (the Staff of the Wild's roots) allows 10 summons around at once. Double Magic Shot fires two per cast, so it hits that limit twice as fast. On: with Double Magic Shot on the staff the limit is 20. Set by the host, the same for everyone.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
	}

	[HarmonyPatch(typeof(SpawnAbility), "Setup")]
	[HarmonyPrefix]
	private static void Setup(SpawnAbility __instance, ItemDrop.ItemData item) {
		// Example: a limit of 10 becomes 20; a limit of 0 is left unchanged.
		if (_double!.Value && item != null && __instance.m_maxSpawned > 0 && EpicLoot.ItemDataExtensions.HasMagicEffect(item, "DoubleMagicShot", true)) {
			__instance.m_maxSpawned *= 2;
		}
	}
}
