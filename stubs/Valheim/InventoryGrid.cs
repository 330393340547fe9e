// Stand-in for the game (Valheim): InventoryGrid — one grid of item slots showing an inventory; clicks go to its handlers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;
    private ItemDrop.ItemData m_dragItem;
    private readonly List<Slot> m_slots = new List<Slot>();

    public Inventory GetInventory() => m_inventory;

    // One slot a cell, named "<grid> x,y"; its text is the item there and its amount.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        m_dragItem = dragItem;
        if (m_slots.Count != inventory.GetWidth() * inventory.GetHeight())
        {
            // A cloned grid brings the slots of the grid it was cloned from: they go.
            foreach (Slot old in GetComponentsInChildren<Slot>(true)) DestroyImmediate(old.gameObject);
            m_slots.Clear();
            for (int y = 0; y < inventory.GetHeight(); y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    var go = new GameObject(name + " " + x + "," + y, typeof(RectTransform));
                    go.transform.SetParent(transform, false);
                    go.AddComponent<Text>();
                    Slot slot = go.AddComponent<Slot>();
                    slot.m_grid = this;
                    slot.m_pos = new Vector2i(x, y);
                    m_slots.Add(slot);
                }
        }
        foreach (Slot slot in m_slots)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(slot.m_pos.x, slot.m_pos.y);
            slot.GetComponent<Text>().text = item == null ? "" : Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack;
        }
    }

    // A left click selects the slot, a right click goes to m_onRightClick; pointing at it lets a right click reach it.
    private class Slot : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler
    {
        public InventoryGrid m_grid;
        public Vector2i m_pos;

        public void OnPointerEnter(PointerEventData eventData) { }

        public void OnPointerClick(PointerEventData eventData)
        {
            ItemDrop.ItemData item = m_grid.m_inventory?.GetItemAt(m_pos.x, m_pos.y);
            if (eventData.button == PointerEventData.InputButton.Right) m_grid.m_onRightClick?.Invoke(m_grid, item, m_pos);
            else if (eventData.button == PointerEventData.InputButton.Left) m_grid.m_onSelected?.Invoke(m_grid, item, m_pos);
        }
    }
}
