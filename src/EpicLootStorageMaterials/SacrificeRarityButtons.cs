using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using EpicLoot;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootStorageMaterials;

/// <summary>
/// One button per rarity in the middle of the Enchanting Table's Sacrifice tab: selects every
/// magic item of that rarity in the list the same way Select All selects everything (a second
/// click on a fully selected rarity deselects it).
/// </summary>
internal static class SacrificeRarityButtons
{
    // The rarities Epic Loot has names for.
    private static readonly ItemRarity[] Rarities =
    {
        ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Epic,
        ItemRarity.Legendary, ItemRarity.Mythic, ItemRarity.Ashen
    };

    private const string PanelName = "RarityButtons";
    private const string CategoryPanelName = "SacrificeCategoryPanel";

    private static readonly MethodInfo Refresh = AccessTools.Method(typeof(SacrificeUI), "RefreshAvailableItems");
    private static readonly AccessTools.FieldRef<EnchantingTableUIPanelBase, bool> Locked =
        AccessTools.FieldRefAccess<EnchantingTableUIPanelBase, bool>("_locked");

    // Which enchantment star counts (1-3) the Sacrifice list includes, and the color of each.
    private static readonly ConfigEntry<bool>[] Tiers = new ConfigEntry<bool>[4];
    /// <summary>
    /// Index 0 is unused, like Tiers[0], so a star count indexes both arrays directly.
    /// </summary>
    private static readonly string[] TierColors = { "", "#8FD8FF", "#C79BFF", "#FFD24A" };

    // One glyph per star.
    private static char Glyph()
    {
        try
        {
            // Called before the field is read. If either member is missing, is not a char, or
            // throws, the default star is used.
            AccessTools.Method(typeof(MagicEffectRarity), "ResolveGlyph")?.Invoke(null, null);
            if (AccessTools.Field(typeof(MagicEffectRarity), "_tierGlyph")?.GetValue(null) is char c) return c;
        }
        catch { /* fine */ }
        return '★';
    }

    // Whether the Sacrifice list includes set pieces.
    private static ConfigEntry<bool> _setPieces;
    private const string SetPiecesLabel = "Set pieces";

    /// <summary>
    /// Before Bind runs, _setPieces and the Tiers entries are null. Then set pieces count as
    /// included and LeavesOut is false for every star count. Star counts outside 1-3 are never left
    /// out.
    /// </summary>
    internal static bool IncludeSetPieces => _setPieces == null || _setPieces.Value;

    // Items with a star count whose checkbox is off are left out of the list.
    internal static bool LeavesOut(int stars) => stars >= 1 && stars <= 3 && Tiers[stars] is { Value: false };
    internal static bool LeavesOutAny => LeavesOut(1) || LeavesOut(2) || LeavesOut(3);

    internal static void Bind(ModuleConfig config)
    {
        // Bind must run before the tab opens: the postfixes read _enabled.Value without a null
        // check.
        _enabled = config.Bind("Sacrifice", "Select by rarity buttons", true,
            "Buttons in the middle of the Sacrifice tab, one per rarity (Magic, Rare, ...): each selects every magic item of that rarity in the list (a second click deselects them).");
        _setPieces = config.Bind("Sacrifice", "Include set pieces", false,
            "The Sacrifice list also shows set pieces (Heimdall's, Thor's, ...). Off: they are left out, " +
            "so Select All and the rarity buttons never pick one. Same as the \"Include set pieces\" checkbox above the rarity buttons.");
        // Only 1-star enchantments are included by default.
        for (var tier = 1; tier <= 3; tier++)
            Tiers[tier] = config.Bind("Sacrifice", $"Include {tier}-star enchantments", tier == 1,
                $"The Sacrifice list also shows items with an enchantment of {tier} star{(tier > 1 ? "s" : "")} (Epic Loot's rarity " +
                "stars on an enchantment). Off: they are left out, so Select All and the rarity buttons never pick one. Same as the " +
                "star checkboxes under \"Include set pieces\".");
    }

