// Stand-in for the game (Valheim): Trader — an NPC merchant (Haldor) whose stock opens in the store window.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();

    /// <summary>
    /// Any required key hides the item here; the game shows it once that key is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (item != null && item.m_prefab != null && string.IsNullOrEmpty(item.m_requiredGlobalKey)) list.Add(item);
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (StoreGui.instance == null) new GameObject("Store").AddComponent<StoreGui>();
        StoreGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => m_name + "\n[E] Trade";

    public string GetHoverName() => m_name;
}
