// Stand-in for the game (Valheim): a grid inventory holding a real list of items — add, remove, count, save and load.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private string m_name;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is ignored here.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    private int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public void Changed() => m_onChanged?.Invoke();

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private Vector2i FindEmptySlot()
    {
        // The real width is read each time: a mod may widen or heighten the grid through m_height.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    private int FreeStackSpace(ItemDrop.ItemData item)
    {
        int space = GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (var i in m_inventory) if (Stacks(i, item)) space += Mathf.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => item != null && FreeStackSpace(item) >= (stack < 0 ? item.m_stack : stack);

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    // Fills matching stacks first, then empty slots; false (and nothing added) if it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var i in m_inventory)
        {
            if (left <= 0 || ReferenceEquals(i, item) || !Stacks(i, item)) continue;
            int put = Mathf.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            if (put > 0) { i.m_stack += put; left -= put; }
        }
        bool first = true;
        while (left > 0)
        {
            var part = first ? item : item.Clone();
            first = false;
            part.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = FindEmptySlot();
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        if (item.m_shared.m_useDurability) item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    /// <summary>
    /// crafterID, crafterName and pickedUp are ignored here, so the item keeps no crafter, unlike
    /// the game.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>
    /// worldLevelBased is ignored: any world level matches here.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int take = Mathf.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    /// <summary>
    /// matchWorldLevel is ignored here as well.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var i in m_inventory) if (i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (var i in m_inventory) if (i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability()) worn.Add(i);
    }

    /// <summary>
    /// The format here has no version number and no crafter or picked-up fields, so it does not
    /// match the game's inventory save layout; Load here reads the same fields in the same order.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_variant);
            pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    // Items whose prefab is unknown in this world are skipped, as the game does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            int worldLevel = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            int cc = pkg.ReadInt();
            for (int c = 0; c < cc; c++) custom[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }
}
