// Stand-in for the game's Inventory: items in a grid of width x height, stacked up to their
// m_maxStackSize, written for this project from the bundle's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;

    // The live list, as in the game: removing while walking it needs a copy.
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;
    }

    // Room for the stack (or stack items of the kind): free space on stacks of the same kind
    // plus whole empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (other != item && SameKind(other, item)) room += Mathf.Max(0, max - other.m_stack);
            }
        }
        return room >= stack;
    }

    // Tops up stacks of the same kind first, then puts the rest in empty slots (the item itself
    // goes into the first of them). Nothing moves when there is not room for all of it.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || !CanAddItem(item)) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (left <= 0) break;
                if (!SameKind(other, item) || other.m_stack >= max) continue;
                int take = Mathf.Min(left, max - other.m_stack);
                other.m_stack += take;
                left -= take;
            }
        }
        while (left > max)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            part.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(part);
            left -= max;
        }
        if (left > 0)
        {
            item.m_stack = left;
            item.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    // Takes amount off the item's own stack, in place; an emptied stack leaves the inventory.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes amount of the named kind off its stacks, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> stacks = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in stacks)
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        }
        return count;
    }

    // Moves the whole item here from the other inventory, when there is room for it.
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || !fromInventory.ContainsItem(item)) return;
        fromInventory.RemoveItem(item);
        if (AddItem(item)) item.m_equipped = false;
        else fromInventory.m_inventory.Add(item);
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }
}
