// Stand-in for the game (Valheim): InventoryGui — the inventory window (Tab), with the open container beside it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_player = Panel("Player", transform);
        Panel("Bkg", m_player);
        m_playerGrid = Panel("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        m_container = Panel("Container", transform);
        m_containerGrid = Panel("ContainerGrid", m_container).gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_container.gameObject.SetActive(false);
    }

    private static RectTransform Panel(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.GetComponent<RectTransform>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void Update()
    {
        // The Tab key is read directly here, rather than through the game's rebindable inventory
        // input.
        if (Input.GetKeyDown(KeyCode.Tab)) { if (m_visible) Hide(); else Show(null); }
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        UpdateInventory(player);
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        if (container == null) return;
        Localization loc = Localization.instance;
        // Unlike the game, opening a container prints its contents to the console.
        System.Console.WriteLine("[Inventory] " + loc.Localize(container.m_name) + ":");
        foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
            System.Console.WriteLine("[Inventory]   " + loc.Localize(item.m_shared.m_name) + " x" + item.m_stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateInventory(Player player)
    {
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false)
    {
        var recipes = new List<Recipe>();
        if (ObjectDB.instance != null) recipes.AddRange(ObjectDB.instance.m_recipes);
        UpdateRecipeList(recipes);
    }

    /// <summary>
    /// Here the list is only filtered; no recipe entries are shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes) { recipes.RemoveAll(r => r == null || !r.m_enabled); }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    // A click picks the item up, or puts the held one down in the inventory of that grid.
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        // Only whole items move between different inventories here; the game also moves an item
        // within a grid to the clicked slot, swaps items and splits stacks.
        Inventory target = grid.GetInventory();
        if (m_dragItem == null) { if (item != null && target != null) SetupDragItem(item, target, item.m_stack); return; }
        if (target != null && target != m_dragInventory && m_dragInventory != null && m_dragInventory.RemoveItem(m_dragItem)) target.AddItem(m_dragItem);
        SetupDragItem(null, null, 0);
    }

    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(Player.m_localPlayer.GetInventory(), item, true);
    }
}
