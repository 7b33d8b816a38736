/*
 * Registers one BepInEx plugin that bundles eight Epic Loot add-on modules under a single
 * identity, loaded only when Epic Loot is present. The class adds nothing of its own beyond its
 * identity constants and a module table; the base class FentetorPlugin is handed that table
 * through the overridden Modules property. Each table entry pairs a module's plugin type with a
 * display name, an identifier string, a description and a list of required plugin ids.
 */
namespace CyteZo
{
    using BepInEx;
    using FentetorCore;

    /// <summary>
    /// BepInEx refuses to load this plugin if the hard dependency is missing, while the soft
    /// dependencies only make it load after those plugins when they happen to be installed, so the
    /// other mods may be absent.
    /// </summary>
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValheimLegends", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cdev.equipmentslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alan.bettersmelter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : FentetorPlugin
    {
        /// <summary>
        /// These are const because the BepInPlugin attribute below takes them as arguments, and
        /// attribute arguments must be compile-time constants.
        /// </summary>
        public const string Guid = "fentetor.valheim.epiclootaddons";
        public const string Name = "Fentetor's Epic Loot Add-ons";
        public const string Version = "1.0.36";

        /// <summary>
        /// The get-only auto-property is filled once per instance by its initializer, so the base
        /// class sees the same array on every read. All eight entries list the same Epic Loot id
        /// that the hard dependency above names, so none of them declares a requirement beyond what
        /// already gates the whole plugin.
        /// </summary>
        protected override ModuleInfo[] Modules { get; } = new ModuleInfo[]
        {
            new ModuleInfo(
                typeof(EpicLootStorageMaterials.Plugin),
                "Epic Loot Storage Materials",
                "fentetor.valheim.epiclootstoragematerials",
                "The enchanting table uses materials, trophies and shardstones from nearby chests, and Store Nearby fills its Storage.",
                new[] { "randyknapp.mods.epicloot" }),

            new ModuleInfo(
                typeof(EpicLootFixes.Plugin),
                "Epic Loot Fixes",
                "fentetor.valheim.epiclootfixes",
                "Damage enchantments that stack (switchable), Double and Triple Shot at a normal shot's cost, a Lucky Loot message, Lucky Loot on birds and a second chance at trophies.",
                new[] { "randyknapp.mods.epicloot" }),

            new ModuleInfo(
                typeof(EnchantGlowToggle.Plugin),
                "Enchant Glow Toggle",
                "fentetor.valheim.enchantglowtoggle",
                "Hide or show enchantment glow and legendary looks, synced with friends.",
                new[] { "randyknapp.mods.epicloot" }),

            new ModuleInfo(
                typeof(ShardExclusivity.Plugin),
                "Shard Exclusivity",
                "fentetor.valheim.shardexclusivity",
                "Shardstones can be socketed even when their effect normally clashes.",
                new[] { "randyknapp.mods.epicloot" }),

            new ModuleInfo(
                typeof(SetPiecesOnCapes.Plugin),
                "Set Pieces On Capes",
                "fentetor.valheim.setpiecesoncapes",
                "A set's weapon or shield piece can also be a cape or backpack, in drops, enchanting and set runes.",
                new[] { "randyknapp.mods.epicloot" }),

            new ModuleInfo(
                typeof(SetScanner.Plugin),
                "Set Scanner",
                "fentetor.valheim.setscanner",
                "A window (key J) with every Epic Loot set (which pieces you have nearby, which are missing, the set bonuses) and an Enchantments tab that finds every item nearby with an enchantment you search for.",
                new[] { "randyknapp.mods.epicloot" }),

            new ModuleInfo(
                typeof(SocketCombine.Plugin),
                "Socket Combine",
                "fentetor.valheim.socketcombine",
                "A Combine tab at the enchanting table: two of the same item and rarity become one with one more shard socket (the one given up needs at least as many), up to its rarity's most, for coins and the rarity's essence, reagent and runestones.",
                new[] { "randyknapp.mods.epicloot" }),

            new ModuleInfo(
                typeof(EnchantingLayout.Plugin),
                "Enchanting Layout",
                "fentetor.valheim.enchantinglayout",
                "Epic Loot's enchanting window laid out evenly: its tabs split over both sides with their names, the frame wider; its screens untouched.",
                new[] { "randyknapp.mods.epicloot" }),

        };
    }
}
