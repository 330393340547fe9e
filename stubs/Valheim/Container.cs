// Stand-in for the game (Valheim): Container — a chest: an inventory kept in its ZDO, opened with E, spilled when the piece is destroyed.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    private Inventory m_inventory;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview != null && m_nview.IsValid())
        {
            string data = m_nview.GetZDO().GetString("items", "");
            if (data != "") m_inventory.Load(new ZPackage(data));
        }
        m_inventory.m_onChanged = Save;
        WearNTear wnt = GetComponent<WearNTear>();
        if (wnt != null) wnt.m_onDestroyed += OnDestroyed;
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetBase64());
    }

    public Inventory GetInventory() => m_inventory;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// This stub uses fixed English text, whereas the game's hover text goes through its
    /// localization.
    /// </summary>
    public string GetHoverText() => m_name + "\n[E] Open";

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        m_inventory.RemoveAll();
    }
}