    // Turns the 2- and 3-star checkboxes back off.
    internal static void StarDefaults()
    {
        if (Tiers[2] != null) Tiers[2].Value = false;
        if (Tiers[3] != null) Tiers[3].Value = false;
    }

    private static ConfigEntry<bool> _enabled;
    private static ManualLogSource _log;

    internal static void Patch(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        // OnEnable runs each time the tab is shown, so the panel is rebuilt each time.
        harmony.Patch(AccessTools.Method(typeof(SacrificeUI), "OnEnable"),
            postfix: new HarmonyMethod(typeof(SacrificeRarityButtons), nameof(AddButtons)));
        harmony.Patch(AccessTools.Method(typeof(SacrificeUI), nameof(SacrificeUI.SacrificeModeSelected)),
            postfix: new HarmonyMethod(typeof(SacrificeRarityButtons), nameof(ModeChanged)));
        harmony.Patch(AccessTools.Method(typeof(SacrificeUI), nameof(SacrificeUI.IdentifyModeSelected)),
            postfix: new HarmonyMethod(typeof(SacrificeRarityButtons), nameof(ModeChanged)));
    }

    private static Transform Panel(SacrificeUI ui) =>
        ui.Warning == null ? null : ui.Warning.transform.parent.Find(PanelName);

    private static void ModeChanged(SacrificeUI __instance)
    {
        var panel = Panel(__instance);
        if (panel != null)
            panel.gameObject.SetActive(_enabled.Value && __instance.SacrificeToggle != null && __instance.SacrificeToggle.isOn);
    }

    // --- building the panel ---

