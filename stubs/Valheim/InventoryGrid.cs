// Stand-in for the game (Valheim): InventoryGrid — one grid of item slots showing an inventory; clicks go to its handlers.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;
    private ItemDrop.ItemData m_dragItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        m_dragItem = dragItem;
    }
}
