using BepInEx.Configuration;
using FentetorCore;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EnchantGlowToggle;

/// <summary>
/// Hides or shows Epic Loot's glow on equipped magic items and the look of legendary items, on
/// items already shown and on those shown later.
///
/// Uses: Epic Loot.
/// </summary>
public class Plugin : FentetorModule
{
    public const string Guid = "fentetor.valheim.enchantglowtoggle";
    public const string Name = "Fentetor's Enchant Glow Toggle";
    public const string Version = "1.0.0";

    private static ConfigEntry<bool> _shown = null!;

    private void Awake()
    {
        _shown = Config.Bind("General", "Show enchantment glow", true,
            new ConfigDescription(
                "On: equipped magic items glow in their rarity's colour and legendary items " +
                "show their look. Off: both are hidden. Set by the host, the same for everyone.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        _shown.SettingChanged += (_, __) => ApplyAll();

        PatchModule(typeof(Plugin));
        ApplyAll();
    }

    private static void ApplyAll()
    {
        foreach (var visuals in FindObjectsByType<MagicItemVisuals>(FindObjectsSortMode.None))
            Apply(visuals);
    }

    // Looks Epic Loot shows from now on follow the setting too.
    [HarmonyPatch(typeof(MagicItemVisuals), nameof(MagicItemVisuals.Show))]
    [HarmonyPostfix]
    private static void Apply(MagicItemVisuals __result)
    {
        if (__result == null) return;
        if (__result.Glow != null) __result.Glow.SetActive(_shown.Value);
        if (__result.LegendaryLook != null) __result.LegendaryLook.SetActive(_shown.Value);
    }
}
