// Stand-in for the game (Valheim): StoreGui — the trader's store window; opening it prints the stock.
using System.Runtime.CompilerServices;
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public Trader m_trader;
    private GameObject m_sellButton;

    // The window's Sell button sells the first item in the player's inventory that the trader pays for.
    private void Awake()
    {
        instance = this;
        m_sellButton = new GameObject("SellButton", typeof(RectTransform));
        m_sellButton.transform.SetParent(transform, false);
        m_sellButton.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() =>
            SellItem(Player.m_localPlayer?.GetInventory().GetAllItems().Find(i => i.m_shared.m_value > 0)));
        GameObject text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(m_sellButton.transform, false);
        text.AddComponent<UnityEngine.UI.Text>().text = "Sell";
        m_sellButton.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_trader != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        m_trader = trader;
        m_sellButton.SetActive(true);
        System.Console.WriteLine("[Store] " + trader.m_name);
        foreach (Trader.TradeItem item in trader.GetAvailableItems())
        {
            string name = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
            System.Console.WriteLine("[Store]   " + name + " x" + item.m_stack + " : " + item.m_price + " coins");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_trader = null; m_sellButton.SetActive(false); }

    // What the trader pays for an item: its value times its stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSellPrice(ItemDrop.ItemData item) => item.m_shared.m_value * item.m_stack;

    // Selling: the item leaves the player's inventory and its price is paid into it in coins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SellItem(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (m_trader == null || player == null || item == null || item.m_shared.m_value <= 0 || !player.GetInventory().ContainsItem(item)) return false;
        int price = GetSellPrice(item);
        player.GetInventory().RemoveItem(item);
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), price);
        string name = Localization.instance.Localize(item.m_shared.m_name);
        System.Console.WriteLine("[Store] Sold " + name + " x" + item.m_stack + " for " + price + " coins");
        return true;
    }
}
