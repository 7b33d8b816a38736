/*
 * Drives the Set Scanner window the way a player would: key presses go through UnityInput and are
 * followed by one Frames.Step, and buttons get left-click pointer events. Every assertion reads
 * the window's TMP texts, so a row is compared as its texts joined by " | ". Start resets the
 * plugin's static tab, search and selection fields by reflection before booting, because they
 * would otherwise carry over from earlier tests. Items are placed worn, in the inventory, in a
 * backpack registered through ABAPI, or in world chests at chosen distances. The tests then check
 * listing, search and config filtering, favourites kept in the player's custom data, Take, and the
 * Enchantments tab.
 */
using System.Collections.Generic;
using System.Linq;
using AdventureBackpacks.API;
using BepInEx;
using EpicLoot;
using EpicLoot.LegendarySystem;
using FentetorShared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    /// <summary>
    /// Set Scanner: the key J window, the Sets tab, favourites, Take and the Enchantments tab.
    /// </summary>
    public class SetScannerTests
    {
        // ---- the world ----

        // The scanner keeps its tab and searches in static fields for as long as the game runs;
        // each test starts as a fresh game does.
        static Player Start()
        {
            foreach (var (field, value) in new (string, object)[] { ("_tab", 0), ("_search", ""), ("_setSearch", ""), ("_selected", null) })
            {
                var info = typeof(SetScanner.Plugin).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                // The tab field is an enum, so the 0 is converted to that enum type before it is
                // set. The other values are set as they are, with a null target because the fields
                // are static.
                info.SetValue(null, value is int tab ? System.Enum.ToObject(info.FieldType, tab) : value);
            }
            Bundle.Boot();
            var player = World.Player();
            // A MessageHud must exist so LastMessage can read what the scanner reports after a
            // Take.
            new GameObject("Hud").AddComponent<MessageHud>();
            return player;
        }

        static ItemDrop.ItemData Magic(string name, ItemType type, ItemRarity rarity, string set = null, string piece = null,
                                       params MagicItemEffect[] effects)
        {
            var item = World.Item(name, 1, type, 1);
            // With no effects passed, params gives an empty array, so the item gets an empty
            // effects list.
            item.SaveMagicItem(new MagicItem { Rarity = rarity, SetID = set, LegendaryID = piece, Effects = effects.ToList() });
            return item;
        }

        /// <summary>
        /// Every piece is put in the Heimdall set, with a prefab name made from the piece ID plus
        /// "Item".
        /// </summary>
        static ItemDrop.ItemData Piece(string piece, ItemType type, ItemRarity rarity = ItemRarity.Legendary) =>
            Magic(piece + "Item", type, rarity, "Heimdall", piece);

        static ItemDrop.ItemData Worn(Player player, ItemDrop.ItemData item)
        {
            // The item must be in the inventory before it is equipped, and the assertion stops the
            // test if there is no room.
            Assert.True(player.GetInventory().AddItem(item));
            player.EquipItem(item);
            return item;
        }

        // A worn backpack holding the items.
        static Inventory Backpack(Player player, params ItemDrop.ItemData[] items)
        {
            // The backpack is a worn Utility item whose contents are a 4 by 2 Inventory,
            // registered in ABAPI.Backpacks under that item.
            var bag = Worn(player, World.Item("BackpackMeadows", 1, ItemType.Utility, 1));
            var inventory = ABAPI.Backpacks[bag] = new Inventory("Backpack", null, 4, 2);
            foreach (var item in items) inventory.AddItem(item);
            return inventory;
        }

        /// <summary>
        /// Gives null when no message has been shown yet.
        /// </summary>
        static string LastMessage() => MessageHud.instance.m_shown.LastOrDefault()?.m_text;

        // ---- the window ----

        static void Key(KeyCode key)
        {
            UnityInput.Current.Press(key);
            // The scanner reacts to the key on the next frame, so every press is followed by one
            // step.
            Frames.Step();
        }

        // Opens the scanner with J (on the Sets tab) and goes to the tab asked for.
        static Windows.Window Open(string tab = "Sets")
        {
            Key(KeyCode.J);
            Assert.NotNull(Windows.Current);
            // J always opens on the Sets tab. A tab button that is not interactable is left
            // unclicked, so asking for the open tab adds no click.
            var button = Labelled(Windows.Current.Panel, tab);
            if (button.interactable) Click(button);
            return Windows.Current;
        }

        static void Click(Button button)
        {
            button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            Frames.Step();
        }

        static string[] Texts(Transform under) => under.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

        static string Line(Transform row) => string.Join(" | ", Texts(row));

        /// <summary>
        /// Matches the first text child's label exactly and throws if no button matches.
        /// </summary>
        static Button Labelled(Transform under, string label) =>
            under.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>()?.text == label);

        // The list's rows, top down, each as its texts joined.
        static List<Transform> Rows() =>
            Enumerable.Range(0, Windows.Current.Content.childCount).Select(i => Windows.Current.Content.GetChild(i)).ToList();

        /// <summary>
        /// Takes the first row whose joined texts contain the text anywhere, so a text shared by
        /// several rows picks the topmost.
        /// </summary>
        static Transform Row(string text) => Rows().First(r => Line(r).Contains(text));

        static string[] Lines() => Rows().Select(Line).ToArray();

        // ---- job 1: the key ----

        [Fact]
        public void KeyOpensAndClosesTheScanner()
        {
            Start();
            var menu = new GameObject("Menu").AddComponent<Menu>();
            var inventory = new GameObject("InventoryGui").AddComponent<InventoryGui>();

            // The first J opens the scanner, with its title as the panel's first text, and the
            // second J closes it.
            Key(KeyCode.J);
            Assert.Equal("Set Scanner", Texts(Windows.Current.Panel)[0]);
            Key(KeyCode.J);
            Assert.Null(Windows.Current);

            Key(KeyCode.J);
            Key(KeyCode.Escape);
            Assert.Null(Windows.Current);
            Assert.False(Menu.IsVisible());   // the Esc that closed the scanner doesn't open the menu

            // with the inventory open: the inventory closes, the scanner opens once it has hidden
            inventory.Show(null);
            // While the inventory is visible, J hides it in this frame, and the window appears
            // only after the next step.
            Key(KeyCode.J);
            Assert.False(InventoryGui.IsVisible());
            Frames.Step();
            Assert.NotNull(Windows.Current);
        }

        [Fact]
        public void KeyDoesNothingWhileTypingOrWithMapOrMenuUp()
        {
            Start();
            // Chat input with focus swallows J.
            var chat = new GameObject("Chat").AddComponent<Chat>();
            chat.m_chatWindow = new GameObject("ChatWindow");
            chat.m_inputFocused = true;
            Key(KeyCode.J);
            Assert.Null(Windows.Current);
            chat.m_inputFocused = false;

            var map = new GameObject("Minimap").AddComponent<Minimap>();
            // The large map blocks J just as chat does, and so does an open menu below.
            map.SetMapMode(Minimap.MapMode.Large);
            Key(KeyCode.J);
            Assert.Null(Windows.Current);
            map.SetMapMode(Minimap.MapMode.Small);

            new GameObject("Menu").AddComponent<Menu>().Show();
            Key(KeyCode.J);
            Assert.Null(Windows.Current);
            Menu.instance.Hide();

            // Once chat, map and menu are all cleared, J opens the window again.
            Key(KeyCode.J);
            Assert.NotNull(Windows.Current);
        }

        // ---- job 2: the sets tab ----

        [Fact]
        public void SetsTabListsEachSetWithItsBestPieces()
        {
            var player = Start();
            // Setup: two worn pieces, a Rare chest armour in the inventory, a Legendary one in a
            // chest 10 m away, a Mythic one 80 m away, and an Epic shield in the backpack.
            Worn(player, Piece("HeimdallHelmet", ItemType.Helmet));
            Worn(player, Piece("HeimdallLegs", ItemType.Legs));
            player.GetInventory().AddItem(Piece("HeimdallChest", ItemType.Chest, ItemRarity.Rare));
            World.Chest(new Vector3(10f, 0f, 0f), Piece("HeimdallChest", ItemType.Chest, ItemRarity.Legendary));
            World.Chest(new Vector3(80f, 0f, 0f), Piece("HeimdallChest", ItemType.Chest, ItemRarity.Mythic));   // out of range
            Backpack(player, Piece("HeimdallShield", ItemType.Shield, ItemRarity.Epic));

            var window = Open();

            // The 80 m chest is left out, so the header reads 1 chest and 4 pieces: helmet, legs,
            // one chest armour and shield.
            Assert.Equal("Inventory, backpack and 1 chest within 50 m: 4 set pieces of 1 set", Texts(window.Panel)[1]);
            var lines = Lines();
            // 4 / 4 means every piece of the set was found, and "2 worn" counts the helmet and
            // legs.
            Assert.Equal("☆ | Heimdall's Legacy | complete, 2 worn | 4 / 4", lines[0]);
            Assert.Equal("Heimdall's Helm | Legendary, worn", lines[1]);
            // rarity first: the chest's Legendary beats the Rare one in the inventory
            Assert.StartsWith("Heimdall's Breastplate | Legendary, Container, 10 m  <color=#9a948c>(+1 more)</color> | Take", lines[2]);
            Assert.Equal("Heimdall's Greaves | Legendary, worn", lines[3]);
            // Take appears on pieces held in a chest or the backpack. Worn pieces never show it,
            // and inventory pieces do not either, as the Take test shows.
            Assert.Equal("Heimdall's Tower Shield | Epic, backpack | Take", lines[4]);
            // The 2-piece bonus is active because two pieces are worn. The 4-piece bonus is only
            // found, because all four pieces are found but not all are worn.
            Assert.Equal("(2) +22% armor | 2 pieces | active", lines[5]);
            Assert.Equal("(4) +75 carry weight | 4 pieces | found", lines[6]);
            // With nothing found, the status column is empty and the count is 0 / 4.
            Assert.Equal("☆ | Thor's Wrath |  | 0 / 4", Line(Row("Thor's Wrath")));
            // A missing piece lists the item kinds it can be, so a piece allowed on two kinds
            // names both.
            Assert.Equal("Thor's Helm | missing: helmet", Line(Row("Thor's Helm")));
            Assert.Equal("Thor's Hammer | missing: club, two-handed", Line(Row("Thor's Hammer")));
            Assert.Equal("(2) AddLightningDamage +26 (26/30) | 2 pieces", Line(Row("(2) AddLightning")));   // neither active nor found

            // the search keeps the sets whose name or a piece matches
            window.Search.text = "hammer";
            Frames.Step();
            Assert.Contains(Lines(), l => l.Contains("Thor's Wrath"));
            Assert.DoesNotContain(Lines(), l => l.Contains("Heimdall"));
            // When nothing matches, the list holds a single message row that quotes the search.
            window.Search.text = "nothing like it";
            Frames.Step();
            Assert.Equal(new[] { "No set or piece matches \"nothing like it\"." }, Lines());
        }

        [Fact]
        public void SetSwitchedOffIsNotListed()
        {
            Start();
            // Each set has a bool under "2 - Sets", keyed by its ID, and setting it to false hides
            // that set.
            Bundle.Module<SetScanner.Plugin>().Config.Bind("2 - Sets", "Heimdall", true).Value = false;

            Open();

            Assert.Contains(Lines(), l => l.Contains("Thor's Wrath"));
            Assert.DoesNotContain(Lines(), l => l.Contains("Heimdall"));
        }

        // ---- job 3: favourites ----

        [Fact]
        public void StarKeepsASetOnTopInThePlayersData()
        {
            var player = Start();
            // Favourites are stored as set IDs joined by semicolons in the player's custom data.
            // Thor is preset here.
            player.m_customData["fentetor.setscanner.favourites"] = "Thor";
            // a long set, so the list scrolls
            UniqueLegendaryHelper.AllSets["Ymir"] = new LegendarySetInfo
            {
                ID = "Ymir", Name = "Ymir", LegendaryIDs = Enumerable.Range(1, 12).Select(i => "YmirPiece" + i).ToList(),
            };

            var window = Open();
            // With a favourite stored, a "Favourites" header row comes first and Thor's set
            // follows it.
            Assert.Equal("Favourites", Lines()[0]);
            Assert.Contains("Thor's Wrath", Lines()[1]);

            // The list is scrolled before the star is clicked, so the test can check that the
            // rebuild keeps the offset.
            window.Content.anchoredPosition = new Vector2(0f, 120f);
            // The first button in a set's row is its star.
            Click(Row("Heimdall's Legacy").GetComponentsInChildren<Button>().First());

            // The click writes straight to the player's data, and the stored order is Heimdall
            // before Thor.
            Assert.Equal("Heimdall;Thor", player.m_customData["fentetor.setscanner.favourites"]);
            Assert.StartsWith("★ | Heimdall's Legacy", Lines()[1]);
            // An "All sets" header separates the favourites from the other sets.
            Assert.Contains("All sets", Lines());
            // The rebuilt list must keep the scroll offset rather than jumping back to the top.
            Assert.Equal(120f, window.Content.anchoredPosition.y);
        }

        // ---- job 4: take ----

        [Fact]
        public void TakeMovesThePieceIntoTheInventory()
        {
            var player = Start();
            var piece = Piece("HeimdallChest", ItemType.Chest);
            var chest = World.Chest(new Vector3(10f, 0f, 0f), piece);
            var bagged = Piece("HeimdallShield", ItemType.Shield);
            var backpack = Backpack(player, bagged);
            Open();

            // Take moves the same item object from the chest into the inventory, reports it, and
            // redraws the row as held in the inventory with no Take button.
            Click(Labelled(Row("Heimdall's Breastplate"), "Take"));
            Assert.Empty(chest.GetInventory().GetAllItems());
            Assert.Contains(piece, player.GetInventory().GetAllItems());
            Assert.Equal("Heimdall's Breastplate is in your inventory.", LastMessage());
            Assert.Equal("Heimdall's Breastplate | Legendary, inventory", Line(Row("Heimdall's Breastplate")));

            // Taking from the backpack empties the backpack's own Inventory in the same way.
            Click(Labelled(Row("Heimdall's Tower Shield"), "Take"));
            Assert.Empty(backpack.GetAllItems());
            Assert.Contains(bagged, player.GetInventory().GetAllItems());
        }

        [Fact]
        public void TakeMovesNothingWhenItCannot()
        {
            var player = Start();
            var piece = Piece("HeimdallChest", ItemType.Chest);
            var chest = World.Chest(new Vector3(10f, 0f, 0f), piece);
            Open();

            // another player has the chest open
            chest.SetInUse(true);
            // A chest in use refuses Take with a message.
            Click(Labelled(Row("Heimdall's Breastplate"), "Take"));
            Assert.Equal("Another player is using that container: take it from there yourself.", LastMessage());
            chest.SetInUse(false);

            // a full inventory
            var stones = Enumerable.Range(0, 32).Select(_ => World.Item("Stone", 50)).ToList();
            // 32 stacks of 50 stones fill the inventory, so Take fails and the piece stays in the
            // chest.
            foreach (var stone in stones) player.GetInventory().AddItem(stone);
            Click(Labelled(Row("Heimdall's Breastplate"), "Take"));
            Assert.Equal("Your inventory is full.", LastMessage());
            Assert.Contains(piece, chest.GetInventory().GetAllItems());
            // The stones are removed so that the next case is not blocked by a full inventory.
            foreach (var stone in stones) player.GetInventory().RemoveItem(stone);

            // the item left the chest since the scan
            chest.GetInventory().RemoveItem(piece);
            // The row still shows the place from the scan. The click finds the item gone, reports
            // it, moves nothing, and redraws the row as missing.
            Click(Labelled(Row("Heimdall's Breastplate"), "Take"));
            Assert.Equal("Heimdall's Breastplate is not there any more.", LastMessage());
            Assert.DoesNotContain(piece, player.GetInventory().GetAllItems());
            Assert.Equal("Heimdall's Breastplate | missing: chest armour", Line(Row("Heimdall's Breastplate")));
        }

        // ---- job 5: the enchantments tab ----

        [Fact]
        public void EnchantmentsTabListsFindsAndOpensEnchantments()
        {
            var player = Start();
            // These words give the display names used in the item rows of the enchantment detail.
            Localization.instance.AddWord("item_helmetbronze", "Bronze Helmet");
            Localization.instance.AddWord("item_armorironchest", "Iron Chest");
            Worn(player, Magic("HelmetBronze", ItemType.Helmet, ItemRarity.Epic, null, null,
                new MagicItemEffect("ModifyArmor", 12f), new MagicItemEffect("LuckyLoot", 3f)));
            World.Chest(new Vector3(10f, 0f, 0f), Magic("ArmorIronChest", ItemType.Chest, ItemRarity.Rare, null, null,
                new MagicItemEffect("ModifyArmor", 20f)));

            var window = Open("Enchantments");

            Assert.Equal("Enchant Scanner", Texts(window.Panel)[0]);
            // ModifyArmor and LuckyLoot make 2 enchantments, found on the worn helmet and the
            // chest 10 m away.
            Assert.Equal("Inventory, backpack and 1 chest within 50 m: 2 enchantments on 2 magic items", Texts(window.Panel)[1]);
            // Each enchantment row ends with its item count and ">", and clicking it opens a
            // detail list.
            Assert.Equal(new[] { "Lucky Loot | <color=#FFD24A>★★★</color> | 1 item  >", "Modify Armor | 2 items  >" }, Lines());

            // Searching for an enchantment that no nearby item carries gives a single "none
            // nearby" row.
            window.Search.text = "glow";
            Frames.Step();
            Assert.Equal(new[] { "Glowing | none nearby" }, Lines());

            window.Search.text = "";
            Frames.Step();
            // The detail list starts with a header row holding Back, then one row per item with
            // its value, rarity and place. Only the item in a chest gets Take.
            Click(Row("Modify Armor").GetComponent<Button>());
            Assert.Equal(new[]
            {
                "Modify Armor | 2 items | Back",
                "Iron Chest | +20% armor | Rare, Container, 10 m | Take",
                "Bronze Helmet | +12% armor | Epic, worn",
            }, Lines());

            Click(Labelled(Row("Modify Armor"), "Back"));
            // Back returns to the two-row enchantment list.
            Assert.Equal(2, Lines().Length);
        }
    }
}
