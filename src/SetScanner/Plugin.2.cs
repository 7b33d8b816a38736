/*
 * Builds an in-game window that lists legendary item sets, the pieces the player already holds and
 * the set bonuses those pieces unlock. A key press in Update calls Open, which runs Scan to
 * collect magic items from the inventory, an optional backpack and reachable player-built
 * containers into FoundSet, SetPiece and Copy records. DrawSet, DrawPiece and DrawBonuses then lay
 * those records out as rows, each placed at a running y offset. Static state carries data between
 * calls: the per-set config switches, the set of known containers and the open window. A Take
 * button moves a piece into the inventory and then rebuilds the window through Refresh, which
 * keeps the scroll position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.UnityInput;
using FentetorCore;
using EpicLoot;
using EpicLoot.LegendarySystem;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Window = FentetorShared.Windows.Window;

namespace SetScanner;

/// <summary>
/// Scans every magic item the player owns or can reach and lists the legendary
/// sets it belongs to: how many pieces are found where, and which set bonus each
/// piece count gives.
/// </summary>
public class Plugin : FentetorModule
{
    public const string Guid = "fentetor.valheim.setscanner";
    public const string Name = "Fentetor's Set Scanner";
    public const string Version = "1.0.0";

    /// <summary>
    /// Layout sizes are in UI units. Rows are stacked downward from y = 0 by adding these heights.
    /// </summary>
    private const float Width = 960f;
    private const float Height = 840f;
    private const float HeaderHeight = 46f;
    private const float PieceHeight = 38f;
    private const float BonusHeight = 32f;
    private const float Gap = 14f;
    private const float ButtonWidth = 84f;

    static ConfigEntry<KeyCode> _key = null!;
    static ConfigEntry<float> _range = null!;
    /// <summary>
    /// Maps each set ID to its "show this set" switch. Entries are added lazily by BindSets, and
    /// sets with no entry count as shown.
    /// </summary>
    static readonly Dictionary<string, ConfigEntry<bool>> Switches = new Dictionary<string, ConfigEntry<bool>>();

    /// <summary>
    /// English names read from Epic Loot's embedded localisation, keyed without the leading '$'. It
    /// stays null until first use.
    /// </summary>
    static Dictionary<string, string>? _english;
    static Plugin? _instance;
    static ManualLogSource? _log;

    /// <summary>
    /// Both methods are looked up by reflection and may be null. Callers treat a missing
    /// CheckAccess as "access allowed" and a missing backpack API as "no backpack".
    /// </summary>
    static MethodInfo? _checkAccess;
    static MethodInfo? _backpackInventory;
    static Window? _window;
    static readonly HashSet<Container> Containers = new HashSet<Container>();
    /// <summary>
    /// When the key is pressed with the inventory open, the inventory is hidden first. These two
    /// fields make Update open the window once it is really gone, and give up after one second.
    /// </summary>
    static bool _openWhenInventoryHides;
    static float _openDeadline;

    void Awake()
    {
        _instance = this;
        _log = Logger;
        _key = Config.Bind("1 - General", "Key", KeyCode.J,
            "Key that opens and closes the set scanner (also with the inventory open).");
        _range = Config.Bind("1 - General", "Chest range (m)", 50f,
            new ConfigDescription("Player-built chests, carts and ships up to this far away are scanned (those you may open). 0: only your inventory and backpack.",
                new AcceptableValueRange<float>(0f, 100f)));
        // Looked up as a private method by name. If the lookup fails, Usable skips the access
        // check instead of failing.
        _checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
        Type? ab = AccessTools.TypeByName("AdventureBackpacks.API.ABAPI");
        // Adventure Backpacks is optional. When its API type is absent, BackpackInventory returns
        // null and the scan covers only the inventory and chests.
        _backpackInventory = ab == null ? null : AccessTools.Method(ab, "GetEquippedBackpackInventory", new[] { typeof(Player) });

        BindSets();
        // Seeds the known-container set with containers that already exist, because the
        // Container.Awake postfix only catches those created later.
        Containers.Clear();
        foreach (Container container in FindObjectsByType<Container>(FindObjectsSortMode.None))
            Containers.Add(container);
        PatchModule(typeof(Plugin));
        FentetorShared.Windows.Patch(ModuleHarmony);
        FentetorShared.Windows.Use(gameObject);
    }

    void OnDestroy()
    {
        if (IsOpen) FentetorShared.Windows.Close();
        FentetorShared.Windows.Release(gameObject);
        _window = null;
        _openWhenInventoryHides = false;
        // Clearing Switches lets a later instance bind its own config entries, since BindSets
        // skips IDs it already holds.
        Switches.Clear();
        Containers.Clear();
        if (_instance == this) _instance = null;
    }

    // Containers are not found by scanning when an item is searched for: a
    // container only takes part in anything once it has been found, and it stays
    // in the set until it is destroyed.
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    [HarmonyPostfix]
    static void ChestLoaded(Container __instance)
    {
        Containers.Add(__instance);
    }

    /// <summary>
    /// The shared window system may be showing another module's window, so the reference check
    /// makes sure the current one is this module's.
    /// </summary>
    static bool IsOpen => FentetorShared.Windows.IsOpen && ReferenceEquals(FentetorShared.Windows.Current, _window);

    void Update()
    {
        // While waiting for the inventory to close, every key press is ignored. This also covers a
        // second press of the toggle key.
        if (_openWhenInventoryHides)
        {
            if (!InventoryGui.IsVisible())
            {
                _openWhenInventoryHides = false;
                Open();
            }
            else if (Time.unscaledTime > _openDeadline)
            {
                _openWhenInventoryHides = false;
            }

            return;
        }

        Player player = Player.m_localPlayer;
        // Typing is checked so that pressing the key inside chat or a text field doesn't toggle
        // the window.
        if (player == null || !UnityInput.Current.GetKeyDown(_key.Value) || Typing()) return;

        // Closing is allowed even in states that would block opening, such as a visible menu.
        if (IsOpen)
        {
            FentetorShared.Windows.Close();
            return;
        }

        if (player.IsDead() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible()) return;

        if (InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
            _openWhenInventoryHides = true;
            // Unscaled time keeps the one-second deadline working even when the game's time scale
            // is paused or slowed.
            _openDeadline = Time.unscaledTime + 1f;
        }
        else
        {
            Open();
        }
    }

    /// <summary>
    /// Returns true when keyboard input is going to text entry: the game's chat, console, text
    /// dialog or map pin naming, or a focused TextMeshPro or legacy UI input field.
    /// </summary>
    static bool Typing()
    {
        if (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput())
            return true;
        EventSystem? events = EventSystem.current;
        GameObject? selected = events != null ? events.currentSelectedGameObject : null;
        if (selected == null) return false;
        TMP_InputField? tmp = selected.GetComponent<TMP_InputField>();
        if (tmp != null && tmp.isFocused) return true;
        InputField? input = selected.GetComponent<InputField>();
        return input != null && input.isFocused;
    }

    /// <summary>
    /// Creates one bool config entry per set that has no switch yet, so a repeat call from Scan
    /// binds only sets that appeared since. Sets are bound in English-name order, and Order is
    /// computed from the count before insertion: the first set gets 1000, the second 999, and so
    /// on.
    /// </summary>
    static void BindSets()
    {
        if (_instance == null) return;
        foreach (LegendarySetInfo set in UniqueLegendaryHelper.AllSets.Values
                     .Where(s => s != null && !string.IsNullOrEmpty(s.ID) && !Switches.ContainsKey(s.ID))
                     .OrderBy(EnglishName, StringComparer.OrdinalIgnoreCase).ToList())
        {
            string name = EnglishName(set);
            Switches[set.ID] = _instance.Config.Bind("2 - Sets", Spaced(set.ID), true,
                new ConfigDescription("List " + name + " in the set scanner.", null, new ConfigurationManagerAttributes
                {
                    DispName = name,
                    Order = 1000 - Switches.Count
                }));
        }
    }

    /// <summary>
    /// An unknown set ID is treated as shown, so a set only disappears when its switch exists and
    /// is false.
    /// </summary>
    static bool Shown(string setID) => !Switches.TryGetValue(setID, out ConfigEntry<bool>? value) || value.Value;

    // The switches are named in English rather than in the moment's language.
    static string EnglishName(LegendarySetInfo set) => English(set.Name) ?? Spaced(set.ID);

    /// <summary>
    /// Inserts a space wherever a lowercase letter is followed by an uppercase one, e.g.
    /// "FireAndIce" becomes "Fire And Ice". Runs of capitals and digits are left joined.
    /// </summary>
    static string Spaced(string id) => Regex.Replace(id, @"(?<=[a-z])(?=[A-Z])", " ");

    /// <summary>
    /// Looks a localisation token up in Epic Loot's English JSON. The file is parsed only once,
    /// using a regex for "mod_epicloot_…": "…" pairs and unescaping the values. If loading fails,
    /// the dictionary stays empty and is not retried, so every later lookup returns null.
    /// </summary>
    static string? English(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        if (_english == null)
        {
            _english = new Dictionary<string, string>();
            try
            {
                using (System.IO.Stream stream = typeof(UniqueLegendaryHelper).Assembly.GetManifestResourceStream("EpicLoot.localizations.English.json")!)
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                {
                    foreach (Match match in Regex.Matches(reader.ReadToEnd(), "\"(mod_epicloot_[A-Za-z0-9_]+)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                        _english[match.Groups[1].Value] = Regex.Unescape(match.Groups[2].Value);
                }
            }
            catch (Exception exception)
            {
                _log?.LogWarning("Epic Loot's English set names were not found, the switches use the set IDs: " + exception.Message);
            }
        }

        // Tokens arrive as "$mod_epicloot_…", while the JSON keys have no '$', so it is trimmed
        // before the lookup.
        return _english.TryGetValue(token!.TrimStart('$'), out string? value) ? value : null;
    }

    /// <summary>
    /// Translates a token in the current language. A result that is empty or starts with "[" or "$"
    /// means the game had no translation, so the Epic Loot English text is tried and then the given
    /// fallback.
    /// </summary>
    static string Localize(string? token, string fallback)
    {
        if (string.IsNullOrEmpty(token)) return fallback;
        string value = Localization.instance != null ? Localization.instance.Localize(token) : token;
        return string.IsNullOrEmpty(value) || value.StartsWith("[") || value.StartsWith("$") ? English(token) ?? fallback : value;
    }

    /// <summary>
    /// Builds one FoundSet for every shown set, with a SetPiece for each distinct legendary ID,
    /// then attaches every matching item as a Copy. Copies are ranked 0 worn, 1 inventory, 2
    /// backpack and 3 chest. The chest count is returned through the out parameter for the
    /// subtitle. The result puts sets with more owned pieces first, then sorts them by name.
    /// </summary>
    static List<FoundSet> Scan(Player player, out int chests)
    {
        // Called each time, so sets that were registered after Awake also receive a switch.
        BindSets();
        Dictionary<string, FoundSet> sets = new Dictionary<string, FoundSet>();

        foreach (LegendarySetInfo set in UniqueLegendaryHelper.AllSets.Values)
        {
            if (set == null || string.IsNullOrEmpty(set.ID) || !Shown(set.ID)) continue;
            FoundSet found = new FoundSet { Set = set, Name = Localize(set.Name, Spaced(set.ID)), Full = UniqueLegendaryHelper.GetFullSetCount(set) };
            foreach (string id in (set.LegendaryIDs ?? new List<string>()).Where(x => !string.IsNullOrEmpty(x)).Distinct())
            {
                // TryGetLegendaryInfo's return value is ignored. info is used only when it is
                // non-null, and an unknown ID falls back to its spaced form with no hint.
                LegendaryInfo info = null!;
                UniqueLegendaryHelper.TryGetLegendaryInfo(id, out info);
                found.Pieces.Add(new SetPiece
                {
                    ID = id,
                    Name = info != null ? Localize(info.Name, Spaced(id)) : Spaced(id),
                    Hint = Hint(info)
                });
            }

            sets[set.ID] = found;
        }

        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            Add(sets, item, item.m_equipped ? 0 : 1, 0f, null, null, null);

        Inventory? backpack = BackpackInventory(player);
        if (backpack != null)
            foreach (ItemDrop.ItemData item in backpack.GetAllItems().ToList())
                Add(sets, item, 2, 0f, null, backpack, null);

        chests = 0;
        float range = _range.Value;
        if (range > 0f)
        {
            Vector3 center = player.transform.position;
            // The equality test uses Unity's null check, so containers destroyed since they were
            // added are dropped here before any member is touched.
            Containers.RemoveWhere(c => c == null);
            foreach (Container container in Containers)
            {
                float distance = Vector3.Distance(container.transform.position, center);
                if (distance > range) continue;
                // Chests out of range are skipped before the more costly access check.
                if (!Usable(container, player)) continue;

                chests++;
                string chest = Localize(container.m_name, "Chest");
                Inventory inventory = container.GetInventory();
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                    Add(sets, item, 3, distance, chest, inventory, container);
            }
        }

        return sets.Values.OrderByDescending(s => s.Owned).ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Attaches one item to its set. It ignores items that are not magic, unidentified, without a
    /// set ID, or in a set that was switched off or is unknown (not in sets). Pieces are matched by
    /// legendary ID.
    /// </summary>
    static void Add(Dictionary<string, FoundSet> sets, ItemDrop.ItemData item, int rank, float distance, string chest, Inventory source, Container container)
    {
        if (item == null || !item.IsMagic(out MagicItem magic) || magic.IsUnidentified || string.IsNullOrEmpty(magic.SetID)) return;
        if (!sets.TryGetValue(magic.SetID, out FoundSet set)) return;

        SetPiece piece = string.IsNullOrEmpty(magic.LegendaryID) ? null! : set.Pieces.FirstOrDefault(p => p.ID == magic.LegendaryID)!;
        // A set item whose legendary ID is empty or not listed in the set still gets a row, named
        // after the item. With an empty ID, every such item creates its own new row, because
        // nothing matches the "" ID.
        if (piece == null)
        {
            piece = new SetPiece { ID = magic.LegendaryID ?? "", Name = Localize(item.m_shared.m_name, "Set piece"), Hint = "" };
            set.Pieces.Add(piece);
        }

        piece.Copies.Add(new Copy { Item = item, Rarity = magic.Rarity, Rank = rank, Distance = distance, Chest = chest, Source = source, Container = container });
    }

    static Inventory? BackpackInventory(Player player)
    {
        if (_backpackInventory == null) return null;
        // Any exception from the reflected call is swallowed and treated as "no backpack", so a
        // faulty backpack API never stops the scan.
        try { return _backpackInventory.Invoke(null, new object[] { player }) as Inventory; }
        catch { return null; }
    }

    /// <summary>
    /// A container is scanned only if it is active, has an inventory, belongs to a player-placed
    /// piece and passes the game's access check for this player. Without the last test, private
    /// chests of other players would be listed.
    /// </summary>
    static bool Usable(Container chest, Player player)
    {
        if (!chest.isActiveAndEnabled || chest.GetInventory() == null) return false;
        Piece? piece = chest.GetComponentInParent<Piece>();
        if (piece == null || !piece.IsPlacedByPlayer()) return false;
        return _checkAccess == null || (bool)_checkAccess.Invoke(chest, new object[] { player.GetPlayerID() });
    }

    /// <summary>
    /// Describes what kind of item a missing piece must be. Allowed skill types take precedence
    /// over item types, e.g. Swords and Axes give "sword or axe", plus ", two-handed" if any
    /// allowed type starts with TwoHanded.
    /// </summary>
    static string Hint(LegendaryInfo? info)
    {
        MagicItemEffectRequirements? req = info?.Requirements;
        if (req == null) return "";
        List<string> types = req.AllowedItemTypes ?? new List<string>();
        List<Skills.SkillType> skills = req.AllowedSkillTypes ?? new List<Skills.SkillType>();
        if (skills.Count > 0)
            return string.Join(" or ", skills.Select(SkillWord).Distinct()) + (types.Any(t => t.StartsWith("TwoHanded")) ? ", two-handed" : "");
        return string.Join(" or ", types.Select(t => TypeWord(t, req)).Distinct());
    }

    /// <summary>
    /// Any item type not listed, including a null one, falls back to the generic word "weapon".
    /// </summary>
    static string TypeWord(string type, MagicItemEffectRequirements req) => type switch
    {
        "Helmet" => "helmet",
        "Chest" => "chest armour",
        "Legs" => "leg armour",
        "Shoulder" => "cape",
        "Shield" => req.ItemHasNoParryPower == true ? "tower shield" : "shield",
        "Bow" => "bow",
        "TwoHandedWeapon" or "TwoHandedWeaponLeft" => "two-handed weapon",
        "OneHandedWeapon" => "one-handed weapon",
        "Torch" => "torch",
        "Utility" => "utility item",
        "Trinket" => "trinket",
        _ => "weapon"
    };

    static string SkillWord(Skills.SkillType skill) => skill switch
    {
        Skills.SkillType.Swords => "sword",
        Skills.SkillType.Knives => "knife",
        Skills.SkillType.Clubs => "club",
        Skills.SkillType.Polearms => "polearm",
        Skills.SkillType.Spears => "spear",
        Skills.SkillType.Axes => "axe",
        Skills.SkillType.Bows => "bow",
        Skills.SkillType.Crossbows => "crossbow",
        Skills.SkillType.ElementalMagic => "elemental staff",
        Skills.SkillType.BloodMagic => "blood magic staff",
        Skills.SkillType.Unarmed => "fists",
        Skills.SkillType.Pickaxes => "pickaxe",
        Skills.SkillType.Blocking => "shield",
        _ => skill.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Rescans and rebuilds the whole window. Refresh also uses it after a Take, so the list always
    /// shows where items are now.
    /// </summary>
    static void Open()
    {
        Player? player = Player.m_localPlayer;
        if (player == null) return;

        List<FoundSet> found;
        int chests;
        // A failing scan is logged and no window opens, instead of the exception escaping into
        // Update.
        try { found = Scan(player, out chests); }
        catch (Exception exception) { _log?.LogError("Scanning for set pieces failed: " + exception); return; }

        // Owned counts distinct pieces, not copies: two copies of the same helmet add 1 to this
        // total.
        int pieces = found.Sum(s => s.Owned);
        int sets = found.Count(s => s.Owned > 0);
        string sources = _range.Value > 0f
            ? $"Inventory, backpack and {chests} chest{(chests == 1 ? "" : "s")} within {_range.Value:0} m"
            : "Inventory and backpack";
        string subtitle = $"{sources}: {pieces} set piece{(pieces == 1 ? "" : "s")} of {sets} set{(sets == 1 ? "" : "s")}";

        Window? window = FentetorShared.Windows.Open("Set Scanner", subtitle, Width, Height,
            _key.Value + " or Esc closes. Each set can be switched off in F1.", 76f, null, 108f);
        if (window == null) return;
        _window = window;

        float y = 0f;
        // With every switch off, Scan returns nothing, so a hint row is placed and y is advanced
        // past it.
        if (found.Count == 0)
        {
            FentetorShared.Windows.Place(FentetorShared.Windows.Text(window.Content, "Every set is switched off in F1 (Set Scanner - 2 - Sets).", 20f,
                FentetorShared.Windows.Dim, TextAlignmentOptions.Left).rectTransform, Gap, 10f, window.RowWidth - 28f, 34f);
            y = 54f;
        }

        foreach (FoundSet set in found)
            y = DrawSet(window, set, y) + Gap;

        // The final y gives the content height that the window's scroll area uses.
        FentetorShared.Windows.Done(window, y);
    }

    static float DrawSet(Window w, FoundSet set, float y)
    {
        float width = w.RowWidth;

        RectTransform header = FentetorShared.Windows.Rect("Set", w.Content);
        FentetorShared.Windows.Place(header, 0f, y, width, HeaderHeight);
        header.gameObject.AddComponent<Image>().color = new Color(1f, 0.72f, 0.36f, 0.12f);

        // Full == 0 is excluded, so a set with no known size never reads as complete, even though
        // 0 >= 0.
        bool complete = set.Full > 0 && set.Owned >= set.Full;
        Color headline = complete ? FentetorShared.Windows.Gold : FentetorShared.Windows.Body;
        FentetorShared.Windows.Place(FentetorShared.Windows.Text(header, set.Name, 25f, headline, TextAlignmentOptions.Left).rectTransform,
            Gap, 0f, width - 330f, HeaderHeight);
        // E.g. a complete set with 2 pieces worn shows "complete, 2 worn", 2 worn of an incomplete
        // set shows "2 worn", and with none worn it shows nothing.
        string worn = complete ? "complete" : set.Worn > 0 ? $"{set.Worn} worn" : "";
        if (complete && set.Worn > 0) worn += $", {set.Worn} worn";
        FentetorShared.Windows.Place(FentetorShared.Windows.Text(
            header, worn, 18f, FentetorShared.Windows.Dim, TextAlignmentOptions.Right).rectTransform,
            width - 310f, 0f, 180f, HeaderHeight);
        FentetorShared.Windows.Place(FentetorShared.Windows.Text(header, $"{set.Owned} / {set.Full}", 25f, headline, TextAlignmentOptions.Right).rectTransform,
            width - 124f, 0f, 110f, HeaderHeight);
        y += HeaderHeight;

        int index = 0;
        foreach (SetPiece piece in set.Pieces)
        {
            DrawPiece(w, piece, y, index++);
            y += PieceHeight;
        }

        return DrawBonuses(w, set, y);
    }

    /// <summary>
    /// Draws one piece row: the icon and rarity colour of its best copy, where that copy is, how
    /// many more copies exist, and a Take button when the copy can be moved.
    /// </summary>
    static void DrawPiece(Window w, SetPiece piece, float y, int index)
    {
        float width = w.RowWidth;
        RectTransform row = FentetorShared.Windows.Rect("Piece", w.Content);
        FentetorShared.Windows.Place(row, 0f, y, width, PieceHeight);
        // Rows alternate background colours using the running index passed in from DrawSet.
        row.gameObject.AddComponent<Image>().color = index % 2 == 0 ? FentetorShared.Windows.RowEven : FentetorShared.Windows.RowOdd;

        Copy? best = piece.Best;
        Image icon = FentetorShared.Windows.Picture(row, best?.Item.GetIcon(), 30f, 3f, BonusHeight, BonusHeight);
        if (best == null) icon.color = new Color(0f, 0f, 0f, 0.35f);

        float where = width * 0.42f;
        Color rarity = best != null ? EpicLoot.EpicLoot.GetRarityColorARGB(best.Rarity) : FentetorShared.Windows.Dim;
        FentetorShared.Windows.Place(FentetorShared.Windows.Text(row, piece.Name, 20f, rarity, TextAlignmentOptions.Left).rectTransform,
            76f, 0f, where - 76f, PieceHeight);

        string status;
        if (best == null)
        {
            status = string.IsNullOrEmpty(piece.Hint) ? "missing" : "missing: " + piece.Hint;
        }
        else
        {
            status = Localize(EpicLoot.EpicLoot.GetRarityDisplayName(best.Rarity), best.Rarity.ToString()) + ", " + Where(best);
            if (piece.Copies.Count > 1) status += $"  <color=#9a948c>(+{piece.Copies.Count - 1} more)</color>";
        }

        float found = width - 12f - ButtonWidth;
        FentetorShared.Windows.Place(FentetorShared.Windows.Text(row, status, 18f, best != null ? FentetorShared.Windows.Body : FentetorShared.Windows.Dim, TextAlignmentOptions.Right).rectTransform,
            where, 0f, found - 12f - where, PieceHeight);
        // Worn and inventory copies are added with a null Source, so only backpack and chest
        // copies get a Take button.
        if (best != null && best.Source != null)
            FentetorShared.Windows.Button(row, "Take", found, 4f, ButtonWidth, BonusHeight - 2f, () => Take(best, piece.Name));
    }

    /// <summary>
    /// Adds one row per set bonus, in ascending piece-count order, and returns the y below them. A
    /// bonus is "active" when enough pieces are worn and "found" when enough are owned anywhere,
    /// and its text is described at a rarity that fits that state.
    /// </summary>
    static float DrawBonuses(Window w, FoundSet set, float y)
    {
        List<SetBonusInfo>? all = set.Set?.SetBonuses?.Where(b => b?.Effect != null).OrderBy(b => b.Count).ToList();
        if (all == null || all.Count == 0) return y;

        float width = w.RowWidth;
        // held has one entry per owned piece (its best rarity), sorted from highest to lowest.
        // worn holds, per worn piece, the highest worn rarity, sorted the same way.
        List<ItemRarity> held = set.Pieces.Where(p => p.Copies.Count > 0).Select(p => p.Best!.Rarity).OrderByDescending(r => r).ToList();
        List<ItemRarity> worn = set.Pieces.Where(p => p.Copies.Any(c => c.Rank == 0)).Select(p => p.Copies.Where(c => c.Rank == 0).Max(c => c.Rarity)).OrderByDescending(r => r).ToList();
        List<ItemRarity> all_ = UniqueLegendaryHelper.GetRarities(set.Set);

        float textWidth = width - 140f - 90f - 24f;
        foreach (SetBonusInfo bonus in all)
        {
            if (!MagicItemEffectDefinitions.TryGet(bonus.Effect.Type, out MagicItemEffectDefinition def)) continue;
            // A bonus count of 0 or below is treated as 1, so needed - 1 is always a valid index
            // once the count check passes.
            int needed = Math.Max(1, bonus.Count);
            bool active = worn.Count >= needed;
            bool found = held.Count >= needed;

            List<ItemRarity> rarities;
            // The needed-th highest rarity is the best rarity that at least that many pieces
            // reach. E.g. held = [Legendary, Epic, Rare] with needed = 2 gives Epic.
            if (active) rarities = new List<ItemRarity> { worn[needed - 1] };
            else if (found) rarities = new List<ItemRarity> { held[needed - 1] };
            else rarities = all_;

            string description;
            try
            {
                description = SetDescriptions.DescribeSetBonus(def, bonus, rarities);
                if (Localization.instance != null) description = Localization.instance.Localize(description);
            }
            catch (Exception exception)
            {
                _log?.LogWarning($"Could not describe a set bonus of {set.Name}: {exception.Message}");
                // A bonus that cannot be described is logged and skipped, so a single bad effect
                // doesn't block the rest of the window.
                continue;
            }

            Color color = active ? FentetorShared.Windows.Gold : found ? FentetorShared.Windows.Body : FentetorShared.Windows.Dim;
            RectTransform row = FentetorShared.Windows.Rect("Bonus", w.Content);
            TextMeshProUGUI text = FentetorShared.Windows.Text(row, description, 18f, color, TextAlignmentOptions.TopLeft);
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            // Row height follows the wrapped text height plus padding, with BonusHeight as the
            // minimum, so long descriptions push the following rows down.
            float height = Mathf.Max(BonusHeight, text.GetPreferredValues(description, textWidth, 0f).y + 12f);
            FentetorShared.Windows.Place(row, 0f, y, width, height);
            row.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.22f);
            FentetorShared.Windows.Place(text.rectTransform, 140f, 6f, textWidth, height - 6f);
            FentetorShared.Windows.Place(FentetorShared.Windows.Text(row, needed + " pieces", 18f, color, TextAlignmentOptions.TopLeft).rectTransform, 30f, 6f, 110f, 26f);
            string state = active ? "active" : found ? "found" : "";
            if (state.Length > 0)
                FentetorShared.Windows.Place(FentetorShared.Windows.Text(row, state, 17f, color, TextAlignmentOptions.TopRight).rectTransform, width - 102f, 6f, 90f, 26f);
            y += height;
        }

        return y;
    }

    /// <summary>
    /// Moves one found copy into the player's inventory. It first checks, in order, that the chest
    /// still exists, the item is still there, no other player holds the chest and the inventory has
    /// room. Each failure shows a centre message, and only the changed-world cases trigger a
    /// Refresh.
    /// </summary>
    static void Take(Copy copy, string name)
    {
        Player? player = Player.m_localPlayer;
        if (player == null || copy?.Source == null || copy.Item == null) return;

        // A chest copy whose container was destroyed compares equal to null through Unity's check,
        // so this catches chests that were removed after the scan.
        if (copy.Rank == 3 && copy.Container == null)
        {
            Say(player, "That chest is gone.");
            Refresh();
            return;
        }

        if (!copy.Source.ContainsItem(copy.Item))
        {
            Say(player, name + " is not there any more.");
            Refresh();
            return;
        }

        // Taking from a container this client does not own, or that someone has open, could clash
        // with the other player's changes, so the move is refused.
        if (copy.Container != null && (!copy.Container.IsOwner() || copy.Container.IsInUse()))
        {
            Say(player, "Another player is using that " + copy.Chest!.ToLowerInvariant() + ": take it from there yourself.");
            return;
        }

        Inventory player_inventory = player.GetInventory();
        if (!player_inventory.CanAddItem(copy.Item))
        {
            Say(player, "Your inventory is full.");
            return;
        }

        player_inventory.MoveItemToThis(copy.Source, copy.Item);
        // Success is judged by the item leaving the source inventory, not by the return value of
        // the move.
        Say(player, copy.Source.ContainsItem(copy.Item) ? "Could not take " + name + "." : name + " is in your inventory.");
        Refresh();
    }

    static void Say(Player player, string text) => player.Message(MessageHud.MessageType.Center, text);

    static void Refresh()
    {
        // Keeps the scroll position while the found locations change.
        float scroll = IsOpen && _window!.Content != null ? _window.Content.anchoredPosition.y : 0f;
        Open();
        if (!IsOpen || _window!.Content == null || _window.View == null) return;
        // Forces layout so the new content height is known before the old scroll offset is clamped
        // to it.
        Canvas.ForceUpdateCanvases();
        float limit = Mathf.Max(0f, _window.Content.rect.height - _window.View.rect.height);
        _window.Content.anchoredPosition = new Vector2(_window.Content.anchoredPosition.x, Mathf.Clamp(scroll, 0f, limit));
    }

    /// <summary>
    /// Chest copies show the chest's localised name and the distance rounded to whole metres, e.g.
    /// "Chest, 12 m".
    /// </summary>
    static string Where(Copy copy) => copy.Rank switch
    {
        0 => "worn",
        1 => "inventory",
        2 => "backpack",
        _ => $"{copy.Chest}, {copy.Distance:0} m"
    };

    /// <summary>
    /// Carries display settings that are attached to config entries as tags. Only the display name
    /// and sort order are set.
    /// </summary>
    sealed class ConfigurationManagerAttributes
    {
        public string? DispName;
        public int? Order;
    }

    /// <summary>
    /// One concrete item that belongs to a set piece, with the place it was found. Source is null
    /// for worn and inventory items, and Container is set only for chest items.
    /// </summary>
    sealed class Copy
    {
        public ItemDrop.ItemData Item = null!;
        public ItemRarity Rarity;
        public int Rank;
        public float Distance;
        public string? Chest;
        public Inventory? Source;
        public Container? Container;
    }

    sealed class SetPiece
    {
        public string ID = "";
        public string Name = "";
        public string Hint = "";
        public readonly List<Copy> Copies = new List<Copy>();
        /// <summary>
        /// The copy shown for a piece: the highest rarity wins, then the lowest rank (worn before
        /// inventory, backpack and chest), then the shortest distance. It is null when the piece
        /// has no copies.
        /// </summary>
        public Copy? Best => Copies.OrderByDescending(c => c.Rarity).ThenBy(c => c.Rank).ThenBy(c => c.Distance).FirstOrDefault();
    }

    /// <summary>
    /// One set together with all its pieces. Full is the piece count Epic Loot reports for a
    /// complete set, and can differ from Pieces.Count when unlisted items add extra rows.
    /// </summary>
    sealed class FoundSet
    {
        public LegendarySetInfo Set = null!;
        public string Name = "";
        public int Full;
        public readonly List<SetPiece> Pieces = new List<SetPiece>();
        public int Owned => Pieces.Count(p => p.Copies.Count > 0);
        /// <summary>
        /// Counts pieces with at least one worn copy, which is also what DrawBonuses uses to decide
        /// which bonuses are active.
        /// </summary>
        public int Worn => Pieces.Count(p => p.Copies.Any(c => c.Rank == 0));
    }
}
