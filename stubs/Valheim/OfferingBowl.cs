// Stand-in for the game (Valheim): OfferingBowl — a boss altar: offering enough of its item summons the boss.
using System.Runtime.CompilerServices;
using UnityEngine;

public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Altar";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;

    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || item == null || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) return false;
        string name = item.m_shared.m_name;
        Inventory inv = user.GetInventory();
        if (inv.CountItems(name) < m_bossItems) { user.Message(MessageHud.MessageType.Center, "Not enough " + name); return false; }
        inv.RemoveItem(name, m_bossItems);
        user.Message(MessageHud.MessageType.Center, "The offering was accepted");
        // The game summons the boss after a delay; here it appears at once, five metres ahead.
        if (m_bossPrefab != null) Instantiate(m_bossPrefab, transform.position + transform.forward * 5f, Quaternion.identity);
        return true;
    }

    public string GetHoverText() => m_name + "\n[1-8] Offer";

    public string GetHoverName() => m_name;
}
