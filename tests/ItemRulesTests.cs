/*
 * Checks three rule changes, each reached through a config entry: one hides and restores
 * enchantment glow and legendary visuals on equipped items, one lets a clashing shardstone be
 * socketed without loosening the loot rules, and one lets capes be offered weapon and shield
 * pieces of a legendary set. Every test boots the bundle first and then builds its items with
 * World.Item, saving MagicItem data on them. A setting is changed by binding the module's section
 * and key again and writing Value.
 */
using System;
using System.Linq;
using EpicLoot;
using EpicLoot.LegendarySystem;
using EpicLoot.ShardStones;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    /// <summary>
    /// Enchant Glow Toggle, Shard Exclusivity and Set Pieces On Capes.
    /// </summary>
    public class ItemRulesTests
    {
        /// <summary>
        /// Builds a single-unit item of the given type and saves the magic data on it, so later
        /// code reads it as a magic item.
        /// </summary>
        static ItemDrop.ItemData Magic(string name, ItemType type, MagicItem magic)
        {
            var item = World.Item(name, 1, type, 1);
            item.SaveMagicItem(magic);
            return item;
        }

        /// <summary>
        /// BepInEx's Bind returns the entry already bound under the same section and key, so
        /// writing Value here changes the module's own setting. The default of true only applies if
        /// the entry is not bound yet.
        /// </summary>
        static BepInEx.Configuration.ConfigEntry<bool> Setting<T>(string section, string key) where T : FentetorCore.FentetorModule =>
            Bundle.Module<T>().Config.Bind(section, key, true);

        [Fact]
        public void GlowToggleHidesAndShowsGlowAndLegendaryLook()
        {
            Bundle.Boot();
            var player = World.Player();
            var sword = Magic("SwordTest", ItemType.OneHandedWeapon, new MagicItem { Rarity = ItemRarity.Legendary, LegendaryID = "Test" });
            player.EquipItem(sword);
            // Passing true includes inactive children, so the visuals are still found once they
            // are hidden. Single also proves that one equip made exactly one.
            var shown = player.GetComponentsInChildren<MagicItemVisuals>(true).Single();
            Assert.True(shown.Glow.activeSelf && shown.LegendaryLook.activeSelf);

            var setting = Setting<EnchantGlowToggle.Plugin>("General", "Show enchantment glow");
            // The setting must act on visuals that are already showing, with no re-equip needed.
            setting.Value = false;
            Assert.False(shown.Glow.activeSelf || shown.LegendaryLook.activeSelf);

            player.EquipItem(Magic("HelmetTest", ItemType.Helmet, new MagicItem { Rarity = ItemRarity.Rare }));
            // The helmet's visuals are the ones that are not the sword's. They are created while
            // the setting is off and must start hidden.
            var later = player.GetComponentsInChildren<MagicItemVisuals>(true).Single(v => v != shown);
            Assert.False(later.Glow.activeSelf);

            setting.Value = true;
            // Turning the setting back on restores both the older visuals and the ones created
            // while it was off.
            Assert.True(shown.Glow.activeSelf && shown.LegendaryLook.activeSelf && later.Glow.activeSelf);
        }

        /// <summary>
        /// A chest piece with +armor, a shardstone of +carry weight, and the two effects made to
        /// exclude each other.
        /// </summary>
        static (ItemDrop.ItemData Chest, ItemDrop.ItemData Shard) Clashing()
        {
            // Makes the carry-weight effect exclude ModifyArmor, so the chest's existing effect
            // and the shard's effect clash.
            MagicItemEffectDefinitions.Get("AddCarryWeight").Requirements.ExclusiveEffectTypes.Add("ModifyArmor");
            // One socket, so the chest has room for the shard.
            var chest = Magic("ChestTest", ItemType.Chest, new MagicItem
            {
                Rarity = ItemRarity.Epic, SocketCount = 1, Effects = { new MagicItemEffect("ModifyArmor", 5f) }
            });
            var shard = Magic("ShardTest", ItemType.Material, new MagicItem
            {
                Rarity = ItemRarity.Epic, ShardType = ShardType.Red, Effects = { new MagicItemEffect("AddCarryWeight", 25f) }
            });
            return (chest, shard);
        }

        /// <summary>
        /// True only while both the pairwise exclusion check and the effect's own requirement check
        /// on this chest still reject carry weight. It is used after socketing to show the rules
        /// were not loosened for loot.
        /// </summary>
        static bool LootRulesExclude(ItemDrop.ItemData chest) =>
            MagicItemEffectRequirements.EffectsExclude("ModifyArmor", "AddCarryWeight") &&
            !MagicItemEffectDefinitions.Get("AddCarryWeight").Requirements.CheckRequirements(chest, chest.GetMagicItem(), "AddCarryWeight");

        [Fact]
        public void ClashingShardIsSocketedOnlyWithTheSettingAndTheRulesStay()
        {
            Bundle.Boot();
            var (chest, shard) = Clashing();

            // With the setting at its default of true, the clashing shard goes in and the chest
            // ends with exactly one socket.
            Assert.True(ShardSocketManager.AddShard(chest, shard));
            Assert.Single(chest.GetMagicItem().Sockets);
            Assert.True(LootRulesExclude(chest));

            // With the setting off, a fresh chest is used because the first already holds the
            // shard, and the same shard is refused.
            Setting<ShardExclusivity.Plugin>("General", "Ignore effect exclusions for shards").Value = false;
            var (other, _) = Clashing();
            Assert.False(ShardSocketManager.CanSocket(other, shard));
        }

        [Fact]
        public void SocketCallThatThrowsLeavesTheRulesAsTheyWere()
        {
            Bundle.Boot();
            var (chest, shard) = Clashing();
            // A null m_shared makes the socket call throw partway through; the exclusion must
            // still be in place afterwards.
            chest.m_shared = null;

            Assert.ThrowsAny<Exception>(() => ShardSocketManager.AddShard(chest, shard));

            Assert.True(MagicItemEffectRequirements.EffectsExclude("ModifyArmor", "AddCarryWeight"));
            Assert.Contains("ModifyArmor", MagicItemEffectDefinitions.Get("AddCarryWeight").Requirements.ExclusiveEffectTypes);
        }

        [Fact]
        public void CapesTakeWeaponAndShieldPieces()
        {
            Bundle.Boot();
            var cape = World.Item("CapeTest", 1, ItemType.Shoulder, 1);
            var heimdall = UniqueLegendaryHelper.AllSets["Heimdall"];
            var shield = UniqueLegendaryHelper.AllUniques["HeimdallShield"];
            // Adds a set piece allowed only on Shoulder items, so the cape has a piece of its own
            // kind in the Heimdall set.
            var capePiece = new LegendaryInfo
            {
                ID = "HeimdallCape", IsSetItem = true,
                Requirements = new MagicItemEffectRequirements { AllowedItemTypes = { "Shoulder" } }
            };
            UniqueLegendaryHelper.AllUniques[capePiece.ID] = capePiece;
            heimdall.LegendaryIDs.Add(capePiece.ID);

            var offered = UniqueLegendaryHelper.GetAvailableSetPieces(cape, ItemRarity.Legendary);
            // The shield must be offered exactly once, not duplicated, and a piece from another
            // set must not be offered.
            Assert.Equal(1, offered.Count(p => p == shield));
            Assert.DoesNotContain(offered, p => p.ID == "ThorHammer");
            Assert.True(UniqueLegendaryHelper.PieceFits(shield, cape));
            // When the shield is asked for by ID, that same object is returned. With a null ID the
            // helper hands out the cape's own piece instead.
            Assert.True(UniqueLegendaryHelper.TryGetSetPieceForItem(heimdall, cape, ItemRarity.Legendary, "HeimdallShield", out var kept));
            Assert.Same(shield, kept);
            Assert.True(UniqueLegendaryHelper.TryGetSetPieceForItem(heimdall, cape, ItemRarity.Legendary, null, out var given));
            Assert.Same(capePiece, given);

            // Turning the setting off withdraws the shield from capes, both in the offered list
            // and in the fit check.
            Setting<SetPiecesOnCapes.Plugin>("General", "Weapon and shield pieces on capes").Value = false;
            Assert.DoesNotContain(shield, UniqueLegendaryHelper.GetAvailableSetPieces(cape, ItemRarity.Legendary));
            Assert.False(UniqueLegendaryHelper.PieceFits(shield, cape));
        }
    }
}