    private static void AddButtons(SacrificeUI __instance)
    {
        try
        {
            var old = Panel(__instance);
            // DestroyImmediate instead of Destroy. A deferred destroy would leave the old panel
            // findable by name until the end of the frame, and Panel() in ModeChanged below could
            // then return it.
            if (old != null) Object.DestroyImmediate(old.gameObject);
            // The old panel is removed even when the setting is off, so turning it off hides the
            // buttons the next time the tab is enabled.
            if (!_enabled.Value || __instance.Warning == null || __instance.MainButton == null) return;

            var warning = __instance.Warning;
            var parent = (RectTransform)warning.transform.parent;
            // As wide as the toggles above it (Sacrifice mode / Identify mode).
            var width = __instance.SacrificeToggle != null
                ? ((RectTransform)__instance.SacrificeToggle.transform).rect.width : 200f;
            // A width under 120 falls back to 200.
            if (width < 120f) width = 200f;

            // The bottom of the warning text, in the parent's coordinates.
            warning.ForceMeshUpdate();
            var bounds = warning.textBounds;
            var topLocal = parent.InverseTransformPoint(warning.transform.TransformPoint(
                new Vector3(bounds.center.x, bounds.min.y, 0f)));

            var panel = new GameObject(PanelName, typeof(RectTransform));
            var rect = (RectTransform)panel.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // With the pivot at top center, localPosition places the panel's top edge.
            rect.pivot = new Vector2(0.5f, 1f);

            // When the category row (SacrificeCategoryPanel) is shown, the buttons go between it
            // and the main button in a two-column grid; otherwise they stack in one column under
            // the warning text.
            var category = parent.Find(CategoryPanelName) as RectTransform;
            var categoryShown = category != null;

            float buttonHeight, fontSize;
            RectTransform buttonRect = rect;

            if (!categoryShown)
            {
                buttonHeight = 30f; fontSize = 16f;
                // Below the warning text with a little air, full panel width.
                rect.sizeDelta = new Vector2(width, (Rarities.Length + 3) * (buttonHeight + 4f));
                rect.localPosition = new Vector3(topLocal.x, topLocal.y - 10f - 2f, 0f);

                // The "Include:" heading, the set pieces toggle and the star checkboxes as the
                // first rows, right above the rarity buttons.
                AddStarToggles(__instance, rect, 0f, width, buttonHeight, inLayout: true);
                AddSetPieceToggle(__instance, rect, 0f, width, buttonHeight, inLayout: true);
                if (__instance.AvailableItems?.SelectAllToggle != null)
                    Heading(rect, warning, "Include:", 0f, buttonHeight, inLayout: true);

                var layout = panel.AddComponent<VerticalLayoutGroup>();
                layout.spacing = 4f;
                layout.childControlWidth = layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = false;
            }
            else
            {
                // Reserves room for the Include block: heading 0 to -20, set pieces toggle -24 to
                // -48, star row -52 to -76.
                var selectAllOffset = __instance.AvailableItems?.SelectAllToggle != null ? 80f : 0f;
                var categoryBottom = Edge(parent, category, glyphs: false, top: false) - 8f;
                // Down to the main button, or the level display above it when that is shown.
                var buttonBottom = Edge(parent, (RectTransform)__instance.MainButton.transform, glyphs: false, top: true) + 8f;
                // Max keeps whichever edge is higher, so the grid stops above the level display
                // when it sits above the main button.
                if (__instance.LevelDisplay != null && __instance.LevelDisplay.activeInHierarchy)
                    buttonBottom = Mathf.Max(buttonBottom, Edge(parent, (RectTransform)__instance.LevelDisplay.transform, glyphs: true, top: true) + 6f);

                var rows = (Rarities.Length + 1) / 2;
                // The grid has (6 + 1) / 2 = 3 rows. Example: 250 units between
                // the category row and the main button gives (250 - 80 - 20 - 4 - 8) / 3 = 46,
                // which is clamped to 30. With less room the clamp keeps 22, and the panel then
                // reaches below buttonBottom.
                buttonHeight = Mathf.Clamp((categoryBottom - buttonBottom - selectAllOffset - 20f - 4f - (rows - 1) * 4f) / rows, 22f, 30f);
                fontSize = buttonHeight >= 26f ? 16f : 14f;
                // Must match the height parts used above. At 30 per row with the Include block: 80
                // + 20 + 4 + 90 + 8 = 202.
                rect.sizeDelta = new Vector2(width, selectAllOffset + 20f + 4f + rows * buttonHeight + (rows - 1) * 4f);
                // The panel's top sits 8 below the category row.
                rect.localPosition = new Vector3(topLocal.x, categoryBottom, 0f);

                // "Include:" with the set pieces toggle and the star checkboxes under it, only when
                // there is a Select All toggle to copy them from.
                if (selectAllOffset > 0f)
                {
                    Heading(rect, warning, "Include:", 0f, 20f, inLayout: false);
                    AddSetPieceToggle(__instance, rect, -24f, width, 24f, inLayout: false);
                    AddStarToggles(__instance, rect, -52f, width, 24f, inLayout: false);
                }

                // "Select all:" heading, then the buttons in a two-column grid below it.
                var heading = new GameObject("Heading", typeof(RectTransform), typeof(TextMeshProUGUI));
                var hr = (RectTransform)heading.transform;
                hr.SetParent(rect, false);
                hr.anchorMin = new Vector2(0f, 1f);
                hr.anchorMax = new Vector2(1f, 1f);
                hr.pivot = new Vector2(0.5f, 1f);
                hr.sizeDelta = new Vector2(0f, 20f);
                // The "Select all:" heading goes below the Include block, or at the top when there
                // is none.
                hr.anchoredPosition = new Vector2(0f, -selectAllOffset);
                var headingText = heading.GetComponent<TextMeshProUGUI>();
                headingText.font = warning.font;
                headingText.fontSize = 16f;
                headingText.alignment = TextAlignmentOptions.Center;
                headingText.color = Color.white;
                headingText.raycastTarget = false;
                headingText.text = "Select all:";

                var buttons = new GameObject("Buttons", typeof(RectTransform), typeof(GridLayoutGroup));
                buttonRect = (RectTransform)buttons.transform;
                buttonRect.SetParent(rect, false);
                buttonRect.anchorMin = Vector2.zero;
                buttonRect.anchorMax = Vector2.one;
                buttonRect.offsetMin = Vector2.zero;
                // The grid fills the panel below the heading and a 4-unit gap.
                buttonRect.offsetMax = new Vector2(0f, -(selectAllOffset + 20f + 4f));
                var grid = buttons.GetComponent<GridLayoutGroup>();
                // Two cells and the 4-unit spacing together fill the panel width.
                grid.cellSize = new Vector2((width - 4f) / 2f, buttonHeight);
                grid.spacing = new Vector2(4f, 4f);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = 2;
            }

            foreach (var rarity in Rarities)
            {
                var button = Object.Instantiate(__instance.MainButton.gameObject, buttonRect, false);
                button.name = "Select" + rarity;
                // The copies of the main button lose its hint texts, gamepad hints and text coloring.
                foreach (Transform child in button.transform)
                    if (child.name.StartsWith("Hint", System.StringComparison.Ordinal)) child.gameObject.SetActive(false);
                foreach (var gamePad in button.GetComponentsInChildren<UIGamePad>(true))
                    Object.Destroy(gamePad);
                foreach (var textColor in button.GetComponentsInChildren<SelectableTextColor>(true))
                    Object.DestroyImmediate(textColor);
                if (!categoryShown)
                {
                    // A fixed height in the single-column layout.
                    var layoutElement = button.GetComponent<LayoutElement>() ?? button.AddComponent<LayoutElement>();
                    layoutElement.preferredHeight = layoutElement.minHeight = buttonHeight;
                }
                var color = EpicLoot.EpicLoot.GetRarityColorARGB(rarity);

                // A fill in the rarity's color behind the label.
                var fillObject = new GameObject("RarityFill", typeof(RectTransform), typeof(Image));
                var fill = (RectTransform)fillObject.transform;
                fill.SetParent(button.transform, false);
                // As the first child, the fill is drawn behind the label and the other children.
                fill.SetSiblingIndex(0);
                fill.anchorMin = Vector2.zero;
                fill.anchorMax = Vector2.one;
                fill.offsetMin = new Vector2(4f, 4f);
                fill.offsetMax = new Vector2(-4f, -4f);
                var fillImage = fillObject.GetComponent<Image>();
                // Alpha 0.55 lets the copied button's background show through.
                fillImage.color = new Color(color.r, color.g, color.b, 0.55f);
                fillImage.raycastTarget = false;

                // The label: the rarity's name, with "Select all " in the single-column layout;
                // gamepad glyph texts are left alone.
                var name = EpicLoot.EpicLoot.GetRarityDisplayName(rarity);
                // Without a Localization instance, the raw display name is used.
                if (Localization.instance != null) name = Localization.instance.Localize(name);
                foreach (var text in button.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (text.GetComponent<GamepadGlyph>() != null) continue;
                    text.text = categoryShown ? name : "Select all " + name;
                    // Auto sizing off so the chosen fontSize holds.
                    text.enableAutoSizing = false;
                    text.fontSize = fontSize;
                    text.color = Color.white;
                }

                var b = button.GetComponent<Button>();
                // A fresh event drops the listeners copied from the main button, so a click runs
                // only Select and never the main action.
                b.onClick = new Button.ButtonClickedEvent();
                b.interactable = true;
                b.onClick.AddListener(() => Select(__instance, rarity));
            }

            // Applies the current mode right away, so the panel starts hidden in Identify mode.
            ModeChanged(__instance);
        }
        catch (System.Exception e)
        {
            // A failure leaves the tab without the panel, or with what was built so far.
            _log?.LogWarning("Could not add the rarity buttons to the Sacrifice tab: " + e.Message);
        }
    }

