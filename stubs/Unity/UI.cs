// Stand-in for the Unity engine's UnityEngine.UI, written for this project. UI is plain data, with no
// renderer and only the grid's layout pass: graphics hold their values; a Button's click calls onClick; a Toggle's
// isOn fires onValueChanged when it changes; a TMP_InputField's text fires onValueChanged.
// Scroll and the other layout components only hold their settings.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        string _text = "";

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public bool supportRichText { get; set; } = true;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        // Interactable, and no CanvasGroup above it (up to one that ignores its parents) turns interaction off.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.interactable) return false;
                    if (group.ignoreParentGroups) return true;
                }
            return true;
        }

        public virtual void Select()
        {
            var system = EventSystem.current;
            if (system != null) system.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A left click on an active, interactable button calls onClick.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool _isOn;

        /// <summary>
        /// This graphic is never shown or hidden when isOn changes here, while Unity fades it in
        /// and out with the toggle.
        /// </summary>
        public Graphic graphic;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public class InputField : Selectable
    {
        public bool isFocused { get; private set; }

        public void ActivateInputField()
        {
            isFocused = true;
            Select();
        }

        /// <summary>
        /// Deactivating only clears focus: this field keeps no text and has no onEndEdit, unlike
        /// Unity's InputField, which fires onEndEdit when editing ends.
        /// </summary>
        public void DeactivateInputField() => isFocused = false;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour { }

    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        // The layout pass (see Frames.Step): the active children that take part go into cells of
        // cellSize, left to right and then down from the top-left corner.
        internal void Arrange()
        {
            // Unity's grid also applies padding, a start corner, a start axis and child alignment;
            // none of these exist here, so the cells always start flush at the top-left and fill
            // each row before the next.
            var kids = new System.Collections.Generic.List<RectTransform>();
            foreach (Transform t in transform)
            {
                var element = t.GetComponent<LayoutElement>();
                if (t is RectTransform r && t.gameObject.activeSelf && (element == null || !element.ignoreLayout)) kids.Add(r);
            }
            if (kids.Count == 0) return;
            float width = ((RectTransform)transform).rect.width;
            int columns = constraint == Constraint.FixedColumnCount ? constraintCount
                : constraint == Constraint.FixedRowCount ? Mathf.CeilToInt(kids.Count / (float)Mathf.Max(1, constraintCount))
                : Mathf.FloorToInt((width + spacing.x) / (cellSize.x + spacing.x));
            columns = Mathf.Max(1, columns);
            for (int i = 0; i < kids.Count; i++)
            {
                var kid = kids[i];
                kid.anchorMin = kid.anchorMax = new Vector2(0f, 1f);
                kid.sizeDelta = cellSize;
                kid.anchoredPosition = new Vector2((i % columns) * (cellSize.x + spacing.x) + cellSize.x * kid.pivot.x,
                    -(i / columns) * (cellSize.y + spacing.y) - cellSize.y * (1f - kid.pivot.y));
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }
}
