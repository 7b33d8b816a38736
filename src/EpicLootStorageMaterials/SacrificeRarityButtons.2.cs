/*
 * Adds a panel of per-rarity selection buttons, plus an "Include set pieces" toggle, to EpicLoot's
 * Sacrifice tab through Harmony postfixes. Bind has to run before those postfixes fire, because
 * AddButtons and ModeChanged read _enabled without a null check. Each OnEnable destroys the
 * previous panel and builds a new one from copies of the main button. The copies go in a
 * two-column grid between the category panel and the main button, or in a vertical column under
 * the warning text. Switching modes then shows the panel only while the Sacrifice toggle is on.
 * Each button's click runs Select, and the set-piece toggle writes the shared config entry and
 * re-runs the list's refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EpicLootStorageMaterials;

/// <summary>
/// Buttons in the middle of the Sacrifice tab: every magic item of the chosen rarity
/// (Magic, Rare, ...) in the sacrifice list is selected at once, without having to
/// check each one. Pressing the button again deselects them.
/// </summary>
internal static class SacrificeRarityButtons
{
    /// <summary>
    /// Panel looks the panel up again by this name under the warning text's parent, so both the
    /// rebuild and the mode check depend on it staying unique there.
    /// </summary>
    private const string PanelName = "RarityButtons";
    /// <summary>
    /// A child of the same parent. When it is present, AddButtons uses the grid layout instead of
    /// the column.
    /// </summary>
    private const string CategoryPanelName = "SacrificeCategoryPanel";

    /// <summary>
    /// Both stay null until Bind runs. IncludeSetPieces tolerates that, but the button code reads
    /// _enabled.Value directly.
    /// </summary>
    private static ConfigEntry<bool> _enabled, _setPieces;
    private const string SetPiecesLabel = "Include set pieces";
    /// <summary>
    /// Set in Patch. The catch in AddButtons logs through ?. so it does nothing if Patch never ran.
    /// </summary>
    private static ManualLogSource _log;

    /// <summary>Whether set pieces are included (true while the setting is not bound).</summary>
    internal static bool IncludeSetPieces => _setPieces == null || _setPieces.Value;

    /// <summary>
    /// Both entries go in the "Sacrifice" section. The second key reuses SetPiecesLabel, so the
    /// config key and the on-screen checkbox text are the same string.
    /// </summary>
    internal static void Bind(global::FentetorCore.ModuleConfig config)
    {
        _enabled = config.Bind("Sacrifice", "Select by rarity buttons", true,
            "Buttons in the middle of the Sacrifice tab, one per rarity (Magic, Rare, ...): " +
            "each selects every magic item of that rarity in the list (a second click deselects them).");
        _setPieces = config.Bind("Sacrifice", SetPiecesLabel, false,
            "The Sacrifice list also shows set pieces (Heimdall's, Thor's, ...). Off: they are " +
            "left out, so Select All and the rarity buttons never pick one. Same as the " +
            "\"Include set pieces\" checkbox above the rarity buttons.");
    }

    /// <summary>
    /// Three postfixes are registered. OnEnable rebuilds the panel, and both mode selectors only
    /// re-evaluate its visibility, so switching to Identify hides the existing panel without
    /// rebuilding it.
    /// </summary>
    internal static void Patch(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        harmony.Patch(AccessTools.Method(typeof(SacrificeUI), "OnEnable"),
            postfix:       new HarmonyMethod(typeof(SacrificeRarityButtons), nameof(AddButtons)));
        harmony.Patch(AccessTools.Method(typeof(SacrificeUI), nameof(SacrificeUI.SacrificeModeSelected)),
            postfix:       new HarmonyMethod(typeof(SacrificeRarityButtons), nameof(ModeChanged)));
        harmony.Patch(AccessTools.Method(typeof(SacrificeUI), nameof(SacrificeUI.IdentifyModeSelected)),
            postfix:       new HarmonyMethod(typeof(SacrificeRarityButtons), nameof(ModeChanged)));
    }

    /// <summary>
    /// Returns null when the warning text is missing. It also returns null when no panel has been
    /// built yet.
    /// </summary>
    private static Transform Panel(SacrificeUI ui) =>
        ui.Warning != null ? ui.Warning.transform.parent.Find(PanelName) : null;

    // The buttons are only shown in Sacrifice mode.
    private static void ModeChanged(SacrificeUI __instance)
    {
        Transform panel = Panel(__instance);
        // The panel is shown only if the setting is on and the Sacrifice toggle exists and is on.
        // A missing toggle therefore hides it.
        if (panel != null) panel.gameObject.SetActive(_enabled.Value &&
                                                      __instance.SacrificeToggle != null &&
                                                      __instance.SacrificeToggle.isOn);
    }

    /// <summary>
    /// Six values, the last being the enum value one above Mythic. In the grid layout that gives (6
    /// + 1) / 2 = 3 rows, and in the column layout six buttons plus one row for the toggle.
    /// </summary>
    private static readonly ItemRarity[] Rarities =
        { ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Epic, ItemRarity.Legendary, ItemRarity.Mythic, ItemRarity.Mythic + 1 };

    // EpicLoot's RefreshAvailableItems is private.
    private static readonly System.Reflection.MethodInfo Refresh =
        AccessTools.Method(typeof(SacrificeUI), "RefreshAvailableItems");
    /// <summary>
    /// Reads the private _locked flag on the enchanting panel base. Select does nothing while it is
    /// true.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnchantingTableUIPanelBase, bool> Locked =
        AccessTools.FieldRefAccess<EnchantingTableUIPanelBase, bool>("_locked");

    /// <summary>
    /// Runs after every OnEnable of the Sacrifice UI, so the panel is rebuilt each time the tab
    /// opens.
    /// </summary>
    private static void AddButtons(SacrificeUI __instance)
    {
        try
        {
            Transform old = Panel(__instance);
            // DestroyImmediate is used rather than Destroy, so the old panel is gone before
            // ModeChanged at the end looks the panel up by name again. Otherwise Find could still
            // return the old one this frame.
            if (old != null) Object.DestroyImmediate(old.gameObject);
            // The old panel has already been removed at this point, so switching the setting off
            // takes effect the next time the tab opens.
            if (!_enabled.Value || __instance.Warning == null ||
                __instance.MainButton == null) return;

            TMP_Text warning = __instance.Warning;
            RectTransform column = (RectTransform)warning.transform.parent;
            // The panel is as wide as the Sacrifice toggle, or 200 when that is missing or too narrow.
            float toggleWidth = __instance.SacrificeToggle != null
                ? ((RectTransform)__instance.SacrificeToggle.transform).rect.width
                : 200f;
            // For example, a 90-wide toggle gives a 200-wide panel, while a 150-wide toggle keeps
            // 150.
            if (toggleWidth < 120f) toggleWidth = 200f;

            // Bottom centre of the warning's text, in the parent's local space.
            warning.ForceMeshUpdate();
            // Text bounds are in the text's local space, so the point goes to world space and then
            // into the column's local space.
            Vector3 center = column.InverseTransformPoint(warning.transform.TransformPoint(
                new Vector3((float)warning.textBounds.center.x, (float)warning.textBounds.min.y, 0f)));

            var go = new GameObject(PanelName, typeof(RectTransform));
            var panel = go.transform as RectTransform;
            // Passing false keeps the new rect's local values instead of preserving its world
            // position.
            panel.SetParent(column, false);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 1f); // hang below the title

            // With the category panel present the buttons go into a grid between it and the
            // main button; without it, in a column under the warning.
            RectTransform selectAllRow = column.Find(CategoryPanelName) as RectTransform;
            // This flag chooses the layout and also the button labels: the bare rarity name in the
            // grid, or "Select all " plus the name in the column.
            bool directions = selectAllRow != null;

            RectTransform buttons = panel;
            float slot, font;
            if (!directions)
            {
                slot = 30f;
                font = 16f;
                // Reserves one slot per rarity plus one for the toggle row, each 30 + 4 high: 7 ×
                // 34 = 238. The row is reserved even when no toggle can be copied.
                panel.sizeDelta = new Vector2(toggleWidth, (Rarities.Length + 1) * (slot + 4f));
                // The panel's top edge sits 12 below the bottom of the warning text.
                panel.localPosition = new Vector3(center.x, center.y - 12f, 0f);
                // Added before the layout group. AddSetPieceToggle moves it to the first sibling,
                // so it lays out above the buttons.
                AddSetPieceToggle(__instance, panel, toggleWidth, slot, inLayout: true);
                var layout = go.AddComponent<VerticalLayoutGroup>();
                layout.spacing = 4f;
                // The layout group sizes the children itself. That is why each button later gets a
                // LayoutElement with its height.
                layout.childControlWidth = layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = false;
            }
            else
            {
                // A 28-high strip at the top is kept for the set-piece toggle, but only when there
                // is a Select All toggle to copy.
                float top = __instance.AvailableItems?.SelectAllToggle != null ? 28f : 0f; // under the toggle row
                // The bottom edge of the category panel minus 8. The panel's top-pivoted edge is
                // placed here.
                float bottom = Edge(column, selectAllRow, glyphs: false, top: false) - 8f;
                // The top of the main button plus 8, which is the lowest point the grid is sized
                // to reach.
                float grid = Edge(column, (RectTransform)__instance.MainButton.transform,
                                  glyphs: false, top: true) + 8f;
                // When the level display is active, its text top plus 6 can lie higher, and the
                // higher of the two limits is used.
                if (__instance.LevelDisplay != null && __instance.LevelDisplay.activeInHierarchy)
                    grid = Mathf.Max(grid, Edge(column, (RectTransform)__instance.LevelDisplay.transform,
                                                glyphs: true, top: true) + 6f);
                int rows = (Rarities.Length + 1) / 2; // two per row
                // Splits the free height among the rows after the toggle strip, the 20-high
                // heading, its 4 gap and the row gaps. For example, 200 of space with top 28 gives
                // (200 − 28 − 24 − 8) / 3 ≈ 46.7, clamped to 30. With 100 of space it gives 13.3,
                // raised to 22.
                slot = Mathf.Clamp((bottom - grid - top - 20f - 4f - (rows - 1) * 4f) / rows,
                                   22f, 30f);
                font = slot >= 26f ? 16f : 14f;

                // With top 28 and slot 30 this is 28 + 24 + 90 + 8 = 150 high.
                panel.sizeDelta = new Vector2(toggleWidth, top + (20f + 4f + rows * slot + (rows - 1) * 4f));
                panel.localPosition = new Vector3(center.x, bottom, 0f);
                // In the grid the toggle gets a fixed 24 height and sits at the top left, outside
                // any layout group.
                if (top > 0f) AddSetPieceToggle(__instance, panel, toggleWidth, 24f, inLayout: false);

                var heading = new GameObject("Heading", typeof(RectTransform), typeof(TextMeshProUGUI));
                var headingRect = (RectTransform)heading.transform;
                headingRect.SetParent(panel, false);
                headingRect.anchorMin = new Vector2(0f, 1f);
                headingRect.anchorMax = new Vector2(1f, 1f);
                headingRect.pivot = new Vector2(0.5f, 1f);
                headingRect.sizeDelta = new Vector2(0f, 20f);
                // The heading hangs just below the toggle strip, or at the very top when there is
                // no toggle.
                headingRect.anchoredPosition = new Vector2(0f, -top);
                var headerText = heading.GetComponent<TextMeshProUGUI>();
                headerText.font = warning.font;
                headerText.fontSize = 16f;
                headerText.alignment = TextAlignmentOptions.Center;
                headerText.color = Color.white;
                // Turning off raycasts keeps the heading from catching clicks meant for the
                // controls beneath it.
                headerText.raycastTarget = false;
                headerText.text = "Select all:";

                var grids = new GameObject("Buttons", typeof(RectTransform), typeof(GridLayoutGroup));
                buttons = (RectTransform)grids.transform;
                buttons.SetParent(panel, false);
                buttons.anchorMin = Vector2.zero;
                buttons.anchorMax = Vector2.one;
                buttons.offsetMin = Vector2.zero;
                // The grid fills the panel below the toggle strip, the heading and the 4 gap.
                buttons.offsetMax = new Vector2(0f, -(top + 20f + 4f));
                var gridLayout = grids.GetComponent<GridLayoutGroup>();
                // For example, a 200-wide panel gives two 98-wide cells with 4 between them.
                gridLayout.cellSize = new Vector2((toggleWidth - 4f) / 2f, slot); // two columns, same row height
                gridLayout.spacing = new Vector2(4f, 4f);
                gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gridLayout.constraintCount = 2;
            }

            foreach (ItemRarity rarity in Rarities)
            {
                // Each button is a copy of the main button, so it inherits the main button's
                // sprite, border and label setup.
                var button = Object.Instantiate(__instance.MainButton.gameObject, buttons, false);
                button.name = "Select" + rarity;
                // The copy of the main button keeps the main button's hints; hide them.
                for (int i = 0; i < button.transform.childCount; i++)
                {
                    Transform child = button.transform.GetChild(i);
                    if (child.name.StartsWith("Hint", StringComparison.Ordinal))
                        child.gameObject.SetActive(false);
                }
                // Mouse and keyboard only.
                foreach (UIGamePad gamePad in button.GetComponentsInChildren<UIGamePad>(true))
                    Object.Destroy(gamePad);
                // These are removed immediately rather than at the end of the frame, so they are
                // no longer attached when the label colour is forced to white below.
                foreach (SelectableTextColor tinted in button.GetComponentsInChildren<SelectableTextColor>(true))
                    Object.DestroyImmediate(tinted);
                if (!directions)
                {
                    // Only the column layout needs this. The grid's cell size already fixes each
                    // button's size there.
                    var element = button.GetComponent<LayoutElement>() ?? button.AddComponent<LayoutElement>();
                    element.preferredHeight = element.minHeight = slot;
                }

                Color color = EpicLoot.EpicLoot.GetRarityColorARGB(rarity);
                var fillGo = new GameObject("RarityFill", typeof(RectTransform), typeof(Image));
                var fill = (RectTransform)fillGo.transform;
                fill.SetParent(button.transform, false);
                fill.SetSiblingIndex(0); // behind the label and the border
                fill.anchorMin = Vector2.zero;
                fill.anchorMax = Vector2.one;
                // The 4-pixel inset leaves the copied button's border visible around the rarity
                // colour.
                fill.offsetMin = new Vector2(4, 4);
                fill.offsetMax = new Vector2(-4, -4);
                var image = fillGo.GetComponent<Image>();
                // The rarity colour at 55% opacity, so the label stays readable over it.
                image.color = new Color(color.r, color.g, color.b, 0.55f);
                image.raycastTarget = false;

                string rarityName = EpicLoot.EpicLoot.GetRarityDisplayName(rarity);
                // The display name is passed through the game's localization when it is available,
                // and used as-is otherwise.
                if (Localization.instance != null) rarityName = Localization.instance.Localize(rarityName);
                foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (text.GetComponent<GamepadGlyph>() != null) continue; // leave gamepad glyphs alone
                    text.text = directions ? rarityName : "Select all " + rarityName;
                    text.enableAutoSizing = false; // the copy's texts autosize away from this size
                    text.fontSize = font;
                    text.color = Color.white;
                }
                var buttonComponent = button.GetComponent<Button>();
                // A fresh event replaces the copied main button's serialized click handlers, so a
                // click runs only the listener added below.
                buttonComponent.onClick = new Button.ButtonClickedEvent();
                // Enabled regardless of whether the main button was interactable when it was
                // copied.
                buttonComponent.interactable = true;
                SacrificeUI ui = __instance;
                // Per-iteration copies, so each listener captures its own rarity and UI.
                ItemRarity which = rarity;
                buttonComponent.onClick.AddListener(() => Select(ui, which));
            }
            // Applies the current mode's visibility right away, because the panel is created
            // active.
            ModeChanged(__instance);
        }
        catch (Exception e)
        {
            // Exceptions are caught so they never propagate out of the OnEnable postfix. Only the
            // message is logged.
            _log?.LogWarning("Could not add the rarity buttons to the Sacrifice tab: " + e.Message);
        }
    }

    // A copy of the list's Select All toggle that switches the set pieces setting and refreshes the list.
    private static void AddSetPieceToggle(SacrificeUI ui, RectTransform panel, float width,
                                          float height, bool inLayout)
    {
        Toggle original = ui.AvailableItems?.SelectAllToggle;
        // Without a Select All toggle to copy, no checkbox is added. The column layout's reserved
        // row then stays empty.
        if (original == null) return;

        var go = Object.Instantiate(original.gameObject, panel, false);
        go.name = "IncludeSetPiecesToggle";
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f); // top left
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(width, height);
        // Only the column layout needs the sibling order and a LayoutElement. In the grid the
        // position set above is used.
        if (inLayout)
        {
            go.transform.SetAsFirstSibling(); // above the buttons
            var element = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            element.preferredHeight = element.minHeight = height;
        }
        // The label is set on both legacy Text and TMP text, whichever the copied toggle uses.
        foreach (Text text in go.GetComponentsInChildren<Text>(true)) text.text = SetPiecesLabel;
        foreach (TMP_Text text in go.GetComponentsInChildren<TMP_Text>(true)) text.text = SetPiecesLabel;

        var toggle = go.GetComponent<Toggle>();
        // A fresh event drops the copied Select All behaviour.
        toggle.onValueChanged = new Toggle.ToggleEvent();
        // Setting the state without notifying keeps the listener below from firing during setup.
        toggle.SetIsOnWithoutNotify(_setPieces.Value);
        toggle.interactable = true;
        toggle.onValueChanged.AddListener(on =>
        {
            _setPieces.Value = on;
            // The private refresh is invoked through reflection, so the list is rebuilt under the
            // new setting. It is skipped if the method lookup returned null.
            Refresh?.Invoke(ui, null); // re-list by the new setting
        });
    }

    // Where an element's top or bottom edge sits in the parent's space. With `glyphs`, the
    // first active, non-empty TMP text under the element is measured by its text bounds;
    // otherwise the element's own rect is used.
    private static float Edge(RectTransform parent, RectTransform target, bool glyphs, bool top)
    {
        TMP_Text text = glyphs ? target.GetComponentInChildren<TMP_Text>() : null;
        if (text != null && text.gameObject.activeInHierarchy && !string.IsNullOrEmpty(text.text))
        {
            text.ForceMeshUpdate();
            Bounds bounds = text.textBounds;
            Vector3 point = text.transform.TransformPoint(
                new Vector3((float)bounds.center.x, top ? (float)bounds.max.y : (float)bounds.min.y, 0f));
            return parent.InverseTransformPoint(point).y;
        }
        var corners = new Vector3[4];
        target.GetWorldCorners(corners);
        // Corners 0 and 1 are the bottom-left and top-left of the rect. Taking the max or min
        // picks the requested edge even if the rect is flipped.
        float a = parent.InverseTransformPoint(corners[0]).y, b = parent.InverseTransformPoint(corners[1]).y;
        return top ? Mathf.Max(a, b) : Mathf.Min(a, b);
    }

    private static void Select(SacrificeUI ui, ItemRarity rarity)
    {
        MultiSelectItemList list = ui.AvailableItems;
        // Nothing happens while there is no list or the table panel is locked.
        if (list == null || Locked(ui)) return;

        // The item's own magic rarity.
        var matching = new List<MultiSelectItemListElement>();
        // Only elements the list currently shows are considered, so items hidden by its filtering
        // are never touched.
        list.ForeachVisibleElement((_, element) =>
        {
            ItemDrop.ItemData item = element.GetItem();
            if (item != null && item.IsMagic(out MagicItem magic) && magic.Rarity == rarity)
                matching.Add(element);
        });
        // With no matching items, no selection changes and no sound plays.
        if (matching.Count == 0) return;

        // Deselect if they're all already selected at the max quantity, otherwise select them all.
        bool deselect = matching.All(element => element.IsMaxSelected());
        foreach (MultiSelectItemListElement element in matching)
        {
            if (deselect) element.Deselect(true);
            else element.SelectMaxQuantity(true);
        }
        // Brings the list's own Select All checkbox in line with the new selection.
        list.RefreshSelectAllToggle();
        if (ui.Audio != null && ui.MainActionSFX != null) ui.Audio.PlayOneShot(ui.MainActionSFX);
    }
}
