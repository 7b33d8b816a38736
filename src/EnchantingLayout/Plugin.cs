/*
 * Rearranges the Epic Loot enchanting table window, driven from Update. When a new, fully built
 * window instance appears, Prepare measures the first tab's distance from the panel and turns off
 * the layout components, masks and covering images that would fight manual placement. Lay then
 * puts the tabs in two columns beside the panel, widens the frame and adds short labels whenever
 * the window opens or its tab-and-panel signature changes. SacrificeSpacing separates the
 * Sacrifice screen's elements twice a second. Every change is recorded in static lists so that
 * Restore can undo it when the instance changes, when preparation throws, or when the module is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using FentetorCore;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnchantingLayout
{
    // <summary>
    // Oppsett av Epic Loots enchantingvindu. Faneknappene fordeles på to kolonner, én på hver side av panelet.
    // Rammen rundt panelet forlenges til høyre, og hver fane får et kort navn.
    // Sacrifice-skjermen får luft mellom elementene.
    // Ingenting i Epic Loot endres for godt: hver flytting angres når vinduet byttes ut eller modulen fjernes.
    // </summary>
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// Name of the inactive child object Prepare places under the window root; Update does no
        /// layout while it does not exist.
        /// </summary>
        internal const string Marker = "FentetorEnchantingLayout";

        /// <summary>
        /// Name of the label child Name adds to a tab; it is used to find an existing label and to
        /// keep that label out of the texts being hidden.
        /// </summary>
        private const string LabelName = "FentetorTabName";
        private const float NameSize = 15f;

        /// <summary>
        /// Reflected private field of the window; if the lookup returns null, Update does not wait
        /// for setup before preparing.
        /// </summary>
        private static readonly FieldInfo SetUp =
            AccessTools.Field(typeof(EnchantingTableUI), "_setUp");

        /// <summary>
        /// Keys are tab GameObject names and values are the label text; a tab whose name is not a
        /// key keeps its own text and gets no label.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "Sacrifice", "Sacrifice" },
            { "ConvertMaterials", "Convert" },
            { "Enchant", "Enchant" },
            { "Augment", "Augment" },
            { "Disenchant", "Disenchant" },
            { "Rune", "Runes" },
            { "Storage", "Storage" },
            { "Upgrade", "Upgrade" },
            { "FentetorSocketCombine", "Combine" }
        };

        /// <summary>
        /// Original rect values, one entry per rect, which Restore writes back in reverse order.
        /// </summary>
        private static readonly List<Saved> Rects = new List<Saved>();
        private static readonly List<GameObject> Labels = new List<GameObject>();
        private static readonly List<CanvasGroup> Hidden = new List<CanvasGroup>();
        /// <summary>
        /// The tuple holds alpha, blocksRaycasts and interactable as they were before Name hid the
        /// group.
        /// </summary>
        private static readonly Dictionary<CanvasGroup, (float, bool, bool)> Dimmed = new Dictionary<CanvasGroup, (float, bool, bool)>();
        /// <summary>
        /// Behaviours this module switched off, which Restore enables again.
        /// </summary>
        private static readonly List<Behaviour> Disabled = new List<Behaviour>();

        /// <summary>
        /// Snapshot of the RectTransform values that Lay, Grow and SacrificeSpacing change.
        /// </summary>
        private sealed class Saved
        {
            public RectTransform Rect;
            public Vector2 AnchorMin, AnchorMax, Pivot, Position, Size;
        }

        private static ManualLogSource _log;
        /// <summary>
        /// Window instance that the recorded changes belong to; Restore sets it to null, so Update
        /// prepares the next instance it sees.
        /// </summary>
        private static EnchantingTableUI _ui;
        private static GameObject _marker;
        /// <summary>
        /// Open state from the previous frame, used to detect the frame on which the window opens.
        /// </summary>
        private static bool _wasOpen;

        /// <summary>
        /// Panel-local distance from the panel's left edge to the tab centres; NaN until Prepare
        /// measures it, and Lay does nothing to the tabs while it is NaN.
        /// </summary>
        private static float _leftGap = float.NaN;
        /// <summary>
        /// Signature recorded by the last Lay; an empty value forces a new layout on the next open
        /// frame.
        /// </summary>
        private static string _laidOut = "";
        /// <summary>
        /// Unscaled time at which the Sacrifice screen may next be checked.
        /// </summary>
        private static float _nextSpacing;

        private void Awake()
        {
            _log = Logger;
        }

        private void Update()
        {
            EnchantingTableUI ui = EnchantingTableUI.instance;
            if (ui == null || ui.Root == null) return;

            // A different instance means the old window was replaced, so its changes are undone
            // and the new one is prepared.
            if (ui != _ui)
            {
                // Vinduet bygges først når det åpnes for første gang.
                if (SetUp != null && !(SetUp.GetValue(ui) is bool b && b)) return;

                // Undoes every change made to the previous instance before anything on the new one
                // is touched.
                Restore();
                _ui = ui;

                try
                {
                    Prepare(ui);
                }
                catch (Exception e)
                {
                    _log.LogError("Laying out the enchanting window failed: " + e);
                    // Restore clears _ui, so it is set again right after; this keeps the failing
                    // instance from being prepared again on every frame.
                    Restore();
                    _ui = ui;
                    return;
                }
            }

            // The marker exists only when Prepare found both tabs and a panel.
            if (_marker == null) return;

            bool open = ui.Root.activeInHierarchy;
            // Layout runs on the frame the window goes from closed to open, and again while it is
            // open if the tab set or the panel bounds change.
            if (open && (!_wasOpen || Signature(ui) != _laidOut))
            {
                // Laget om igjen når vinduet åpnes, og når faner eller vindu får nye størrelser underveis.
                try
                {
                    Lay(ui);
                }
                catch (Exception e)
                {
                    _log.LogError("Laying out the enchanting tabs failed: " + e);
                }
            }
            // Stored after the layout check so that the next frame compares against this frame's
            // state.
            _wasOpen = open;

            if (open && Time.unscaledTime >= _nextSpacing)
            {
                // Sacrifice-skjermen sjekkes to ganger i sekundet.
                _nextSpacing = Time.unscaledTime + 0.5f;
                try
                {
                    SacrificeSpacing(ui);
                }
                catch (Exception e)
                {
                    _log.LogError("Spacing the Sacrifice screen failed: " + e.Message);
                }
            }
        }

        private void OnDestroy()
        {
            Restore();
        }

        // <summary>Husker elementet sin opprinnelige posisjon før første flytting, bare én gang per element.</summary>
        private static void Keep(RectTransform rect)
        {
            // Only the first snapshot of a rect is kept, so later moves of the same rect still
            // restore its true original values.
            if (rect == null || Rects.Any(r => r.Rect == rect)) return;
            Rects.Add(new Saved
            {
                Rect = rect,
                AnchorMin = rect.anchorMin, AnchorMax = rect.anchorMax, Pivot = rect.pivot,
                Position = rect.anchoredPosition, Size = rect.sizeDelta
            });
        }

        /// <summary>
        /// Unity returns the world corners in the order bottom-left, top-left, top-right,
        /// bottom-right, so index 0 is the minimum and index 2 the maximum.
        /// </summary>
        private static Vector3[] Corners(RectTransform rect)
        {
            Vector3[] c = new Vector3[4];
            rect.GetWorldCorners(c);
            return c;
        }

        /// <summary>
        /// True when the inner box lies inside the outer one with 2 world units of slack; an inner
        /// edge at x 98 still counts as inside an outer edge at x 100.
        /// </summary>
        private static bool Holds(Vector3[] outer, Vector3[] inner)
        {
            return inner[0].x >= outer[0].x - 2f && inner[0].y >= outer[0].y - 2f
                && inner[2].x <= outer[2].x + 2f && inner[2].y <= outer[2].y + 2f;
        }

        // <summary>Fanene: synlige, i visningsrekkefølge, med Combine til slutt.</summary>
        private static List<RectTransform> Tabs(EnchantingTableUI ui)
        {
            // Only active children with a Button count; the Combine tab gets sort key 1 and goes
            // last, the rest keep their sibling order.
            return ui.TabHandler.transform.Cast<Transform>()
                .Where(t => t.gameObject.activeSelf && t.GetComponent<Button>() != null)
                .OrderBy(t => t.name == "FentetorSocketCombine" ? 1 : 0).ThenBy(t => t.GetSiblingIndex())
                .Select(t => (RectTransform)t).ToList();
        }

        /// <summary>
        /// Builds a string such as "Sacrifice|Enchant#100,50,900,700": the tab names joined by "|",
        /// then the panel's rounded bottom-left and top-right corners.
        /// </summary>
        private static string Signature(EnchantingTableUI ui)
        {
            RectTransform panel = Panel(ui);
            string size = panel == null ? ""
                : string.Format("{0},{1},{2},{3}", Mathf.RoundToInt(Corners(panel)[0].x),
                    Mathf.RoundToInt(Corners(panel)[0].y), Mathf.RoundToInt(Corners(panel)[2].x), Mathf.RoundToInt(Corners(panel)[2].y));
            return string.Join("|", Tabs(ui).Select(t => t.name)) + "#" + size;
        }

        private static RectTransform Panel(EnchantingTableUI ui)
        {
            // The first non-null panel is the reference for every measurement and position.
            return ui.Panels == null ? null
                : ui.Panels.Where(p => p != null).Select(p => (RectTransform)p.transform).FirstOrDefault();
        }

        private static void Prepare(EnchantingTableUI ui)
        {
            RectTransform handler = (RectTransform)ui.TabHandler.transform;
            RectTransform panel = Panel(ui);
            List<RectTransform> tabs = Tabs(ui);
            if (panel == null || tabs.Count == 0)
            {
                _log.LogWarning("Epic Loot's table window has no tabs or panels: left as it is.");
                return;
            }

            // Avstanden fra midten av første fane til panelets venstre kant: den samme avstanden
            // brukes for begge kolonnene.
            Vector3[] tab0 = Corners(tabs[0]);
            // Example: panel left edge at x 300 and first tab spanning 220 to 260 give 300 − 240 =
            // 60; with a scale of 2 the stored value is 30, and Lay scales it back up. The Max
            // avoids dividing by zero.
            _leftGap = (Corners(panel)[0].x - (tab0[0].x + tab0[2].x) * 0.5f) / Mathf.Max(0.0001f, panel.lossyScale.x);

            // Fanegitteret settes opp fra koden; oppsettet må vekk for at hver knapp skal posisjoneres for seg.
            foreach (LayoutGroup group in handler.GetComponents<LayoutGroup>()) Disable(group);
            // A ContentSizeFitter would resize the handler after the tabs are moved, so it is
            // switched off along with the layout groups.
            foreach (ContentSizeFitter fitter in handler.GetComponents<ContentSizeFitter>()) Disable(fitter);

            // Masker over fanene må av, og bildene som dekker første fane uten å romme panelet.
            for (Transform t = handler.transform; t != null && t != ui.Root.transform.parent; t = t.parent)
            {
                // The loop climbs from the tab handler through each ancestor up to and including
                // the window root, since masks anywhere on that path would clip tabs placed
                // outside the panel.
                foreach (RectMask2D rectMask in t.GetComponents<RectMask2D>()) Disable(rectMask);
                foreach (Mask mask in t.GetComponents<Mask>())
                {
                    if (!mask.enabled) continue;
                    // With showMaskGraphic off, the graphic is drawn only as the mask shape; it
                    // would show once the mask is disabled, so it is disabled too.
                    Graphic visual = mask.showMaskGraphic ? null : mask.GetComponent<Graphic>();
                    Disable(mask);
                    if (visual != null) Disable(visual);
                }
            }
            // The boxes are measured after the masks are off and before any tab moves, so they
            // describe the original layout.
            Vector3[] tabBox = Corners(tabs[0]);
            Vector3[] panelBox = Corners(panel);
            foreach (Image image in ui.Root.GetComponentsInChildren<Image>(true))
            {
                if (image == null || !image.enabled || image.gameObject == ui.Scrim || image.gameObject == ui.TabScrim
                    || image.GetComponentInParent<Button>(true) != null) continue;
                Vector3[] c = Corners(image.rectTransform);
                // Images that do not overlap the first tab, and frames or backgrounds large enough
                // to hold the panel, are left alone; only the remaining covers over the tab area
                // are disabled.
                if (c[0].x >= tabBox[2].x || c[2].x <= tabBox[0].x || c[0].y >= tabBox[2].y || c[2].y <= tabBox[0].y
                    || Holds(c, panelBox)) continue;
                Disable(image);
            }

            // Created inactive under the root; it serves only as a flag and is destroyed by
            // Restore.
            _marker = new GameObject(Marker);
            _marker.transform.SetParent(ui.Root.transform, false);
            _marker.SetActive(false);
            // An empty signature forces Lay on the next frame the window is open.
            _laidOut = "";
            _log.LogInfo("Enchanting window laid out on both sides.");
        }

        private static void Disable(Behaviour b)
        {
            // Only behaviours that are currently enabled are recorded, so Restore turns back on
            // just what this module switched off, and repeated calls add no duplicates.
            if (b == null || !b.enabled) return;
            b.enabled = false;
            Disabled.Add(b);
        }

        // <summary>Rammen: det minste bildet med sprite som rommer både første fane og panelet.</summary>
        private static RectTransform Frame(EnchantingTableUI ui, RectTransform tab, RectTransform panel)
        {
            // Keeps the smallest-area image with a sprite that holds both the first tab and the
            // panel; returns null if none does.
            RectTransform best = null;
            float bestArea = float.MaxValue;
            Vector3[] tabBox = Corners(tab);
            Vector3[] panelBox = Corners(panel);
            foreach (Image image in ui.Root.GetComponentsInChildren<Image>(true))
            {
                if (image == null || image.gameObject == ui.Scrim || image.gameObject == ui.TabScrim || image.sprite == null)
                    continue;

                Vector3[] c = Corners(image.rectTransform);
                if (!Holds(c, tabBox) || !Holds(c, panelBox)) continue;

                float area = (c[2].x - c[0].x) * (c[2].y - c[0].y);
                if (area >= bestArea) continue;

                best = image.rectTransform;
                bestArea = area;
            }
            return best;
        }

        // <summary>
        // Utvider rammen bare til høyre. Barn som er festet til noe annet enn venstre kant, får
        // kantene sine trukket tilbake tilsvarende, så de blir stående der de var.
        // </summary>
        private static void Grow(RectTransform frame, float extra)
        {
            Keep(frame);
            // Raising offsetMax.x moves only the right edge, so the frame widens to the right.
            frame.offsetMax += new Vector2(extra, 0f);

            foreach (Transform child in frame)
            {
                // Children anchored purely to the left edge do not follow the right edge and need
                // no correction.
                if (!(child is RectTransform rect) || rect.anchorMin.x == 0f && rect.anchorMax.x == 0f) continue;

                Keep(rect);
                // Each edge is pulled back by its anchor fraction times the growth. Example: extra
                // 100 and anchors at 0.5 give both offsets −50, so a centred child stays put;
                // anchors 0 to 1 give offsetMax −100, so a stretched child keeps its width.
                rect.offsetMin -= new Vector2(rect.anchorMin.x * extra, 0f);
                rect.offsetMax -= new Vector2(rect.anchorMax.x * extra, 0f);
            }
        }

        private static void Lay(EnchantingTableUI ui)
        {
            List<RectTransform> tabs = Tabs(ui);
            RectTransform panel = Panel(ui);
            if (tabs.Count == 0 || panel == null) return;

            // Rammen forlenges til høyre, så den har like mye luft på høyre side av panelet som på venstre.
            RectTransform frame = Frame(ui, tabs[0], panel);
            if (frame != null)
            {
                Vector3[] fc = Corners(frame);
                Vector3[] pc = Corners(panel);
                // Target right margin equals the left margin. Example: frame 100..720 and panel
                // 150..700 give 700 + 50 − 720 = 30, so the frame grows by 30; with frame 100..800
                // the result is −50 and nothing changes.
                float extra = pc[2].x + (pc[0].x - fc[0].x) - fc[2].x;
                // Dividing by the frame's scale turns the world distance into local offset units.
                if (extra > 1f) Grow(frame, extra /Mathf.Max(0.0001f, frame.lossyScale.x));
            }

            Vector3[] panelCorners = Corners(panel);
            // Corners and frame growth still apply, but the tabs are not moved until Prepare has
            // measured the gap.
            if (float.IsNaN(_leftGap)) return;

            float gap = _leftGap * Mathf.Max(0.0001f, panel.lossyScale.x);
            float leftCentre = panelCorners[0].x - gap;
            float rightCentre = panelCorners[2].x + gap;

            // The left column takes the larger half; 7 tabs give 4 on the left and 3 on the right.
            int perColumn = (tabs.Count + 1) / 2;
            Vector3[] first = Corners(tabs[0]);
            float height = first[2].y - first[0].y;
            // The first tab's height is used for every row. Example: panel 100..500, tab height
            // 40, 4 per column give topY 480 and stepY (400 − 40) / 3 = 120, so the centres are
            // 480, 360, 240 and 120.
            float topY = panelCorners[2].y - height * 0.5f;
            float stepY = perColumn > 1 ? (panelCorners[2].y - panelCorners[0].y - height) / (perColumn - 1) : 0f;

            for (int i = 0; i < tabs.Count; i++)
            {
                RectTransform tab = tabs[i];
                Keep(tab);

                bool right = i >= perColumn;
                int row = right ? i - perColumn : i;

                Vector3[] cur = Corners(tab);
                Vector3 center = new Vector3((cur[0].x + cur[2].x) * 0.5f, (cur[0].y + cur[2].y) * 0.5f, tab.position.z);
                Vector3 target = new Vector3(right ? rightCentre : leftCentre, topY - row * stepY, center.z);
                // Moving by the difference between centres places the tab correctly whatever its
                // pivot or anchors are.
                tab.position += target - center;

                Name(tab);
            }

            // Recorded after the moves, so an unchanged window does not trigger another layout.
            _laidOut = Signature(ui);
        }

        /// <summary>
        /// På Sacrifice-skjermen flyttes gjenstandskortet ned under knapperaden, statuslinja midtstilles
        /// på kortet, og Sacrifice-knappen og Bonus-feltet flyttes ned under kortet - hver bare når
        /// de overlapper.
        /// </summary>
        private static void SacrificeSpacing(EnchantingTableUI ui)
        {
            // Only the panel named SacrificeContent is handled, and only while it is active.
            Transform panel = ui.Panels?.Where(p => p != null).Select(p => p.transform)
                .FirstOrDefault(p => p.name == "SacrificeContent");
            if (panel == null || !panel.gameObject.activeInHierarchy) return;

            RectTransform item = panel.Find("FeatureStatusSmaller") as RectTransform;
            RectTransform sacrificeButton = panel.Find("SacrificeButton") as RectTransform;
            RectTransform buttons = panel.Find("RarityButtons/Buttons") as RectTransform;
            RectTransform bonus = panel.Find("Bonus") as RectTransform;
            if (item == null || sacrificeButton == null || buttons == null) return;

            // Underkanten til den laveste knappen i knapperaden, eller radens egen underkant uten knapper.
            float buttonsBottom = buttons.GetComponentsInChildren<Button>(true)
                .Select(b => Corners((RectTransform)b.transform)[0].y)
                .DefaultIfEmpty(Corners(buttons)[0].y).Min();
            // Five local units of clearance, converted to world units by the panel's vertical
            // scale.
            float spare = 5f * panel.lossyScale.y;

            // Gjenstanden flyttes ned under knapperaden, med litt luft.
            float move = buttonsBottom - spare - Corners(item)[2].y;
            // Elements only ever move down; once an element clears the row, move is at least −0.5,
            // so the twice-a-second checks leave it in place.
            if (move < -0.5f)
            {
                Keep(item);
                item.position += new Vector3(0f, move, 0f);
            }

            // Statuslinja midtstilles i høyden på gjenstanden.
            GuiBar progressBar = panel.GetComponent<EnchantingTableUIPanelBase>()?.ProgressBar;
            if (progressBar != null && progressBar.transform is RectTransform bar)
            {
                Vector3[] c = Corners(item);
                Vector3[] b = Corners(bar);
                // Difference between the vertical centres of the item card and the bar; a positive
                // value moves the bar up.
                float middleGap = (c[0].y + c[2].y) * 0.5f - (b[0].y + b[2].y) * 0.5f;
                if (Mathf.Abs(middleGap) > 0.5f)
                {
                    Keep(bar);
                    bar.position += new Vector3(0f, middleGap, 0f);
                }
            }

            // Sacrifice-knappen, og Bonus-feltet med den, flyttes ned under gjenstanden.
            move = Corners(item)[0].y - spare - Corners(sacrificeButton)[2].y;
            // If the button already sits below the item, Bonus is left alone as well.
            if (move >= -0.5f) return;

            Keep(sacrificeButton);
            sacrificeButton.position += new Vector3(0f, move, 0f);

            if (bonus == null) return;

            Keep(bonus);
            // Bonus moves by the same amount as the button, so their relative placement is kept.
            bonus.position += new Vector3(0f, move, 0f);
        }

        private static void Name(RectTransform tab)
        {
            // Tabs without an entry in Names are not relabelled.
            if (!Names.TryGetValue(tab.name, out string wanted)) return;

            // A label left by an earlier Lay is reused rather than created again.
            Transform label = tab.Find(LabelName);

            // Teksten som allerede står på knappen skjules.
            List<TMP_Text> texts = tab.GetComponentsInChildren<TMP_Text>(true).Where(t => t.name != LabelName).ToList();
            // Legacy UI Text components are hidden along with TextMeshPro ones.
            List<Graphic> graphics = texts.Cast<Graphic>().Concat(tab.GetComponentsInChildren<Text>(true)).ToList();
            foreach (Graphic t in graphics)
            {
                // A graphic on the tab object itself is skipped, so the button's own graphic is
                // not hidden.
                if (t.gameObject == tab.gameObject) continue;
                if (t.transform.IsChildOf(label != null ? label : t.transform.parent) && label != null) continue;

                // An existing CanvasGroup is reused, and its first values are kept for Restore.
                // Groups added here are recorded, so Restore destroys only those.
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    group = t.gameObject.AddComponent<CanvasGroup>();
                    Hidden.Add(group);
                }
                else if (!Hidden.Contains(group)) Dimmed.TryAdd(group, (group.alpha, group.blocksRaycasts, group.interactable));
                // Alpha 0 hides the text while blocksRaycasts and interactable off keep it from
                // catching clicks.
                group.alpha = 0f;
                group.blocksRaycasts = false;
                group.interactable = false;
            }

            if (label == null)
            {
                // Kept inactive while it is configured, then activated once it is fully set up.
                GameObject go = new GameObject(LabelName, typeof(RectTransform));
                go.SetActive(false);

                TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
                text.transform.SetParent(tab, false);

                // Font and material come from a text whose parent is not named "Selected", falling
                // back to any text on the tab.
                TMP_Text source = texts.FirstOrDefault(t => t.transform.parent == null || t.transform.parent.name != "Selected")
                    ?? texts.FirstOrDefault();
                if (source != null)
                {
                    text.font = source.font;
                    text.fontSharedMaterial = source.fontSharedMaterial;
                }

                text.color = new Color(0.95f, 0.93f, 0.88f);
                text.fontSize = NameSize;
                text.alignment = TextAlignmentOptions.Bottom;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Overflow;
                text.raycastTarget = false;

                RectTransform r = text.rectTransform;
                // Stretches over the whole tab with a few units of inset, and the text sits at the
                // bottom without wrapping.
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = new Vector2(2f, 3f);
                r.offsetMax = new Vector2(-2f, -2f);

                // Recorded so Restore destroys only labels this module created.
                Labels.Add(text.gameObject);
                go.SetActive(true);
                label = text.transform;
            }

            // The text is written on every layout pass, including for reused labels.
            label.GetComponent<TMP_Text>().text = wanted;
            // Making the label the last sibling draws it above the tab's other children.
            label.SetAsLastSibling();
        }

        private static void Restore()
        {
            // Reverse order makes the earliest snapshot the last one applied.
            for (int i = Rects.Count - 1; i >= 0; i--)
            {
                Saved s = Rects[i];
                if (s.Rect == null) continue;
                // Anchors and pivot are restored before size and position, because those two are
                // measured relative to them.
                s.Rect.anchorMin = s.AnchorMin;
                s.Rect.anchorMax = s.AnchorMax;
                s.Rect.pivot = s.Pivot;
                s.Rect.sizeDelta = s.Size;
                s.Rect.anchoredPosition = s.Position;
            }
            // Destroy takes effect at the end of the frame, so the lists are cleared right away
            // and the objects disappear afterwards.
            foreach (GameObject label in Labels) if (label != null) UnityEngine.Object.Destroy(label);
            foreach (CanvasGroup group in Hidden) if (group != null) UnityEngine.Object.Destroy(group);
            // Groups that already existed are not destroyed; they get back the alpha and flags
            // they had before Name hid them.
            foreach (var d in Dimmed) if (d.Key != null) (d.Key.alpha, d.Key.blocksRaycasts, d.Key.interactable) = d.Value;
            // Only behaviours this module disabled are re-enabled.
            foreach (Behaviour b in Disabled) if (b != null) b.enabled = true;

            Rects.Clear();
            Labels.Clear();
            Hidden.Clear();
            Dimmed.Clear();
            Disabled.Clear();

            // With the marker gone and _ui cleared, Update prepares the current window again on
            // the next frame; _leftGap keeps its last value until then.
            if (_marker != null) UnityEngine.Object.Destroy(_marker);
            _marker = null;
            _ui = null;
            _wasOpen = false;
            _laidOut = "";
        }
    }
}
