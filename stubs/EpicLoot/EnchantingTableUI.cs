// Stand-in for the Epic Loot mod's enchanting window, written for this project from the bundle's
// callers: a plain hierarchy built on first show (a scrim, a framed window with a column of
// tabs on the left of the panels, one panel per feature), the table it was opened at, and its
// sounds.
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace EpicLoot_UnityLib
{
    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance;

        public GameObject Root;
        public GameObject Scrim;
        public GameObject TabScrim;
        public TabHandler TabHandler;
        public EnchantingTableUIPanelBase[] Panels;
        public AudioSource Audio;
        public AudioClip EnchantBonusSFX;
        public EnchantingTable SourceTable;
        private bool _setUp;

        private const float TabWidth = 100f, TabHeight = 70f, TabStep = 78f;

        public static void Show(EnchantingTable table)
        {
            if (instance == null) new GameObject("EnchantingTableUI", typeof(RectTransform)).AddComponent<EnchantingTableUI>();
            instance.SourceTable = table;
            InventoryManagement.ActiveStash = table != null ? table.Stash : null;
            bool first = !instance._setUp;
            if (first) instance.SetUp();
            instance.Root.SetActive(true);
            instance.TabHandler.SetActiveTab(first ? 0 : instance.TabHandler.GetActiveTab(), false, true);
        }

        public static void Hide()
        {
            if (instance != null && instance.Root != null) instance.Root.SetActive(false);
            InventoryManagement.ActiveStash = null;
        }

        private void Awake()
        {
            instance = this;
            Audio = gameObject.AddComponent<AudioSource>();
            // The bonus sound is also a single silent sample made here, so PlayEnchantBonusSFX is
            // near silent, where the mod plays a real clip.
            EnchantBonusSFX = AudioClip.Create("EnchantBonus", 1, 1, 44100, false);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void PlayEnchantBonusSFX()
        {
            if (Audio != null && EnchantBonusSFX != null) Audio.PlayOneShot(EnchantBonusSFX);
        }

        private void SetUp()
        {
            var screen = (RectTransform)transform;
            screen.sizeDelta = new Vector2(1920f, 1080f);
            Root = UIBuild.Rect("Root", screen, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
            Scrim = UIBuild.Picture("Scrim", Root.transform, "scrim").gameObject;
            UIBuild.Place(Scrim.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            var frame = UIBuild.Picture("Background", Root.transform, "woodpanel_frame").rectTransform;
            frame.sizeDelta = new Vector2(1100f, 760f);
            var tabBackground = UIBuild.Picture("TabBackground", frame, "tab_column").rectTransform;
            UIBuild.Place(tabBackground, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(10f, 20f), new Vector2(130f, -20f));

            var tabs = UIBuild.Rect("Tabs", frame, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(20f, -30f - TabStep * 8), new Vector2(20f + TabWidth, -30f));
            tabs.gameObject.AddComponent<VerticalLayoutGroup>().spacing = TabStep - TabHeight;
            TabHandler = tabs.gameObject.AddComponent<TabHandler>();
            TabScrim = UIBuild.Picture("TabScrim", frame, "scrim").gameObject;
            UIBuild.Place(TabScrim.transform, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(10f, 20f), new Vector2(130f, -20f));
            TabScrim.SetActive(false);

            var features = new[] { EnchantingFeature.Sacrifice, EnchantingFeature.ConvertMaterials, EnchantingFeature.Enchant, EnchantingFeature.Augment,
                EnchantingFeature.Disenchant, EnchantingFeature.Rune, EnchantingFeature.Storage, EnchantingFeature.Upgrade };
            Panels = new EnchantingTableUIPanelBase[features.Length];
            for (int i = 0; i < features.Length; i++)
            {
                var page = UIBuild.Rect(PageName(features[i]), frame, Vector2.zero, Vector2.one, new Vector2(140f, 20f), new Vector2(-20f, -20f));
                page.gameObject.SetActive(false);
                Panels[i] = features[i] == EnchantingFeature.Sacrifice ? page.gameObject.AddComponent<SacrificeUI>()
                    : features[i] == EnchantingFeature.Storage ? page.gameObject.AddComponent<StashUI>()
                    : page.gameObject.AddComponent<EnchantingTableUIPanelBase>();
                Panels[i].SetUp(this);

                var button = UIBuild.Button(features[i].ToString(), tabs, "$mod_epicloot_" + features[i].ToString().ToLowerInvariant(), "button_tab");
                UIBuild.Place(button.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -TabStep * i - TabHeight), new Vector2(TabWidth, -TabStep * i));
                var icon = UIBuild.Picture("Image", button.transform, "tabicon_" + features[i].ToString().ToLowerInvariant());
                UIBuild.Place(icon.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-20f, -10f), new Vector2(20f, 30f));
                UIBuild.Picture("Selected", button.transform, "tab_selected").gameObject.SetActive(false);
                int index = i;
                button.onClick.AddListener(() => TabHandler.SetActiveTab(index, false, true));
                TabHandler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = page, m_default = i == 0, m_onClick = new UnityEngine.Events.UnityEvent() });
            }
            _setUp = true;
        }

        private static string PageName(EnchantingFeature feature)
        {
            return (feature == EnchantingFeature.ConvertMaterials ? "Convert" : feature.ToString()) + "Content";
        }
    }

    // The plain pieces the window is built of.
    internal static class UIBuild
    {
        public static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            Place(rect, anchorMin, anchorMax, offsetMin, offsetMax);
            return rect;
        }

        public static void Place(Transform transform, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var rect = (RectTransform)transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
        }

        // A rect in the parent, by its top-left corner and size, y going down.
        public static RectTransform At(string name, Transform parent, float x, float y, float width, float height)
        {
            return Rect(name, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y - height), new Vector2(x + width, -y));
        }

        public static Image Picture(string name, Transform parent, string sprite)
        {
            var image = new GameObject(name, typeof(RectTransform)).AddComponent<Image>();
            image.transform.SetParent(parent, false);
            // Every image gets a blank 4x4 texture, with only the sprite's name set from the
            // argument, so none of the mod's art is drawn. The mod's window comes from a prefab in
            // its asset bundle instead.
            image.sprite = Sprite.Create(new Texture2D(4, 4), new UnityEngine.Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            image.sprite.name = sprite;
            return image;
        }

        public static TMP_Text Label(string name, Transform parent, string text)
        {
            var label = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(parent, false);
            Place(label.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            label.text = text;
            return label;
        }

        // A button with its label, and a hint with the gamepad key beside it.
        public static Button Button(string name, Transform parent, string text, string sprite = "button")
        {
            var image = Picture(name, parent, sprite);
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Label("Text", image.transform, text);
            var hint = Label("Hint", image.transform, "");
            hint.gameObject.AddComponent<GamepadGlyph>();
            return button;
        }

        public static Toggle Toggle(string name, Transform parent, string text)
        {
            var toggle = new GameObject(name, typeof(RectTransform)).AddComponent<Toggle>();
            toggle.transform.SetParent(parent, false);
            Label("Label", toggle.transform, text);
            return toggle;
        }
    }

    // The key a gamepad presses for a button, shown beside its label.
    public class GamepadGlyph : MonoBehaviour { }

    // Colours a button's text by its state.
    public class SelectableTextColor : MonoBehaviour { }

    // The "bonus!" note shown when the table's double output comes up, for two seconds.
    public class EnchantBonus : MonoBehaviour
    {
        private float _hideAt;

        public void Show()
        {
            _hideAt = Time.unscaledTime + 2f;
            gameObject.SetActive(true);
        }

        private void Update()
        {
            if (Time.unscaledTime >= _hideAt) gameObject.SetActive(false);
        }
    }
}
