// Stand-in for Valheim (assembly_valheim), written for JallaFen: Inventory (grid slots, stacks, moves, save and load). Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private const int CurrentVersion = 106;

    public Action m_onChanged;

    private string m_name = "";
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width = 4;
    private int m_height = 4;
    private float m_totalWeight;

    /// <summary>
    /// The bkg sprite is ignored in this stub, unlike Valheim, which keeps it as the inventory's
    /// background sprite.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName()
    {
        return m_name;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> equipped = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_equipped)
            {
                equipped.Add(item);
            }
        }
        return equipped;
    }

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
            {
                worn.Add(item);
            }
        }
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so items of every world level are counted, unlike
    /// Valheim, which can also filter the count by the items' world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public int GetEmptySlots()
    {
        return m_height * m_width - m_inventory.Count;
    }

    public bool HaveEmptySlot()
    {
        return m_inventory.Count < m_width * m_height;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        return FindFreeStackSpace(item.m_shared.m_name, item.m_quality) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    // Weapons, tools and shields go to the top rows first, everything else to the bottom rows, as in Valheim.
    private bool TopFirst(ItemDrop.ItemData item)
    {
        if (item.IsWeapon())
        {
            return true;
        }
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Shield ||
            type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Misc;
    }

    private Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    private ItemDrop.ItemData FindFreeStackItem(string name, int quality)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize)
            {
                return item;
            }
        }
        return null;
    }

    private int FindFreeStackSpace(string name, int quality)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize)
            {
                space += item.m_shared.m_maxStackSize - item.m_stack;
            }
        }
        return space;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
        return AddItem(item);
    }

    // A stackable item fills the free room of its stacks first; the rest goes to an empty slot as a copy.
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool added = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            int left = item.m_stack;
            while (left > 0)
            {
                ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality);
                if (stack == null)
                {
                    break;
                }
                int moved = Mathf.Min(stack.m_shared.m_maxStackSize - stack.m_stack, left);
                stack.m_stack += moved;
                left -= moved;
            }
            if (left > 0)
            {
                Vector2i slot = FindEmptySlot(TopFirst(item));
                if (slot.x >= 0)
                {
                    ItemDrop.ItemData copy = item.Clone();
                    copy.m_stack = left;
                    copy.m_gridPos = slot;
                    m_inventory.Add(copy);
                }
                else
                {
                    added = false;
                }
            }
        }
        else
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x >= 0)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
            }
            else
            {
                added = false;
            }
        }
        Changed();
        return added;
    }

    // Puts amount of the item at (x, y): onto a stack of the same item there, or as a new copy into the empty slot.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        bool all;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || (there.m_shared.m_maxQuality > 1 && there.m_quality != item.m_quality))
            {
                return false;
            }
            int room = there.m_shared.m_maxStackSize - there.m_stack;
            if (room <= 0)
            {
                return false;
            }
            int moved = Mathf.Min(room, amount);
            there.m_stack += moved;
            item.m_stack -= moved;
            all = moved == amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            item.m_stack -= amount;
            all = true;
        }
        Changed();
        return all;
    }

    // Makes a new item of the named prefab and adds it. position (when inside the grid) is the slot it goes to;
    // pickedUp marks it picked up; autoStack lets it fill existing stacks first; anySlot lets it go to the first
    // empty slot when position is outside the grid or taken (otherwise it is not added and null is returned).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false, bool autoStack = false, bool anySlot = true)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop source = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (source == null)
        {
            return null;
        }
        ItemDrop.ItemData item = source.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_equipped = false;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        bool inside = position.x >= 0 && position.y >= 0 && position.x < m_width && position.y < m_height;
        if (inside && GetItemAt(position.x, position.y) == null)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
            Changed();
            return item;
        }
        if (autoStack)
        {
            return AddItem(item) ? item : null;
        }
        if (anySlot)
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x >= 0)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
                Changed();
                return item;
            }
        }
        return null;
    }

    private void AddItem(string name, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop source = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (source == null)
        {
            return;
        }
        ItemDrop.ItemData item = source.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = customData;
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_gridPos = pos;
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null)
        {
            AddItem(item);
            return;
        }
        m_inventory.Add(item);
    }

    // Moves amount of item from fromInventory to (x, y). A whole stack moved into an empty slot arrives as a new
    // ItemData (AddItem makes a copy there and the emptied original is removed), as in Valheim.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        bool moved = AddItem(item, amount, x, y);
        if (item.m_stack == 0)
        {
            fromInventory.RemoveItem(item);
            return moved;
        }
        fromInventory.Changed();
        return moved;
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (CanAddItem(item))
        {
            AddItem(item);
            fromInventory.RemoveItem(item);
        }
        Changed();
        fromInventory.Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        amount = Mathf.Min(item.m_stack, amount);
        if (amount == item.m_stack)
        {
            return RemoveItem(item);
        }
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        Changed();
        return true;
    }

    /// <summary>
    /// worldLevelBased is ignored in this stub, so matching items of any world level are removed,
    /// unlike Valheim, which can use it to limit removal by world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
            {
                continue;
            }
            int taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item))
        {
            return;
        }
        if (item.m_stack > 1)
        {
            item.m_stack--;
        }
        else
        {
            m_inventory.Remove(item);
        }
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(CurrentVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> entry in item.m_customData)
            {
                pkg.Write(entry.Key);
                pkg.Write(entry.Value);
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version number is read and thrown away in this stub, so every item is read in the
        // current field layout, unlike Valheim, which checks the version to decide which fields an
        // older save contains.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            int entries = pkg.ReadInt();
            for (int j = 0; j < entries; j++)
            {
                string key = pkg.ReadString();
                customData[key] = pkg.ReadString();
            }
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            if (name != "")
            {
                AddItem(name, stack, durability, pos, equipped, quality, variant, crafterID, crafterName, customData, worldLevel, pickedUp);
            }
        }
        Changed();
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            m_totalWeight += item.GetWeight();
        }
    }

    // After any change: the total weight is recomputed (unless keepWeight) and m_onChanged is called (unless silent).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Changed(bool keepWeight = false, bool silent = false)
    {
        if (!keepWeight)
        {
            UpdateTotalWeight();
        }
        if (!silent && m_onChanged != null)
        {
            m_onChanged();
        }
    }
}