    // A left-aligned heading across the panel; in a layout it goes first with a fixed height.
    private static void Heading(RectTransform panel, TMP_Text like, string text, float y, float height, bool inLayout)
    {
        var o = new GameObject("IncludeHeading", typeof(RectTransform), typeof(TextMeshProUGUI));
        var rect = (RectTransform)o.transform;
        rect.SetParent(panel, false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.sizeDelta = new Vector2(0f, height);
        rect.anchoredPosition = new Vector2(0f, y);
        if (inLayout)
        {
            o.transform.SetAsFirstSibling();
            var layoutElement = o.AddComponent<LayoutElement>();
            layoutElement.preferredHeight = layoutElement.minHeight = height;
        }
        var t = o.GetComponent<TextMeshProUGUI>();
        t.font = like.font;
        t.fontSize = 16f;
        t.alignment = TextAlignmentOptions.Left;
        t.color = Color.white;
        t.raycastTarget = false;
        t.text = text;
    }

    // A copy of Epic Loot's Select All toggle (SelectAllToggle), labelled "Set pieces":
    // checked = set pieces included in the list and the rarity buttons.
    private static void AddSetPieceToggle(SacrificeUI ui, RectTransform panel, float y, float width, float height, bool inLayout)
    {
        var source = ui.AvailableItems?.SelectAllToggle;
        if (source == null) return;

        var o = Object.Instantiate(source.gameObject, panel, false);
        o.name = "IncludeSetPiecesToggle";
        var rect = (RectTransform)o.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(0f, y);
        rect.sizeDelta = new Vector2(width, height);
        if (inLayout)
        {
            o.transform.SetAsFirstSibling();
            var layoutElement = o.GetComponent<LayoutElement>() ?? o.AddComponent<LayoutElement>();
            layoutElement.preferredHeight = layoutElement.minHeight = height;
        }

        foreach (var t in o.GetComponentsInChildren<Text>(true))
            t.text = SetPiecesLabel;
        foreach (var t in o.GetComponentsInChildren<TMP_Text>(true))
            t.text = SetPiecesLabel;

        var toggle = o.GetComponent<Toggle>();
        // Replacing the event drops Epic Loot's Select All listener copied with the toggle.
        // SetIsOnWithoutNotify then shows the saved value without firing anything.
        toggle.onValueChanged = new Toggle.ToggleEvent();
        toggle.SetIsOnWithoutNotify(_setPieces.Value);
        toggle.interactable = true;
        toggle.onValueChanged.AddListener(on =>
        {
            _setPieces.Value = on;
            // Refresh is null when the method is not found. The setting is still saved, but the
            // list is not rebuilt here.
            Refresh?.Invoke(ui, null);   // rebuild the list
        });
    }

    // One row of copies of the Select All toggle, one per star count (1-3), bound to the star
    // settings. In a layout the row goes first with a fixed height.
    private static void AddStarToggles(SacrificeUI ui, RectTransform panel, float y, float width, float height, bool inLayout)
    {
        var source = ui.AvailableItems?.SelectAllToggle;
        if (source == null) return;

        var row = new GameObject("StarToggles", typeof(RectTransform));
        var rowRect = (RectTransform)row.transform;
        rowRect.SetParent(panel, false);
        rowRect.anchorMin = rowRect.anchorMax = new Vector2(0f, 1f);
        rowRect.pivot = new Vector2(0f, 1f);
        rowRect.anchoredPosition = new Vector2(0f, y);
        rowRect.sizeDelta = new Vector2(width, height);
        if (inLayout)
        {
            row.transform.SetAsFirstSibling();
            var rowLayout = row.AddComponent<LayoutElement>();
            rowLayout.preferredHeight = rowLayout.minHeight = height;
        }

        // 1, 2 and 3 stars, each in its own color
        var glyph = Glyph();
        // The fractions sum to 1, giving wider cells to labels with more stars.
        float[] widths = { 0.28f, 0.33f, 0.39f };
        float x = 0;
        for (var stars = 1; stars <= 3; stars++)
        {
            var tier = Tiers[stars];

            var o = Object.Instantiate(source.gameObject, rowRect, false);
            o.name = $"Include{stars}StarToggle";
            var rect = (RectTransform)o.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, 0f);
            rect.sizeDelta = new Vector2(width * widths[stars - 1], height);
            x += width * widths[stars - 1];

            // Rich text is switched on below so the color tag renders instead of showing as text.
            var label = $"<color={TierColors[stars]}>{new string(glyph, stars)}</color>";
            foreach (var t in o.GetComponentsInChildren<Text>(true))
            {
                t.supportRichText = true;
                t.text = label;
            }
            foreach (var t in o.GetComponentsInChildren<TMP_Text>(true))
            {
                t.richText = true;
                t.text = label;
            }

            var toggle = o.GetComponent<Toggle>();
            toggle.onValueChanged = new Toggle.ToggleEvent();
            toggle.SetIsOnWithoutNotify(tier.Value);
            toggle.interactable = true;
            toggle.onValueChanged.AddListener(on =>
            {
                tier.Value = on;
                Refresh?.Invoke(ui, null);   // rebuild the list
            });
        }
    }

