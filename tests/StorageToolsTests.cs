/*
 * Tests the Epic Loot storage helpers through the real table UI and world objects. Store Nearby
 * fills enchanting tables nearest first and sends leftovers to chests. A button on the stash panel
 * pulls materials from nearby chests. Buttons on the sacrifice panel select items by rarity,
 * convert recipes offer shard downgrades, and salvage recipes offer boss items. Every test calls
 * Start first so the bundle reset runs before any item exists. The helpers below build tables,
 * open tabs and find the injected buttons by their object names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    /// <summary>
    /// Epic Loot Storage Materials, part 2: Store Nearby into the table, Deposit from nearby
    /// chests, rarity buttons, shard downgrades and boss offerings.
    /// </summary>
    public class StorageToolsTests
    {
        // Boots the bundle first: items made before it would lose their prefabs to the reset.
        static Player Start(params Func<ItemDrop.ItemData>[] carried)
        {
            Bundle.Boot();
            var player = World.Player();
            // MessageHud is created here because LastMessage reads MessageHud.instance; without it
            // the message assertions would have no hud to read.
            new GameObject("Hud").AddComponent<MessageHud>();
            // Each carried item is built only after Boot, and AddItem is asserted so that a full
            // inventory fails the test here rather than skewing later counts.
            foreach (var item in carried) Assert.True(player.GetInventory().AddItem(item()));
            return player;
        }

        /// <summary>
        /// Config.Bind hands back an entry that already exists with its old value, so the value is
        /// set on the entry explicitly for the new setting to take effect.
        /// </summary>
        static void Setting<T>(string section, string key, T value) =>
            Bundle.Module<EpicLootStorageMaterials.Plugin>().Config.Bind(section, key, value).Value = value;

        static EnchantingTable Table(Vector3 at, int storageLevel)
        {
            var table = new GameObject("Table").AddComponent<EnchantingTable>();
            table.transform.position = at;
            table.SetFeatureLevel(EnchantingFeature.Storage, storageLevel);
            return table;
        }

        static ItemDrop.ItemData Stack(string name, int count) => World.Item(name, count, ItemType.Material, 1000);

        /// <summary>
        /// Inventory counts go by the item's token name, which is "$item_" plus the lowercased
        /// prefab name, for example "DustMagic" becomes "$item_dustmagic".
        /// </summary>
        static int Count(Inventory inventory, string name) => inventory.CountItems("$item_" + name.ToLowerInvariant());

        /// <summary>
        /// Gives null when the hud has shown nothing yet, so an expected message that never
        /// appeared fails as a mismatch instead of throwing.
        /// </summary>
        static string LastMessage() => MessageHud.instance.m_shown.LastOrDefault()?.m_text;

        static EnchantingTableUI Open(EnchantingTable table, EnchantingFeature tab)
        {
            EnchantingTableUI.Show(table);
            var ui = EnchantingTableUI.instance;
            // Panels are named after the feature plus "Content", except ConvertMaterials, whose
            // panel is "ConvertContent"; a missing panel would give index -1.
            ui.TabHandler.SetActiveTab(Array.FindIndex(ui.Panels, p => p.name == (tab == EnchantingFeature.ConvertMaterials ? "Convert" : tab.ToString()) + "Content"), false, true);
            // One frame is stepped so the newly active panel can build its lists and buttons
            // before the test touches them.
            Frames.Step();
            return ui;
        }

        /// <summary>
        /// Single makes the test fail if the table UI holds none or more than one panel of that
        /// type.
        /// </summary>
        static T Panel<T>(EnchantingTableUI ui) where T : EnchantingTableUIPanelBase => ui.Panels.OfType<T>().Single();

        // --- 1. Store Nearby fills the table ---

        [Fact]
        public void StoreNearbyFillsNearestTablesFirstAndTheRestGoesToChests()
        {
            // Near sits at x=5 and far at x=10, while the chest at x=3 is closer than both, so
            // only material kinds decide where an item goes, not distance alone.
            var player = Start(() => Stack("DustMagic", 80), () => Stack("EssenceMagic", 10), () => Stack("Wood", 5));
            var far = Table(new Vector3(10f, 0f, 0f), 1);
            var near = Table(new Vector3(5f, 0f, 0f), 1);
            var chest = World.Chest(new Vector3(3f, 0f, 0f), Stack("Wood", 1));

            int stored = StoreNearby.Plugin.Store(player, 20f);

            // At storage level 1 the expected counts imply room for 50 of each material: near
            // takes 50 of the 80 dust plus all 10 essence, and far takes the other 30.
            Assert.Equal(50, near.Stash.GetCount("DustMagic"));
            Assert.Equal(10, near.Stash.GetCount("EssenceMagic"));
            Assert.Equal(30, far.Stash.GetCount("DustMagic"));
            Assert.Equal(0, Count(player.GetInventory(), "DustMagic"));
            // Wood is not a table material, so all 5 go to the chest with the single wood already
            // there, 1+5=6; Store returns only these 5 chest items.
            Assert.Equal(6, Count(chest.GetInventory(), "Wood"));
            Assert.Equal(5, stored);
            // The message counts table deposits only: 50+10+30=90.
            Assert.Equal("Deposited 90 items into the table's storage.", LastMessage());
        }

        [Fact]
        public void StoreNearbyTakesOnlyHeldKindsWhenAskedAndGivesBackWhenSendFails()
        {
            var player = Start(() => Stack("DustMagic", 20), () => Stack("EssenceMagic", 10));
            // With this setting off, Store Nearby only puts in kinds the table already holds,
            // which is why the table is seeded with 5 dust first.
            Setting("General", "Store Nearby puts every enchanting material in the table", false);
            var table = Table(new Vector3(5f, 0f, 0f), 1);
            table.Stash.Send(new Dictionary<string, int> { { "DustMagic", 5 } }, null);

            StoreNearby.Plugin.Store(player, 20f);

            // 5 seeded plus the 20 carried gives 25, while the essence, which the table does not
            // hold, stays with the player.
            Assert.Equal(25, table.Stash.GetCount("DustMagic"));
            Assert.Equal(0, table.Stash.GetCount("EssenceMagic"));
            Assert.Equal(10, Count(player.GetInventory(), "EssenceMagic"));

            // A Send that throws: the taken items are back in the inventory, and Store Nearby goes on.
            player.GetInventory().AddItem(Stack("DustMagic", 7));
            // The patch makes every Send throw, so the next Store must return the taken dust to
            // the inventory and then send it on to the chest.
            var harmony = new Harmony("tests.storage2.failsend");
            harmony.Patch(AccessTools.Method(typeof(EnchantingTableStash), nameof(EnchantingTableStash.Send)),
                prefix: new HarmonyMethod(typeof(StorageToolsTests), nameof(Fail)));
            try
            {
                var chest = World.Chest(new Vector3(2f, 0f, 0f), Stack("DustMagic", 1));
                StoreNearby.Plugin.Store(player, 20f);
                Assert.Equal(25, table.Stash.GetCount("DustMagic"));
                // The chest held 1 dust and receives the 7 returned, 1+7=8, while the table stays
                // at 25.
                Assert.Equal(8, Count(chest.GetInventory(), "DustMagic"));
                Assert.Equal(0, Count(player.GetInventory(), "DustMagic"));
            }
            finally
            {
                // Unpatching in finally keeps the throwing Send from leaking into other tests even
                // when an assertion fails.
                harmony.UnpatchAll(harmony.Id);
            }
        }

        /// <summary>
        /// A Harmony prefix that throws stops the original Send from running and passes the
        /// exception to the caller.
        /// </summary>
        static bool Fail() => throw new InvalidOperationException("the table is gone");

        // --- 2. Deposit from nearby chests ---

        static Button DepositButton(StashUI ui) =>
            ui.MainButton.transform.parent.GetComponentsInChildren<Button>(true).SingleOrDefault(b => b.name == "DepositFromChestsButton");

        /// <summary>
        /// Opening Storage, then Sacrifice, then Storage again checks that reopening does not add a
        /// second deposit button; DepositButton uses SingleOrDefault, which throws on duplicates.
        /// </summary>
        [Fact]
        public void DepositFromNearbyChestsMovesUpToTheRoomAndReportsIt()
        {
            var player = Start();
            var chest = World.Chest(new Vector3(4f, 0f, 0f), Stack("DustMagic", 70), Stack("Wood", 3));
            var table = Table(new Vector3(1f, 0f, 0f), 1);
            var ui = Open(table, EnchantingFeature.Storage);
            Open(table, EnchantingFeature.Sacrifice);
            Open(table, EnchantingFeature.Storage);
            var stash = Panel<StashUI>(ui);

            var button = DepositButton(stash);
            Assert.NotNull(button);
            Assert.Contains(button.GetComponentsInChildren<TMPro.TMP_Text>(true), t => t.text == "Deposit from nearby chests");
            button.onClick.Invoke();

            // Of the chest's 70 dust only the 50 that fit at level 1 move, leaving 20; wood is not
            // a material and stays at 3.
            Assert.Equal(50, table.Stash.GetCount("DustMagic"));
            Assert.Equal(20, Count(chest.GetInventory(), "DustMagic"));
            Assert.Equal(3, Count(chest.GetInventory(), "Wood"));
            Assert.Equal("Deposited 50 items into the table's storage.", LastMessage());
        }

        [Fact]
        public void DepositFromNearbyChestsOnAWardedTableOrWithNothingToMove()
        {
            var player = Start();
            var chest = World.Chest(new Vector3(4f, 0f, 0f), Stack("DustMagic", 10));
            var table = Table(new Vector3(1f, 0f, 0f), 1);
            // The ward is a bare PrivateArea at the origin, one unit from the table, and no chest
            // item may move while it is there.
            var ward = new GameObject("Ward").AddComponent<PrivateArea>();
            var button = DepositButton(Panel<StashUI>(Open(table, EnchantingFeature.Storage)));

            button.onClick.Invoke();
            Assert.Equal("This table is warded.", LastMessage());
            Assert.Equal(0, table.Stash.GetCount("DustMagic"));
            Assert.Equal(10, Count(chest.GetInventory(), "DustMagic"));

            UnityEngine.Object.DestroyImmediate(ward.gameObject);
            // With the ward gone and the chest emptied of dust, the same button must report that
            // nothing can be moved.
            chest.GetInventory().RemoveItem("$item_dustmagic", 10);
            button.onClick.Invoke();
            Assert.Equal("Nothing to deposit.", LastMessage());
        }

        // --- 3. Rarity buttons ---

        static ItemDrop.ItemData Sword(ItemRarity rarity)
        {
            var item = World.Item("SwordIron", 1, ItemType.OneHandedWeapon, 1);
            // Saving a MagicItem with only a rarity is enough for the sacrifice list to treat the
            // sword as magic of that rarity.
            item.SaveMagicItem(new MagicItem { Rarity = rarity });
            return item;
        }

        static List<MultiSelectItemListElement> Rows(SacrificeUI ui)
        {
            var rows = new List<MultiSelectItemListElement>();
            // Only visible elements are collected, so the rows are the ones the player would see
            // in the list.
            ui.AvailableItems.ForeachVisibleElement((_, e) => rows.Add(e));
            return rows;
        }

        /// <summary>
        /// The rarity panel is looked up as a sibling of the warning text; Find gives null when it
        /// is missing, which the first rarity test asserts against.
        /// </summary>
        static Transform RarityPanel(SacrificeUI ui) => ui.Warning.transform.parent.Find("RarityButtons");

        static Button RarityButton(SacrificeUI ui, ItemRarity rarity) =>
            RarityPanel(ui).GetComponentsInChildren<Button>(true).Single(b => b.name == "Select" + rarity);

        [Fact]
        public void RarityButtonSelectsThatRarityAndASecondClickDeselects()
        {
            var player = Start(() => Sword(ItemRarity.Rare), () => Sword(ItemRarity.Rare), () => Sword(ItemRarity.Magic));
            var ui = Panel<SacrificeUI>(Open(Table(Vector3.zero, 0), EnchantingFeature.Sacrifice));

            var panel = RarityPanel(ui);
            Assert.NotNull(panel);
            // Six Select buttons, one per rarity, are expected, along with a set-piece toggle and
            // three star toggles.
            Assert.Equal(6, panel.GetComponentsInChildren<Button>(true).Count(b => b.name.StartsWith("Select")));
            Assert.NotNull(panel.GetComponentsInChildren<Toggle>(true).SingleOrDefault(t => t.name == "IncludeSetPiecesToggle"));
            Assert.Equal(3, panel.GetComponentsInChildren<Toggle>(true).Count(t => t.name.EndsWith("StarToggle")));

            RarityButton(ui, ItemRarity.Rare).onClick.Invoke();
            var rows = Rows(ui);
            Assert.Equal(3, rows.Count);
            // Rows follow inventory order: the two Rare swords are fully selected, the Magic one
            // is not.
            Assert.Equal(new[] { true, true, false }, rows.Select(r => r.IsMaxSelected()).ToArray());

            RarityButton(ui, ItemRarity.Rare).onClick.Invoke();
            Assert.All(Rows(ui), r => Assert.False(r.IsMaxSelected()));

            // Identify mode hides the rarity buttons and Sacrifice mode shows them again.
            ui.IdentifyModeSelected();
            Assert.False(RarityPanel(ui).gameObject.activeSelf);
            ui.SacrificeModeSelected();
            Assert.True(RarityPanel(ui).gameObject.activeSelf);

            // A rarity click, then Sacrifice: the selected items go.
            RarityButton(ui, ItemRarity.Rare).onClick.Invoke();
            Frames.Step();
            // After the frame step the main button is clicked as a left pointer click, and only
            // the Magic sword should remain magic in the inventory.
            ui.MainButton.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            Assert.Equal(ItemRarity.Magic, Assert.Single(player.GetInventory().GetAllItems(), i => i.IsMagic()).GetMagicItem().Rarity);
        }

        [Fact]
        public void RarityButtonOnALockedPanelChangesNothing()
        {
            Start(() => Sword(ItemRarity.Epic));
            var ui = Panel<SacrificeUI>(Open(Table(Vector3.zero, 0), EnchantingFeature.Sacrifice));
            // The private _locked flag on the panel base is set through reflection to stand for a
            // panel busy with an operation.
            var locked = AccessTools.Field(typeof(EnchantingTableUIPanelBase), "_locked");

            locked.SetValue(ui, true);
            RarityButton(ui, ItemRarity.Epic).onClick.Invoke();
            Assert.False(Rows(ui).Single().IsMaxSelected());

            locked.SetValue(ui, false);
            RarityButton(ui, ItemRarity.Epic).onClick.Invoke();
            Assert.True(Rows(ui).Single().IsMaxSelected());
        }

        // --- 4. Shard downgrades ---

        [Fact]
        public void ConvertListTurnsAShardAtHandIntoShardsOneRarityLower()
        {
            // Two Rare shards are at hand; prefabs for the Magic and Epic shards are registered so
            // either could be a product.
            Start(() => Stack("ShardRare", 2));
            World.Prefab("ShardMagic", "$item_shardmagic");
            World.Prefab("ShardEpic", "$item_shardepic");
            var table = Table(Vector3.zero, 0);
            table.SetFeatureLevel(EnchantingFeature.ConvertMaterials, 7);
            Open(table, EnchantingFeature.ConvertMaterials);

            var recipes = EnchantingUIController.GetConversionRecipes(MaterialConversionType.Convert);

            var downgrades = recipes.Where(r => r.Product.m_shared.m_name.StartsWith("$item_shard")).ToList();
            // Only one shard recipe is expected, the downgrade to one rarity lower, at one Rare
            // shard for one Magic shard; no Epic upgrade appears.
            var downgrade = Assert.Single(downgrades);
            Assert.Equal("$item_shardmagic", downgrade.Product.m_shared.m_name);
            Assert.Equal(1, downgrade.Amount);
            Assert.Equal("$item_shardrare", Assert.Single(downgrade.Cost).Item.m_shared.m_name);
            Assert.Equal(1, downgrade.Cost[0].Amount);
        }

        // --- 5. Boss offerings ---

        [Fact]
        public void SalvageJunkListOffersTheBossItemsWhoseIngredientIsAtHand()
        {
            Start(() => Stack("GreydwarfEye", 3));
            // The boss offering cost multiplier is set to 0.45, and the expected eye cost of 5
            // follows from that setting.
            Setting("Salvage Junk", "Boss offering cost multiplier", 0.45f);
            foreach (var name in new[] { "AncientSeed", "WitheredBone", "Entrails" }) World.Prefab(name, "$item_" + name.ToLowerInvariant());

            var recipes = EnchantingUIController.GetConversionRecipes(MaterialConversionType.Junk);

            var seed = Assert.Single(recipes, r => r.Product.m_shared.m_name == "$item_ancientseed");
            Assert.Equal(1, seed.Amount);
            Assert.Equal("$item_greydwarfeye", Assert.Single(seed.Cost).Item.m_shared.m_name);
            // The player holds only 3 eyes, yet the offer is listed at 5, so an offer appears when
            // its ingredient is at hand, not only when it can be paid.
            Assert.Equal(5, seed.Cost[0].Amount);
            // The withered bone is not offered because its ingredient is not in the inventory.
            Assert.DoesNotContain(recipes, r => r.Product.m_shared.m_name == "$item_witheredbone");
        }
    }
}
