/*
 * Gathers every item the local player can reach (the inventory, a worn backpack found by
 * reflection, and player-built containers within a configured range) into one flat list of Copy
 * records, then builds two views from that list: legendary sets matched piece by piece against
 * Epic Loot's set definitions, and enchantments grouped by effect type. The configured key calls
 * Open, which rescans and builds the window through the shared Windows helper. OpenWindow adds the
 * tab buttons and a search box, and FillList redraws only the list over the cached scan. Take
 * moves a chosen item into the inventory, then Refresh rescans and reopens at the same scroll.
 * Tab, search texts, selected enchantment and favourites are static and survive reopening;
 * favourites are stored in the player's custom data, and each set's visibility is a config switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorShared;
using EpicLoot;
using EpicLoot.LegendarySystem;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

using UiPanel  = FentetorShared.Windows.Window;

namespace SetScanner
{
    /// <summary>
    /// Shows the legendary sets you could complete and every enchantment you carry.
    ///
    /// For each set Epic Loot knows (UniqueLegendaryHelper.AllSets), the items in the
    /// player inventory, the backpack and nearby containers are matched against its
    /// pieces, listing the pieces owned, worn and missing and the set's bonuses.
    ///
    /// The Enchantments tab groups the player's items by enchantment, with a search
    /// box; clicking an enchantment lists the items that have it.
    ///
    /// Sets can be hidden in the configuration and starred to stay on top.
    /// </summary>
    public class Plugin : FentetorCore.FentetorModule
    {
        public const string Guid = "fentetor.valheim.setscanner";
        public const string Name = "Fentetor's Set Scanner";
        public const string Version = "1.1.0";

        /// <summary>
        /// Panel layout in pixels: Width and Height size the window, HeaderHeight is a set or
        /// enchantment header row, PieceHeight is one piece, hit or enchantment row and the search
        /// box height, BonusHeight is the icon size and the minimum bonus row, Gap is the left
        /// padding and the space between sets, and ListTop is passed to Windows.Open as the top of
        /// the list.
        /// </summary>
        private const float Width = 960f;
        private const float Height = 840f;
        private const float HeaderHeight = 46f;
        private const float PieceHeight = 38f;
        private const float BonusHeight = 32f;
        private const float Gap = 14f;
        private const float ButtonWidth = 84f;
        private const float ListTop = 158f;

        /// <summary>
        /// Bound in Awake; Update and OpenWindow read its value, so they rely on Awake having run
        /// first.
        /// </summary>
        private static ConfigEntry<KeyCode> _key = null!;

        /// <summary>
        /// Limited to 0–100 metres; 0 makes ScanAll skip containers entirely and makes Scanned
        /// report only inventory and backpack.
        /// </summary>
        private static ConfigEntry<float> _range = null!;

        // star colour by tier, none for tier 0
        private static readonly string[] StarColors = { "", "#8FD8FF", "#C79BFF", "#FFD24A" };

        // English texts out of Epic Loot's own localization, read once
        private static Dictionary<string, string>? _english;

        /// <summary>
        /// Needed by BindSets to reach Config.Bind; OnDestroy clears it only when it still points
        /// at the instance being destroyed.
        /// </summary>
        private static Plugin? _instance;
        private static ManualLogSource? _log;

        /// <summary>
        /// Looked up by name with a long parameter; when the lookup fails it stays null and Usable
        /// lets every player-built container through.
        /// </summary>
        private static MethodInfo? _checkAccess;            // Container.CheckAccess(PlayerID)
        /// <summary>
        /// Null when the type named in Awake is not loaded, in which case BackpackInventory returns
        /// null and no backpack is scanned.
        /// </summary>
        private static MethodInfo? _backpackInventory;      // ABAPI.GetEquippedBackpackInventory(Player)
        /// <summary>
        /// Zero until StarText first runs, which then stores the glyph it resolved so the
        /// reflection runs once.
        /// </summary>
        private static char _starMark;

        /// <summary>
        /// Seeded from the scene in Awake and added to by ChestLoaded; destroyed containers compare
        /// equal to null under Unity's == and are pruned at the start of each container scan.
        /// </summary>
        private static readonly HashSet<Container> Containers = new();

        /// <summary>
        /// Passed as the tag object of each set's ConfigDescription in BindSets, carrying the
        /// English set name as DispName and a descending Order value.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            public string? DispName;
            public int? Order;
        }

        #region One copy of a set piece

        /// <summary>One item found, with where it is and where to take it out of.</summary>
        private sealed class Copy
        {
            public ItemDrop.ItemData Item = null!;
            /// <summary>
            /// Taken from Epic Loot's magic data; an item that is not magic is given
            /// ItemRarity.Magic.
            /// </summary>
            public ItemRarity Rarity;

            /// <summary>Where it is: 0 worn, 1 inventory, 2 backpack, 3 a container.</summary>
            public int Rank;
            /// <summary>
            /// Zero for worn, inventory and backpack copies; only container copies carry a real
            /// distance.
            /// </summary>
            public float Distance;       // metres from the player
            /// <summary>
            /// Set only for container copies and read by Where and by the in-use message in Take.
            /// </summary>
            public string? Chest;        // name of the container, null if none

            // where it came from, for taking it out
            public Inventory Source = null!;
            /// <summary>
            /// Set only for container copies; Take uses it to check ownership and whether the chest
            /// is in use.
            /// </summary>
            public Container? Container;
        }

        /// <summary>A piece of a set with every copy found of it; the best copy is the rarest, then the closest.</summary>
        private sealed class SetPiece
        {
            public string ID = string.Empty;
            public string Name = string.Empty;
            /// <summary>
            /// Built by Hint from the legendary's requirements; empty for undeclared pieces added
            /// by Add.
            /// </summary>
            public string Hint = string.Empty;  // what the piece must be, shown while it is missing
            public readonly List<Copy> Copies = new();

            /// <summary>
            /// Sorts by rarity first, so a higher-rarity copy in a chest beats a lower-rarity worn
            /// one; among equal rarity, worn beats inventory, backpack and chest, then the nearer
            /// copy wins. Null when nothing was found.
            /// </summary>
            public Copy? Best => Copies.OrderByDescending(c => c.Rarity).ThenBy(c => c.Rank)
                                       .ThenBy(c => c.Distance).FirstOrDefault();
        }

        /// <summary>
        /// One legendary set as matched against the scan: declared pieces first, then any extra
        /// pieces Add appended for items whose legendary ID the set does not list.
        /// </summary>
        private sealed class FoundSet
        {
            public LegendarySetInfo Set = null!;
            public string Name = string.Empty;
            /// <summary>
            /// The piece count Epic Loot reports for the whole set; DrawSet treats the set as
            /// complete once Owned reaches it.
            /// </summary>
            public int Full;
            public readonly List<SetPiece> Pieces = new();

            /// <summary>
            /// Counts pieces, not copies: three copies of one piece still count once. Extra pieces
            /// appended by Add count too, so Owned can exceed Full.
            /// </summary>
            public int Owned => Pieces.Count(p => p.Copies.Count > 0);
            /// <summary>
            /// A piece counts as worn when any of its copies has rank 0.
            /// </summary>
            public int Worn => Pieces.Count(p => p.Copies.Any(c => c.Rank == 0));
        }
        #endregion

        #region One item carrying an enchantment

        /// <summary>One item carrying an enchantment, with its roll on it.</summary>
        private sealed class Hit
        {
            public Copy Copy = null!;
            /// <summary>
            /// The effect's EffectValue as rolled on this item, used for sorting and for the roll
            /// text in DrawHit.
            /// </summary>
            public float Value;
        }

        /// <summary>
        /// One line of the enchantment list: the effect type, its display name, how many hits the
        /// scan found for it and its tier from MagicEffectRarity.GetTier.
        /// </summary>
        private sealed class EnchantRow
        {
            public string Type = null!;
            public string Name = null!;
            public int Count;
            public int Stars;
        }
        #endregion

        #region The tabs

        /// <summary>What the scanner looks at.</summary>
        private enum Tab { Sets, Enchantments }

        // the tab last opened with, so the panel comes back on it after a refresh
        private static Tab _tab = Tab.Sets;
        /// <summary>
        /// Kept separately from the Sets search so each tab comes back with its own text.
        /// </summary>
        private static string _search = string.Empty;     // search box of the Enchantments tab
        private static string _setSearch = string.Empty;  // search box of the Sets tab
        /// <summary>
        /// Null shows the enchantment list; a type name shows the items carrying that enchantment.
        /// Typing in the search box or switching tab sets it back to null.
        /// </summary>
        private static string? _selected;                 // the enchantment whose items are listed
        /// <summary>
        /// Set IDs starred by the current player, filled by LoadFavourites and written back by
        /// ToggleFavourite.
        /// </summary>
        private static readonly HashSet<string> Favourites = new();

        // what the last scan found, kept so the lists can be filled again quickly
        private static List<Copy> _all = new();

        /// <summary>One switch per set Epic Loot knows, hidden from the scanner if off.</summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> Switches = new();
        #endregion

        #region Lifetime

        /// <summary>
        /// The order matters: _instance must be set before BindSets, which binds through it;
        /// existing containers are collected before patching so ChestLoaded only has to add the
        /// later ones, and the HashSet ignores any container seen twice.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            _log = Logger;
            _key = Config.Bind("1 - General", "Key", KeyCode.J,
                "Key that opens and closes the set scanner (also with the inventory open).");
            _range = Config.Bind("1 - General", "Chest range (m)", 50f,
                new ConfigDescription(
                    "Player-built chests, carts and ships up to this far away are scanned (those you may open). 0: only your inventory and backpack.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // The lookup may fail and leave null, which Usable handles by skipping the access
            // check.
            _checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
            // TypeByName returns null when that type is not loaded, so the backpack lookup is only
            // attempted when it is.
            var api = AccessTools.TypeByName("AdventureBackpacks.API.ABAPI");
            _backpackInventory = api == null ? null
                : AccessTools.Method(api, "GetEquippedBackpackInventory", new[] { typeof(Player) });

            // Sets may not all be registered yet at this point; Sets calls BindSets again on every
            // fill, and only sets without a switch get bound then.
            BindSets();

            // what the world already has; new chests add themselves in ChestLoaded
            Containers.Clear();
            foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                Containers.Add(container);

            // ChestLoaded carries Harmony attributes on this type, so patching this type is what
            // hooks Container.Awake.
            PatchModule(typeof(Plugin));
            Windows.Patch(ModuleHarmony);

            Windows.Use(gameObject);
        }

        /// <summary>Closes the panel and lets go of what this run kept.</summary>
        private void OnDestroy()
        {
            // Closes the shared window only when the one showing is this module's, as IsOpen
            // checks.
            if (IsOpen) Windows.Close();
            Windows.Release(gameObject);
            _window = null;
            _openWhenInventoryHides = false;
            // Emptied so that a later instance binds every switch again against its own config.
            Switches.Clear();
            Containers.Clear();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Postfix on Container.Awake so chests, carts and ships that load after this module
        /// started are scanned too.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        private static void ChestLoaded(Container __instance) { Containers.Add(__instance); }
        #endregion

        #region Keys

        /// <summary>
        /// The Windows helper is shared, so an open window alone is not enough; it must be the one
        /// this module last opened.
        /// </summary>
        private static bool IsOpen => Windows.IsOpen && Windows.Current == _window;
        private static UiPanel? _window;
        private static bool _openWhenInventoryHides;   // the set scanner is opened once the inventory closes
        /// <summary>
        /// Unscaled time by which the inventory must have closed, one second after the key hid it.
        /// </summary>
        private static float _openDeadline;

        /// <summary>
        /// Runs every frame: first finishes a pending open, otherwise waits for the key and decides
        /// whether to close, ignore, hide the inventory first, or open.
        /// </summary>
        private void Update()
        {
            // waits for the inventory to close, so this panel never overlaps it
            if (_openWhenInventoryHides)
            {
                // Opens as soon as the inventory is gone; if it is still visible past the deadline
                // the pending open is dropped, so the flag is never left set.
                if (!InventoryGui.IsVisible()) { _openWhenInventoryHides = false; Open(); }
                else if (Time.unscaledTime > _openDeadline) _openWhenInventoryHides = false;
                // No key handling while an open is pending, so a second press in that second does
                // nothing.
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null) return;
            if (!UnityInput.Current.GetKeyDown(_key.Value)) return;
            // Checked after the key test so the focus lookups only run on the frame the key went
            // down.
            if (Typing()) return;

            // An open scanner always closes on the key; opening is refused while dead or while the
            // menu, map, store or build selection is up.
            if (IsOpen) Windows.Close();
            else if (player.IsDead() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                     || Hud.IsPieceSelectionVisible()) return;   // another panel takes the key
            else if (InventoryGui.IsVisible())
            {
                // one open panel at a time
                InventoryGui.instance.Hide();
                // Hide may take effect later, so the open is deferred to Update instead of calling
                // Open right away.
                _openWhenInventoryHides = true;
                _openDeadline = Time.unscaledTime + 1f;
            }
            else Open();
        }

        /// <summary>So the key doesn't fire while a chat, a sign or the console is being typed in.</summary>
        private static bool Typing()
        {
            // Covers chat, the console, sign and text popups and map pin naming before looking at
            // the UI focus.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput()) return true;

            var system = EventSystem.current;
            var focus = system != null ? system.currentSelectedGameObject : null;
            if (focus == null) return false;

            // Both TextMeshPro and legacy Unity input fields are checked, since either may hold
            // focus.
            var field = focus.GetComponent<TMP_InputField>();
            if (field != null && field.isFocused) return true;

            var legacy = focus.GetComponent<InputField>();
            return legacy != null && legacy.isFocused;
        }
        #endregion

        #region What is scanned

        /// <summary>
        /// Every item the player has, for the panel to search freely: the inventory,
        /// the worn backpack and player-built containers in range.
        /// </summary>
        private static List<Copy> ScanAll(Player player, out int chests)
        {
            // Builds the list in a fixed order (inventory, backpack, containers); ranks 0–3 come
            // from where each item was found, not from the item.
            var copies = new List<Copy>();

            // Equipped items get rank 0 and the rest of the inventory rank 1; the source stays
            // null for both.
            foreach (var item in player.GetInventory().GetAllItems())
                copies.Add(NewCopy(item, item.m_equipped ? 0 : 1, 0f, null, null, null)!);

            // The backpack's items get rank 2 and the backpack inventory as their source.
            var backpack = BackpackInventory(player);
            if (backpack != null)
                foreach (var item in backpack.GetAllItems().ToList())
                    copies.Add(NewCopy(item, 2, 0f, null, backpack, null)!);

            // Counts only the containers that passed the range and access tests, for the summary
            // line.
            chests = 0;
            float range = _range.Value;
            if (range > 0f)
            {
                var position = player.transform.position;
                // Drops containers Unity has destroyed since they were added.
                Containers.RemoveWhere(c => c == null);

                foreach (var container in Containers)
                {
                    float distance = Vector3.Distance(container.transform.position, position);
                    // A container at exactly the range is still scanned; one farther away or
                    // failing Usable is skipped and not counted.
                    if (distance > range || !Usable(container, player)) continue;

                    chests++;
                    // The container's own localized name, or "Chest" when it has none, shown by
                    // Where and in Take's messages.
                    string where = Localize(container.m_name, "Chest");
                    var inventory = container.GetInventory();
                    foreach (var item in inventory.GetAllItems())
                        copies.Add(NewCopy(item, 3, distance, where, inventory, container)!);
                }
            }

            // NewCopy returns null for items without shared data; those entries are removed here
            // so later code can read Item.m_shared freely.
            copies.RemoveAll(c => c == null);
            return copies;
        }

        /// <summary>One item the sets and the enchantments are worked out from.</summary>
        private static Copy? NewCopy(ItemDrop.ItemData item, int rank, float distance, string? chest,
                                     Inventory? source, Container? container)
        {
            // Returns null for a null item or one without shared data; ScanAll removes those.
            if (item?.m_shared == null) return null;
            return new Copy
            {
                Item = item,
                Rarity = item.IsMagic(out var magic) ? magic.Rarity : ItemRarity.Magic,
                Rank = rank, Distance = distance, Chest = chest,
                Source = source!, Container = container,
            };
        }
        #endregion

        #region Sets

        /// <summary>Every set, with the items that belong to it, best copy first.</summary>
        private static List<FoundSet> Sets(List<Copy> all)
        {
            // Called on every fill to pick up sets Epic Loot registered after Awake, so they get
            // switches before Shown is asked about them.
            BindSets();

            var sets = new Dictionary<string, FoundSet>();
            // Passed by ref to the lookup and read right after it for each declared piece.
            LegendaryInfo? piece = null;
            foreach (var info in UniqueLegendaryHelper.AllSets.Values)
            {
                // Sets with no ID or whose switch is off are left out here, so Add later ignores
                // their items as well.
                if (info == null || string.IsNullOrEmpty(info.ID) || !Shown(info.ID)) continue;

                var found = new FoundSet
                {
                    Set = info,
                    Name = Localize(info.Name, Spaced(info.ID)),
                    Full = UniqueLegendaryHelper.GetFullSetCount(info),
                };

                // A null ID list counts as empty; blank IDs are dropped and Distinct keeps each
                // declared piece to one row.
                foreach (string legendary in (info.LegendaryIDs ?? new List<string>()).Where(x => !string.IsNullOrEmpty(x)).Distinct())
                {
                    UniqueLegendaryHelper.TryGetLegendaryInfo(legendary, ref piece);
                    found.Pieces.Add(new SetPiece
                    {
                        ID = legendary,
                        Name = piece != null ? Localize(piece.Name, Spaced(legendary)) : Spaced(legendary),
                        Hint = Hint(piece),
                    });
                }

                // Keyed by set ID so Add can find the set of an item; a second set with the same
                // ID replaces the first.
                sets[info.ID] = found;
            }

            // unknown pieces and any magic item of a known set
            foreach (var copy in all)
                Add(sets, copy);

            // Sets with the most owned pieces come first, then alphabetical in the current
            // culture, ignoring case.
            return sets.Values
                .OrderByDescending(s => s.Owned)
                .ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Files one copy under its set: items that are not magic, unidentified, or without a set
        /// ID are ignored, as are items of sets left out by Sets.
        /// </summary>
        private static void Add(Dictionary<string, FoundSet> sets, Copy copy)
        {
            var item = copy.Item;
            if (!item.IsMagic(out var magic) || magic.IsUnidentified || string.IsNullOrEmpty(magic.SetID))
                return;
            if (!sets.TryGetValue(magic.SetID, out var found)) return;

            // an item with a legendary-ID is the piece that declared it, even enchanted
            var piece = string.IsNullOrEmpty(magic.LegendaryID) ? null
                      : found.Pieces.FirstOrDefault(p => p.ID == magic.LegendaryID);
            // Items whose legendary ID the set does not declare get an extra piece row; a later
            // copy with the same ID joins it, while copies without any legendary ID each get a row
            // of their own, since the lookup is skipped for them.
            if (piece == null)
            {
                piece = new SetPiece { ID = magic.LegendaryID ?? string.Empty, Name = Localize(item.m_shared.m_name, "Set piece") };
                found.Pieces.Add(piece);
            }

            piece.Copies.Add(copy);
        }
        #endregion

        #region Enchantments

        /// <summary>
        /// Every enchantment of the items the player carries, with the items that have
        /// it. An item rolls a number of enchantments, so the item is listed under
        /// each of them, with its roll on it.
        /// </summary>
        private static Dictionary<string, List<Hit>> Enchantments(List<Copy> all)
        {
            // An item with three enchantments becomes three Hit records, one in each type's list;
            // two effects of the same type on one item give two hits in one list.
            var types = new Dictionary<string, List<Hit>>();
            foreach (var copy in all)
            {
                // Items that are not magic, unidentified, or without effects add nothing.
                if (!copy.Item.IsMagic(out var magic) || magic.IsUnidentified || magic.Effects == null) continue;

                foreach (var effect in magic.Effects)
                {
                    if (effect == null || string.IsNullOrEmpty(effect.EffectType)) continue;
                    if (!types.TryGetValue(effect.EffectType, out var list))
                        types[effect.EffectType] = list = new List<Hit>();
                    list.Add(new Hit { Copy = copy, Value = effect.EffectValue });
                }
            }
            return types;
        }

        /// <summary>The name Epic Loot itself gives an enchantment, else the type spelled out.</summary>
        private static string EffectName(string type)
        {
            // Any exception from Epic Loot's lookup or naming falls through to the spaced type
            // name, as does an empty name.
            try
            {
                if (MagicItemEffectDefinitions.TryGet(type, out var definition))
                {
                    string name = definition.GetName();
                    if (!string.IsNullOrEmpty(name)) return name;
                }
            }
            catch { }
            return Spaced(type);
        }
        #endregion

        #region World

        private static Inventory? BackpackInventory(Player player)
        {
            if (_backpackInventory == null) return null;
            // Invoked as a static method with the player; an exception or a result that is not an
            // Inventory both give null.
            try { return _backpackInventory.Invoke(null, new object[] { player }) as Inventory; }
            catch { return null; }
        }

        /// <summary>An active, player-built container with an inventory that you may open.</summary>
        private static bool Usable(Container chest, Player player)
        {
            // Inactive containers and those without an inventory are skipped first.
            if (!chest.isActiveAndEnabled || chest.GetInventory() == null) return false;

            // Looked up in the parents because a cart's or ship's container sits below the Piece;
            // containers not placed by a player are skipped.
            var piece = chest.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) return false;

            // a chest that was never locked, or one of your own, or one a friend may open
            return _checkAccess == null || (bool)_checkAccess.Invoke(chest, new object[] { player.GetPlayerID() });
        }
        #endregion

        #region Names and requirements

        /// <summary>What a missing piece must be, from its legendary's requirements.</summary>
        private static string Hint(LegendaryInfo? info)
        {
            // Skill requirements win over item types. With skills Swords and Axes and a type
            // starting TwoHanded the hint reads "sword or axe, two-handed"; with only Helmet and
            // Chest it reads "helmet or chest armour". No requirements gives an empty hint.
            var req = info?.Requirements;
            if (req == null) return string.Empty;

            var types = req.AllowedItemTypes ?? new List<string>();
            var skills = req.AllowedSkillTypes ?? new List<Skills.SkillType>();
            if (skills.Count > 0)
                return string.Join(" or ", skills.Select(SkillWord).Distinct())
                       + (types.Any(t => t.StartsWith("TwoHanded")) ? ", two-handed" : "");

            // Distinct merges types that share a word, so TwoHandedWeapon and TwoHandedWeaponLeft
            // give one "two-handed weapon".
            return string.Join(" or ", types.Select(t => TypeWord(t, req)).Distinct());
        }

        /// <summary>
        /// Maps an item-type name to a word; a shield whose requirement says it has no parry power
        /// reads as a tower shield, and any unlisted type reads as "weapon".
        /// </summary>
        private static string TypeWord(string type, MagicItemEffectRequirements req)
        {
            switch (type)
            {
                case "Helmet": return "helmet";
                case "Chest": return "chest armour";
                case "Legs": return "leg armour";
                case "Shoulder": return "cape";
                case "Shield": return req.ItemHasNoParryPower == true ? "tower shield" : "shield";
                case "Bow": return "bow";
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft": return "two-handed weapon";
                case "OneHandedWeapon": return "one-handed weapon";
                case "Torch": return "torch";
                case "Utility": return "utility item";
                case "Trinket": return "trinket";
                default: return "weapon";
            }
        }

        /// <summary>
        /// Skills not listed fall back to the enum name in lower case.
        /// </summary>
        private static string SkillWord(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Swords: return "sword";
                case Skills.SkillType.Knives: return "knife";
                case Skills.SkillType.Clubs: return "club";
                case Skills.SkillType.Polearms: return "polearm";
                case Skills.SkillType.Spears: return "spear";
                case Skills.SkillType.Axes: return "axe";
                case Skills.SkillType.Bows: return "bow";
                case Skills.SkillType.Crossbows: return "crossbow";
                case Skills.SkillType.ElementalMagic: return "elemental staff";
                case Skills.SkillType.BloodMagic: return "blood magic staff";
                case Skills.SkillType.Unarmed: return "fists";
                case Skills.SkillType.Pickaxes: return "pickaxe";
                case Skills.SkillType.Blocking: return "shield";
                default: return skill.ToString().ToLowerInvariant();
            }
        }

        // whether a set's switch is on; a set without a switch is shown
        private static bool Shown(string setID)
            => !Switches.TryGetValue(setID, out var entry) || entry.Value;

        /// <summary>The set's own English name from Epic Loot, else the ID spelled out.</summary>
        private static string EnglishName(LegendarySetInfo set) => English(set.Name) ?? Spaced(set.ID);

        /// <summary>One switch per set Epic Loot knows, named in English.</summary>
        private static void BindSets()
        {
            // Without a plugin instance nothing is bound; sets that already have a switch are
            // skipped, so repeated calls only bind new sets.
            if (_instance == null) return;
            var sets = UniqueLegendaryHelper.AllSets.Values
                .Where(s => s != null && !string.IsNullOrEmpty(s.ID) && !Switches.ContainsKey(s.ID))
                .OrderBy(EnglishName, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var info in sets)
            {
                string name = EnglishName(info);
                // Switches.Count is read before the new entry is stored, so the first set bound
                // gets Order 1000, the second 999, and so on in English-name order.
                Switches[info.ID] = _instance.Config.Bind(
                    "2 - Sets", Spaced(info.ID), true,
                    new ConfigDescription($"List {name} in the set scanner.", null,
                        new ConfigurationManagerAttributes { DispName = name, Order = 1000 - Switches.Count }));
            }
        }

        /// <summary>Spaces an ID like BogwitcherMain into Bogwitcher Main, for when no name is known.</summary>
        private static string Spaced(string id)
            => Regex.Replace(id, "(?<=[a-z])(?=[A-Z])", " ");

        /// <summary>The English text of a token out of Epic Loot, null if it has none.</summary>
        private static string? English(string? token)
        {
            // Loads the English table on first use only; a leading '$' is stripped, so
            // "$mod_epicloot_x" is looked up as "mod_epicloot_x".
            if (string.IsNullOrEmpty(token)) return null;
            _english ??= ReadEnglish();
            return _english.TryGetValue(token!.TrimStart('$'), out string? name) ? name : null;
        }

        /// <summary>Every mod_epicloot_* text in English, read from Epic Loot itself.</summary>
        private static Dictionary<string, string> ReadEnglish()
        {
            // Reads Epic Loot's embedded English JSON with a regex instead of a JSON parser,
            // keeping only keys starting with mod_epicloot_.
            var names = new Dictionary<string, string>();
            try
            {
                using var stream = typeof(UniqueLegendaryHelper).Assembly
                    .GetManifestResourceStream("EpicLoot.localizations.English.json");
                using var reader = new StreamReader(stream);
                // Matches "key": "value" pairs whose value may hold backslash escapes;
                // Regex.Unescape then turns escapes such as \" and \n into their characters.
                const string pattern = "\"(mod_epicloot_[A-Za-z0-9_]+)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"";
                foreach (Match match in Regex.Matches(reader.ReadToEnd(), pattern))
                    names[match.Groups[1].Value] = Regex.Unescape(match.Groups[2].Value);
            }
            catch (Exception error)
            {
                // A missing resource makes the reader throw and ends here with an empty table;
                // since that table is stored, the read is not retried.
                _log?.LogWarning("Epic Loot's English set names were not found, the switches use the set IDs: " + error.Message);
            }
            return names;
        }
        #endregion

        #region The item itself in the localisation

        /// <summary>
        /// A token in the game's language, else Epic Loot's English text for it, else
        /// the fallback.
        /// </summary>
        private static string Localize(string? token, string fallback)
        {
            // An empty token returns the fallback right away.
            if (string.IsNullOrEmpty(token)) return fallback;

            // Without the game's localization the raw token is tried as the value.
            string value = Localization.instance != null ? Localization.instance.Localize(token) : token!;
            // A result that still starts with '[' or '$' is taken as untranslated and falls
            // through to Epic Loot's English text, then to the fallback.
            if (!string.IsNullOrEmpty(value) && !value.StartsWith("[") && !value.StartsWith("$")) return value;

            return English(token) ?? fallback;
        }
        #endregion

        #region The panel

        /// <summary>
        /// Plural suffix: S(1) is empty, S(0) and S(2) give "s".
        /// </summary>
        private static string S(int n) => n == 1 ? "" : "s";

        /// <summary>
        /// One line of everything that is looked at: what is on the player always, and the
        /// chests within reach when the search reaches any.
        /// </summary>
        private static string Scanned() => _range.Value > 0f
            ? $"Inventory, backpack and {_chests} chest{S(_chests)} within {_range.Value:0} m"
            : "Inventory and backpack";

        /// <summary>
        /// Rescans on every open, so the window reflects the world at that moment; a failing scan
        /// is logged and no window is opened.
        /// </summary>
        private static void Open()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            // Also sets _chests through the out parameter, which Scanned reads for the summary.
            try { _all = ScanAll(player, out _chests); }
            catch (Exception error) { _log?.LogError("Scanning your items failed: " + error); return; }

            OpenWindow();
        }

        private static int _chests;

        /// <summary>The panel for the tab it is on, filled and scrolled to the top.</summary>
        private static void OpenWindow()
        {
            // Read once so the title, summary, buttons and search box all describe the same tab.
            var tab = _tab;
            int owned, pieces, count;
            string title, summary, hint;

            if (tab == Tab.Sets)
            {
                var sets = Sets(_all);
                // owned sums owned pieces over all shown sets; pieces counts the sets that have at
                // least one.
                owned = sets.Sum(s => s.Owned);
                pieces = sets.Count(s => s.Owned > 0);
                title = "Set Scanner";
                summary = $"{Scanned()}: {owned} set piece{S(owned)} of {pieces} set{S(pieces)}";
                hint = $"{_key.Value} or Esc closes. The star keeps a set on top; each set can be switched off in F1.";
            }
            else
            {
                // count is the number of enchantment types found; owned counts distinct items, so
                // an item with three enchantments counts once.
                var types = Enchantments(_all);
                count = types.Count;
                owned = types.Values.SelectMany(list => list.Select(hit => hit.Copy.Item)).Distinct().Count();
                title = "Enchant Scanner";
                summary = $"{Scanned()}: {count} enchantment{S(count)} on {owned} magic item{S(owned)}";
                hint = $"{_key.Value} or Esc closes. Search an enchantment, click it to see the items that have it.";
            }

            // A null window means the helper did not open one, and nothing else is built.
            var window = Windows.Open(title, summary, Width, Height, hint, 76f, null, ListTop);
            if (window == null) return;
            _window = window;

            var setsButton = Windows.Button(window.Panel, "Sets", 24f, 104f, 170f, 40f, () => SwitchTab(Tab.Sets));
            var enchantmentsButton = Windows.Button(window.Panel, "Enchantments", 204f, 104f, 220f, 40f, () => SwitchTab(Tab.Enchantments));
            // The button of the tab being shown is disabled, so only the other tab can be clicked.
            setsButton.interactable = tab != Tab.Sets;                 // pressed, stays disabled
            enchantmentsButton.interactable = tab != Tab.Enchantments;

            // Captured by the listener, so this box always writes to the search of the tab it was
            // built for.
            bool onSets = tab == Tab.Sets;
            var search = Windows.SearchBox(window.Panel, 556f, 105f, 380f, PieceHeight,
                onSets ? "Search a set or piece..." : "Search an enchantment...");
            // Restores the tab's last search without firing onValueChanged.
            search.SetTextWithoutNotify(onSets ? _setSearch : _search);
            search.onValueChanged.AddListener(text =>
            {
                if (onSets) _setSearch = text ?? string.Empty;
                else { _search = text ?? string.Empty; _selected = null; }   // back to the list
                FillList();
            });
            window.Search = search;

            // Fills the list once the box and buttons exist; later fills come from typing, clicks
            // and favourites.
            FillList();
        }

        /// <summary>Switches tab; the enchantments tab comes back to its list, not a drilled-into one.</summary>
        private static void SwitchTab(Tab tab)
        {
            // Rebuilds the whole window for the new title and summary, over the same scan; nothing
            // is rescanned.
            if (_tab == tab) return;
            _tab = tab;
            _selected = null;
            OpenWindow();
        }

        /// <summary>The tab's list, filled again over the same scan; keeps the scroll when asked to.</summary>
        private static void FillList(bool keepScroll = false)
        {
            // Redraws the current tab's rows over _all; returns quietly when no window or content
            // exists.
            var window = _window;
            if (window == null || window.Content == null) return;

            // The scroll position is read before the rows are removed, for keepScroll.
            float at = window.Content.anchoredPosition.y;
            // Runs backwards over the children; Unity destroys them at the end of the frame, after
            // the new rows are added.
            for (int i = window.Content.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(window.Content.GetChild(i).gameObject);

            float height = _tab == Tab.Sets ? DrawSets(window) : DrawEnchantments(window);
            // Hands the drawn height to the helper to size the scrolling content.
            Windows.Done(window, height);

            // Clamps the old position to the new height: with 1200 px of rows, a 600 px view and
            // an old position of 800, the list stops at 600.
            if (keepScroll && window.View != null)
                window.Content.anchoredPosition = new Vector2(0f,
                    Mathf.Clamp(at, 0f, Mathf.Max(0f, height - window.View.rect.height)));
        }
        #endregion

        #region The sets tab

        private static float DrawSets(UiPanel window)
        {
            // Rebuilds the sets from the cached scan on each fill, so the switches and search
            // apply at once.
            var sets = Sets(_all);

            float y = 0f;
            // When Sets returns nothing, the message points at the switches in the configuration.
            if (sets.Count == 0)
            {
                Windows.Place(Windows.Text(window.Content, "Every set is switched off in F1 (Set Scanner - 2 - Sets).", 20f, Windows.Dim,
                    TextAlignmentOptions.Left).rectTransform, Gap, 10f, window.RowWidth - 28f, 34f);
                return 54f;
            }
            // Loaded before the split below, so a changed character's stars are in place.
            LoadFavourites();

            string search = (_setSearch ?? string.Empty).Trim();
            // A set matches on its own name or on the name of any of its pieces.
            if (search.Length > 0)
                sets = sets.Where(s => Has(s.Name, search)
                                || s.Pieces.Any(p => Has(p.Name, search))).ToList();
            if (sets.Count == 0)
            {
                Windows.Place(Windows.Text(window.Content, $"No set or piece matches \"{search}\".", 20f, Windows.Dim,
                    TextAlignmentOptions.Left).rectTransform, Gap, 10f, window.RowWidth - 28f, 34f);
                return 54f;
            }

            // favourites on top, the rest underneath
            var starred = sets.Where(s => Favourites.Contains(s.Set.ID)).ToList();
            var rest = sets.Where(s => !Favourites.Contains(s.Set.ID)).ToList();
            // Headings are drawn only when something is starred; otherwise the sets are listed
            // without any.
            if (starred.Count > 0)
            {
                y = Heading(window, "Favourites", y);
                // Gap is added after each set to space it from the next.
                foreach (var found in starred) y = DrawSet(window, found, y) + Gap;
                if (rest.Count > 0) y = Heading(window, "All sets", y);
            }
            foreach (var found in rest) y = DrawSet(window, found, y) + Gap;

            return y;
        }

        /// <summary>Whether the search is in the text, case not minded.</summary>
        private static bool Has(string? text, string search)
            => !string.IsNullOrEmpty(text) && text!.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;

        /// <summary>
        /// Draws a gold label and returns the y just below it, 40 px further down.
        /// </summary>
        private static float Heading(UiPanel window, string label, float y)
        {
            Windows.Place(Windows.Text(window.Content, label, 21f, Windows.Gold, TextAlignmentOptions.Left)
                .rectTransform, Gap, y + 2f, window.RowWidth - 28f, 34f);
            return y + 40f;
        }

        /// <summary>The player's favourite set IDs, kept in the player's custom data so they stay with the save.</summary>
        private const string FavouritesKey = "fentetor.setscanner.favourites";
        /// <summary>
        /// The player ID the favourites were last loaded for; LoadFavourites reloads only when it
        /// changes.
        /// </summary>
        private static long _favouritesOf;

        /// <summary>
        /// Reloads only for a different player, so switching characters brings that character's
        /// stars.
        /// </summary>
        private static void LoadFavourites()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() == _favouritesOf) return;

            _favouritesOf = player.GetPlayerID();
            Favourites.Clear();
            // Stored as set IDs joined by ';'; empty entries are skipped.
            if (player.m_customData.TryGetValue(FavouritesKey, out var data) && !string.IsNullOrEmpty(data))
                foreach (string name in data.Split(';')) if (name.Length > 0) Favourites.Add(name);
        }

        /// <summary>
        /// Remove returns false when the set was not starred, which then adds it, so each click
        /// flips the star.
        /// </summary>
        private static void ToggleFavourite(string setID)
        {
            var player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(setID)) return;

            LoadFavourites();
            if (!Favourites.Remove(setID)) Favourites.Add(setID);
            // Written in ordinal order so the stored string stays the same for the same set of
            // stars.
            player.m_customData[FavouritesKey] = string.Join(";", Favourites.OrderBy(id => id, StringComparer.Ordinal));
            // Keeps the scroll so the clicked set doesn't jump out of view as it moves between
            // sections.
            FillList(keepScroll: true);
        }
        #endregion

        #region The enchantments tab

        /// <summary>
        /// Draws either the items of the selected enchantment or the list of enchantments,
        /// depending on _selected.
        /// </summary>
        private static float DrawEnchantments(UiPanel window)
        {
            var types = Enchantments(_all);
            float width = window.RowWidth;
            float y = 0f;

            if (_selected != null)
            {
                // After a Take the type may no longer be found on any item, which gives an empty
                // list and the "None" line.
                types.TryGetValue(_selected, out var items);
                items ??= new List<Hit>();
                // The definition may be absent; DrawHit then prints the raw value.
                MagicItemEffectDefinitions.TryGet(_selected, out var definition);

                var header = Windows.Rect("Enchantment", window.Content);
                Windows.Place(header, 0f, y, width, HeaderHeight);
                header.gameObject.AddComponent<Image>().color = new Color(1f, 0.72f, 0.36f, 0.12f);
                Windows.Place(Windows.Text(header, EffectName(_selected), 25f, Windows.Gold, TextAlignmentOptions.Left)
                    .rectTransform, Gap, 0f, width - 330f, HeaderHeight);
                Windows.Place(Windows.Text(header, $"{items.Count} item{S(items.Count)}", 20f, Windows.Body, TextAlignmentOptions.Right)
                    .rectTransform, width - 320f, 0f, 170f, HeaderHeight);
                // Back clears the selection and redraws the list with the search kept.
                Windows.Button(header, "Back", width - 12f - 130f, 4f, 130f, PieceHeight,
                    () => { _selected = null; FillList(); });
                y += HeaderHeight;

                if (items.Count == 0)
                {
                    Windows.Place(Windows.Text(window.Content, "None of your items nearby has it.", 20f, Windows.Dim,
                        TextAlignmentOptions.Left).rectTransform, Gap, y + 8f, width - 28f, 34f);
                    return y + 50f;
                }

                int row = 0;
                // Highest roll first, then worn before inventory, backpack and chests, then
                // nearest.
                foreach (var hit in items.OrderByDescending(h => h.Value).ThenBy(h => h.Copy.Rank).ThenBy(h => h.Copy.Distance))
                {
                    DrawHit(window, definition, hit, y, row++);
                    y += PieceHeight;
                }
                return y;
            }

            // the list of enchantments, a search and clickable rows
            string search = (_search ?? string.Empty).Trim();
            var rows = new List<EnchantRow>();
            // Rows come from Epic Loot's definitions, so an effect type found on items but absent
            // from the definitions gets no row.
            foreach (var definition in MagicItemEffectDefinitions.AllDefinitions.Values)
            {
                if (definition == null || string.IsNullOrEmpty(definition.Type)) continue;

                string name = EffectName(definition.Type);
                int count = types.TryGetValue(definition.Type, out var items) ? items.Count : 0;
                // With no search only enchantments found on items are listed; with a search every
                // definition whose name or type contains it is listed, even with no items, and is
                // shown as "none nearby".
                if (search.Length == 0 ? count == 0
                        : name.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0
                          && definition.Type.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;

                rows.Add(new EnchantRow
                {
                    Type = definition.Type, Name = name, Count = count,
                    Stars = MagicEffectRarity.GetTier(definition),
                });
            }

            // The message tells an empty scan apart from a search that matched nothing.
            if (rows.Count == 0)
            {
                string nothing = search.Length == 0 ? "None of your items nearby has an enchantment."
                                                    : $"No enchantment matches \"{search}\".";
                Windows.Place(Windows.Text(window.Content, nothing, 20f, Windows.Dim,
                    TextAlignmentOptions.Left).rectTransform, Gap, 10f, width - 28f, 34f);
                return 54f;
            }

            int index = 0;
            // Highest tier first, then by name in the current culture, ignoring case.
            foreach (var row in rows.OrderByDescending(r => r.Stars).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                DrawEnchantRow(window, row, y, index++);
                y += PieceHeight;
            }
            return y;
        }

        /// <summary>
        /// One clickable enchantment row; clicking it selects that type and redraws, showing its
        /// items.
        /// </summary>
        private static void DrawEnchantRow(UiPanel window, EnchantRow row, float y, int index)
        {
            float width = window.RowWidth;
            var node = Windows.Rect("Enchant", window.Content);
            Windows.Place(node, 0f, y, width, PieceHeight);
            var background = node.gameObject.AddComponent<Image>();
            // Rows alternate between a faint light and a faint dark shade.
            background.color = index % 2 == 0 ? new Color(1f, 1f, 1f, 0.05f) : new Color(0f, 0f, 0f, 0.16f);

            var button = node.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            var colors = button.colors;
            colors.normalColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);   // muted until pointed at
            colors.highlightedColor = new Color(1f, 0.9f, 0.7f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 0.8f);
            // A clicked row stays selected in Unity's UI, so its selected colour is kept equal to
            // normal.
            colors.selectedColor = colors.normalColor;
            // Doubles the tint so the highlight shows over the faint background.
            colors.colorMultiplier = 2f;
            button.colors = colors;

            // Copied to a local so the click handler keeps this row's type.
            string type = row.Type;
            button.onClick.AddListener(() => { _selected = type; FillList(); });

            // the glyph star says the enchantment's own tier, never the roll on an item
            var labelColor = row.Count > 0 ? Windows.Body : Windows.Dim;
            // Rows without items are drawn dim.
            Windows.Place(Windows.Text(node, row.Name, 20f, labelColor, TextAlignmentOptions.Left)
                .rectTransform, 30f, 0f, width * 0.6f, PieceHeight);
            // The stars sit in the right part, 150 px short of the count so the two don't overlap.
            if (row.Stars > 0)
                Windows.Place(Windows.Text(node, StarText(row.Stars), 20f, Windows.Body, TextAlignmentOptions.Right)
                    .rectTransform, width * 0.6f, 0f, width * 0.4f - 16f - 150f, PieceHeight);
            // The arrow marks rows that can be opened; rows with no items say so instead.
            string count = row.Count > 0 ? $"{row.Count} item{S(row.Count)}  >" : "none nearby";
            Windows.Place(Windows.Text(node, count, 18f, row.Count > 0 ? Windows.Gold : Windows.Dim,
                TextAlignmentOptions.Right)
                .rectTransform, width * 0.6f, 0f, width * 0.4f - 16f, PieceHeight);
        }

        /// <summary>One item carrying a chosen enchantment and the item's roll on that enchantment.</summary>
        private static void DrawHit(UiPanel window, MagicItemEffectDefinition? definition, Hit hit, float y, int index)
        {
            // One row per hit: icon, name in rarity colour, the roll, rarity and location, and a
            // Take button where the item can be moved.
            float width = window.RowWidth;
            var copy = hit.Copy;
            var node = Windows.Rect("Item", window.Content);
            Windows.Place(node, 0f, y, width, PieceHeight);
            node.gameObject.AddComponent<Image>().color = index % 2 == 0 ? Windows.RowEven : Windows.RowOdd;
            Windows.Picture(node, copy.Item.GetIcon(), 30f, 3f, BonusHeight, BonusHeight);

            // the item's name, then the roll on the enchantment, then where the item is
            float nameWidth = width * 0.36f;
            // The item's localized name, replaced below by Epic Loot's display name when it has
            // one; any exception keeps the plain name.
            string name = Localize(copy.Item.m_shared.m_name, "Item");
            try
            {
                // Epic Loot keeps a display name of its own
                if (copy.Item.IsMagic(out var magic) && !string.IsNullOrEmpty(magic.DisplayName))
                    name = Localize(magic.DisplayName, name);
            }
            catch { }
            Windows.Place(Windows.Text(node, name, 19f, EpicLoot.EpicLoot.GetRarityColorARGB(copy.Rarity),
                TextAlignmentOptions.Left).rectTransform, 76f, 0f, nameWidth - 76f, PieceHeight);

            // Epic Loot's own wording for the roll when the definition is known; otherwise the
            // number to one decimal, so 12.34 shows as 12.3 and 5 as 5.
            string roll = definition != null ? Localize(MagicItem.GetEffectText(definition, hit.Value), "") : hit.Value.ToString("0.#");
            Windows.Place(Windows.Text(node, roll, 18f, Windows.Gold, TextAlignmentOptions.Left)
                .rectTransform, nameWidth + 8f, 0f, width * 0.3f, PieceHeight);

            float buttonX = width - 12f - ButtonWidth;
            string where = Localize(EpicLoot.EpicLoot.GetRarityDisplayName(copy.Rarity), copy.Rarity.ToString()) + ", " + Where(copy);
            // The location text fills the space between the roll column and the button.
            Windows.Place(Windows.Text(node, where, 18f, Windows.Body, TextAlignmentOptions.Right).rectTransform,
                nameWidth + width * 0.3f + 16f, 0f, buttonX - 12f - (nameWidth + width * 0.3f + 16f), PieceHeight);

            // Worn and inventory items have no source and so get no button.
            if (copy.Source != null)
                Windows.Button(node, "Take", buttonX, 4f, ButtonWidth, 30f, () => Take(copy, name));
        }
        #endregion

        #region One set

        /// <summary>A set's header, its pieces and what the complete set does, for one set.</summary>
        private static float DrawSet(UiPanel window, FoundSet found, float y)
        {
            // Draws one set and returns the y below its last bonus row, so DrawSets can stack
            // sets.
            float width = window.RowWidth;
            var header = Windows.Rect("Set", window.Content);
            Windows.Place(header, 0f, y, width, HeaderHeight);
            header.gameObject.AddComponent<Image>().color = new Color(1f, 0.72f, 0.36f, 0.12f);

            // A set with Full of 0 is never complete; with Full 3, three owned pieces make it
            // complete.
            bool complete = found.Full > 0 && found.Owned >= found.Full;
            var nameColor = complete ? Windows.Gold : Windows.Body;

            bool starred = Favourites.Contains(found.Set.ID);
            // The star text itself is the button, which is why raycastTarget is turned on.
            var star = Windows.Text(header, starred ? "★" : "☆", 28f,
                starred ? Windows.Gold : Windows.Dim, TextAlignmentOptions.Center);
            Windows.Place(star.rectTransform, Gap - 8f, 0f, 40f, HeaderHeight);
            star.raycastTarget = true;
            var starButton = star.gameObject.AddComponent<Button>();
            // No colour transition, so the star keeps its gold or dim colour.
            starButton.transition = Selectable.Transition.None;
            // Copied to a local for the click handler.
            string setID = found.Set.ID;
            starButton.onClick.AddListener(() => ToggleFavourite(setID));

            Windows.Place(Windows.Text(header, found.Name, 25f, nameColor, TextAlignmentOptions.Left)
                .rectTransform, 50f, 0f, width - 366f, HeaderHeight);

            // Complete with two worn reads "complete, 2 worn"; not complete with none worn stays
            // empty.
            string state = complete ? "complete" : found.Worn > 0 ? $"{found.Worn} worn" : "";
            if (complete && found.Worn > 0) state += $", {found.Worn} worn";
            Windows.Place(Windows.Text(header, state, 18f, Windows.Dim, TextAlignmentOptions.Right)
                .rectTransform, width - 310f, 0f, 180f, HeaderHeight);

            Windows.Place(Windows.Text(header, $"{found.Owned} / {found.Full}",
                    25f, nameColor, TextAlignmentOptions.Right)
                .rectTransform, width - 124f, 0f, 110f, HeaderHeight);
            // Pieces start right under the header, one PieceHeight each.
            y += HeaderHeight;

            int row = 0;
            foreach (var piece in found.Pieces)
            {
                DrawPiece(window, piece, y, row++);
                y += PieceHeight;
            }

            // Bonus rows follow the pieces, and their bottom is the set's bottom.
            return DrawBonuses(window, found, y);
        }

        /// <summary>One set piece and the best copy the player has of it.</summary>
        private static void DrawPiece(UiPanel window, SetPiece piece, float y, int index)
        {
            // Draws one piece row, using the best copy for icon, colour, location and the Take
            // button.
            float width = window.RowWidth;
            var node = Windows.Rect("Piece", window.Content);
            Windows.Place(node, 0f, y, width, PieceHeight);
            node.gameObject.AddComponent<Image>().color = index % 2 == 0 ? Windows.RowEven : Windows.RowOdd;
            var copy = piece.Best;
            var icon = Windows.Picture(node, copy?.Item.GetIcon(), 30f, 3f, BonusHeight, BonusHeight);
            // A piece with no copy gets a darkened empty icon.
            if (copy == null) icon.color = new Color(0f, 0f, 0f, 0.35f);

            // name, then the best copy found, where it is and how much there is of it
            float nameWidth = width * 0.42f;
            var nameColor = copy != null ? EpicLoot.EpicLoot.GetRarityColorARGB(copy.Rarity) : Windows.Dim;
            Windows.Place(Windows.Text(node, piece.Name, 20f, nameColor, TextAlignmentOptions.Left)
                .rectTransform, 76f, 0f, nameWidth - 76f, PieceHeight);

            string where;
            // A missing piece shows what it must be when the requirements gave a hint.
            if (copy == null)
                where = string.IsNullOrEmpty(piece.Hint) ? "missing" : "missing: " + piece.Hint;
            else
            {
                where = Localize(EpicLoot.EpicLoot.GetRarityDisplayName(copy.Rarity), copy.Rarity.ToString()) + ", " + Where(copy);
                // Further copies are counted in grey, e.g. three copies add "(+2 more)".
                if (piece.Copies.Count > 1) where += $"  <color=#9a948c>(+{piece.Copies.Count - 1} more)</color>";
            }
            float buttonX = width - 12f - ButtonWidth;
            Windows.Place(Windows.Text(node, where, 18f, copy != null ? Windows.Body : Windows.Dim,
                TextAlignmentOptions.Right).rectTransform, nameWidth, 0f, buttonX - 12f - nameWidth, PieceHeight);

            // Only a copy with a source (backpack or container) gets a Take button.
            if (copy != null && copy.Source != null)
                Windows.Button(node, "Take", buttonX, 4f, ButtonWidth, 30f, () => Take(copy, piece.Name));
        }

        /// <summary>The set's bonuses: bright when worn, plain when found, dim otherwise.</summary>
        private static float DrawBonuses(UiPanel window, FoundSet found, float y)
        {
            // Bonuses without an effect are dropped; the rest are listed from fewest pieces up.
            var bonuses = found.Set?.SetBonuses?
                .Where(b => b?.Effect != null)
                .OrderBy(b => b.Count).ToList();
            if (bonuses == null || bonuses.Count == 0) return y;

            const float buttonWidth = 90f;
            float width = window.RowWidth;

            // rarities of the pieces found and of those worn, highest first
            var owned = found.Pieces.Where(p => p.Copies.Count > 0).Select(p => p.Best!.Rarity)
                .OrderByDescending(r => r).ToList();
            // For each worn piece, the highest rarity among its worn copies, listed highest first.
            var worn = found.Pieces.Where(p => p.Copies.Any(c => c.Rank == 0))
                .Select(p => p.Copies.Where(c => c.Rank == 0).Max(c => c.Rarity))
                .OrderByDescending(r => r).ToList();
            // Every rarity the set can come in, used when neither worn nor owned pieces reach the
            // bonus count.
            var potential = UniqueLegendaryHelper.GetRarities(found.Set);

            float labelWidth = 140f;
            float effectWidth = width - labelWidth - buttonWidth - 24f;

            foreach (var bonus in bonuses)
            {
                // Bonuses whose effect type has no definition are skipped.
                if (MagicItemEffectDefinitions.TryGet(bonus.Effect.Type, out var definition))
                {
                    // A count below 1 is treated as 1 so the index below stays valid.
                    int count = Math.Max(1, bonus.Count);
                    bool active = worn.Count >= count;
                    bool enoughFound = owned.Count >= count;
                    // The rarity at position count − 1 is the lowest among the best count pieces:
                    // with worn rarities sorted as [r1, r2, r3], a two-piece bonus is described at
                    // r2.
                    var marks = active ? new List<ItemRarity> { worn[count - 1] }
                              : enoughFound ? new List<ItemRarity> { owned[count - 1] }
                              : potential;

                    string text;
                    try
                    {
                        // An exception while describing a bonus is logged and that bonus row is
                        // left out.
                        text = SetDescriptions.DescribeSetBonus(definition, bonus, marks);
                        if (Localization.instance != null) text = Localization.instance.Localize(text);
                    }
                    catch (Exception error)
                    {
                        _log?.LogWarning($"Could not describe a set bonus of {found.Name}: {error.Message}");
                        continue;
                    }

                    // Gold when active from worn pieces, plain when enough are owned, dim
                    // otherwise.
                    var labelColor = active ? Windows.Gold : enoughFound ? Windows.Body : Windows.Dim;
                    var node = Windows.Rect("Bonus", window.Content);
                    var effect = Windows.Text(node, text, 18f, labelColor, TextAlignmentOptions.TopLeft);
                    effect.textWrappingMode = TextWrappingModes.Normal;
                    effect.overflowMode = TextOverflowModes.Overflow;
                    // Height of the wrapped text at the effect width plus 12, never below
                    // BonusHeight: text 50 px tall gives a 62 px row.
                    float rowHeight = Mathf.Max(BonusHeight, effect.GetPreferredValues(text, effectWidth, 0).y + 12f);

                    Windows.Place(node, 0f, y, width, rowHeight);
                    node.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.22f);
                    Windows.Place(effect.rectTransform, labelWidth, 6f, effectWidth, rowHeight - 6f);
                    Windows.Place(Windows.Text(node, $"{count} pieces", 18f, labelColor, TextAlignmentOptions.TopLeft)
                        .rectTransform, 30f, 6f, labelWidth - 30f, 26f);

                    // Only the active and found states get a label at the right.
                    string where = active ? "active" : enoughFound ? "found" : "";
                    if (where.Length > 0)
                        Windows.Place(Windows.Text(node, where, 17f, labelColor, TextAlignmentOptions.TopRight)
                            .rectTransform, width - 12f - buttonWidth, 6f, buttonWidth, 26f);

                    y += rowHeight;
                }
            }
            return y;
        }
        #endregion

        #region Taking a set piece

        /// <summary>Moves the carried piece into the player's inventory, enchantment and all.</summary>
        private static void Take(Copy copy, string name)
        {
            // Nothing happens without a player, a source or an item.
            var player = Player.m_localPlayer;
            if (player == null || copy?.Source == null || copy.Item == null) return;

            // A container copy without its container cannot be taken from; the panel is refreshed
            // to drop it.
            if (copy.Rank == 3 && copy.Container == null)
            {
                Say(player, "That chest is gone.");
                Refresh();
                return;
            }

            // The item left its source since the scan, so the message is shown and the scan
            // redone.
            if (!copy.Source.ContainsItem(copy.Item))
            {
                Say(player, name + " is not there any more.");
                Refresh();
                return;
            }

            // a chest another player has open: ask the container itself
            if (copy.Container != null && (!copy.Container.IsOwner() || copy.Container.IsInUse()))
            {
                // Chest is always set for container copies, which are the only ones with a
                // Container.
                Say(player, $"Another player is using that {copy.Chest!.ToLowerInvariant()}: take it from there yourself.");
                return;
            }

            var inventory = player.GetInventory();
            // A full inventory stops the move; the panel is left as it is.
            if (!inventory.CanAddItem(copy.Item))
            {
                Say(player, "Your inventory is full.");
                return;
            }

            // Moves the very item object, so its magic data stays on it.
            inventory.MoveItemToThis(copy.Source, copy.Item);
            // Success is judged by whether the item has left its source.
            Say(player, copy.Source.ContainsItem(copy.Item) ? "Could not take " + name + "." : name + " is in your inventory.");
            Refresh();
        }

        /// <summary>
        /// Shows the text in the centre of the screen, with no amount and no icon.
        /// </summary>
        private static void Say(Player player, string text)
            => player.Message(MessageHud.MessageType.Center, text, 0, null);

        /// <summary>Scans again and opens the panel anew, at the scroll it was at.</summary>
        private static void Refresh()
        {
            // The scroll is read before Open builds a new window.
            float at = IsOpen && _window!.Content != null ? _window.Content.anchoredPosition.y : 0f;
            // Open rescans, so the taken item shows in its new place.
            Open();
            if (!IsOpen || _window!.Content == null || _window.View == null) return;

            // Forces a layout pass so the content height reflects the new rows before clamping.
            Canvas.ForceUpdateCanvases();
            float max = Mathf.Max(0f, _window.Content.rect.height - _window.View.rect.height);
            // Keeps x and clamps y to the new range, so a shorter list does not scroll past its
            // end.
            _window.Content.anchoredPosition = new Vector2(_window.Content.anchoredPosition.x, Mathf.Clamp(at, 0f, max));
        }
        #endregion

        #region Where it comes from

        /// <summary>
        /// Rank 0–2 give fixed words; any other rank shows the chest name and distance, e.g. 12.4 m
        /// as "Chest, 12 m".
        /// </summary>
        private static string Where(Copy copy)
        {
            switch (copy.Rank)
            {
                case 0: return "worn";
                case 1: return "inventory";
                case 2: return "backpack";
                default: return $"{copy.Chest}, {copy.Distance:0} m";
            }
        }
        #endregion

        #region Enchant star

        /// <summary>One to three glyph stars in the enchantment's own tier colour, none for a common one.</summary>
        private static string StarText(int stars)
        {
            // Tier 0 or below draws no stars.
            if (stars <= 0) return string.Empty;

            // The glyph is resolved once; '★' is used when Epic Loot's own glyph can't be read.
            if (_starMark == 0)
            {
                _starMark = '★';
                try
                {
                    // Calls ResolveGlyph by reflection if it exists, then reads the _tierGlyph
                    // field; any exception keeps the default star.
                    AccessTools.Method(typeof(MagicEffectRarity), "ResolveGlyph")?.Invoke(null, null);
                    if (AccessTools.Field(typeof(MagicEffectRarity), "_tierGlyph")?.GetValue(null) is char mark)
                        _starMark = mark;
                }
                catch { }
            }
            // At most three stars: tier 1 gives one star in StarColors[1], and any tier above 3
            // gives three stars in StarColors[3].
            return $"<color={StarColors[Math.Min(stars, 3)]}>{new string(_starMark, Math.Min(stars, 3))}</color>";
        }
        #endregion
    }
}
