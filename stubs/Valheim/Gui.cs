// Stand-in for the game's interface: the inventory window and its grids, tabs, tooltips, bars, the
// panels that can be open (menu, map, trader, build menu, chat, console, text input), the message
// display and the pointer, written for this project from the bundle's callers. Plain state, no
// drawing.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }

    // The window's frame update: while shown, the player grid holds the local player's inventory.
    private void Update()
    {
        if (m_visible && m_playerGrid != null && Player.m_localPlayer != null) m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public UIGroupHandler m_uiGroup;
    public Inventory m_inventory;
    public float m_elementSpace = 70f;
    public Vector2i m_selected;

    // The item under a screen position: cells of m_elementSpace from the grid's top left corner.
    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
    {
        if (m_inventory == null || m_elementSpace <= 0f) return null;
        Vector3 origin = transform.position;
        int x = Mathf.FloorToInt((cursorPosition.x - origin.x) / m_elementSpace);
        int y = Mathf.FloorToInt((origin.y - cursorPosition.y) / m_elementSpace);
        return m_inventory.GetItemAt(x, y);
    }

    public ItemDrop.ItemData GetGamepadSelectedItem()
    {
        return m_inventory != null ? m_inventory.GetItemAt(m_selected.x, m_selected.y) : null;
    }
}

public class UIGroupHandler : MonoBehaviour
{
    public bool IsActive { get; set; }
}

public class UIGamePad : MonoBehaviour
{
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }
}

public class TabHandler : MonoBehaviour
{
    [System.Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEvent m_onClick;
    }

    public List<Tab> m_tabs = new List<Tab>();
    private int m_selected;

    public int GetActiveTab() => m_selected;

    // Shows the tab's page and hides the others; the shown tab's button is the one not pressable.
    public void SetActiveTab(int index, bool forceSelect = false, bool invokeOnClick = true)
    {
        if (index < 0 || index >= m_tabs.Count) return;
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
        {
            Tab tab = m_tabs[i];
            if (tab.m_page != null) tab.m_page.gameObject.SetActive(i == index);
            if (tab.m_button != null) tab.m_button.interactable = i != index;
        }
        if (invokeOnClick) m_tabs[index].m_onClick?.Invoke();
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class Shown
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
    }

    public static MessageHud instance;

    // What was shown, oldest first, the last 20.
    public readonly List<Shown> m_shown = new List<Shown>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_shown.Add(new Shown { m_type = type, m_text = Localization.instance.Localize(text), m_amount = amount });
        if (m_shown.Count > 20) m_shown.RemoveAt(0);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // Esc opens the menu, or shuts it when it is open.
    private void Update()
    {
        if (!UnityInput.Current.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) Hide();
        else Show();
    }

    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public bool m_inTextInput;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public static bool InTextInput() => IsOpen() && instance.m_inTextInput;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_pieceSelectionWindow;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeInHierarchy;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public GameObject m_chatWindow;
    public bool m_inputFocused;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() => m_chatWindow != null && m_chatWindow.activeInHierarchy && m_inputFocused;
}

// The game's console window. The game names it Console, in the global namespace, which would hide
// System.Console in every file that says `using System;` (the stubs, the host, the tests); so here
// the window is ConsoleWindow, and the one call the bundle makes, Console.IsVisible(), is a static
// extension of System.Console that asks it.
public class ConsoleWindow : MonoBehaviour
{
    public static ConsoleWindow instance;
    public GameObject m_chatWindow;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.activeInHierarchy;
}

public static class ConsoleExtensions
{
    extension(System.Console)
    {
        public static bool IsVisible() => ConsoleWindow.IsVisible();
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeInHierarchy;
}

public static class ZInput
{
    // Where the pointer is on the screen; the host or a test moves it.
    public static Vector3 pointerPosition { get; set; }
}
