/*
 * Shows the local player's union vault in a Jotunn wood panel: a title, a status line and a grid
 * of item slots sorted by quantity, with Take buttons for the union leader. One GameObject, kept
 * across scene loads, holds the component. Open toggles the panel, and Rebuild destroys every
 * widget tracked in _objs and draws them again from the current vault. Withdraw checks leadership,
 * the vault quantity and inventory room before asking UnionVaultRPC for the items, and
 * OnWithdrawGranted and RefreshIfOpen redraw the panel only while it is showing. Game input is
 * blocked while the panel is open and released in Close.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RenriVan.Episode3.Unions;
using RenriVan.Episode3.War;

namespace RenriVan.Episode3.UI
{
    /// <summary>
    /// First-class Union Vault UI — a wide panel with the union's name up top and a
    /// grid of inventory-style slots below, one slot per stored item.
    /// Every member can see every slot; only the leader sees the Take buttons.
    /// Withdraws are requested from the server via UnionVaultRPC.
    /// </summary>
    public class UnionVaultUI : MonoBehaviour
    {
        /// <summary>
        /// Created on the first Open and reused afterwards.
        /// </summary>
        private static UnionVaultUI _instance;

        // UI handles
        private GameObject _root;
        /// <summary>
        /// Every label, rect, icon and button made by Rebuild goes here, so the next Rebuild can
        /// destroy them before drawing again.
        /// </summary>
        private readonly List<GameObject> _objs = new List<GameObject>();

        private const float PanelW = 820f;
        private const float PanelH = 760f;

        /// <summary>
        /// Builds the persistent holder object on first use, then toggles the panel.
        /// </summary>
        public static void Open(Episode3HUD hud)
        {
            if (_instance == null)
            {
                var go = new GameObject("UnionVaultUI");
                _instance = go.AddComponent<UnionVaultUI>();
                DontDestroyOnLoad(go);
            }
            _instance.OpenInternal();
        }

        private void OpenInternal()
        {
            // A second call while the panel is showing closes it instead.
            if (_root != null) { Close(); return; }
            var gui = Jotunn.Managers.GUIManager.Instance;
            if (gui == null) return;
            try
            {
                // A centered panel on Jotunn's front GUI canvas. Any exception is swallowed, and
                // the null check below then stops the open.
                _root = gui.CreateWoodpanel(
                    Jotunn.Managers.GUIManager.CustomGUIFront.transform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(0f, 0f), PanelW, PanelH, false);
            }
            catch { }
            if (_root == null) return;
            // Input is blocked only after the panel exists, so a failed open leaves game input as
            // it was.
            Jotunn.Managers.GUIManager.BlockInput(true);
            Rebuild();
        }

        /// <summary>
        /// Destroying the root also destroys every child widget, so _objs is only cleared here, not
        /// walked.
        /// </summary>
        private void Close()
        {
            if (_root != null) Destroy(_root);
            _root = null;
            _objs.Clear();
            Jotunn.Managers.GUIManager.BlockInput(false);
        }

        private void Update()
        {
            if (_root != null && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        // ─── Layout ───

        private void Rebuild()
        {
            // Without this the old widgets would stay under the root and stack up on each refresh.
            foreach (var obj in _objs) if (obj != null) Destroy(obj);
            _objs.Clear();

            var gui = Jotunn.Managers.GUIManager.Instance;
            Font serifB = gui.AveriaSerifBold, serif = gui.AveriaSerif;
            var colGold = new Color(0.86f, 0.73f, 0.42f);
            var colText = new Color(0.74f, 0.70f, 0.56f);

            var player = Player.m_localPlayer;
            // The union may be None. def and vault may be null, and the code below handles each
            // case.
            var union = UnionMembership.GetUnion(player);
            var def = UnionRegistry.Get(union);
            var vault = Episode3Manager.Instance?.FindVault(union);
            string playerName = player != null ? player.GetPlayerName() : "";
            // An empty player name counts as not leader, so no Take buttons are shown.
            bool isLeader = !string.IsNullOrEmpty(playerName)
                && WarManager.IsLeader(playerName, union);

            // Title bar
            Lbl(def != null ? $"<color={def.ColorHex}>{def.Name}</color>  ·  Union Vault" : "Union Vault",
                new Vector2(0f, -34f), 24, colGold, serifB);
            string sub = union != UnionType.None
                ? (isLeader ? "<color=#9FE0A0>You are the union LEADER — you may withdraw from the vault.</color>"
                            : "<color=#FFD86A>Members can view the vault. Only the union leader withdraws.</color>")
                : "<color=#C66>You haven't joined a union yet.</color>";
            Lbl(sub, new Vector2(0f, -62f), 13, colText, serif);

            // Empty state
            if (vault == null || vault.Items == null || vault.Items.Count == 0)
            {
                Lbl("<i>The vault is empty.</i>", new Vector2(0f, -120f), 14, colText, serif);
                BuildClose();
                return;
            }

            // Sorts a copy in descending quantity, leaving vault.Items in its own order.
            var sorted = new List<VaultEntry>(vault.Items);
            sorted.Sort((a, b) => b.Quantity.CompareTo(a.Quantity));

            // Slot grid: 8 columns, rows wrap. Leaders get extra room under each slot for the Take button.
            float slotInset = isLeader ? 30f : 0f;
            float cardH = 76f;
            const float gap = 6f;
            float rowH = cardH + gap + slotInset;
            // Ceiling division by 8 columns: 9 items give 2 rows.
            int rows = (sorted.Count + 8 - 1) / 8;
            const float availGridH = 570f;
            // Rows that do not fit are shrunk. With 50 items as leader: rows = 7, 7 × 112 = 784 >
            // 570, so rowH becomes 81.43 and cardH becomes 81.43 − 36 = 45.43, with a floor of 40.
            if (rows * rowH > availGridH) { rowH = availGridH / rows; cardH = Mathf.Max(40f, rowH - gap - slotInset); }
            const int cols = 8;
            int visCols = Mathf.Clamp(sorted.Count, 1, cols);
            // Centers the used columns. For 3 items with cardH 76: gridW = 240 and startX = −120 +
            // 38 = −82.
            float gridW = visCols * cardH + (visCols - 1) * gap;
            float startX = -gridW / 2f + cardH / 2f;
            const float gridTopY = -110f;

            for (int i = 0; i < sorted.Count; i++)
            {
                int col = i % cols, row = i / cols;
                // cx is the slot's center x relative to the panel's top center.
                float cx = startX + col * (cardH + gap);
                // Shift down so the grid clears the title and status text.
                float topY = gridTopY - row * rowH;
                DrawSlot(cx, topY, cardH);

                // Icon
                Sprite ico = TryIcon(sorted[i].Item);
                // The icon is centered inside the slot, 24 units smaller than the card.
                if (ico != null) Icon(cx, topY - cardH / 2f, cardH - 24f, ico);

                // Quantity in the slot's lower-right corner.
                Lbl($"{sorted[i].Quantity:N0}", new Vector2(cx + cardH / 2f - 8f, topY - cardH + 12f),
                    13, new Color(1f, 0.94f, 0.7f), serifB, alignment: TextAnchor.MiddleRight, width: cardH - 6f);

                // Take button just below the slot (outside the border) — clear gap.
                if (isLeader)
                {
                    // Copied into locals so each button's listener keeps its own item and amount
                    // instead of the loop variable.
                    string captured = sorted[i].Item;
                    // Each button takes at most 10: a stack of 3 gives "Take 3".
                    int takeAmt = (int)System.Math.Min(10L, sorted[i].Quantity);
                    try
                    {
                        var btnGo = gui.CreateButton($"Take {takeAmt}",
                            _root.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(cx, topY - cardH - 18f), cardH, 24f);
                        if (btnGo != null) { _objs.Add(btnGo); btnGo.GetComponent<Button>()?.onClick.AddListener(() => Withdraw(captured, takeAmt)); }
                    }
                    catch { }
                }
            }

            BuildClose();
        }

        // ─── Bordered slot: black shadow, dark-gold border, dark inner, thin amber line ───
        private void DrawSlot(float cx, float topY, float size)
        {
            // drop shadow
            FillRect(cx + 1f, topY - 1f, size, size,
                new Color(0f, 0f, 0f, 0.55f));
            // dark-gold border
            FillRect(cx, topY, size, size,
                new Color(0.4f, 0.28f, 0.1f, 0.95f));
            // dark inner panel (4px smaller so border shows)
            FillRect(cx, topY - 2f, size - 4f, size - 4f,
                new Color(0.06f, 0.05f, 0.04f, 0.96f));
            // amber interior line
            FillRect(cx, topY - 3f, size - 6f, 1f,
                new Color(0.85f, 0.62f, 0.2f, 0.35f));
        }

        // ─── Withdraw button handler ───
        private void Withdraw(string item, long qty)
        {
            // Leadership is checked again at click time, because the buttons were drawn from the
            // state at the last Rebuild.
            var player = Player.m_localPlayer;
            var union = UnionMembership.GetUnion(player);
            if (player == null || union == UnionType.None) return;
            if (!WarManager.IsLeader(player.GetPlayerName(), union))
            {
                MessageHud.instance?.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Only the union leader may withdraw.",
                    0, null, false);
                return;
            }
            var vault = Episode3Manager.Instance?.FindVault(union);
            if (vault == null) return;
            // Clamped to the vault's current quantity, which may have dropped since the button was
            // drawn.
            long amount = System.Math.Min(qty, vault.GetQuantity(item));
            if (amount <= 0) return;

            // Prevent inventory overflow: if player can't fit, skip & notify
            var prefab = ObjectDB.instance?.GetItemPrefab(item);
            // The inventory-room check runs only when the prefab resolves. Otherwise the request
            // goes out without it.
            if (prefab != null)
            {
                var inv = player.GetInventory();
                if (inv != null && !inv.CanAddItem(prefab, (int)amount))
                {
                    MessageHud.instance?.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Your inventory is full.",
                        0, null, false);
                    return;
                }
            }

            // This only sends the request. The inventory changes on the client, if at all, when
            // the server's grant arrives.
            UnionVaultRPC.Instance?.RequestWithdraw(union, item, (int)amount);
        }

        // Called once the server has granted a withdraw.
        public static void OnWithdrawGranted(string prefab, int qty)
        {
            // Shows the granted amount and the localized item name, then redraws the grid if the
            // panel is open.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                $"Withdrew <color=#FFD86A>{qty}</color> {Localize(prefab)} from the union vault.",
                0, null, false);
            RefreshIfOpen();
        }

        public static void RefreshIfOpen()
        {
            // Does nothing while the panel is closed, so callers can use it whenever vault
            // contents change.
            if (_instance != null && _instance._root != null) _instance.Rebuild();
        }

        // ─── Widgets ───

        private void BuildClose()
        {
            try
            {
                // Anchored to the bottom center of the panel, 28 units up. Any failure is
                // swallowed, and the panel can still close with Escape.
                var closeGo = Jotunn.Managers.GUIManager.Instance.CreateButton(
                    "Close", _root.transform,
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                    new Vector2(0f, 28f), 150f, 38f);
                if (closeGo != null)
                {
                    _objs.Add(closeGo);
                    closeGo.GetComponent<Button>()?.onClick.AddListener(Close);
                }
            }
            catch { }
        }

        private static string Localize(string prefab)
        {
            // Falls back to the raw prefab name when the item data is missing or localization
            // throws.
            var prefabObj = ObjectDB.instance?.GetItemPrefab(prefab);
            var drop = prefabObj?.GetComponent<ItemDrop>();
            string n = drop?.m_itemData?.m_shared?.m_name;
            try { return string.IsNullOrEmpty(n) ? prefab : Localization.instance.Localize(n); }
            catch { return prefab; }
        }

        private static Sprite TryIcon(string prefab)
        {
            // Uses the first icon, or null, in which case Rebuild draws the slot without an icon.
            var drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            var icons = drop?.m_itemData?.m_shared?.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        private void Lbl(string text, Vector2 pos, int size, Color col, Font font = null,
                         TextAnchor alignment = TextAnchor.MiddleCenter, float width = PanelH)
        {
            var go = new GameObject("L");
            // Every label is anchored to the panel's top center, so negative y moves it down from
            // the top edge.
            go.transform.SetParent(_root.transform, false);
            var t = go.AddComponent<Text>();
            t.text = text; t.font = font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size; t.color = col; t.alignment = alignment;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            // The pivot follows the alignment. A right-aligned label places its right edge at
            // pos.x, which the quantity text in each slot relies on.
            rt.pivot = new Vector2(alignment == TextAnchor.MiddleLeft ? 0f
                : alignment == TextAnchor.MiddleRight ? 1f : 0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, 26f);
            rt.anchoredPosition = pos;
            var ol = go.AddComponent<Outline>();
            ol.effectColor = Color.black; ol.effectDistance = new Vector2(1f, -1f);
            _objs.Add(go);
        }

        private void FillRect(float cx, float topY, float w, float h, Color col)
        {
            var go = new GameObject("R");
            go.transform.SetParent(_root.transform, false);
            var img = go.AddComponent<Image>();
            img.color = col;
            img.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            // The top-center pivot makes topY the rect's top edge. This lets DrawSlot stack its
            // border, inner panel and line by lowering topY.
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(cx, topY);
            _objs.Add(go);
        }

        private void Icon(float cx, float cy, float size, Sprite sprite)
        {
            var go = new GameObject("I");
            go.transform.SetParent(_root.transform, false);
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            // A centered pivot, unlike FillRect, so cy here is the icon's center rather than its
            // top.
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = new Vector2(cx, cy);
            _objs.Add(go);
        }
    }
}
