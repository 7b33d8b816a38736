using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using FentetorShared;
using EpicLoot;
using EpicLoot.GatedItemType;
using EpicLoot.ShardStones;
using EpicLoot_UnityLib;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SocketCombine
{
    /// <summary>
    /// Adds a Combine tab to Epic Loot's enchanting table. All state is static and belongs to one
    /// table window at a time.
    /// </summary>
    public class Plugin : FentetorModule
    {
        static readonly Color Green = new Color(0.5f, 0.88f, 0.42f);
        static readonly Color Red = new Color(1, 0.45f, 0.38f);

        static readonly FieldInfo SetUp = AccessTools.Field(typeof(EnchantingTableUI), "_setUp");

        // Looked up by reflection: it saves the item through Epic Loot's change action with a reason attached.
        // Without it the item is saved directly.
        static readonly MethodInfo WithChangeReason = AccessTools.Method(typeof(API), "WithChangeReason");

        const string TabName = "FentetorSocketCombine";
        const float RowHeight = 54f;

        static ConfigEntry<int> _coins, _essence, _reagent, _runestones;

        static ManualLogSource _log;
        static EnchantingTableUI _ui;
        static TabHandler.Tab _tab;
        static GameObject _button, _page;
        static bool _wasShown, _column;
        static EnchantingTableUI _seenUi;

        // A child of this name under the window's root means the tabs stand in a column. Without it, the tab is
        // only added a second after the window is ready. The rectangles moved to make room are remembered, so
        // that they can be put back.
        const string LayoutMarker = "FentetorEnchantingLayout";
        static readonly List<Moved> MovedRects = new List<Moved>();
        static float _readySince = -1;

        /// <summary>
        /// A rectangle's offsets from before it was moved.
        /// </summary>
        sealed class Moved
        {
            public RectTransform Rect;
            public Vector2 Min, Max;
        }

        // The items chosen for the combine: the one that survives, and the one that is used up.
        static ItemDrop.ItemData _keep, _give;
        /// <summary>
        /// Set by the first press of Combine; the second press combines.
        /// </summary>
        static bool _sure;

        /// <summary>
        /// Need is the total for this combine. Have is the count carried when the costs were read.
        /// </summary>
        sealed class Cost
        {
            public string Token, Name;
            public Sprite Icon;
            public int Need, Have;
        }

        void Awake()
        {
            _log = Logger;

            _coins = Config.Bind("General", "Coins per socket", 1000, new ConfigDescription(
                "Coins a combine costs for each socket the kept item has afterwards (3 sockets: three times this).",
                new AcceptableValueRange<int>(0, 100000)));

            _essence = Config.Bind("General", "Essence per socket", 10, new ConfigDescription(
                "Essence of the item's rarity (Ancient Essence for an Ancient item) for each socket the kept item " +
                "has afterwards.", new AcceptableValueRange<int>(0, 500)));

            _reagent = Config.Bind("General", "Reagent per socket", 10, new ConfigDescription(
                "Reagent of the item's rarity for each socket the kept item has afterwards.",
                new AcceptableValueRange<int>(0, 500)));

            _runestones = Config.Bind("General", "Runestones", 5, new ConfigDescription(
                "Runestones of the item's rarity a combine costs (not per socket).",
                new AcceptableValueRange<int>(0, 50)));
        }

        void Update()
        {
            EnchantingTableUI ui = EnchantingTableUI.instance;

            if (ui == null || ui.Root == null) return;
            // A new window instance restarts the one-second wait.
            if (ui != _seenUi)
            { _seenUi = ui; _readySince = -1; }

            // Nothing is done until the table reports it is set up. If the field is not found,
            // there is no wait.
            if (SetUp != null
                && !(bool)SetUp.GetValue(ui))
                return;

            if (_readySince < 0) _readySince = Time.unscaledTime;
            bool column = ui.Root.transform.Find(LayoutMarker) != null;
            // In a row layout the tab is built only once the window has been ready for one second
            // of unscaled time. A column layout is built at once.
            if (!column
                && Time.unscaledTime - _readySince < 1)
                return;

            // The tab is rebuilt when the window or the layout changes. Remove runs first, so
            // moved rectangles are put back before they are measured again.
            if (ui != _ui || column != _column)
            {
                Remove();

                _ui = ui;
                _column = column;
                try { Build(ui, column); }
                catch (Exception e)
                {
                    _log.LogError("Adding the Combine tab failed: " + e);
                    Remove();
                    // _ui and _column are set again after a failed build, so the build is not
                    // retried every frame. It is tried again only when the window or its layout
                    // changes.
                    _ui = ui;
                }
            }

            bool shown = _page != null && _page.activeInHierarchy;
            // Only the change from hidden to shown clears both picks and draws the page. While the
            // page stays shown, it is redrawn only by clicks.
            if (shown && !_wasShown)
            {
                _give = null;
                _keep = null;

                Draw();
            }
            _wasShown = shown;
        }

        void OnDestroy()
        {
            Remove();
        }

        static void Build(EnchantingTableUI ui, bool column)
        {
            var handler = ui.TabHandler;

            var lastTab = handler != null
                ? handler.m_tabs.Select(t => t.m_button).Where(b => b != null).LastOrDefault()
                : null;
            var panel = ui.Panels != null
                ? ui.Panels.FirstOrDefault(p => p != null)
                : null;

            if (lastTab == null || panel == null)
            {
                _log.LogWarning("Epic Loot's table window has no tab or panel to copy: no Combine tab.");
                return;
            }

            Windows.UseGameFont();

            // The frame is looked for around the first tab and the first panel.
            var frameTab = handler.m_tabs.Select(t => t.m_button).Where(b => b != null).FirstOrDefault() ?? lastTab;

            var panelRect = (RectTransform)panel.transform;
            var frame = column ? null : Frame(ui, (RectTransform)frameTab.transform, panelRect);
            if (frame != null)
            {
                // The frame's right edge is widened so that it stands as far past the panel's right edge as its
                // left edge stands before the panel's left edge.
                var fc = Corners(frame);
                var pc = Corners(panelRect);
                // With the panel from 100 to 800 and the frame from 80 to 790, want is 800 + 20 -
                // 790 = 30. The frame only grows, never shrinks. The division by lossyScale.x
                // turns world units into the frame's local offsets.
                float want = pc[2].x + (pc[0].x - fc[0].x) - fc[2].x;
                if (want > 1)
                    Grow(frame, want / Mathf.Max(0.0001f, frame.lossyScale.x));
            }

            // The page sits where the base table's own page does, copying its rectangle.
            _page = new GameObject("FentetorSocketCombinePage", typeof(RectTransform));
            var pageRect = (RectTransform)_page.transform;
            // The page shares the panel's parent, so the copied anchors and size put it in the
            // panel's place.
            pageRect.SetParent(panelRect.parent, false);
            pageRect.anchorMin = panelRect.anchorMin;
            pageRect.anchorMax = panelRect.anchorMax;
            pageRect.pivot = panelRect.pivot;
            pageRect.anchoredPosition = panelRect.anchoredPosition;
            pageRect.sizeDelta = panelRect.sizeDelta;
            // The page starts hidden. Shown or hidden, it follows our tab in the handler's list.
            _page.SetActive(false);

            // The tab: a copy of the last one.
            _button = UnityEngine.Object.Instantiate(lastTab.gameObject,
                column ? handler.transform : handler.transform.parent, true);
            _button.name = TabName;

            // FeatureStatus is matched by type name and removed from the copy.
            foreach (var c in _button.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "FeatureStatus")
                    UnityEngine.Object.DestroyImmediate(c);

            // The copy is kept out of layout groups, so its position is set here and not by the
            // group.
            foreach (var le in _button.GetComponents<LayoutElement>())
                le.ignoreLayout = true;

            foreach (var label in _button.GetComponentsInChildren<TMP_Text>(true))
                label.text = "Combine";

            // In a column the tab goes after the others; in a row it is moved sideways beside the page.
            if (column)
                _button.transform.SetAsLastSibling();
            else
            {
                var pageC = Corners(pageRect);
                var firstC = Corners((RectTransform)frameTab.transform);
                // The new tab's centre goes as far past the page's right edge as the first tab's
                // centre stands before the page's left edge. With the page from 100 to 700 and the
                // first tab's centre at 60, rowTo is 700 + 40 = 740.
                float rowTo = pageC[2].x + (pageC[0].x - (firstC[0].x + firstC[2].x) * 0.5f);

                // The copy starts on the first tab so that its height matches, and is then moved
                // along x only.
                _button.transform.position = frameTab.transform.position;

                var bc = Corners((RectTransform)_button.transform);
                _button.transform.position += new Vector3(
                    rowTo - (bc[0].x + bc[2].x) * 0.5f, 0, 0);
            }

            Icon(_button);

            var tabButton = _button.GetComponent<Button>();
            // A new click event replaces the copied listeners, so the click does not also act as
            // the copied tab.
            tabButton.onClick = new Button.ButtonClickedEvent();

            _tab = new TabHandler.Tab
            {
                m_button = tabButton,
                m_page = pageRect,
                m_default = false,
                m_onClick = new UnityEvent(),
            };
            handler.m_tabs.Add(_tab);

            // The index is looked up when a click arrives, as other tabs may be added or removed after ours.
            tabButton.onClick.AddListener(() =>
            {
                // A missing tab (index -1) makes the click do nothing.
                int index = handler.m_tabs.IndexOf(_tab);
                if (index >= 0) handler.SetActiveTab(index, false, true);
            });

            tabButton.interactable = true;

            // The copy's Selected highlight is hidden.
            var selected = _button.transform.Find("Selected");
            if (selected != null) selected.gameObject.SetActive(false);

            _log.LogInfo("Combine tab added to the enchanting table.");
        }

        static Vector3[] Corners(RectTransform rect)
        {
            var a = new Vector3[4];
            rect.GetWorldCorners(a);
            return a;
        }

        static bool Holds(Vector3[] outer, Vector3[] inner)
        {
            return inner[0].x >= outer[0].x - 2 && inner[0].y >= outer[0].y - 2
                && inner[2].x <= outer[2].x + 2 && inner[2].y <= outer[2].y + 2;
        }

        // The window's frame: the smallest image with a sprite, not a scrim, that holds both the tab and the
        // panel.
        static RectTransform Frame(EnchantingTableUI ui, RectTransform tab, RectTransform panel)
        {
            if (ui.Root == null) return null;

            RectTransform frame = null;
            float best = float.MaxValue;

            var tabR = Corners(tab);
            var panelR = Corners(panel);

            foreach (var img in ui.Root.GetComponentsInChildren<Image>(true))
            {
                if (img == null || img.gameObject == ui.Scrim || img.gameObject == ui.TabScrim
                    || img.sprite == null)
                    continue;

                var c = Corners(img.rectTransform);
                // Both the tab and the panel must lie inside the image, give or take 2 world units
                // on each side.
                if (!Holds(c, tabR) || !Holds(c, panelR)) continue;

                float area = (c[2].x - c[0].x) * (c[2].y - c[0].y);
                // On equal area the image found first is kept.
                if (area >= best) continue;

                frame = img.rectTransform;
                best = area;
            }

            return frame;
        }

        static void Keep(RectTransform rect)
        {
            // The offsets are saved before they change, so that Remove can restore them.
            MovedRects.Add(new Moved { Rect = rect, Min = rect.offsetMin, Max = rect.offsetMax });
        }

        // Widens the frame's right edge by extra; children anchored along its width are moved back, so they
        // keep their size and place. Everything changed is remembered for Remove.
        static void Grow(RectTransform frame, float extra)
        {
            Keep(frame);
            frame.offsetMax += new Vector2(extra, 0);

            foreach (Transform child in frame)
            {
                var c = child as RectTransform;
                // A child anchored at 0 on both sides does not move when the right edge does, so
                // it is left alone and not recorded.
                if (c == null || (c.anchorMin.x == 0 && c.anchorMax.x == 0)) continue;

                Keep(c);
                // Subtracting anchor x times extra cancels how far each anchor moved with the
                // right edge. A child anchored at 1 on both sides moves back by the full extra.
                // One stretched from 0 to 1 keeps its left edge and gives the extra back on its
                // right.
                c.offsetMin -= new Vector2(c.anchorMin.x * extra, 0);
                c.offsetMax -= new Vector2(c.anchorMax.x * extra, 0);
            }
        }

        // The socket shard's icon on the tab, or an Ancient runestone's where there is no shard.
        static void Icon(GameObject button)
        {
            var prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("ShardSlotChiselAncient")
                  ?? ObjectDB.instance.GetItemPrefab("RunestoneAncient")
                : null;

            var sprite = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;

            var target = button.GetComponent<Button>()?.targetGraphic;

            // The tab's parts are logged, with their sprites' names.
            _log.LogInfo("Combine tab parts: " + string.Join(", ", button.GetComponentsInChildren<Transform>(true).Select(t =>
                t.name + (t.GetComponent<Image>() != null && t.GetComponent<Image>().sprite != null
                    ? "[" + t.GetComponent<Image>().sprite.name + "]" : ""))));

            var images = button.GetComponentsInChildren<Image>(true)
                .Where(i => i != target && i.sprite != null && i.transform.parent != null
                    && i.transform.parent.name != "Selected")
                .ToList();

            // The tab's picture: an image whose sprite is a tab icon, else one named "Image". The button's own
            // graphic and the Selected highlight are left out.
            var picture = images.FirstOrDefault(i => i.sprite.name.IndexOf("tabicon",
                StringComparison.OrdinalIgnoreCase) >= 0)
                ?? images.FirstOrDefault(i => i.name == "Image");

            if (picture != null && sprite != null)
            {
                picture.sprite = sprite;
                picture.color = Color.white;
                picture.preserveAspect = true;
                // The icon is shrunk to 0.7 of the picture's size.
                picture.rectTransform.localScale = Vector3.one * 0.7f;
            }
        }

        // Puts the window back the way it was: our tab and page come out, and the moved rectangles go back to
        // where they were.
        static void Remove()
        {
            if (_ui != null && _ui.TabHandler != null && _tab != null)
            {
                var handler = _ui.TabHandler;
                int at = handler.m_tabs.IndexOf(_tab);

                if (at >= 0)
                {
                    // Another tab is made active before ours goes.
                    if (handler.GetActiveTab() == at && handler.m_tabs.Count > 1)
                        handler.SetActiveTab(at == 0 ? 1 : 0, false, true);

                    handler.m_tabs.RemoveAt(at);
                }
            }

            if (_button != null) UnityEngine.Object.Destroy(_button);
            if (_page != null) UnityEngine.Object.Destroy(_page);

            // Restored in reverse order, so a rectangle recorded more than once ends at its first
            // recorded offsets. One already destroyed is skipped.
            for (int i = MovedRects.Count - 1; i >= 0; i--)
            {
                var moved = MovedRects[i];
                if (moved.Rect == null) continue;
                moved.Rect.offsetMin = moved.Min;
                moved.Rect.offsetMax = moved.Max;
            }
            MovedRects.Clear();

            _page = null;
            _button = null;
            _tab = null;
            _ui = null;
            _wasShown = false;

            _give = null;
            _keep = null;
        }

        // The drop prefab's name, or the shared name where there is no drop prefab.
        static string PrefabOf(ItemDrop.ItemData item)
        {
            // Twins compare items by this name.
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        static string Name(ItemDrop.ItemData item)
        {
            return Localization.instance.Localize(item.GetDecoratedName());
        }

        static MagicItem Magic(ItemDrop.ItemData item)
        {
            return item != null && item.IsMagic(out var m) ? m : null;
        }

        // Same thing, same rarity, and the one given up with at least as many sockets as the one kept.
        static bool Twins(ItemDrop.ItemData keep, ItemDrop.ItemData give)
        {
            var a = Magic(keep);
            var b = Magic(give);
            return keep != give && a != null && b != null && PrefabOf(keep) == PrefabOf(give)
                && a.Rarity == b.Rarity && b.SocketCount >= a.SocketCount;
        }

        // The most sockets this rarity can have.
        static int Cap(MagicItem magic)
        {
            return LootRoller.GetMaxSocketCountForRarity(magic.Rarity);
        }

        // Why the item cannot be given up, or null if it can.
        static string CannotGive(ItemDrop.ItemData give)
        {
            if (give.m_equipped) return "it is worn: take it off first";

            var magic = Magic(give);
            if (magic != null && magic.Sockets != null && magic.Sockets.Count > 0)
                return "it has shards in it: take them out first";

            return null;
        }

        // The carried magic items that take sockets and can be kept (room for a socket and a twin to give up),
        // or that are a twin of the one kept.
        static List<ItemDrop.ItemData> Candidates(Player player)
        {
            var all = player.GetInventory().GetAllItems()
                .Where(i => Magic(i) != null && i.IsSocketable())
                .ToList();

            return all
                .Where(i =>
                {
                    var magic = Magic(i);
                    // An item is listed either as one that can be kept (below its cap, with a twin
                    // carried) or as a twin of the current keep. A twin is listed even when it is
                    // at its cap.
                    return (magic.SocketCount < Cap(magic) && all.Any(o => Twins(i, o)))
                        || (_keep != null && Twins(_keep, i));
                })
                .OrderByDescending(i => Magic(i).Rarity)
                .ThenBy(i => Localization.instance.Localize(i.m_shared.m_name))
                .ThenByDescending(i => Magic(i).SocketCount)
                .ToList();
        }

        // What the combine costs: coins, essence and reagent for each socket the kept item has afterwards, and
        // runestones once, the materials of the item's rarity.
        static List<Cost> Costs(ItemDrop.ItemData keep)
        {
            var magic = Magic(keep);
            // The factor is the socket count after the combine. With 2 sockets now and 1000 coins
            // per socket, the factor is 3 and the cost is 3000 coins. Essence at 10 per socket
            // comes to 30. Runestones are not multiplied.
            int factor = magic.SocketCount + 1;
            string rarity = magic.Rarity.ToString();

            var list = new List<Cost>();
            Add(list, "Coins", _coins.Value * factor);
            Add(list, "Essence" + rarity, _essence.Value * factor);
            Add(list, "Reagent" + rarity, _reagent.Value * factor);
            Add(list, "Runestone" + rarity, _runestones.Value);

            return list;
        }

        static void Add(List<Cost> list, string prefab, int amount)
        {
            // A cost set to 0 or below adds no line, so it is neither shown nor paid.
            if (amount <= 0) return;

            var item = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()
                : null;
            // A material left out this way is not charged, and the combine can go ahead without
            // it.
            if (item == null) return; // a material that does not exist is left out

            string token = item.m_itemData.m_shared.m_name;
            list.Add(new Cost
            {
                Token = token,
                Name = Localization.instance.Localize(token),
                Icon = item.m_itemData.GetIcon(),
                Need = amount,
                Have = InventoryManagement.Instance.CountItem(token)
            });
        }

        // The page is built anew whenever it is shown and after every click.
        static void Draw()
        {
            if (_page == null) return;

            // Destroy takes effect at the end of the frame, so the old children are still there
            // while the new ones are added.
            for (int i = _page.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_page.transform.GetChild(i).gameObject);

            var player = Player.m_localPlayer;
            // With no local player the page is left empty.
            if (player == null) return;

            Windows.UseGameFont();

            var page = (RectTransform)_page.transform;
            var size = page.rect.size;
            float width = size.x;
            float height = size.y;

            // A dark shade behind the page, so that its text reads on any background.
            var shade = Windows.Rect("Shade", page);
            Windows.Stretch(shade);
            shade.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.55f);

            Windows.Place(Windows.Text(page, "Combine", 28f, Windows.Gold,
                    TextAlignmentOptions.Left).rectTransform,
                20, 12, width - 40, 36);

            var intro = Windows.Text(page,
                "Two of the same item and rarity, both carried: the one you give up is used and the one you " +
                "keep gets one more shard socket, up to the most its rarity can have. The one given up needs " +
                "at least as many sockets as the one kept.",
                17f, Windows.Body, TextAlignmentOptions.TopLeft);
            intro.textWrappingMode = TextWrappingModes.Normal;
            intro.overflowMode = TextOverflowModes.Overflow;
            Windows.Place(intro.rectTransform, 20, 50, width - 40, 48);

            float half = Mathf.Floor(width * 0.5f) - 28;
            float listY = 108;

            var candidates = Candidates(player);

            // A pick that no longer qualifies is dropped.
            if (_keep != null
                && (!candidates.Contains(_keep) || Magic(_keep).SocketCount >= Cap(Magic(_keep))))
            {
                _give = null;
                _keep = null;
            }
            // Candidates depends on _keep, because a twin of the kept item is listed even when it
            // could not be kept itself. The list is therefore built again after the pick above may
            // have cleared _keep.
            candidates = Candidates(player);
            // With no item kept, Twins is false, so any give-up pick is cleared too.
            if (_give != null && (!candidates.Contains(_give) || !Twins(_keep, _give)))
                _give = null;

            // With exactly one twin that can be given up, it is picked at once.
            if (_keep != null && _give == null)
            {
                // Only a twin that is not worn and holds no shards is picked at once. Two or more
                // such twins leave the choice to the player.
                var twins = candidates.Where(i => Twins(_keep, i) && CannotGive(i) == null).ToList();
                if (twins.Count == 1) _give = twins[0];
            }

            if (candidates.Count == 0)
            {
                var empty = Windows.Text(page,
                    "Nothing to combine: carry two of the same magic item and rarity (the one to give up " +
                    "with at least as many sockets).",
                    18f, Windows.Dim, TextAlignmentOptions.TopLeft);
                empty.textWrappingMode = TextWrappingModes.Normal;
                Windows.Place(empty.rectTransform, 20, listY, width - 40, 60);

                return;
            }

            Windows.Place(Windows.Text(page, _keep == null ? "Click the one to keep" : "Click the one to give up",
                    19f, Windows.Gold, TextAlignmentOptions.Left).rectTransform,
                20, listY, half, 28);

            // The list holds as many rows as the page has room for, with a count of the rest.
            int shown = Mathf.Max(1, Mathf.FloorToInt((height - listY - 40 - 16) / RowHeight));
            float y = listY + 34;

            for (int i = 0; i < candidates.Count && i < shown; i++)
            {
                Row(page, candidates[i], 20, y, half, i);
                y += RowHeight;
            }

            if (candidates.Count > shown)
                Windows.Place(Windows.Text(page,
                        string.Format("and {0} more (put some away)", candidates.Count - shown),
                        16f, Windows.Dim, TextAlignmentOptions.Left).rectTransform,
                    20, y + 4, half, 24);

            Details(page, width * 0.5f + 8, listY, width * 0.5f - 28, height);
        }

        // One row: the item's icon, its name, and its rarity, sockets, shards and whether it is worn; a click
        // picks it.
        static void Row(RectTransform page, ItemDrop.ItemData item, float x, float y, float width, int index)
        {
            var magic = Magic(item);

            var row = Windows.Rect("Row", page);
            Windows.Place(row, x, y, width, 50);

            bool keep = item == _keep;
            bool give = item == _give;

            var shade = row.gameObject.AddComponent<Image>();
            var normal = keep ? new Color(1, 0.72f, 0.36f, 0.28f)
                : give ? new Color(1, 0.3f, 0.25f, 0.28f)
                : new Color(0, 0, 0, 0.22f);
            shade.color = normal;

            Windows.Picture(row, item.GetIcon(), 6, 3, 44, 44);

            Windows.Place(Windows.Text(row, Name(item), 18f, Windows.Body,
                    TextAlignmentOptions.Left).rectTransform,
                58, 4, width - 64, 24);

            int cap = Cap(magic);
            string words = string.Format("{0}, sockets {1} of {2}", magic.Rarity, magic.SocketCount, cap)
                + (item.m_equipped ? ", worn" : "")
                + (magic.Sockets != null && magic.Sockets.Count > 0
                    ? string.Format(", {0} shard{1} in it", magic.Sockets.Count,
                        magic.Sockets.Count == 1 ? "" : "s")
                    : "")
                + (keep ? "   KEEP" : give ? "   GIVE UP" : "");
            Windows.Place(Windows.Text(row, words, 15f, keep ? Windows.Gold : give ? Red : Windows.Dim,
                    TextAlignmentOptions.Left).rectTransform,
                58, 27, width - 64, 20);

            var button = row.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = shade;
            button.onClick.AddListener(() => Click(item));

            var hover = row.gameObject.AddComponent<RowHover>();
            hover.Image = shade;
            hover.Normal = normal;
            // A row picked to keep or give up does not change colour on hover.
            hover.Over = (keep || give) ? normal : new Color(1, 0.72f, 0.36f, 0.14f);

            Tooltip(row.gameObject, item);
        }

        // The game's own item tooltip on a row, taken from the inventory grid's element.
        static GameObject _tooltipPrefab;

        static void Tooltip(GameObject target, ItemDrop.ItemData item)
        {
            // The tooltip prefab is found once and cached. If it is not found, the row gets no
            // tooltip and the next row looks again.
            if (_tooltipPrefab == null)
                _tooltipPrefab = InventoryGui.instance?.m_playerGrid?.m_elementPrefab
                    ?.GetComponent<UITooltip>()?.m_tooltipPrefab;

            if (_tooltipPrefab == null) return;

            var tooltip = target.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = _tooltipPrefab;
            tooltip.Set(Name(item), item.GetTooltip(-1), null, default);
        }

        // The keep, then its twin: clicking a picked row again unpicks it.
        static void Click(ItemDrop.ItemData item)
        {
            // Any click clears the Combine button's "Sure?" step, so the confirmation has to be
            // given again.
            _sure = false;

            if (item == _keep)
            {
                _give = null;
                _keep = null;
            }
            else if (item == _give) _give = null;
            else if (_keep != null && Twins(_keep, item))
                _give = item;
            else if (Magic(item).SocketCount < Cap(Magic(item)))
            {
                _keep = item;
                _give = null;
            }

            Draw();
        }

        // What is going to happen: the kept item (name, sockets before and after, and what its rarity can
        // have), the twin being given up, the materials (have / need), then the combine button, which only
        // acts when nothing is short.
        static void Details(RectTransform page, float x, float top, float width, float height)
        {
            float y = top;

            if (_keep == null)
            {
                var t = Windows.Text(page,
                    "The one you keep keeps its enchantments and shards. The one you give up must have no " +
                    "shards in it and must not be worn.",
                    17f, Windows.Dim, TextAlignmentOptions.TopLeft);
                t.textWrappingMode = TextWrappingModes.Normal;
                Windows.Place(t.rectTransform, x, y, width, 80);

                return;
            }

            var magic = Magic(_keep);
            int cap = Cap(magic);

            Windows.Place(Windows.Text(page, "Keep", 19f, Windows.Gold,
                TextAlignmentOptions.Left).rectTransform, x, y, width, 26);
            Windows.Place(Windows.Text(page, Name(_keep), 18f, Windows.Body,
                TextAlignmentOptions.Left).rectTransform, x, y + 26, width, 24);
            bool full = magic.SocketCount >= cap;
            Windows.Place(Windows.Text(page,
                    full
                        ? string.Format("Sockets {0}: the most for {1}", magic.SocketCount, magic.Rarity)
                        : string.Format("Sockets {0}  ->  {1}   (most for {2}: {3})",
                            magic.SocketCount, magic.SocketCount + 1, magic.Rarity, cap),
                    16f, full ? Red : Green, TextAlignmentOptions.Left).rectTransform,
                x, y + 50, width, 22);

            y += 84;

            Windows.Place(Windows.Text(page, "Give up", 19f, Windows.Gold,
                TextAlignmentOptions.Left).rectTransform, x, y, width, 26);

            var block = _give != null ? CannotGive(_give) : null;
            Windows.Place(Windows.Text(page, _give == null
                        ? "Click the one to give up (left): the same item, as many sockets or more"
                        : Name(_give) + (block != null ? ": " + block : ""),
                    _give == null ? 16f : 18f,
                    _give == null ? Windows.Dim : block != null ? Red : Windows.Body,
                    TextAlignmentOptions.Left).rectTransform,
                x, y + 26, width, 24);

            y += 62;

            // A kept item already at its cap gets no cost and no Combine button.
            if (full) return;

            Windows.Place(Windows.Text(page, "Cost", 19f, Windows.Gold,
                TextAlignmentOptions.Left).rectTransform, x, y, width, 26);
            y += 30;

            var costs = Costs(_keep);
            var missing = new List<string>();

            foreach (var cost in costs)
            {
                bool have = cost.Have >= cost.Need;
                if (!have) missing.Add(cost.Name);

                if (cost.Icon != null)
                    Windows.Picture(page, cost.Icon, x, y, 30, 30);

                Windows.Place(Windows.Text(page, cost.Name, 17f, Windows.Body,
                        TextAlignmentOptions.Left).rectTransform,
                    x + 38, y + 4, width - 160, 24);
                Windows.Place(Windows.Text(page, MaterialsCount(cost.Have) + " / " + MaterialsCount(cost.Need),
                        17f, have ? Green : Red, TextAlignmentOptions.Right).rectTransform,
                    x + width - 130, y + 4, 130, 24);

                y += 34;
            }

            if (costs.Count == 0)
            {
                Windows.Place(Windows.Text(page, "free (every cost set to 0)", 16f, Windows.Dim,
                    TextAlignmentOptions.Left).rectTransform, x, y, width, 24);
                y += 30;
            }

            // Ready needs every cost met, a twin picked, and that twin free to be given up.
            bool ready = missing.Count == 0 && _give != null && block == null;

            // The button is held up from the page's bottom by 56 units, or by 84 while the warning
            // under it is shown.
            float buttonY = Mathf.Min(y + 12, height - (_sure ? 84f : 56f));

            var button = Windows.Button(page, _sure ? "Sure?" : "Combine", x, buttonY, 180, 42, () =>
            {
                if (!_sure)
                {
                    _sure = true; // a destructive paying action asks once
                    Draw();
                    return;
                }

                _sure = false;
                Combine();
            });
            button.interactable = ready;

            // A button that cannot act has its labels dimmed.
            if (!ready)
                foreach (var t in button.GetComponentsInChildren<TMP_Text>(true))
                    t.color = Windows.Dim;

            if (_sure)
            {
                var warn = Windows.Text(page, "Click again to combine: " + (_give != null ? Name(_give) : "the one given up") + " is used up.", 16f, Red, TextAlignmentOptions.TopLeft);
                warn.textWrappingMode = TextWrappingModes.Normal;
                Windows.Place(warn.rectTransform, x, buttonY + 48, width, 40);
            }
        }

        static string MaterialsCount(int n)
        {
            // Invariant culture, so 3000 always shows as 3,000.
            return n.ToString("N0", CultureInfo.InvariantCulture);
        }

        // The combine: everything checked again, the costs paid, the twin removed from the inventory and the
        // kept item given one more socket, saved through Epic Loot's change action where there is one; then a
        // message and the table's sound.
        static void Combine()
        {
            var player = Player.m_localPlayer;
            if (player == null || _keep == null || _give == null) return;

            var inventory = player.GetInventory();
            var magic = Magic(_keep);
            // Everything is checked again, because the inventory may have changed since the page
            // was drawn.
            if (!inventory.ContainsItem(_keep) || !inventory.ContainsItem(_give) || !Twins(_keep, _give)
                || CannotGive(_give) != null || magic == null || magic.SocketCount >= Cap(magic))
            {
                Draw();
                return;
            }

            // Costs are counted again here, not taken from the page.
            var costs = Costs(_keep);
            if (costs.Any(c => c.Have < c.Need))
            {
                Draw();
                return;
            }

            // The shard window is closed if it shows either item.
            if (ShardUI.IsOpenFor(_keep) || ShardUI.IsOpenFor(_give)) ShardUI.Close();

            // The costs are paid before the twin is removed and the socket is added.
            foreach (var cost in costs)
                InventoryManagement.Instance.RemoveItem(cost.Token, cost.Need);

            string keptName = Localization.instance.Localize(_keep.m_shared.m_name);
            inventory.RemoveItem(_give);

            // The count is changed on the MagicItem before it is saved to the kept item.
            magic.SocketCount++;
            var kept = _keep;

            Action change = () => kept.SaveMagicItem(magic);
            if (WithChangeReason != null) WithChangeReason.Invoke(null, new object[] { "AddSocket", change });
            else change();

            _log.LogInfo(string.Format("Combined two {0} ({1}, gave up one with {2}): it has {3} sockets now; " +
                "paid ", keptName, magic.Rarity, Magic(_give)?.SocketCount ?? 0, magic.SocketCount)
                + string.Join(", ", costs.Select(c => c.Need + " " + c.Token)));

            player.Message(MessageHud.MessageType.Center,
                string.Format("{0}: {1} shard sockets", keptName, magic.SocketCount));

            var table = EnchantingTableUI.instance;
            if (table != null && table.Audio != null && table.EnchantBonusSFX != null)
                table.Audio.PlayOneShot(table.EnchantBonusSFX);

            // _keep stays picked, so another combine can follow. Draw drops it once it reaches its
            // cap.
            _give = null;

            Draw();
        }

        // Highlights its own row while the cursor is on it (and drops the highlight when it leaves; a row
        // picked to keep or give up keeps its mark).
        sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Image Image;
            public Color Normal, Over;

            public void OnPointerEnter(PointerEventData data) { if (Image != null) Image.color = Over; }
            public void OnPointerExit(PointerEventData data) { if (Image != null) Image.color = Normal; }
        }
    }
}
