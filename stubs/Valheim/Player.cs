// Stand-in for the game's Character, Humanoid, Player and Skills: creatures, their level and
// health, a humanoid's inventory and worn gear, the players and their eitr, written for this
// project from the bundle's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives creatures a level of at least 1 and a health value, gives humanoids an 8 by 4 inventory
/// and one field per worn slot, and keeps a static list of live players with IDs counted up from 1
/// in the order they wake.
/// </summary>
public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public float m_health = 10f;
    protected int m_level = 1;

    protected virtual void Awake()
    {
    }

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
    }

    public bool IsBoss() => m_boss;

    public virtual bool IsDead() => m_health <= 0f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem || item == m_chestItem
            || item == m_legItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);
    }

    // Wears the item in the slot its type goes to, taking off what was there.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        ref ItemDrop.ItemData slot = ref Slot(item.m_shared.m_itemType);
        if (slot != null) slot.m_equipped = false;
        slot = item;
        if (m_noSlot != null)
        {
            // not a type that is worn
            m_noSlot = null;
            return false;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        ref ItemDrop.ItemData slot = ref Slot(item.m_shared.m_itemType);
        if (slot != item) return;
        slot = null;
        item.m_equipped = false;
    }

    private ItemDrop.ItemData m_noSlot;

    // The slot an item type is worn in; types that are not worn get an empty stand-in slot.
    private ref ItemDrop.ItemData Slot(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                return ref m_rightItem;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return ref m_leftItem;
            case ItemDrop.ItemData.ItemType.Helmet:
                return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Chest:
                return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs:
                return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Shoulder:
                return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility:
                return ref m_utilityItem;
            case ItemDrop.ItemData.ItemType.Trinket:
                return ref m_trinketItem;
            default:
                m_noSlot = null;
                return ref m_noSlot;
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    private static long s_nextID = 1;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_eitr;
    public float m_maxEitr;
    public bool m_teleporting;
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = s_nextID++;
        s_players.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public long GetPlayerID() => m_playerID;

    public bool IsTeleporting() => m_teleporting;

    public float GetMaxEitr() => m_maxEitr;

    public bool HaveEitr(float amount = 0f)
    {
        return m_eitr >= amount;
    }

    public void UseEitr(float v)
    {
        m_eitr = Mathf.Max(0f, m_eitr - v);
    }

    // The local player's messages go to the message display.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Skills : MonoBehaviour
{
    /// <summary>
    /// These entries are numbered in order, so Jump is 15 and Ride is 20, whereas the game's enum
    /// sets Jump and the entries after it to higher fixed numbers from 100 and has an All entry.
    /// </summary>
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic,
        BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Ride
    }
}
