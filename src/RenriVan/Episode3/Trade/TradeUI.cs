/*
 * Draws the trade window with Jotunn's GUIManager from TradeManager.Instance.Active. _root holds
 * the wood panel; every label and button is kept in _objs and destroyed at the start of the next
 * Rebuild, so Rebuild always redraws from scratch. Open creates the panel and blocks game input;
 * Close and OnDestroy destroy it and release input. Pack rows group inventory stacks by item
 * prefab, and their buttons go through Stage, which picks a slot and calls TradeManager.AddItem.
 * Of the window's actions, only Ready calls Rebuild here; Stage, Clear and Cancel leave the redraw
 * to other code.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RenriVan.Episode3.Trade
{
    /// <summary>
    /// The trade window over <see cref="TradeManager"/>: your four slots and your partner's, both
    /// Ready flags, and your pack's stacks to stage (+1 / +10 / all). Clear, Ready and Cancel call
    /// the manager; Esc cancels the trade. Also builds the accept/decline prompt for an incoming
    /// request.
    /// </summary>
    public class TradeUI : MonoBehaviour
    {
        /// <summary>
        /// The bottom buttons sit at -PanelH + 40 from the top anchor, so changing PanelH moves
        /// them too.
        /// </summary>
        private const float PanelW = 760f;
        private const float PanelH = 640f;
        /// <summary>
        /// Pack rows start at y -300 and step 26, so ten rows end at -534, above the bottom buttons
        /// at -600.
        /// </summary>
        private const int MaxPackRows = 10;

        private GameObject _root;
        private readonly List<GameObject> _objs = new List<GameObject>();

        // ──────── Incoming request prompt ────────

        /// <summary>A small panel "X wants to trade" with Accept and Decline; the caller destroys it.</summary>
        public static GameObject BuildPrompt(string fromName, Action onAccept, Action onDecline)
        {
            var gui = GUIManager.Instance;
            // Null comes back when Jotunn's GUI is missing or panel creation fails, so callers
            // must handle null.
            if (gui == null) return null;
            var panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 220f), 420f, 150f, false);
            if (panel == null) return null;
            Label(panel.transform, $"<color=#FFD86A>{fromName}</color> wants to trade with you.",
                new Vector2(0f, -40f), 17, new Color(0.96f, 0.9f, 0.7f), gui.AveriaSerifBold, 400f);
            // Buttons are anchored bottom-centre, so x ±90 places them side by side 36 units above
            // the bottom edge.
            var accept = gui.CreateButton("Accept", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-90f, 36f), 150f, 38f);
            accept?.GetComponent<Button>()?.onClick.AddListener(() => onAccept?.Invoke());
            var decline = gui.CreateButton("Decline", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(90f, 36f), 150f, 38f);
            decline?.GetComponent<Button>()?.onClick.AddListener(() => onDecline?.Invoke());
            return panel;
        }

        // ──────── Window ────────

        public void Open()
        {
            // Opening an open window only redraws it; no second panel is made and input is not
            // blocked twice.
            if (_root != null) { Rebuild(); return; }
            var gui = GUIManager.Instance;
            if (gui == null) return;
            try
            {
                _root = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelW, PanelH, false);
            }
            catch { _root = null; }
            // A failed panel creation returns before BlockInput, so input is never left blocked
            // without a window.
            if (_root == null) return;
            GUIManager.BlockInput(true);
            Rebuild();
        }

        public void Close()
        {
            // Input is released only when a panel existed, pairing each BlockInput(true) in Open
            // with this call.
            if (_root != null) { Destroy(_root); _root = null; GUIManager.BlockInput(false); }
            _objs.Clear();
        }

        private void OnDestroy() => Close();

        private void Update()
        {
            // Esc leaves the trade rather than hiding a live session.
            if (_root != null && Input.GetKeyDown(KeyCode.Escape)) TradeManager.Instance?.CancelLocal();
        }

        public void Rebuild()
        {
            foreach (var o in _objs) if (o != null) Destroy(o);
            _objs.Clear();
            var tm = TradeManager.Instance;
            var s = tm?.Active;
            var gui = GUIManager.Instance;
            // With no active session, old widgets are already gone and only the empty panel stays.
            if (_root == null || s == null || gui == null) return;
            Font bold = gui.AveriaSerifBold, serif = gui.AveriaSerif;
            var gold = new Color(0.86f, 0.73f, 0.42f);
            var ink = new Color(0.96f, 0.9f, 0.7f);

            Lbl($"TRADE WITH <color=#FFD86A>{s.OtherName}</color>", new Vector2(0f, -34f), 22, gold, bold, PanelW);

            // Your slots (left) and theirs (right).
            Lbl("YOU OFFER", new Vector2(-190f, -74f), 14, gold, bold, 300f);
            Lbl(s.OtherName.ToUpperInvariant() + " OFFERS", new Vector2(190f, -74f), 14, gold, bold, 300f);
            for (int i = 0; i < TradeManager.SlotCount; i++)
            {
                // Row y is -104 - 32·i; with four slots the last row sits at -200, above the Ready
                // labels at -238.
                float y = -104f - i * 32f;
                Lbl(SlotText(s.Mine[i]), new Vector2(-190f, y), 14, ink, serif, 300f);
                Lbl(SlotText(s.Theirs[i]), new Vector2(190f, y), 14, ink, serif, 300f);
            }
            Lbl(s.MyReady ? "<color=#9FE0A0>READY</color>" : "<color=#B9B295>not ready</color>", new Vector2(-190f, -238f), 14, ink, bold, 300f);
            Lbl(s.TheirReady ? "<color=#9FE0A0>READY</color>" : "<color=#B9B295>not ready</color>", new Vector2(190f, -238f), 14, ink, bold, 300f);

            // Your pack: one row per item type, staged into the first free slot (or the slot holding it).
            Lbl("YOUR PACK", new Vector2(0f, -272f), 14, gold, bold, 300f);
            float py = -300f;
            int rows = 0;
            foreach (var kv in PackStacks())
            {
                // The check runs before the increment, so the eleventh stack stops the loop; rows
                // stays 0 only when the pack is empty.
                if (rows++ >= MaxPackRows) break;
                string prefab = kv.Key;
                int have = kv.Value;
                Lbl($"{Localize(prefab)}  <color=#B9B295>×{have}</color>", new Vector2(-120f, py), 13, ink, serif, 320f);
                Btn("+1", new Vector2(120f, py), 50f, () => Stage(prefab, 1));
                Btn("+10", new Vector2(176f, py), 50f, () => Stage(prefab, 10));
                // prefab and have are declared inside the loop body, so each row's lambdas keep
                // their own values. All stages the total counted when the window was drawn.
                Btn("All", new Vector2(232f, py), 50f, () => Stage(prefab, have));
                py -= 26f;
            }
            if (rows == 0) Lbl("<i>Nothing in your pack to offer.</i>", new Vector2(0f, py), 13, ink, serif, 400f);

            Btn("Clear", new Vector2(-220f, -PanelH + 40f), 130f, () => TradeManager.Instance?.ClearMySlots());
            // Rebuilt right away so the button text and READY label flip at once.
            Btn(s.MyReady ? "Unready" : "Ready", new Vector2(0f, -PanelH + 40f), 130f, () => { TradeManager.Instance?.ToggleReady(); Rebuild(); });
            Btn("Cancel", new Vector2(220f, -PanelH + 40f), 130f, () => TradeManager.Instance?.CancelLocal());
        }

        private void Stage(string prefab, int qty)
        {
            var s = TradeManager.Instance?.Active;
            if (s == null) return;
            int slot = -1;
            // The first pass reuses a slot already holding this prefab, so repeated +1 clicks grow
            // one slot. The second pass takes the first slot that is null, blank or has qty ≤ 0.
            // With [Wood×5, empty, Stone×2, empty], Stone goes to slot 2 and Resin to slot 1.
            for (int i = 0; i < TradeManager.SlotCount && slot < 0; i++)
                if (s.Mine[i] != null && s.Mine[i].Item == prefab) slot = i;
            for (int i = 0; i < TradeManager.SlotCount && slot < 0; i++)
                if (s.Mine[i] == null || string.IsNullOrEmpty(s.Mine[i].Item) || s.Mine[i].Qty <= 0) slot = i;
            if (slot < 0)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "All four trade slots are full.", 0, null, false);
                return;
            }
            TradeManager.Instance.AddItem(slot, prefab, qty);
        }

        private static string SlotText(TradeManager.Slot s)
        {
            // This is the same emptiness test Stage uses to find a free slot.
            if (s == null || string.IsNullOrEmpty(s.Item) || s.Qty <= 0) return "<color=#6A6657>— empty —</color>";
            return $"{Localize(s.Item)}  <color=#FFD86A>×{s.Qty}</color>";
        }

        /// <summary>Pack stacks by item prefab, coins included, in pack order.</summary>
        private static List<KeyValuePair<string, int>> PackStacks()
        {
            // order keeps first-seen pack order, which Dictionary enumeration does not promise.
            // Stacks of one prefab add up: Wood 50 and Wood 30 give one row of ×80.
            var order = new List<string>();
            var counts = new Dictionary<string, int>();
            var inv = Player.m_localPlayer?.GetInventory();
            if (inv != null)
                foreach (var it in inv.GetAllItems())
                {
                    string prefab = PrefabOf(it);
                    // Items whose prefab cannot be found get no row.
                    if (prefab == null) continue;
                    if (!counts.ContainsKey(prefab)) { counts[prefab] = 0; order.Add(prefab); }
                    counts[prefab] += it.m_stack;
                }
            var list = new List<KeyValuePair<string, int>>();
            foreach (var p in order) list.Add(new KeyValuePair<string, int>(p, counts[p]));
            return list;
        }

        private static string PrefabOf(ItemDrop.ItemData it)
        {
            if (it?.m_shared == null) return null;
            // The drop prefab is preferred; otherwise ObjectDB is scanned and the first item with
            // the same shared name wins.
            if (it.m_dropPrefab != null) return it.m_dropPrefab.name;
            if (ObjectDB.instance == null) return null;
            foreach (var go in ObjectDB.instance.m_items)
            {
                var d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d?.m_itemData?.m_shared != null && d.m_itemData.m_shared.m_name == it.m_shared.m_name) return go.name;
            }
            return null;
        }

        private static string Localize(string prefab)
        {
            // Looks up the prefab's name token and localizes it, falling back to the raw prefab
            // name when it is missing or Localize throws.
            string n = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            try { return string.IsNullOrEmpty(n) ? prefab : Localization.instance.Localize(n); }
            catch { return prefab; }
        }

        // ──────── Widgets ────────

        private void Btn(string text, Vector2 pos, float w, Action onClick)
        {
            try
            {
                // Anchored top-centre like the labels, so negative y counts down from the panel
                // top.
                var go = GUIManager.Instance.CreateButton(text, _root.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), pos, w, 24f);
                if (go == null) return;
                _objs.Add(go);
                // A failed button is skipped silently, so a row may be missing a button.
                go.GetComponent<Button>()?.onClick.AddListener(() => onClick());
            }
            catch { }
        }

        private void Lbl(string text, Vector2 pos, int size, Color col, Font font, float width)
        {
            // _root must be set; Rebuild only gets here after checking it.
            _objs.Add(Label(_root.transform, text, pos, size, col, font, width).gameObject);
        }

        private static Text Label(Transform parent, string text, Vector2 pos, int size, Color col, Font font, float width)
        {
            var go = new GameObject("L");
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.text = text;
            t.font = font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size; t.color = col; t.alignment = TextAnchor.MiddleCenter;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels ignore raycasts, so they never block clicks on buttons near them.
            t.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            // The same top-centre anchor as the buttons, so labels and buttons share one
            // coordinate space.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, 26f);
            rt.anchoredPosition = pos;
            // A one-pixel black outline keeps the text readable on the wood background.
            var ol = go.AddComponent<Outline>();
            ol.effectColor = Color.black; ol.effectDistance = new Vector2(1f, -1f);
            return t;
        }
    }
}
