/*
 * Drives Epic Loot's enchanting table window with the bundle booted. Buttons are pressed the way a
 * pointer would press them, and frames are stepped so per-frame work runs. Helpers build rare
 * swords with a chosen socket count and shards, fill a player's inventory with them and material
 * stacks, open the table, and find the Socket Combine tab, its page and its rows by object name or
 * visible text. The combine tests check what the page shows, refuses and charges. The layout tests
 * compare world-space corners and a text dump of every RectTransform to show the layout moves
 * things and puts them back when its module goes.
 */
using System.Linq;
using EpicLoot;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    /// <summary>
    /// Socket Combine and Enchanting Layout on Epic Loot's enchanting window.
    /// </summary>
    public class EnchantingWindowTests
    {
        /// <summary>
        /// Each shard fills one of the item's Sockets with a ModifyDamage effect, which is the
        /// state the combine page refuses.
        /// </summary>
        static ItemDrop.ItemData Sword(ItemRarity rarity, int sockets, int shards = 0)
        {
            var item = World.Item("SwordIron", 1, ItemType.OneHandedWeapon, 1);
            var magic = new MagicItem { Rarity = rarity, SocketCount = sockets };
            for (int i = 0; i < shards; i++) magic.Sockets.Add(new MagicItemEffect("ModifyDamage", 1f));
            item.SaveMagicItem(magic);
            return item;
        }

        /// <summary>
        /// Also creates a MessageHud, because the combine result is read back from
        /// MessageHud.instance.m_shown. Every AddItem is asserted, so an item that does not fit
        /// fails here rather than in a later check.
        /// </summary>
        static Player Carrying(params ItemDrop.ItemData[] items)
        {
            var player = World.Player();
            new GameObject("Hud").AddComponent<MessageHud>();
            foreach (var item in items) Assert.True(player.GetInventory().AddItem(item));
            return player;
        }

        /// <summary>
        /// The max stack of 100000 lets a single stack hold the whole count.
        /// </summary>
        static ItemDrop.ItemData Stack(string name, int count) => World.Item(name, count, ItemType.Material, 100000);

        static EnchantingTableUI OpenTable()
        {
            // Steps three frames before returning, so work that follows Show has run before the
            // test looks for tabs.
            EnchantingTableUI.Show(new GameObject("Table").AddComponent<EnchantingTable>());
            Frames.Step(3);
            return EnchantingTableUI.instance;
        }

        // A left click as the pointer gives it: only an active, interactable button acts.
        static void Press(Button button)
        {
            button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            Frames.Step();
        }

        /// <summary>
        /// Inactive objects are searched too, so a hidden tab is still found. Null means the tab
        /// was never added or has been removed.
        /// </summary>
        static Transform CombineTab(EnchantingTableUI ui) =>
            ui.Root.GetComponentsInChildren<Button>(true).Select(b => b.transform).FirstOrDefault(t => t.name == "FentetorSocketCombine");

        static Transform Page(EnchantingTableUI ui) =>
            ui.Root.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == "FentetorSocketCombinePage");

        static string[] Texts(Transform under) =>
            under.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToArray();

        /// <summary>
        /// Returns the first button that has a text exactly equal to label, or null. The tests rely
        /// on the null to prove a button is absent.
        /// </summary>
        static Button Labelled(Transform under, string label) =>
            under.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.GetComponentsInChildren<TMP_Text>(true).Any(t => t.text == label));

        // The page's row for an item, found by its words.
        static Button Row(Transform page, string words) =>
            page.GetComponentsInChildren<Button>(true).First(b => b.name == "Row" && Texts(b.transform).Any(t => t.Contains(words)));

        [Fact]
        public void CombineGivesTheKeptItemOneMoreSocketAndPays()
        {
            Bundle.Boot();
            var keep = Sword(ItemRarity.Rare, 1);
            var give = Sword(ItemRarity.Rare, 1);
            var player = Carrying(keep, give, Stack("Coins", 2500), Stack("EssenceRare", 25), Stack("ReagentRare", 20), Stack("RunestoneRare", 6));
            var ui = OpenTable();

            var tab = CombineTab(ui);
            Assert.NotNull(tab);
            Press(tab.GetComponent<Button>());
            var page = Page(ui);
            Assert.True(page.gameObject.activeInHierarchy);

            // Pressing the first row picks the sword to keep. The page then shows the other one as
            // given up, with have / need counts for each cost.
            Press(page.GetComponentsInChildren<Button>(true).First(b => b.name == "Row"));
            var texts = Texts(page);
            Assert.Contains(texts, t => t.Contains("KEEP"));
            Assert.Contains(texts, t => t.Contains("GIVE UP"));
            // Have / need pairs: 2,500 coins against 2,000, 25 essence against 20, and 6
            // runestones against 5.
            Assert.Contains("2,500 / 2,000", texts);
            Assert.Contains("25 / 20", texts);
            Assert.Contains("6 / 5", texts);

            // Combine only brings up a Sure? button; the second press performs the combine.
            Press(Labelled(page, "Combine"));
            Press(Labelled(page, "Sure?"));

            // The payment traced: 2,500 − 2,000 = 500 coins, 25 − 20 = 5 essence, 20 reagent all
            // used, 6 − 5 = 1 runestone. Assert.Same proves the kept object itself remains, now
            // with one more socket.
            var inventory = player.GetInventory();
            var swords = inventory.GetAllItems().Where(i => i.IsMagic()).ToList();
            Assert.Same(keep, Assert.Single(swords));
            Assert.Equal(2, swords[0].GetMagicItem().SocketCount);
            Assert.Equal(500, inventory.CountItems("$item_coins"));
            Assert.Equal(5, inventory.CountItems("$item_essencerare"));
            Assert.Equal(0, inventory.CountItems("$item_reagentrare"));
            Assert.Equal(1, inventory.CountItems("$item_runestonerare"));
            Assert.Contains(MessageHud.instance.m_shown, m => m.m_text.EndsWith(": 2 shard sockets"));
        }
    
        /// <summary>
        /// Unity fills the corners in the order bottom-left, top-left, top-right, bottom-right. So
        /// [0] gives the left and bottom edges and [2] gives the right and top edges.
        /// </summary>
        static Vector3[] Box(Transform t)
        {
            var c = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(c);
            return c;
        }

        /// <summary>
        /// Writes a switch file that turns one named module off, boots with it, and returns the
        /// folder.
        /// </summary>
        static string BundleWithout(string module)
        {
            var dir = Bundle.NewConfigFolder();
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, CyteZo.Plugin.Guid + ".cfg"), "[Modules]\n" + module + " = false\n");
            return Bundle.Boot(dir);
        }

        [Fact]
        public void CombineRefusesWornOrShardedTwinsAndItemsAtTheirMost()
        {
            Bundle.Boot();
            var keep = Sword(ItemRarity.Rare, 1);
            var worn = Sword(ItemRarity.Rare, 1);
            var sharded = Sword(ItemRarity.Rare, 1, shards: 1);
            var player = Carrying(keep, worn, sharded, Stack("Coins", 5000), Stack("EssenceRare", 50), Stack("ReagentRare", 50), Stack("RunestoneRare", 10));
            player.EquipItem(worn);
            var ui = OpenTable();
            Press(CombineTab(ui).GetComponent<Button>());
            var page = Page(ui);

            // Choosing the one-of-two sword as the keeper shows no give-up side. Each twin pressed
            // afterwards states why it cannot be given, and Combine stays non-interactable.
            Press(Row(page, "Rare, sockets 1 of 2"));
            Assert.DoesNotContain(Texts(page), t => t.Contains("GIVE UP"));
            Press(Row(page, ", worn"));
            Assert.Contains(Texts(page), t => t.EndsWith(": it is worn: take it off first"));
            Assert.False(Labelled(page, "Combine").interactable);
            Press(Row(page, ", 1 shard in it"));
            Assert.Contains(Texts(page), t => t.EndsWith(": it has shards in it: take them out first"));
            // Press goes through OnPointerClick, so a non-interactable Combine does nothing. No
            // Sure? appears and all three swords remain.
            Press(Labelled(page, "Combine"));
            Assert.Null(Labelled(page, "Sure?"));
            Assert.Equal(3, player.GetInventory().GetAllItems().Count(i => i.IsMagic()));

            // Two at their rarity's most: nothing to combine, no button.
            player.UnequipItem(worn);
            // Both new swords already have two sockets, the most the row text gives a rare, so
            // there is nothing left to combine.
            foreach (var sword in new[] { keep, worn, sharded }) player.GetInventory().RemoveItem(sword);
            player.GetInventory().AddItem(Sword(ItemRarity.Rare, 2));
            player.GetInventory().AddItem(Sword(ItemRarity.Rare, 2));
            // Leaving for the first tab and coming back makes the page show again with the changed
            // inventory.
            Press(ui.TabHandler.m_tabs[0].m_button);
            Press(CombineTab(ui).GetComponent<Button>());
            Assert.Contains(Texts(page), t => t.StartsWith("Nothing to combine"));
            Assert.Null(Labelled(page, "Combine"));
        }

        [Fact]
        public void WithoutTheLayoutTheCombineTabComesASecondLaterBesideThePageAndGoesWithTheModule()
        {
            // With Enchanting Layout off, the combine tab is missing right after opening and is
            // there 60 frames later.
            BundleWithout("Enchanting Layout");
            Carrying(Sword(ItemRarity.Rare, 1), Sword(ItemRarity.Rare, 1));
            var ui = OpenTable();
            var frame = ui.Root.transform.Find("Background");
            var panel = ui.Panels[0].transform;
            var before = Box(frame);
            Assert.Null(CombineTab(ui));

            Frames.Step(60);
            var tab = Box(CombineTab(ui));
            var f = Box(frame);
            var p = Box(panel);
            // The tab must lie right of the panel and inside the frame. Equal left and right gaps
            // (to two decimals) mean the panel ends up centred in the frame.
            Assert.True(tab[0].x > p[2].x && tab[2].x < f[2].x);
            Assert.Equal(p[0].x - f[0].x, f[2].x - p[2].x, 2);
            // Eight tabs of the window plus the combine tab. Destroying the module must remove
            // that tab and return the frame to its earlier corners.
            Assert.Equal(9, ui.TabHandler.m_tabs.Count);

            Object.Destroy(Bundle.Module<SocketCombine.Plugin>());
            Frames.Step();
            Assert.Null(CombineTab(ui));
            Assert.Equal(8, ui.TabHandler.m_tabs.Count);
            Assert.Equal(before, Box(frame));
        }

        /// <summary>
        /// Maps each tab's object name to the short label expected in its FentetorTabName text; the
        /// last entry is the combine tab.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> Short = new System.Collections.Generic.Dictionary<string, string>
        {
            { "Sacrifice", "Sacrifice" }, { "ConvertMaterials", "Convert" }, { "Enchant", "Enchant" }, { "Augment", "Augment" },
            { "Disenchant", "Disenchant" }, { "Rune", "Runes" }, { "Storage", "Storage" }, { "Upgrade", "Upgrade" },
            { "FentetorSocketCombine", "Combine" },
        };

        [Fact]
        public void LayoutPutsTheTabsInTwoNamedColumnsAndSpacesTheSacrificeScreen()
        {
            Bundle.Boot();
            Carrying();
            var ui = OpenTable();

            Assert.NotNull(ui.Root.transform.Find("FentetorEnchantingLayout"));
            var frame = Box(ui.Root.transform.Find("Background"));
            var panel = Box(ui.Panels[0].transform);
            Assert.Equal(panel[0].x - frame[0].x, frame[2].x - panel[2].x, 2);

            var tabs = ui.TabHandler.transform.Cast<Transform>().ToList();
            Assert.Equal(Short.Keys.OrderBy(k => k), tabs.Select(t => t.name).OrderBy(k => k));
            // In child order, the first five tabs must sit between the frame's left edge and the
            // panel, and the rest between the panel and the frame's right edge. Each shows its
            // short name, while its own Text is hidden by alpha 0 rather than removed.
            for (int i = 0; i < tabs.Count; i++)
            {
                var box = Box(tabs[i]);
                Assert.True(i < 5 ? box[2].x < panel[0].x && box[0].x > frame[0].x : box[0].x > panel[2].x && box[2].x < frame[2].x, tabs[i].name);
                Assert.Equal(Short[tabs[i].name], tabs[i].Find("FentetorTabName").GetComponent<TMP_Text>().text);
                Assert.Equal(0f, tabs[i].Find("Text").GetComponent<CanvasGroup>().alpha);
            }

            // The Sacrifice screen is checked twice a second: wait past one check.
            Frames.Step(31);
            // The status card must start 1 to 10 units below the lowest rarity button. It must
            // also share its vertical centre with the progress bar, with the sacrifice button
            // wholly beneath it.
            var sacrifice = ui.Panels[0].transform;
            var card = Box(sacrifice.Find("FeatureStatusSmaller"));
            var bar = Box(sacrifice.Find("ProgressBar"));
            float buttonsBottom = sacrifice.Find("RarityButtons/Buttons").Cast<Transform>().Min(b => Box(b)[0].y);
            Assert.InRange(card[2].y, buttonsBottom - 10f, buttonsBottom - 1f);
            Assert.Equal((card[0].y + card[2].y) / 2f, (bar[0].y + bar[2].y) / 2f, 1);
            Assert.True(Box(sacrifice.Find("SacrificeButton"))[2].y < card[0].y);
        }

        [Fact]
        public void RemovingTheLayoutPutsEveryRectangleAndTextBack()
        {
            // Socket Combine is off so only the layout changes the window. The layout is disabled
            // while the table opens, so the first dump records untouched geometry.
            BundleWithout("Socket Combine");
            Carrying();
            var layout = Bundle.Module<EnchantingLayout.Plugin>();
            layout.enabled = false;
            var ui = OpenTable();
            var before = Geometry(ui);
            layout.enabled = true;
            Frames.Step(60);
            Assert.NotEqual(before, Geometry(ui));

            // Destroying the module must restore every rect exactly and leave no CanvasGroup
            // anywhere in the window. It must also turn the tab column's VerticalLayoutGroup back
            // on and remove the marker object.
            Object.Destroy(layout);
            Frames.Step();
            Assert.Equal(before, Geometry(ui));
            Assert.Empty(ui.Root.GetComponentsInChildren<CanvasGroup>(true));
            Assert.True(ui.TabHandler.GetComponent<VerticalLayoutGroup>().enabled);
            Assert.Null(ui.Root.transform.Find("FentetorEnchantingLayout"));
        }

        // Every rect under the window, by path, with its anchors, pivot, position and size.
        static string Geometry(EnchantingTableUI ui) => string.Join("\n", ui.Root.GetComponentsInChildren<RectTransform>(true).Select(r =>
            Path(r) + " " + r.anchorMin + r.anchorMax + r.pivot + r.anchoredPosition + r.sizeDelta));

        /// <summary>
        /// Builds the full hierarchy path, so rects with the same name under different parents stay
        /// apart in the dump.
        /// </summary>
        static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
    }
}
