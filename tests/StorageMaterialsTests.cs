/*
 * Checks a module that lets nearby chests count as EpicLoot crafting material, and its changes to
 * the enchanting table's Sacrifice panel. Each test boots, makes a player, fills World.Chest
 * containers at chosen distances, and steps a frame so the module picks them up before
 * InventoryManagement.Instance is read. The Sacrifice tests open the table window, read its
 * visible list elements and press the main button. They then check what left the chests and what
 * reached the player's inventory. Cases covered are: which chests and items qualify, per-unit
 * doubling after payment, identifying items from chests, rechecking a selection that went stale,
 * and keeping one Wishbone.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using EpicLoot_UnityLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    public class StorageMaterialsTests
    {
        /// <summary>
        /// Returns the module so tests can reach its config entries.
        /// </summary>
        static EpicLootStorageMaterials.Plugin Boot()
        {
            Bundle.Boot();
            return Bundle.Module<EpicLootStorageMaterials.Plugin>();
        }

        static ItemDrop.ItemData Magic(string name, ItemType type, MagicItem magic)
        {
            var item = World.Item(name, 1, type, 1);
            item.SaveMagicItem(magic);
            return item;
        }

        static EnchantingTable Table(int sacrificeLevel = 0)
        {
            var table = new GameObject("Table").AddComponent<EnchantingTable>();
            // The Sacrifice feature level is set here; the doubling test uses level 7.
            table.SetFeatureLevel(EnchantingFeature.Sacrifice, sacrificeLevel);
            return table;
        }

        // The table's window opened at its Sacrifice tab.
        static SacrificeUI OpenSacrifice(EnchantingTable table)
        {
            EnchantingTableUI.Show(table);
            // Exactly one Sacrifice panel must exist in the table window.
            return EnchantingTableUI.instance.Panels.OfType<SacrificeUI>().Single();
        }

        static List<ItemDrop.ItemData> Rows(SacrificeUI ui)
        {
            var rows = new List<ItemDrop.ItemData>();
            // Collects only the visible elements, in list order.
            ui.AvailableItems.ForeachVisibleElement((_, e) => rows.Add(e.GetItem()));
            return rows;
        }

        static void Select(SacrificeUI ui, ItemDrop.ItemData item)
        {
            ui.AvailableItems.ForeachVisibleElement((_, e) => { if (e.GetItem() == item) e.SelectMaxQuantity(false); });
        }

        /// <summary>
        /// Counts by the name token built from the lowercased prefab, so "DustMagic" is counted as
        /// "$item_dustmagic".
        /// </summary>
        static int Count(Inventory inventory, string prefab) => inventory.CountItems("$item_" + prefab.ToLowerInvariant());

        [Fact]
        public void NearbyChestsAreEnchantingMaterial()
        {
            var module = Boot();
            World.Player();
            // Each chest holds one DustMagic stack of the given amount at x metres along one axis.
            Container Dust(float x, int amount) => World.Chest(new Vector3(x, 0f, 0f), World.Item("DustMagic", amount));
            var far = Dust(20f, 5);
            var near = Dust(10f, 5);
            // Each of the chests below holds 50 dust, yet only the 10 from the two chests above
            // are counted. So the distant chest, the cart, the ship, the chest with creator 0, the
            // chest in use, the chest owned by another ZDO owner and the chest inside another
            // creator's ward must all be left out.
            Dust(60f, 50);
            Dust(5f, 50).m_wagon = new GameObject("Cart").AddComponent<Vagon>();
            Dust(5f, 50).transform.SetParent(new GameObject("Ship").AddComponent<Ship>().transform);
            Dust(5f, 50).GetComponent<Piece>().SetCreator(0L);
            Dust(5f, 50).SetInUse(true);
            Dust(5f, 50).gameObject.AddComponent<ZNetView>().GetZDO().SetOwner(42L);
            var ward = new GameObject("Ward");
            ward.transform.position = new Vector3(0f, 0f, 30f);
            ward.AddComponent<Piece>().SetCreator(99L);
            ward.AddComponent<PrivateArea>().m_radius = 5f;
            World.Chest(new Vector3(0f, 0f, 30f), World.Item("DustMagic", 50));
            Frames.Step();

            var epicLoot = InventoryManagement.Instance;
            Assert.Equal(10, epicLoot.CountItem("$item_dustmagic"));
            // Removing 7 empties the near chest's 5 and takes 2 from the far one, leaving 3 there.
            // The exact removal of 2 then leaves 1.
            Assert.Equal(7, epicLoot.RemoveItem("$item_dustmagic", 7));
            Assert.Equal(0, Count(near.GetInventory(), "DustMagic"));
            Assert.Equal(2, epicLoot.RemoveExactItem(far.GetInventory().GetAllItems()[0], 2));
            Assert.Equal(1, Count(far.GetInventory(), "DustMagic"));

            // Turning the module off and stepping a frame drops the chests, so the count falls to
            // 0.
            module.Config.Bind("General", "Enabled", true).Value = false;
            Frames.Step();
            Assert.Equal(0, epicLoot.CountItem("$item_dustmagic"));
        }

        [Fact]
        public void SacrificeListTakesChestItemsByTheirSettings()
        {
            var module = Boot();
            var player = World.Player();
            World.Prefab("ShardMagic", "$item_shardmagic");
            var trophy = World.Item("TrophyBoar", 1, ItemType.Trophy);
            // The shard and the sword are listed only when their boxes are ticked. The staff stays
            // out even with gear on, and the set piece stays out until its own setting is on.
            var shard = Magic("ShardstoneRed", ItemType.Material, new MagicItem { ShardType = ShardType.Red });
            var sword = Magic("SwordIron", ItemType.OneHandedWeapon, new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect("ReduceEitrCost", 5f) } });
            var twoStars = Magic("StaffFire", ItemType.TwoHandedWeapon, new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect("DoubleMagicShot", 0f) } });
            var setPiece = Magic("HelmetThor", ItemType.Helmet, new MagicItem { Rarity = ItemRarity.Mythic, SetID = "Thor" });
            var chest = World.Chest(new Vector3(5f, 0f, 0f), trophy, shard, sword, twoStars, setPiece);
            var table = Table();
            // Storage level 1 lets one blue shardstone be sent to the table's stash; it must be
            // listed alongside the chest shard.
            table.SetFeatureLevel(EnchantingFeature.Storage, 1);
            World.Prefab("ShardstoneBlue", "$item_shardstoneblue").GetComponent<ItemDrop>().m_itemData.SaveMagicItem(new MagicItem { ShardType = ShardType.Blue });
            table.Stash.Send(new Dictionary<string, int> { { "ShardstoneBlue", 1 } }, null);
            Frames.Step();

            var ui = OpenSacrifice(table);
            // By default only the chest trophy is listed.
            Assert.Equal(new[] { trophy }, Rows(ui));
            var selectAll = (RectTransform)ui.AvailableItems.SelectAllToggle.transform;
            Toggle Box(string name) => selectAll.parent.Find(name).GetComponent<Toggle>();
            // The three added toggles must sit above Select All.
            foreach (var name in new[] { "IncludeChestsToggle", "IncludeShardstonesToggle", "IncludeGearToggle" })
                Assert.True(((RectTransform)selectAll.parent.Find(name)).anchoredPosition.y > selectAll.anchoredPosition.y, name);

            Box("IncludeShardstonesToggle").isOn = true;
            Box("IncludeGearToggle").isOn = true;
            // Ticking the gear box is saved to the module's config.
            Assert.True(module.Config.Bind("General", "Chest gear in Sacrifice", false).Value);
            var rows = Rows(ui);
            Assert.Contains(shard, rows);
            Assert.Contains(sword, rows);
            Assert.Contains(rows, i => i.m_shared.m_name == "$item_shardstoneblue");
            Assert.DoesNotContain(twoStars, rows);
            Assert.DoesNotContain(setPiece, rows);
            // Chest shards and gear appear only in the Sacrifice list and are not part of the
            // general material inventory.
            Assert.DoesNotContain(shard, InventoryManagement.Instance.GetAllItems());
            Assert.DoesNotContain(sword, InventoryManagement.Instance.GetAllItems());

            // With chests off the trophy disappears, so the set-piece setting is checked through
            // the controller instead of the list.
            Box("IncludeChestsToggle").isOn = false;
            Assert.DoesNotContain(trophy, Rows(ui));
            module.Config.Bind("Sacrifice", "Include set pieces", false).Value = true;
            Assert.Contains(setPiece, EnchantingUIController.GetSacrificeItems(SacrificeCategory.All).Select(e => e.Item));

            // Sacrificing the shard takes it out of the chest and gives one ShardMagic.
            Select(ui, shard);
            ui.MainButton.onClick.Invoke();
            Assert.False(chest.GetInventory().ContainsItem(shard));
            Assert.Equal(1, Count(player.GetInventory(), "ShardMagic"));
        }

        [Fact]
        public void EachSacrificedUnitRollsItsOwnDoubleAfterPayment()
        {
            Boot();
            var player = World.Player();
            World.Prefab("DustMagic", "$item_dustmagic");
            // 60 boar trophies and 10 deer trophies, each with a maximum stack of 100.
            var boars = World.Item("TrophyBoar", 60, ItemType.Trophy, 100);
            var deer = World.Item("TrophyDeer", 10, ItemType.Trophy, 100);
            var chest = World.Chest(new Vector3(5f, 0f, 0f), boars, deer);
            var table = Table(7);
            Frames.Step();

            var ui = OpenSacrifice(table);
            // Seeding makes the doubling rolls repeat from run to run.
            Random.InitState(1);
            Select(ui, boars);
            ui.MainButton.onClick.Invoke();
            // Each of the 60 rolls on its own at 35 %; the batch roll would give 60 or 120.
            var dust = Count(player.GetInventory(), "DustMagic");
            Assert.InRange(dust, 61, 119);
            Assert.False(chest.GetInventory().ContainsItem(boars));

            // The payment fails (the stack shrank after it was selected): nothing extra.
            Select(ui, deer);
            // Ten deer were selected, then 6 were removed. Payment fails, no dust is given, and
            // the stack keeps its 4.
            chest.GetInventory().RemoveItem(deer, 6);
            ui.MainButton.onClick.Invoke();
            Assert.Equal(dust, Count(player.GetInventory(), "DustMagic"));
            Assert.Equal(4, deer.m_stack);
        }

        [Fact]
        public void IdentifyTakesUnidentifiedItemsFromChests()
        {
            Boot();
            var player = World.Player();
            // An unidentified helmet in a chest is not counted as general material.
            var helmet = Magic("HelmetBronze", ItemType.Helmet, new MagicItem { Rarity = ItemRarity.Rare, IsUnidentified = true });
            var chest = World.Chest(new Vector3(5f, 0f, 0f), helmet);
            var table = Table();
            Frames.Step();
            Assert.DoesNotContain(helmet, InventoryManagement.Instance.GetAllItems());

            var ui = OpenSacrifice(table);
            // Turning on Identify lists the chest helmet.
            ui.IdentifyToggle.isOn = true;
            Assert.Equal(new[] { helmet }, Rows(ui));
            Select(ui, helmet);
            ui.MainButton.onClick.Invoke();

            Assert.Empty(chest.GetInventory().GetAllItems());
            var identified = Assert.Single(player.GetInventory().GetAllItems());
            // Identifying clears the flag and rolls effects onto the item that arrives in the
            // inventory.
            Assert.True(identified.IsMagic(out var magic) && !magic.IsUnidentified && magic.Effects.Count > 0);
        }

        [Fact]
        public void SelectionIsCheckedBeforeSacrificeAndIdentify()
        {
            Boot();
            var player = World.Player();
            World.Prefab("DustMagic", "$item_dustmagic");
            var boar = World.Item("TrophyBoar", 2, ItemType.Trophy);
            var deer = World.Item("TrophyDeer", 3, ItemType.Trophy);
            var neck = World.Item("TrophyNeck", 1, ItemType.Trophy);
            var chest = World.Chest(new Vector3(5f, 0f, 0f), boar, deer, neck);
            var table = Table();
            Frames.Step();

            var ui = OpenSacrifice(table);
            // The list is set by hand, with boar appearing twice, so duplicates and stale entries
            // reach the button.
            ui.AvailableItems.SetItems(new[] { boar, boar, deer, neck }.Select(i => (IListElement)new InventoryItemListElement { Item = i }).ToList());
            ui.AvailableItems.SelectAllToggle.isOn = true;
            // The chest now holds deer as an equal new item, and neck has gone.
            chest.GetInventory().RemoveItem(deer);
            chest.GetInventory().AddItem(deer.Clone());
            chest.GetInventory().RemoveItem(neck);
            // The boar's 2 are paid once despite the duplicate, and the deer's 3 come from the
            // equal replacement stack. The gone neck adds nothing, giving 2 + 3 = 5 dust.
            ui.MainButton.onClick.Invoke();
            Assert.Equal(5, Count(player.GetInventory(), "DustMagic"));
            Assert.Empty(chest.GetInventory().GetAllItems());

            var helmet = Magic("HelmetBronze", ItemType.Helmet, new MagicItem { Rarity = ItemRarity.Rare, IsUnidentified = true });
            chest.GetInventory().AddItem(helmet);
            ui.IdentifyToggle.isOn = true;
            Select(ui, helmet);
            // The helmet is swapped for an equal clone after selection, and Identify still finds
            // it and takes it from the chest.
            chest.GetInventory().RemoveItem(helmet);
            chest.GetInventory().AddItem(helmet.Clone());
            ui.MainButton.onClick.Invoke();
            Assert.Empty(chest.GetInventory().GetAllItems());
            Assert.Contains(player.GetInventory().GetAllItems(), i => i.m_shared.m_name == "$item_helmetbronze" && !i.IsUnidentified());
        }

        [Fact]
        public void WishboneGivesEpicMaterialsAndOneIsKept()
        {
            Boot();
            var player = World.Player();
            foreach (var product in new[] { "DustEpic", "EssenceEpic", "ReagentEpic" }) World.Prefab(product, "$item_" + product.ToLowerInvariant());
            // Two single-unit Wishbones, each as its own inventory entry.
            player.GetInventory().AddItem(World.Item("Wishbone", 1, ItemType.Utility, 1));
            player.GetInventory().AddItem(World.Item("Wishbone", 1, ItemType.Utility, 1));
            var table = Table();
            Frames.Step();

            var ui = OpenSacrifice(table);
            // The two Wishbones show as one row.
            Select(ui, Assert.Single(Rows(ui)));
            ui.MainButton.onClick.Invoke();

            var inventory = player.GetInventory();
            // The sacrifice gives 2 DustEpic, 1 EssenceEpic and 1 ReagentEpic, and one Wishbone
            // stays in the inventory.
            Assert.Equal(new[] { 2, 1, 1, 1 }, new[] { "DustEpic", "EssenceEpic", "ReagentEpic", "Wishbone" }.Select(p => Count(inventory, p)));
            // The Wishbone that is kept is no longer listed for sacrifice.
            Assert.Empty(Rows(ui));
        }
    }
}
