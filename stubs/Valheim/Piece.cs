// Stand-in for the game (Valheim): Piece — a buildable piece (name, category, cost, crafting station, creator).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    // Tabs 0..4 are the game's own build categories; values between Furniture and All are other mods' tabs.
    public enum PieceCategory { Misc = 0, Crafting = 1, Furniture = 4, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category = PieceCategory.Misc;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public ZNetView m_nview;
    private long m_creator;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", m_creator) : m_creator;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    // Refunds the recoverable part of the cost as item drops beside the piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        if (m_resources == null) return;
        foreach (Requirement req in m_resources)
            if (req != null && req.m_resItem != null && req.m_recover && req.m_amount > 0)
                ItemDrop.DropItem(req.m_resItem.m_itemData, req.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}
