// Stand-in for TextMesh Pro (the TMPro namespace of the Unity engine's text package), written for this
// project: texts are plain data; sizes are measured plainly (a character is half the font size wide, a
// line 1.2 font sizes high, rich-text tags take no room, words wrap at the rect's width when wrapping).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string _text = "";
        TMP_FontAsset _font;
        Bounds _bounds;

        public virtual string text { get => _text; set => _text = value ?? ""; }

        // Setting the font takes its material too.
        public TMP_FontAsset font
        {
            get => _font;
            set
            {
                _font = value;
                if (value != null) fontSharedMaterial = value.material;
            }
        }

        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }

        bool Wraps => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
        Rect Box => rectTransform != null ? rectTransform.rect : default;

        // The text's box in the rect's space, placed by the alignment.
        public Bounds textBounds
        {
            get
            {
                ForceMeshUpdate();
                return _bounds;
            }
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both arguments are ignored and no mesh is built, only the bounds; overflowMode and
            // enableAutoSizing play no part, whereas TextMesh Pro's autosizing shrinks the font to
            // fit its rect.
            var r = Box;
            var size = text.Length == 0 ? Vector2.zero : GetPreferredValues(text, Wraps ? r.width : 0f, 0f);
            int a = (int)alignment;
            float x = (a & 4) != 0 ? r.xMax - size.x : (a & 2) != 0 ? r.center.x - size.x / 2f : r.xMin;
            float y = (a & 256) != 0 ? r.yMax - size.y : (a & 1024) != 0 ? r.yMin : r.center.y - size.y / 2f;
            _bounds = new Bounds(new Vector3(x + size.x / 2f, y + size.y / 2f, 0f), new Vector3(size.x, size.y, 0f));
        }

        // Width and height the text needs; a width above 0 wraps the words at it.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            float charWidth = fontSize * 0.5f, lineHeight = fontSize * 1.2f;
            int perLine = width > 0f ? Math.Max(1, (int)(width / charWidth)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (var row in plain.Split('\n'))
            {
                lines++;
                int length = 0;
                foreach (var word in row.Split(' '))
                {
                    int joined = length == 0 ? word.Length : length + 1 + word.Length;
                    if (joined > perLine && length > 0)
                    {
                        widest = Math.Max(widest, length);
                        lines++;
                        joined = word.Length;
                    }
                    for (length = joined; length > perLine; length -= perLine)
                    {
                        widest = perLine;
                        lines++;
                    }
                }
                widest = Math.Max(widest, length);
            }
            return new Vector2(widest * charWidth, lines * lineHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string _text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => _text;
            set
            {
                if (!Store(value)) return;
                onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string input) => Store(input);

        // Keeps the text (cut to the limit), shows it, and shows the placeholder only while it is empty.
        bool Store(string value)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (_text == value) return false;
            _text = value;
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            return true;
        }

        public void ActivateInputField()
        {
            // Focus takes effect at once here; TextMesh Pro's input field sets isFocused only on
            // its next update.
            isFocused = true;
            Select();
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }
    }
}
