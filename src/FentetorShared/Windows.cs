using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FentetorShared
{
    /// <summary>
    /// The modules' own window kit: one window open at a time, on a canvas of its own, closed by
    /// Esc; and the small builders (rects, texts, pictures, buttons, a search box) the modules draw
    /// with. Positions are x, y from the parent's top-left corner, y going down.
    /// </summary>
    public static class Windows
    {
        public static readonly Color Body = new Color(0.92f, 0.88f, 0.8f);
        public static readonly Color Dim = new Color(0.604f, 0.58f, 0.549f);
        public static readonly Color Gold = new Color(1f, 0.72f, 0.36f);
        public static readonly Color RowEven = new Color(1f, 1f, 1f, 0.05f);
        public static readonly Color RowOdd = new Color(0f, 0f, 0f, 0.16f);

        private const float Margin = 24f;

        /// <summary>One open window: its panel, and the scrolling list under the header.</summary>
        public sealed class Window
        {
            public GameObject Root = null!;
            public RectTransform Panel = null!;
            /// <summary>The scrolled list; rows go here, placed from its top.</summary>
            public RectTransform Content = null!;
            /// <summary>The visible part of the list.</summary>
            public RectTransform View = null!;
            /// <summary>Width of the list, for rows that fill it.</summary>
            public float RowWidth;
            public TMP_InputField? Search;
            public Action? OnClose;
        }

        private static readonly HashSet<GameObject> Owners = new HashSet<GameObject>();
        private static GameObject? _canvas;
        private static Window? _current;
        private static TMP_FontAsset? _font;
        private static int _closedFrame = -1;

        /// <summary>The open window, null if none is open (or it was destroyed under us).</summary>
        public static Window? Current => _current != null && _current.Root != null ? _current : null;

        public static bool IsOpen => Current != null;

        #region Owners

        /// <summary>An object that uses the kit; windows open only while at least one does.</summary>
        public static void Use(GameObject owner)
        {
            if (owner != null) Owners.Add(owner);
        }

        /// <summary>Lets go of an owner; the last one closes the window and removes the canvas.</summary>
        public static void Release(GameObject owner)
        {
            Owners.Remove(owner);
            Owners.RemoveWhere(o => o == null);
            if (Owners.Count > 0) return;

            Close();
            if (_canvas != null) UnityEngine.Object.Destroy(_canvas);
            _canvas = null;
        }
        #endregion

        #region The window

        /// <summary>
        /// Closes any open window and opens a new one: title, summary and hint over a list that
        /// starts listTop down the panel. Null while no owner uses the kit.
        /// </summary>
        public static Window? Open(string title, string summary, float width, float height, string hint,
                                   float hintY, Action? onClose = null, float listTop = 108f)
        {
            Close();
            Owners.RemoveWhere(o => o == null);
            if (Owners.Count == 0) return null;

            if (_font == null) UseGameFont();
            var canvas = OwnCanvas();

            var root = Rect("FentetorWindow", canvas.transform);
            Stretch(root);

            var panel = Rect("Panel", root);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            panel.sizeDelta = new Vector2(width, height);
            panel.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.09f, 0.08f, 0.96f);

            float inner = width - 2f * Margin;
            Place(Text(panel, title, 30f, Gold, TextAlignmentOptions.Left).rectTransform, Margin, 12f, inner - 50f, 36f);
            Place(Text(panel, summary, 19f, Body, TextAlignmentOptions.Left).rectTransform, Margin, 48f, inner, 26f);
            Place(Text(panel, hint, 17f, Dim, TextAlignmentOptions.Left).rectTransform, Margin, hintY, inner, 24f);
            Button(panel, "X", width - Margin - 40f, 12f, 40f, 36f, Close);

            // the list: a masked view that scrolls its content up and down
            var view = Rect("View", panel);
            Place(view, Margin, listTop, inner, Mathf.Max(0f, height - listTop - Margin));
            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);   // catches the wheel
            view.gameObject.AddComponent<RectMask2D>();

            var content = Rect("Content", view);
            Place(content, 0f, 0f, inner, 0f);

            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            _current = new Window
            {
                Root = root.gameObject, Panel = panel, Content = content, View = view,
                RowWidth = inner, OnClose = onClose,
            };
            return _current;
        }

        /// <summary>Closes the open window, if any, and calls its on-close callback.</summary>
        public static void Close()
        {
            var window = _current;
            _current = null;
            if (window == null) return;

            // the Esc that closed it must not open the game's menu as well, this frame
            _closedFrame = Time.frameCount;
            if (window.Root != null)
            {
                window.Root.SetActive(false);
                UnityEngine.Object.Destroy(window.Root);
            }
            window.OnClose?.Invoke();
        }

        /// <summary>The list is filled: its height is set for scrolling, and it goes back to the top.</summary>
        public static void Done(Window window, float height)
        {
            if (window?.Content == null) return;
            window.Content.sizeDelta = new Vector2(window.Content.sizeDelta.x, Mathf.Max(0f, height));
            window.Content.anchoredPosition = Vector2.zero;
        }

        /// <summary>The kit's own overlay canvas, made once while it has owners; it also reads Esc.</summary>
        private static GameObject OwnCanvas()
        {
            if (_canvas != null) return _canvas;

            _canvas = new GameObject("FentetorWindows", typeof(RectTransform));
            var canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            var scaler = _canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            _canvas.AddComponent<GraphicRaycaster>();
            _canvas.AddComponent<EscapeKey>();
            return _canvas;
        }

        /// <summary>Esc closes the open window.</summary>
        private sealed class EscapeKey : MonoBehaviour
        {
            private void Update()
            {
                if (IsOpen && UnityInput.Current.GetKeyDown(KeyCode.Escape)) Close();
            }
        }
        #endregion

        #region The game

        /// <summary>
        /// Keeps the game's menu shut while a window is open and on the frame Esc closed one, so Esc
        /// closes the window instead of opening the menu. Applied once, whichever module asks first.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            var update = AccessTools.Method(typeof(Menu), "Update");
            var prefix = AccessTools.Method(typeof(Windows), nameof(MenuUpdate));
            if (update == null || prefix == null) return;

            var info = Harmony.GetPatchInfo(update);
            if (info != null && info.Prefixes.Any(p => p.PatchMethod == prefix)) return;
            harmony.Patch(update, prefix: new HarmonyMethod(prefix));
        }

        private static bool MenuUpdate() => !IsOpen && Time.frameCount != _closedFrame;

        /// <summary>Takes the font most of the game's loaded texts use; tried again while none is loaded.</summary>
        public static void UseGameFont()
        {
            var font = UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .Where(t => t != null && t.font != null && (_canvas == null || !t.transform.IsChildOf(_canvas.transform)))
                .GroupBy(t => t.font)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault();
            if (font != null) _font = font;
        }
        #endregion

        #region Builders

        /// <summary>An empty rect under the parent.</summary>
        public static RectTransform Rect(string name, Transform parent)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>Fills the parent.</summary>
        public static RectTransform Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        /// <summary>Puts the rect at x, y from the parent's top-left corner, w by h.</summary>
        public static RectTransform Place(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        /// <summary>One line of text (rich text allowed), not wrapped, not a click target.</summary>
        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
                                           TextAlignmentOptions alignment)
        {
            var label = Rect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (_font != null) label.font = _font;
            label.text = text ?? string.Empty;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.richText = true;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            return label;
        }

        /// <summary>An icon kept in proportion; a null sprite leaves the slot for the caller to tint.</summary>
        public static Image Picture(Transform parent, Sprite? sprite, float x, float y, float w, float h)
        {
            var rect = Place(Rect("Picture", parent), x, y, w, h);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>A labelled button that calls onClick.</summary>
        public static Button Button(Transform parent, string label, float x, float y, float w, float h, Action onClick)
        {
            var rect = Place(Rect("Button", parent), x, y, w, h);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(0.3f, 0.24f, 0.16f, 0.95f);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => onClick());

            Stretch(Text(rect, label, 20f, Body, TextAlignmentOptions.Center).rectTransform);
            return button;
        }

        /// <summary>A one-line input field showing the placeholder while empty.</summary>
        public static TMP_InputField SearchBox(Transform parent, float x, float y, float w, float h, string placeholder)
        {
            var rect = Place(Rect("Search", parent), x, y, w, h);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.45f);

            var area = Stretch(Rect("Text Area", rect));
            area.offsetMin = new Vector2(10f, 2f);
            area.offsetMax = new Vector2(-10f, -2f);
            area.gameObject.AddComponent<RectMask2D>();

            var hint = Text(area, placeholder, 18f, Dim, TextAlignmentOptions.Left);
            Stretch(hint.rectTransform);
            var text = Text(area, string.Empty, 18f, Body, TextAlignmentOptions.Left);
            Stretch(text.rectTransform);

            var field = rect.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = image;
            field.textViewport = area;
            field.textComponent = text;
            field.placeholder = hint;
            return field;
        }
        #endregion
    }
}