    // Where the top (bottom, for top = false) edge of target lies in the parent's coordinates;
    // with glyphs, the edge of its visible text when it has any.
    private static float Edge(RectTransform parent, RectTransform target, bool glyphs, bool top)
    {
        if (glyphs)
        {
            var text = target.GetComponentInChildren<TMP_Text>();
            // Falls back to the rect's corners when there is no active, non-empty text.
            if (text != null && text.gameObject.activeInHierarchy && !string.IsNullOrEmpty(text.text))
            {
                text.ForceMeshUpdate();
                var bounds = text.textBounds;
                var point = text.transform.TransformPoint(new Vector3(bounds.center.x, top ? bounds.max.y : bounds.min.y, 0f));
                return parent.InverseTransformPoint(point).y;
            }
        }
        var corners = new Vector3[4];
        target.GetWorldCorners(corners);
        var y0 = parent.InverseTransformPoint(corners[0]).y;
        var y1 = parent.InverseTransformPoint(corners[1]).y;
        // Corners 0 and 1 are the bottom-left and top-left. Min and max pick the right one even if
        // the rect is flipped.
        return top ? Mathf.Max(y0, y1) : Mathf.Min(y0, y1);
    }

    // Epic Loot's "select max" per item, but only the visible rows belonging to this rarity;
    // a second click deselects them again.
    private static void Select(SacrificeUI ui, ItemRarity rarity)
    {
        var list = ui.AvailableItems;
        // Nothing changes while the panel is locked.
        if (list == null || Locked(ui)) return;

        var matching = new List<MultiSelectItemListElement>();
        // Only visible rows are touched. Rows hidden by the list's filters keep their selection.
        list.ForeachVisibleElement((_, e) =>
        {
            var item = e.GetItem();
            if (item != null && item.IsMagic(out var magicItem) && magicItem.Rarity == rarity)
                matching.Add(e);
        });
        // No matching rows means no change and no sound.
        if (matching.Count == 0) return;

        // Deselects only when every matching row is already at its maximum. A partly selected
        // rarity is selected in full instead.
        var deselect = matching.All(e => e.IsMaxSelected());
        foreach (var element in matching)
        {
            if (deselect) element.Deselect(true);
            else element.SelectMaxQuantity(true);
        }
        // Keeps Select All's checkmark in step with the new selection.
        list.RefreshSelectAllToggle();

        if (ui.Audio != null && ui.MainActionSFX != null)
            ui.Audio.PlayOneShot(ui.MainActionSFX);
    }
}
