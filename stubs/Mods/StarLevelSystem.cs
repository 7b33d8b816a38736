// Stand-in for the Star Level System mod's settings that the bundle reads by name: how creature
// stars scale loot amounts and chances (unset until the mod, or a test, binds them), written for
// this project from the bundle's callers.
using BepInEx.Configuration;

namespace StarLevelSystem.common
{
    public static class ValConfig
    {
        public static ConfigEntry<string> LootDropCalculationType;
        public static ConfigEntry<float> PerLevelLootScale;
        public static ConfigEntry<float> ChanceBaseChancePerLevel;
        public static ConfigEntry<float> PerLevelLootChanceScale;
        public static ConfigEntry<bool> ScaleAllLootByLevel;
    }
}
