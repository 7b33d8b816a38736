// Stand-in for the game's ItemDrop and ItemDrop.ItemData: an item in the world and the data of
// one stack, written for this project from the bundle's callers.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A copy of the item, amount in its stack, placed in the world from its drop prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        GameObject dropped = prefab != null
            ? Object.Instantiate(prefab, position, rotation)
            : new GameObject(item.m_shared.m_name);
        dropped.transform.position = position;
        ItemDrop drop = dropped.GetComponent<ItemDrop>();
        if (drop == null) drop = dropped.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = prefab;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo,
            Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility,
            Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // A copy with its own custom data; the shared data stays shared, as in the game.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, 0f, stackOverride, false);
        }

        // The item's description and its lines of numbers, with $tokens for the localization.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool lockedLevel)
        {
            StringBuilder text = new StringBuilder();
            text.Append(item.m_shared.m_description);
            text.Append("\n");
            if (item.m_shared.m_maxStackSize > 1)
            {
                int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
                text.AppendFormat("\n$item_onhand: <color=orange>{0}/{1}</color>", stack, item.m_shared.m_maxStackSize);
            }
            if (item.m_shared.m_maxQuality > 1 && !crafting)
            {
                text.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            }
            float eitr = item.m_shared.m_attack != null ? item.m_shared.m_attack.m_attackEitr : 0f;
            if (eitr > 0f)
            {
                text.AppendFormat("\n$item_eitruse: <color=orange>{0:0.#}</color>", eitr);
            }
            return text.ToString();
        }
    }
}

// Stand-in for the game's Attack: the part of an item's attack that its tooltip shows.
public class Attack
{
    public float m_attackEitr;
}

// Stand-in for the game's Vector2i: a grid position.
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";
}
