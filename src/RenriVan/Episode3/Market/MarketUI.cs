/*
 * Builds a Jotunn wood-panel market window with four views: a resource price table where the
 * player sells to and buys from union vaults for coins, a Union Crystal shop gated on an unlocked
 * skill, a list of the player's own sellable pack items with adjustable asking prices, and a grid
 * of rotating offers supplied by DrataniaShop. Rebuild draws every view by destroying all objects
 * tracked in _objs and recreating the sidebar, header and active tab, and each click handler
 * changes state and then calls Rebuild again. Drawing helpers attach to RowParent, which points at
 * a scroll content transform while rows are built and back at the panel afterwards. Open must
 * create _root before anything is drawn, and Close destroys it and drops the cached asking prices.
 */
using System.Collections.Generic;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.Shop;
using RenriVan.Episode3.SkillTree;
using RenriVan.Episode3.Unions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RenriVan.Episode3.Market
{
    // Aurora Market — "The Dratania Index". Live index prices per vanilla resource, a Union Shop tab
    // (requires unlocking the skill), a Player Market tab and Dratania's rotating shop.
    public class MarketUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the most recently awakened component; OnDestroy clears it only while it
        /// still refers to this one.
        /// </summary>
        public static MarketUI Instance { get; private set; }

        /// <summary>
        /// Size handed to CreateWoodpanel; PanelW is also the width of the resource table's scroll
        /// viewport and content.
        /// </summary>
        private const float PanelW = 1100f;
        private const float PanelH = 820f;

        /// <summary>
        /// Only read while _tab is 0, and Rebuild clamps it into range before indexing, so a stale
        /// value cannot throw.
        /// </summary>
        private int _category; // index into Categories

        /// <summary>
        /// The wood panel itself; null means the market is closed, which Update, Open and Close all
        /// branch on.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Null outside row building, so RowParent falls back to _root; each scroll-list builder
        /// sets it before drawing rows and resets it afterwards.
        /// </summary>
        private Transform _rowParent;      // live layout target (viewport content while scrolling)
        /// <summary>
        /// Tab 1 is honoured only while UnionShopUnlocked is true at rebuild time; otherwise
        /// Rebuild falls through to the resource table.
        /// </summary>
        private int _tab;                  // 0 = Resources, 1 = Union Shop (if unlocked), 2 = Player Market, 3 = Dratania's Shop
        /// <summary>
        /// Also the default batch for Sell and Buy and the lowest price SuggestPrice will return.
        /// </summary>
        private const int Batch = 10;      // standard trade quantity

        // Resource categories shown in the index.
        private static readonly (string, string[])[] Categories = new[]
        {
            ("All",      new[]{"Wood","FineWood","RoundLog","Resin","Stone","Grausten","TinOre","CopperOre","Coal","Iron","SilverOre","BlackMetal",
                                "Chitin","FishRaw","SerpentScale","WolfPelt","DeerHide","SurtlingCore" }),
            ("Forest",   new[]{"Wood","FineWood","RoundLog","Resin"}),
            ("Stone",    new[]{"Stone","Grausten"}),
            ("Ore",      new[]{"TinOre","CopperOre","Coal","Iron","SilverOre","BlackMetal"}),
            ("Sea",      new[]{"Chitin","FishRaw","SerpentScale"}),
            ("Pelts",    new[]{"WolfPelt","DeerHide"}),
            ("Special",  new[]{"SurtlingCore"}),
        };

        // Union Shop rotation — Union Crystals only.
        // {prefab, crystalCost}
        private static readonly Dictionary<UnionType, (string, int)[]> UnionShop =
            new Dictionary<UnionType, (string, int)[]>
            {
                // The second value of each pair is the crystal cost before UltimateDiscount.Apply.
                // BuildUnionShop looks up the local player's union here, and a union with no entry
                // gets the "No shop catalogued" message.
                [UnionType.Lumber] = new[] { ("BeechSeeds",1),("OakSeeds",2),("FineWood",1),("Resin",1) },
                [UnionType.Metal] = new[] { ("CopperOre",1),("TinOre",1),("Iron",3),("SurtlingCore",4) },
                [UnionType.Marine] = new[] { ("SerpentMeat",3),("Chitin",2),("FishingBait",1),("FishRaw",1) },
                [UnionType.Fortress] = new[] { ("Stone",1),("Grausten",1),("Tar",2),("BronzeNails",1) },
                [UnionType.Boss] = new[] { ("TrophyEikthyr",3),("HardAntler",2),("Crystal",2),("JuteRed",5) },
                [UnionType.Runner] = new[] { ("WolfPelt",2),("DeerHide",1),("Feathers",1),("Carrot",1) },
                [UnionType.Thief] = new[] { ("AmberPearl",4),("Ruby",6),("SilverNecklace",6),("Amber",2) },
            };

        /// <summary>
        /// When _rowParent is null this dereferences _root, so helpers must only run while the
        /// panel exists.
        /// </summary>
        private Transform RowParent => _rowParent != null ? _rowParent : _root.transform;

        /// <summary>
        /// Last Awake wins, so Instance points at the most recent component.
        /// </summary>
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Does nothing while closed; while open, Escape closes the panel and returns.
        /// </summary>
        private void Update()
        {
            if (_root == null) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        }

        /// <summary>
        /// Works as a toggle: calling it while open closes the window instead of opening a second
        /// one.
        /// </summary>
        public void Open()
        {
            if (_root != null) { Close(); return; }
            // Without a GUIManager there is nothing to draw on, so the call is ignored.
            if (GUIManager.Instance == null) return;
            // Centres a PanelW by PanelH panel on CustomGUIFront; a thrown exception leaves _root
            // null, so the next line aborts and the window stays closed.
            try { _root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), PanelW, PanelH, false); }
            catch { _root = null; }
            if (_root == null) return;
            // Game input stays blocked until Close calls BlockInput(false).
            GUIManager.BlockInput(true);
            Rebuild();
        }

        public void Close()
        {
            // Every tracked element hangs somewhere under _root, so destroying it removes them all
            // and _objs only needs clearing.
            if (_root != null) { Destroy(_root); _root = null; }
            _objs.Clear();
            // Cached asking prices are dropped, so reopening the window seeds fresh suggested
            // prices.
            _askPrice.Clear();
            // Runs even when nothing was open, so input is always unblocked after Close.
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Full redraw of the current state: header, wallet chips, sidebar, then either a tab body
        /// or the resource table, always ending with the Close button. Handlers call this after
        /// changing _tab, _category, prices or inventory.
        /// </summary>
        private void Rebuild()
        {
            // Destroys the previous frame's elements; the null check skips entries already gone
            // because their parent was destroyed earlier.
            foreach (var o in _objs) if (o != null) Destroy(o);
            _objs.Clear();
            var g = GUIManager.Instance;
            var titleFont = g.AveriaSerifBold;
            var bodyFont = g.AveriaSerif;
            var gold = new Color(0.86f, 0.73f, 0.42f);
            var sub = new Color(0.74f, 0.7f, 0.56f);

            Lbl("AURORA MARKET", new Vector2(-350, -34), 22, gold, titleFont, TextAnchor.MiddleLeft, 320);
            Lbl("<i>Dratania Index · live supply pricing</i>", new Vector2(-350, -58), 12, sub, bodyFont, TextAnchor.MiddleLeft, 320);

            // Wallet coins are the summed stacks whose shared name is "$item_coins", the same
            // count Buy spends from.
            int coins = CountByShared("$item_coins");
            // Shows 0 crystals when no local profile is loaded.
            int crystals = CapitalApi.LocalProfile != null ? CapitalApi.LocalProfile.UnionCrystals : 0;
            DrawWalletChip(290, -28, $"<color=#FFD86A>{coins:N0}</color> coins");
            DrawWalletChip(440, -28, $"<color=#9FE0FF>{crystals} ◆</color> crystals");
            FillRect(0, -70, 1040, 1f, new Color(0.55f, 0.42f, 0.22f, 0.55f));

            // ---- Sidebar (below header nav, nothing overlaps) ----
            float leftRail = -458f;   // category and tab buttons
            // The first sidebar button sits just below the header rule drawn at -70; each button
            // steps down 34 units (30 tall plus a 4 gap).
            float y = -88f;
            for (int ci = 0; ci < Categories.Length; ci++)
            {
                // The for-loop variable is shared across iterations, so each lambda needs its own
                // copy to switch to the right category.
                int captured = ci;
                // Highlighted only on the Resources tab and only for the selected category.
                DrawSideButton(Categories[ci].Item1, leftRail, y, 140, 30, _tab == 0 && _category == ci, () =>
                {
                    _tab = 0;
                    _category = captured;
                    Rebuild();
                });
                y -= 34f;
            }
            // "Union Shop" tab below the categories — only shown once the skill is unlocked.
            bool unlocked = UnionShopUnlocked();
            // A 12-unit gap separates the category buttons from the tab buttons.
            y -= 12f;
            if (unlocked)
            {
                // Hidden entirely until the skill is unlocked, which shifts the buttons below it
                // up by 34.
                DrawSideButton("⚒  Union Shop", leftRail, y, 140, 30, _tab == 1, () => { _tab = 1; Rebuild(); });
                y -= 34f;
            }
            // Player Market tab below it.
            DrawSideButton("🏷  Player Market", leftRail, y, 140, 30, _tab == 2, () => { _tab = 2; Rebuild(); });
            // The Dratania tab button below also calls DrataniaShop.RequestSlots before
            // rebuilding, so the view may show the restocking message until slots arrive.
            y -= 34f;
            // Dratania's Special Shop tab.
            DrawSideButton("✨  Dratania's Shop", leftRail, y, 140, 30, _tab == 3, () => { _tab = 3; DrataniaShop.RequestSlots(); Rebuild(); });

            // Each non-resource tab draws its own body plus Close and returns before the table is
            // built; with _tab 1 and no unlock, control falls through to the resource table.
            if (_tab == 1 && unlocked) { BuildUnionShop(); BuildClose(); return; }
            if (_tab == 2) { BuildPlayerMarket(); BuildClose(); return; }
            if (_tab == 3) { BuildDrataniaShop(); BuildClose(); return; }

            // ---- Table column bounds (right of the sidebar) ----
            float left = leftRail + 70f + 30f;     // after category button + gap
            // With leftRail at -458, left is -358, so the table spans -358 to 520: tableWidth 878
            // and centre 81.
            float right = 520f;
            float tableWidth = right - left;
            float panelCx = (left + right) / 2f;
            float rowW = tableWidth;

            // The column header bar lines up with the first sidebar button at -88.
            float hy = -88f;
            // abar is 300, so the SELL label centres at 336 and BUY at 448, above the two
            // three-button groups starting at sx.
            float abar = right - 220f;   // SELL/BUY group's reference x
            FillRect(panelCx, hy, rowW, 26, new Color(0.06f, 0.045f, 0.02f, 0.85f));
            Lbl("RESOURCE", new Vector2(left + 32, hy - 13), 12, gold, titleFont, TextAnchor.MiddleLeft, 220);
            Lbl("STOCK", new Vector2(left + 280, hy - 13), 12, gold, titleFont, TextAnchor.MiddleCenter, 70);
            Lbl("PRICE", new Vector2(left + 370, hy - 13), 12, gold, titleFont, TextAnchor.MiddleCenter, 120);
            Lbl("<color=#7FCF6A>◀ SELL</color>", new Vector2(abar + 36, hy - 13), 12, gold, titleFont, TextAnchor.MiddleCenter, 120);
            Lbl("<color=#FFC04D>BUY ▶</color>", new Vector2(abar + 148, hy - 13), 12, gold, titleFont, TextAnchor.MiddleCenter, 120);
            hy -= 32f;

            // Picks the item prefab names of the selected category.
            var cats = Categories[Mathf.Clamp(_category, 0, Categories.Length - 1)].Item2;

            // ---- Scrollable resource list ----
            float tableTop = hy;
            // With the header leaving hy at -120, the visible table height contentH is 640.
            float tableBottom = -760f;
            float contentH = tableTop - tableBottom;
            // Content is at least as tall as the viewport; "All" has 18 items, giving 18 × 42 + 8
            // = 764, which exceeds 640 and scrolls, while smaller categories do not.
            float contentHeight = Mathf.Max(contentH, cats.Length * 42f + 8f);
            // RectMask2D clips rows to the viewport, and the ScrollRect moves the content
            // vertically only, clamped at both ends.
            var vp = new GameObject("MktViewport", typeof(RectTransform),
                typeof(RectMask2D), typeof(ScrollRect));
            vp.transform.SetParent(_root.transform, false);
            var vpRt = vp.GetComponent<RectTransform>();
            // Top-centre anchor and pivot make tableTop the viewport's top edge relative to the
            // panel's top.
            vpRt.anchorMin = vpRt.anchorMax = new Vector2(0.5f, 1f);
            vpRt.pivot = new Vector2(0.5f, 1f);
            vpRt.anchoredPosition = new Vector2(0f, tableTop);
            // The viewport and content span the full panel width and are centred, so row
            // x-coordinates match the panel's own coordinates used by the header.
            vpRt.sizeDelta = new Vector2(PanelW, contentH);
            var sr = vp.GetComponent<ScrollRect>();
            sr.horizontal = false; sr.vertical = true; sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 34f;

            var content = new GameObject("MktContent", typeof(RectTransform));
            content.transform.SetParent(vp.transform, false);
            var contentRt = content.GetComponent<RectTransform>();
            contentRt.anchorMin = contentRt.anchorMax = new Vector2(0.5f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.anchoredPosition = Vector2.zero;
            contentRt.sizeDelta = new Vector2(PanelW, contentHeight);
            sr.content = contentRt;
            sr.viewport = vpRt;
            // Tracking the viewport lets Rebuild's cleanup destroy it with its content; row
            // elements are also tracked individually by the helpers.
            _objs.Add(vp);
            // From here, every helper call parents its element to the scrolling content.
            _rowParent = content.transform;

            // Row 0 sits at rowY -21: its background top is at rowY + 19 = -2 and it is 38 tall,
            // while labels and buttons centre on rowY.
            float rowY = -21f;
            for (int ri = 0; ri < cats.Length; ri++)
            {
                string item = cats[ri];
                // Alternating shades by row parity.
                FillRect(panelCx, rowY + 19, rowW, 38, ri % 2 == 0 ? new Color(0.09f, 0.07f, 0.05f, 0.40f) : new Color(0.04f, 0.03f, 0.02f, 0.35f));
                var sprite = TryIcon(item);
                if (sprite != null) Icon(left + 22, rowY + 14, 28, sprite);
                Lbl(Localize(item), new Vector2(left + 50, rowY), 14, new Color(0.95f, 0.9f, 0.74f), bodyFont, TextAnchor.MiddleLeft, 230);

                // When the discount changes the price, both are shown, e.g. index 10 discounted to
                // 8 renders a grey 10 then a green 8.
                int price = DrataniaIndex.Price(item);
                int liveBuy = UltimateDiscount.Apply(price);
                // STOCK is the player's own pack count, not market supply; an unknown prefab gets
                // a null shared name, counts 0 and shows a dash.
                int stock = CountByShared(SharedName(item));
                Lbl(stock > 0 ? $"<color=#E0CE94>{stock:N0}</color>" : "<color=#6A6657>—</color>", new Vector2(left + 280, rowY), 13, sub, bodyFont, TextAnchor.MiddleCenter, 70);
                // A null trend becomes empty; a case-insensitive "cheap" colours it green, "dear"
                // red, and anything else a neutral tone.
                string trend = DrataniaIndex.Trend(item) ?? "";
                string tcol = trend.ToLowerInvariant().Contains("cheap") ? "#7FCF6A" : trend.ToLowerInvariant().Contains("dear") ? "#E07B6B" : "#B9B295";
                string priceStr = liveBuy != price
                    ? $"<color=#7A7263>{price}</color> <color=#8FE38F>{liveBuy}</color>"
                    : $"<color=#FFD86A>{price}</color>";
                Lbl(priceStr + "  <color=" + tcol + ">" + trend + "</color>",
                    new Vector2(left + 370, rowY), 13, sub, bodyFont, TextAnchor.MiddleCenter, 160);

                string it = item;
                // The same as abar (300): sell buttons centre at 300, 336 and 372, the separator
                // at 396, and buy buttons at 412, 448 and 484.
                float sx = right - 220f;                  // reference x of the SELL & BUY group
                try
                {
                    // Sell and buy buttons each trade 1, Batch (10) or 50 units, and each handler
                    // ends with its own Rebuild.
                    DrawTinyTradeButton("1", sx, rowY, () => SellN(it, 1), new Color(0.36f, 0.58f, 0.34f));
                    DrawTinyTradeButton("10", sx + 36f, rowY, () => SellN(it, Batch), new Color(0.36f, 0.58f, 0.34f));
                    DrawTinyTradeButton("50", sx + 72f, rowY, () => SellN(it, 50), new Color(0.36f, 0.58f, 0.34f));
                    // Separator
                    FillRect(sx + 96f, rowY, 2f, 30f, new Color(0.5f, 0.42f, 0.25f, 0.6f));
                    DrawTinyTradeButton("1", sx + 112f, rowY, () => BuyN(it, 1), new Color(0.74f, 0.54f, 0.2f));
                    DrawTinyTradeButton("10", sx + 148f, rowY, () => BuyN(it, Batch), new Color(0.74f, 0.54f, 0.2f));
                    DrawTinyTradeButton("50", sx + 184f, rowY, () => BuyN(it, 50), new Color(0.74f, 0.54f, 0.2f));
                }
                catch { }
                // A 42-unit pitch, matching the 42 per row used for contentHeight.
                rowY -= 42f;
            }
            _rowParent = null; // later buttons attach to the panel again
            // Called after _rowParent is reset, so Close lands on the panel and never scrolls.
            BuildClose();
        }

        // ---------- Header / nav ----------

        // Left sidebar button.
        private void DrawSideButton(string label, float cx, float topY, float w, float h, bool active, System.Action onClick)
        {
            // A full-size border rect, then an inner fill 3 units smaller and 1.5 lower, leaves a
            // 1.5-unit frame.
            FillRect(cx, topY, w, h, new Color(0.5f, 0.34f, 0.1f, 0.95f));                        // gold border
            FillRect(cx, topY - 1.5f, w - 3f, h - 3f, active ? new Color(0.2f, 0.14f, 0.06f, 0.98f) : new Color(0.05f, 0.04f, 0.03f, 0.96f));
            // The label centres vertically on the button at topY - h/2, in bold.
            Lbl(label, new Vector2(cx, topY - h / 2f), 13,
                active ? new Color(1f, 0.84f, 0.32f) : new Color(0.85f, 0.78f, 0.58f),
                GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleCenter, w - 8);
            try
            {
                // Invisible-text plain button so the tab is always clickable.
                var go = GUIManager.Instance.CreateButton(" ", RowParent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(cx, topY - h / 2f), w, h);
                // A failed or null button leaves the drawn rect and label without a click target.
                if (go != null)
                {
                    _objs.Add(go);
                    // Blanks the stock text and fades its images to near-zero alpha, so the drawn
                    // rect and label show through the button.
                    foreach (var t in go.GetComponentsInChildren<Text>(true)) t.text = "";
                    foreach (var im in go.GetComponentsInChildren<Image>(true)) im.color = new Color(1f, 1f, 1f, 0.001f);
                    // Wrapping in a lambda calls the given action on every click.
                    go.GetComponent<Button>()?.onClick.AddListener(() => onClick());
                }
            }
            catch { }
        }
        /// <summary>
        /// A 150 × 32 gold frame with a dark inner rect and rich-text label centred 16 below the
        /// top; the caller supplies coloured text.
        /// </summary>
        private void DrawWalletChip(float cx, float topY, string text)
        {
            FillRect(cx, topY, 150f, 32f, new Color(0.55f, 0.38f, 0.1f, 0.95f));
            FillRect(cx, topY - 1.5f, 147f, 29f, new Color(0.06f, 0.05f, 0.04f, 0.95f));
            Lbl(text, new Vector2(cx, topY - 16f), 13, new Color(0.95f, 0.9f, 0.7f),
                GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleCenter, 145f);
        }

        // Compact trade button.
        private void DrawTinyTradeButton(string label, float cx, float cy, System.Action onClick, Color tint)
        {
            // Places a 32 × 24 button centred at (cx, cy) under RowParent and tracks it; a failure
            // is swallowed so one bad button does not stop the row.
            try
            {
                var go = GUIManager.Instance.CreateButton(label, RowParent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(cx, cy), 32f, 24f);
                if (go != null)
                {
                    _objs.Add(go);
                    go.GetComponent<Button>()?.onClick.AddListener(() => onClick());
                }
            }
            catch { }
        }

        /// <summary>
        /// Thin forwarders used by the resource-table buttons.
        /// </summary>
        private void SellN(string item, int n) { Sell(item, n); }
        private void BuyN(string item, int n) { Buy(item, n); }

        /// <summary>
        /// Anchored to the panel's bottom-left corner at (96, 42) and always parented to _root, so
        /// it stays fixed regardless of scrolling.
        /// </summary>
        private void BuildClose()
        {
            try
            {
                var go = GUIManager.Instance.CreateButton("Close", _root.transform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                    new Vector2(96f, 42f), 150f, 40f);
                go?.GetComponent<Button>()?.onClick.AddListener(Close);
                if (go != null) _objs.Add(go);
            }
            catch { }
        }

        /// <summary>
        /// The shop is unlocked when any skill id in the local profile maps to a registry node
        /// named exactly "Union Shop"; ids that the registry cannot resolve are skipped.
        /// </summary>
        private bool UnionShopUnlocked()
        {
            var p = CapitalApi.LocalProfile;
            // A missing profile or skill list means locked.
            if (p?.UnlockedSkills == null) return false;
            foreach (var id in p.UnlockedSkills)
            {
                var n = SkillTreeRegistry.Get(id);
                if (n != null && n.Name == "Union Shop") return true;
            }
            return false;
        }

        private void DrawTabButton(string label, float xCenter, float y, int idx)
        {
            try
            {
                var go = GUIManager.Instance.CreateButton(label, RowParent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(xCenter, y), 110f, 28f);
                if (go == null) return;
                _objs.Add(go);
                int captured = idx;
                go.GetComponent<Button>()?.onClick.AddListener(() => { _tab = captured; Rebuild(); });
                // highlight active tab
                if (_tab == idx) FillRect(xCenter, y + 14, 112f, 30f, new Color(1f, 0.84f, 0.32f, 0.18f));
            }
            catch { }
        }

        // ---------- Union Shop tab ----------

        private void BuildUnionShop()
        {
            // Draws the local player's union catalogue as fixed rows directly on the panel,
            // without a scroll area.
            var g = GUIManager.Instance;
            var titleFont = g.AveriaSerifBold;
            var bodyFont = g.AveriaSerif;
            var gold = new Color(0.86f, 0.73f, 0.42f);
            var sub = new Color(0.74f, 0.7f, 0.56f);

            // The union name and colour fall back to a generic title and gold when the registry
            // has no entry.
            var u = UnionMembership.GetUnion(Player.m_localPlayer);
            var ud = UnionRegistry.Get(u);
            string unionName = ud != null ? ud.Name + " Union Shop" : "Union Shop";
            string unionCol = ud != null ? ud.ColorHex : "#FFD86A";

            Lbl($"<color={unionCol}>{unionName}</color>", new Vector2(0f, -118), 18, gold, titleFont, TextAnchor.MiddleCenter, 1040);
            Lbl("<color=#9FB890>Exclusive goods for union members. Placeholder stock — chase items inbound.</color>",
                new Vector2(0f, -142), 12, sub, bodyFont, TextAnchor.MiddleCenter, 1040);

            // A missing key, null array or empty array all give the same message and no rows.
            if (!UnionShop.TryGetValue(u, out var offers) || offers == null || offers.Length == 0)
            {
                Lbl("<color=#C66>No shop catalogued for your union.</color>", new Vector2(0f, -190), 13, sub, bodyFont, TextAnchor.MiddleCenter, 1040);
                return;
            }

            // Rows start at -180 and step 50, each 44 tall; labels centre 22 below a row's top.
            float y = -180f;
            int i = 0;
            foreach (var (item, cost) in offers)
            {
                // The discounted cost is what the button charges, e.g. 6 crystals shown as a grey
                // 6 and a green 5 if the discount lowers it.
                int discounted = UltimateDiscount.Apply(cost);
                FillRect(0f, y, 1040, 44, i % 2 == 0 ? new Color(0.09f, 0.07f, 0.05f, 0.40f) : new Color(0.05f, 0.04f, 0.03f, 0.34f));

                var sprite = TryIcon(item);
                // Centres the 32-unit icon 8 below the row top.
                if (sprite != null) Icon(-500, y - 22 + 14, 32, sprite);
                Lbl(Localize(item), new Vector2(-460, y - 22), 15, new Color(0.95f, 0.9f, 0.75f), bodyFont, TextAnchor.MiddleLeft, 260);
                Lbl(discounted != cost ? $"<color=#7A7263>{cost}</color> <color=#8FE38F>{discounted} ◆</color> crystals" : $"<color=#9FE0FF>{discounted} ◆</color> crystals", new Vector2(60, y - 22), 14, sub, bodyFont, TextAnchor.MiddleCenter, 200);

                string captured = item;
                // Per-iteration copies so each Buy 1 button charges its own item and cost.
                int capturedCost = discounted;
                try
                {
                    // Parented to _root, not RowParent, since this tab has no scroll content.
                    var go = g.CreateButton("Buy 1", _root.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(450, y - 22), 110, 30);
                    if (go != null) { _objs.Add(go); go.GetComponent<Button>()?.onClick.AddListener(() => BuyShop(captured, capturedCost)); }
                }
                catch { }
                y -= 50f;
                i++;
            }
        }

        // ---------- Player Market ----------
        // Show the local player's sellable inventory gear so someone can list their own pack
        // stuff for other players to buy.
        private void BuildPlayerMarket()
        {
            // Lists the pack's sellable items in a scroll area; each row shows name, stats, an
            // asking price with four steppers and a List button.
            var g = GUIManager.Instance;
            var titleFont = g.AveriaSerifBold;
            var bodyFont = g.AveriaSerif;
            var gold = new Color(0.86f, 0.73f, 0.42f);
            var sub = new Color(0.74f, 0.7f, 0.56f);

            Lbl("<color=#C9A0FF>Player Market — Sell Your Gear</color>", new Vector2(0f, -118), 18, gold, titleFont, TextAnchor.MiddleCenter, 1040);
            Lbl("<color=#B9B295>This is YOUR pack — pick a piece to List for sale. It's held in escrow; other vikings buy it on the website and coins come to you.</color>",
                new Vector2(0f, -142), 12, sub, bodyFont, TextAnchor.MiddleCenter, 1040);
            Lbl("<color=#8FA890>Your active listings show on the website; unsold gear returns to your Activity Crate after 3 days.</color>",
                new Vector2(0f, -160), 11, sub, bodyFont, TextAnchor.MiddleCenter, 1040);

            // With no local player or inventory, the list stays empty and the "No sellable gear"
            // message is shown.
            var inv = Player.m_localPlayer?.GetInventory();
            var sellable = new List<ItemDrop.ItemData>();
            if (inv != null)
                foreach (var it in inv.GetAllItems()) if (IsSellable(it)) sellable.Add(it);

            if (sellable.Count == 0)
            {
                Lbl("<color=#C66>No sellable gear in your pack — bring weapons, armour or trophies.</color>",
                    new Vector2(0f, -210), 13, sub, bodyFont, TextAnchor.MiddleCenter, 1040);
                return;
            }

            // ---- Scrollable listing area right of the sidebar ----
            float left = -358f;
            // The same column as the resource table: left -358 to right 520, so listW is 878 and
            // listCx is 81.
            float right = 520f;
            float listW = right - left;
            float listCx = (left + right) / 2f;
            float listTop = -184f;
            float listBottom = -760f;
            // viewH is -184 − (-760) = 576; at 58 per row, ten items give 588 and start scrolling.
            float viewH = listTop - listBottom;
            float contentH = Mathf.Max(viewH, sellable.Count * 58f + 8f);
            var vp = new GameObject("PMViewport", typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect));
            vp.transform.SetParent(_root.transform, false);
            var vpRt = vp.GetComponent<RectTransform>();
            vpRt.anchorMin = vpRt.anchorMax = new Vector2(0.5f, 1f);
            vpRt.pivot = new Vector2(0.5f, 1f);
            // Unlike the resource table, this viewport is offset to listCx and sized listW, so row
            // coordinates are relative to the list centre: rowLeft -439, rowRight 439.
            vpRt.anchoredPosition = new Vector2(listCx, listTop);
            vpRt.sizeDelta = new Vector2(listW, viewH);
            var sr = vp.GetComponent<ScrollRect>();
            sr.horizontal = false; sr.vertical = true; sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 34f;

            var content = new GameObject("PMContent", typeof(RectTransform));
            content.transform.SetParent(vp.transform, false);
            var contentRt = content.GetComponent<RectTransform>();
            contentRt.anchorMin = contentRt.anchorMax = new Vector2(0.5f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.anchoredPosition = Vector2.zero;
            contentRt.sizeDelta = new Vector2(listW, contentH);
            sr.content = contentRt;
            sr.viewport = vpRt;
            _objs.Add(vp);
            _rowParent = content.transform;

            float rowLeft = -listW / 2f;
            float rowRight = listW / 2f;
            // The first row's background top sits at y + 26 = -2, and each row is 52 tall inside a
            // 58 pitch.
            float y = -28f;
            foreach (var it in sellable)
            {
                FillRect(0f, y + 26f, listW - 8f, 52f, new Color(0.09f, 0.07f, 0.05f, 0.40f));
                var sh = it.m_shared;
                var icons = sh.m_icons;
                // The item's variant is clamped into its icon array, so a skin index outside the
                // range still shows a valid icon.
                if (icons != null && icons.Length > 0)
                    Icon(rowLeft + 24, y + 12, 34, icons[Mathf.Clamp(it.m_variant, 0, icons.Length - 1)]);
                // Enchant level comes from custom data and feeds the name suffix, stats line and
                // suggested price.
                int ench = EnchantOfItem(it);
                string name = Localization.instance.Localize(sh.m_name);
                // Stacks read like "20x Wood", followed by a "+N" tag when enchanted.
                if (it.m_stack > 1) name = $"{it.m_stack}x {name}";
                if (ench > 0) name += $" <color=#9FE6FF>+{ench}</color>";
                Lbl(name, new Vector2(rowLeft + 52, y - 4), 15, new Color(0.96f, 0.9f, 0.75f), bodyFont, TextAnchor.MiddleLeft, 300);
                Lbl("<color=#9A9480>" + SpecsSummary(it, ench) + "</color>", new Vector2(rowLeft + 52, y - 22), 11, sub, bodyFont, TextAnchor.MiddleLeft, 320);

                // Asking price steppers + List button.
                var key = ItemKey(it);
                // The ask is cached per ItemKey so stepper changes survive rebuilds; the first
                // time an item is seen, SuggestPrice seeds it.
                if (!_askPrice.TryGetValue(key, out var ask)) { ask = SuggestPrice(it, ench); _askPrice[key] = ask; }
                var itc = it;
                string kc = key;
                // With rowRight 439, List centres at 388 and the price at 200, with steppers at
                // 86, 122, 278 and 314.
                float listX = rowRight - 51f;
                float priceCx = rowRight - 239f; // price readout sits between [-100][-10] and [+10][+100]
                Lbl($"<color=#FFD86A>{ask:N0}</color> <color=#B9B295>coins</color>",
                    new Vector2(priceCx, y), 14, sub, titleFont, TextAnchor.MiddleCenter, 120);
                DrawTinyTradeButton("-100", priceCx - 114f, y + 14f, () => Adjust(kc, -100), new Color(0.5f, 0.3f, 0.3f));
                DrawTinyTradeButton("-10", priceCx - 78f, y + 14f, () => Adjust(kc, -10), new Color(0.5f, 0.3f, 0.3f));
                DrawTinyTradeButton("+10", priceCx + 78f, y + 14f, () => Adjust(kc, 10), new Color(0.3f, 0.5f, 0.3f));
                DrawTinyTradeButton("+100", priceCx + 114f, y + 14f, () => Adjust(kc, 100), new Color(0.3f, 0.5f, 0.3f));
                try
                {
                    // Snapshot at draw time; every stepper click rebuilds the row, so the button
                    // carries the price currently shown.
                    var capturedPrice = ask;
                    var gobtn = g.CreateButton("List", RowParent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(listX, y), 96, 32);
                    if (gobtn != null) { _objs.Add(gobtn); gobtn.GetComponent<Button>()?.onClick.AddListener(() => ListItem(itc, capturedPrice)); }
                }
                catch { }
                // Row pitch 58, matching the per-row height used for contentH.
                y -= 58f;
            }
            // Back to the panel, so BuildClose does not scroll.
            _rowParent = null;
        }

        // Enchantment tier colour (Common → Mythic)
        private static Color EnchantTier(int e)
        {
            // Thresholds fall through in order, e.g. 4 is Epic, 6 Legendary, 0 or negative Common.
            if (e >= 7) return new Color(1f, 0.82f, 0.30f);   // Mythic
            if (e >= 5) return new Color(0.78f, 0.47f, 1f);    // Legendary
            if (e >= 3) return new Color(0.36f, 0.72f, 1f);    // Epic
            if (e >= 1) return new Color(0.52f, 0.86f, 0.52f); // Rare
            return new Color(0.45f, 0.38f, 0.26f);             // Common
        }

        /// <summary>
        /// Each channel is multiplied by 255 and truncated, e.g. (1, 0.82, 0.30) gives 255, 209,
        /// 76, i.e. "#FFD14C".
        /// </summary>
        private static string HexOf(Color c)
            => $"#{(int)(c.r * 255f):X2}{(int)(c.g * 255f):X2}{(int)(c.b * 255f):X2}";

        // ---------- Dratania's Special Shop ----------
        // Eight rotating server offers laid out as cards; tap to buy — the request
        // goes to the server via DrataniaShop.
        private void BuildDrataniaShop()
        {
            // Lays out up to eight offer cards in two columns from the client-side slot list, with
            // a Buy button on each card that is still purchasable.
            var g = GUIManager.Instance;
            var titleFont = g.AveriaSerifBold;
            var bodyFont = g.AveriaSerif;
            var gold = new Color(0.92f, 0.78f, 0.44f);
            var sub = new Color(0.7f, 0.66f, 0.54f);

            Lbl("<color=#FFD86A>✨ Dratania's Special Shop</color>", new Vector2(130f, -116), 19, gold, titleFont, TextAnchor.MiddleCenter, 720);
            Lbl("<color=#B9B295>Eight rotating offers — buy here, a courier brings it over 12h (same as the website).</color>",
                new Vector2(130f, -140), 12, sub, bodyFont, TextAnchor.MiddleCenter, 720);

            // Until DrataniaShop has slots, only the restocking notice is drawn.
            var slots = DrataniaShop.ClientSlots;
            if (slots == null || slots.Count == 0)
            {
                Lbl("<color=#B9B295>Dratania is restocking… (offers sync in a moment)</color>",
                    new Vector2(130f, -220), 13, sub, bodyFont, TextAnchor.MiddleCenter, 720);
                return;
            }
            // Buy buttons need a character name, so without a local player no card is buyable.
            string myChar = Player.m_localPlayer?.GetPlayerName();
            // Current UTC time in Unix seconds, compared with each slot's ExpiresUnix.
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var sv in slots)
            {
                // Only indexes 0–7 are placed: col = index % 2 and row = index / 2, e.g. index 5
                // gives col 1, row 2, so cx = 376 and topY = -408.
                if (sv == null || sv.Index < 0 || sv.Index > 7) continue;
                int col = sv.Index % 2;
                int row = sv.Index / 2;
                float cx = 130f + (col == 0 ? -246f : 246f);
                float topY = -172f - row * 118f;
                // The left edge of the 472-wide card.
                float left = cx - 236f;

                var tier = EnchantTier(sv.Enchant);
                // Coloured frame by enchant tier + wood card.
                FillRect(cx, topY, 472f, 106f, new Color(tier.r, tier.g, tier.b, sv.Enchant >= 3 ? 0.85f : 0.5f));
                FillRect(cx, topY - 3f, 466f, 100f, new Color(0.13f, 0.1f, 0.07f, 0.97f));
                FillRect(left + 46f, topY - 20f, 66f, 66f, new Color(0f, 0f, 0f, 0.35f));
                var sprite = TryIcon(sv.Prefab);
                if (sprite != null) Icon(left + 46f, topY - 53f, 54f, sprite);

                string title = string.IsNullOrEmpty(sv.Label) ? "—" : sv.Label;
                Lbl("<color=#F2E4C2>" + title + "</color>" + (sv.Enchant > 0 ? $"  <color={HexOf(tier)}><b>+{sv.Enchant}</b></color>" : ""),
                    new Vector2(left + 92f, topY - 26f), 16, gold, titleFont, TextAnchor.MiddleLeft, 272);
                Lbl("<color=#CDBF9A>" + sv.Price + "</color>", new Vector2(left + 92f, topY - 52f), 12, sub, bodyFont, TextAnchor.MiddleLeft, 262);
                // Zero or negative remaining time shows "expired" and blocks buying.
                long leftSecs = sv.ExpiresUnix - now;
                Lbl("<color=#8FB08A>⏳ " + (leftSecs > 0 ? FormatDuration(leftSecs) : "expired") + "</color>", new Vector2(left + 92f, topY - 82f), 11, sub, bodyFont, TextAnchor.MiddleLeft, 150);
                if (sv.Union != 0) Lbl("<color=#C9A0FF>◆ union offer</color>", new Vector2(left + 232f, topY - 82f), 11, sub, bodyFont, TextAnchor.MiddleLeft, 120);

                // Buyable means not sold, not expired, and either no union restriction (Union 0)
                // or the player's union value equals the slot's.
                bool isBuyable = !sv.Sold && leftSecs > 0 && (sv.Union == 0 || (int)UnionMembership.GetUnion(Player.m_localPlayer) == sv.Union);
                if (isBuyable && !string.IsNullOrEmpty(myChar))
                {
                    // Copy of the index so the closure sends this card's slot.
                    int idx = sv.Index;
                    try
                    {
                        // Placed on the card's right side, centred at cx + 176, directly on the
                        // panel.
                        var go = g.CreateButton("Buy", _root.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(cx + 236f - 60f, topY - 44f), 96, 34);
                        // Clicking only sends the slot index and character name to DrataniaShop.
                        // Nothing is granted here.
                        if (go != null) { _objs.Add(go); go.GetComponent<Button>()?.onClick.AddListener(() => { DrataniaShop.BuyInGame(idx, myChar); Msg("<color=#FFD86A>Asking Dratania…</color>"); }); }
                    }
                    catch { }
                }
                else
                {
                    // Sold/expired/union-locked: just show the state (no button).
                    Lbl(sv.Sold ? "<color=#C66>SOLD</color>" : (!(sv.Union == 0 || (int)UnionMembership.GetUnion(Player.m_localPlayer) == sv.Union))
                        ? "<color=#C9A0FF>union only</color>" : "<color=#888>expired</color>",
                        new Vector2(cx + 236f - 60f, topY - 44f), 13, sub, titleFont, TextAnchor.MiddleCenter, 96);
                }
            }
        }

        /// <summary>
        /// Whole seconds are shown under a minute, minutes under an hour, otherwise hours and
        /// minutes: 59 → "59s", 125 → "2m", 3725 → "1h 2m".
        /// </summary>
        private static string FormatDuration(long secs)
        {
            if (secs < 60) return secs + "s";
            if (secs < 3600) return (secs / 60) + "m";
            return (secs / 3600) + "h " + ((secs % 3600) / 60) + "m";
        }

        /// <summary>
        /// Asking prices keyed by ItemKey; cleared on Close and trimmed when an item is listed.
        /// </summary>
        private readonly Dictionary<string, long> _askPrice = new Dictionary<string, long>();

        // Tools that are never offered in the Player Market.
        private static readonly HashSet<string> _sellBlocklist = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Hammer", "Hoe", "Cultivator", "Tankard", "Tankard_dvergr", "TankardAnniversary",
            "PickaxeAntler", "PickaxeStone", "PickaxeBronze", "PickaxeIron", "PickaxeBlackMetal", "PickaxeCrystal",
        };

        /// <summary>
        /// Rejects items without shared data, then checks the blocklist (case-insensitive), then
        /// the "ABP_" prefix, then the item type.
        /// </summary>
        private static bool IsSellable(ItemDrop.ItemData it)
        {
            var sh = it?.m_shared;
            if (sh == null) return false;
            // Uses the drop prefab name when there is one, otherwise the shared name token.
            string pn = it.m_dropPrefab != null ? it.m_dropPrefab.name : sh.m_name;
            if (pn != null && _sellBlocklist.Contains(pn)) return false;
            // Prefabs starting with "ABP_" are accepted whatever their item type.
            if (pn != null && pn.StartsWith("ABP_")) return true;
            // Only the types listed are sellable; any other item type falls to default and is
            // rejected.
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                default: return false;
            }
        }

        // Read the enchant level from the item's "Enchanted" custom data.
        private static int EnchantOfItem(ItemDrop.ItemData it)
        {
            // Scans custom data for a key ending in "Enchanted" and pulls the number after
            // "level": from its value, e.g. a value containing "level": 4 gives 4. A parse
            // failure, such as a number too large for int, is swallowed and scanning moves on;
            // with no match the result is 0.
            if (it?.m_customData == null) return 0;
            foreach (var kv in it.m_customData)
                if (kv.Key.EndsWith("Enchanted"))
                {
                    try
                    {
                        var m = System.Text.RegularExpressions.Regex.Match(kv.Value, "\"level\"\\s*:\\s*(\\d+)");
                        if (m.Success) return int.Parse(m.Groups[1].Value);
                    }
                    catch { }
                }
            return 0;
        }

        // Human-readable stats for the list row.
        private static string SpecsSummary(ItemDrop.ItemData it, int ench)
        {
            // Builds a one-line stats string from shared data scaled by quality, with parts joined
            // by a dotted separator.
            var sh = it.m_shared;
            // Quality is treated as at least 1, so the per-level terms below never go negative.
            int q = Mathf.Max(1, it.m_quality);
            var parts = new List<string>();
            // Stars only for upgradable items, clamped to 1–4.
            if (sh.m_maxQuality > 1) parts.Add(new string('★', Mathf.Clamp(q, 1, 4)));
            if (ench > 0) parts.Add($"+{ench}");
            // Armour grows per level above 1, e.g. base 10, +2 per level at quality 3 gives 14.
            float armor = sh.m_armor + sh.m_armorPerLevel * (q - 1);
            if (armor > 0f) parts.Add($"{armor:0.#} armor");
            float dmg = sh.m_damages.m_damage + sh.m_damages.m_slash + sh.m_damages.m_pierce + sh.m_damages.m_blunt;
            // Sums damage, slash, pierce and blunt, then adds the same four per-level values times
            // (q − 1); other damage types are not counted.
            if (dmg > 0f) parts.Add($"{dmg + (sh.m_damagesPerLevel.m_damage + sh.m_damagesPerLevel.m_slash + sh.m_damagesPerLevel.m_pierce + sh.m_damagesPerLevel.m_blunt) * (q - 1):0.#} dmg");
            // Current and scaled maximum durability, both rounded, e.g. "87/200 dura".
            if (sh.m_maxDurability > 0f) parts.Add($"{Mathf.RoundToInt(it.m_durability)}/{Mathf.RoundToInt(sh.m_maxDurability + sh.m_durabilityPerLevel * (q - 1))} dura");
            return string.Join("  ·  ", parts);
        }

        // Fair-market starting price (visible coins), scaled by the item's real stats. You can
        // always change it with the -100/-10/+10/+100 buttons before listing.
        private static long SuggestPrice(ItemDrop.ItemData it, int ench)
        {
            // Every branch rounds down to a multiple of 5 and never goes below Batch (10).
            var sh = it.m_shared;
            string pn = it.m_dropPrefab != null ? it.m_dropPrefab.name : sh.m_name;
            // A flat 500 for "ABP_" prefabs, before any type check.
            if (pn != null && pn.StartsWith("ABP_")) return 500; // cosmetic armor set — flat default
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Material)
            {
                // Materials use the index price per unit, or 5 when the index gives zero or less,
                // times the stack: 7 each × 8 = 56, rounded to 55.
                int per = DrataniaIndex.Price(pn);
                long v = (per > 0 ? per : 5) * Mathf.Max(1, it.m_stack);
                return Mathf.Max(Batch, (int)(v / 5) * 5);
            }
            // Consumables are priced at 15 per unit, e.g. a stack of 3 gives 45 and a single item
            // 15.
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                return Mathf.Max(Batch, (15 * Mathf.Max(1, it.m_stack) / 5) * 5);
            int q = Mathf.Max(1, it.m_quality);
            // Gear starts at 50, plus 60 per quality level above 1 and 120 per enchant level:
            // quality 2 with +3 gives 50 + 60 + 360 = 470.
            long p = 50 + 60 * (q - 1) + 120 * ench;
            // Ammo overrides that at 5 per piece regardless of quality or enchant, e.g. 20 arrows
            // give 100.
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Ammo) p = 5 * Mathf.Max(1, it.m_stack); // ammo priced per piece
            return Mathf.Max(Batch, (int)(p / 5) * 5);
        }

        /// <summary>
        /// The prefab name plus grid slot, so identical items in two slots get separate asking
        /// prices, and moving an item yields a new key.
        /// </summary>
        private static string ItemKey(ItemDrop.ItemData it)
            => $"{(it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name)}|{it.m_gridPos.x},{it.m_gridPos.y}";

        /// <summary>
        /// A missing key starts from 50; the result is floored at 5, e.g. 30 − 100 gives 5, then
        /// the view is redrawn.
        /// </summary>
        private void Adjust(string key, long delta)
        {
            long cur = _askPrice.TryGetValue(key, out var v) ? v : 50;
            _askPrice[key] = Mathf.Max(5, (int)(cur + delta));
            Rebuild();
        }

        // Hand the chosen piece to the PlayerMarketManager and remove it from the inventory.
        private void ListItem(ItemDrop.ItemData it, long price)
        {
            // Sends the listing request and then removes the whole stack from the pack before
            // redrawing.
            var p = Player.m_localPlayer;
            if (p == null || it == null) return;
            var inv = p.GetInventory();
            if (inv == null) return;
            // Nothing is removed when the market manager is absent.
            if (PlayerMarketManager.Instance == null) { Msg("Player Market is offline."); return; }
            string nm = Localization.instance.Localize(it.m_shared.m_name);
            // Full stack removed.
            int stack = it.m_stack;
            PlayerMarketManager.Instance.RequestList(it, price);
            inv.RemoveItem(it, stack);
            // Dropping the key lets a new item later placed in that slot get a fresh suggestion.
            _askPrice.Remove(ItemKey(it));
            Msg($"Listed <color=#FFD86A>{nm}</color> for {price:N0} coins. Watch the website for a buyer!");
            Rebuild();
        }

        /// <summary>
        /// Spends Union Crystals for one item, checking balance, prefab and pack space before
        /// deducting.
        /// </summary>
        private void BuyShop(string item, int price)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var inv = p.GetInventory();
            var prof = CapitalApi.LocalProfile;
            // With no profile the balance counts as 0.
            int crystals = prof != null ? prof.UnionCrystals : 0;
            if (crystals < price)
            {
                Msg($"Need {price} Union Crystal(s) — you have {crystals}.");
                return;
            }
            var pf = ObjectDB.instance?.GetItemPrefab(item);
            if (pf == null) { Msg("Unknown item."); return; }
            // Checks room for exactly one item before any crystals are spent.
            if (!inv.CanAddItem(pf, 1)) { Msg("Your pack is full."); return; }
            // Crystals are deducted before the item is added; MarkDirty then flags the change for
            // Episode3Manager.
            prof.UnionCrystals -= price;
            inv.AddItem(pf, 1);
            Episode3Manager.Instance?.MarkDirty();
            Msg($"Bought <color=#FFD86A>{Localize(item)}</color> for {price} Union Crystal(s).");
            Rebuild();
        }

        // Inventory count by SharedName across the whole pack.
        private static int CountByShared(string shared)
        {
            // Sums stack sizes of every pack item whose shared name matches exactly; a missing
            // player or null name counts as 0.
            var inv = Player.m_localPlayer?.GetInventory();
            if (inv == null || shared == null) return 0;
            int n = 0;
            foreach (var it in inv.GetAllItems())
                if (it?.m_shared != null && it.m_shared.m_name == shared)
                    n += it.m_stack;
            return n;
        }

        /// <summary>
        /// Resolves a prefab name to its shared name token through ObjectDB; any missing link along
        /// the way returns null.
        /// </summary>
        private static string SharedName(string prefabName)
        {
            var pf = ObjectDB.instance?.GetItemPrefab(prefabName);
            var drop = pf?.GetComponent<ItemDrop>();
            return drop?.m_itemData?.m_shared?.m_name;
        }

        /// <summary>
        /// Falls back to the raw prefab name when no shared name is found or localization throws.
        /// </summary>
        private static string Localize(string prefabName)
        {
            string shared = SharedName(prefabName);
            try { return shared != null ? Localization.instance.Localize(shared) : prefabName; }
            catch { return prefabName; }
        }

        // Inventory icon sprite for an item prefab.
        private static Sprite TryIcon(string prefabName)
        {
            // Always the first icon of the prefab, unlike Player Market rows, which choose by
            // variant.
            ItemDrop d = ObjectDB.instance?.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>();
            Sprite[] icons = d?.m_itemData?.m_shared?.m_icons;
            return (icons != null && icons.Length > 0) ? icons[0] : null;
        }

        /// <summary>
        /// Sells up to batch units, capped by what the pack holds, e.g. batch 50 with 12 held sells
        /// 12.
        /// </summary>
        private void Sell(string item, int batch = Batch)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var inv = p.GetInventory();
            string shared = SharedName(item);
            // Unknown prefabs do nothing, not even a message.
            if (shared == null) return;
            int have = CountByShared(shared);
            int take = Mathf.Min(batch, have);
            if (take <= 0) { Msg("You have no " + Localize(item) + " to sell."); return; }
            // Each sell pays the same unit price that Buy charges for this item.
            int perUnitCoins = UltimateDiscount.Apply(DrataniaIndex.Price(item));
            // Removed by shared name, so matching items are taken from anywhere in the pack.
            inv.RemoveItem(shared, take);
            GiveCoins(take * perUnitCoins);
            // Sold goods go into the vault for this player's name under the prefab name, adding
            // supply that Buy can later draw.
            Episode3Manager.Instance?.DepositToVault(p.GetPlayerName(), item, take);
            Msg($"Sold {take} {Localize(item)} for <color=#FFD86A>{take * perUnitCoins}</color> coins.");
            Rebuild();
        }

        /// <summary>
        /// Buys up to batch units, limited in turn by coins, the richest vault's supply and pack
        /// space.
        /// </summary>
        private void Buy(string item, int batch = Batch)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var inv = p.GetInventory();
            int unit = UltimateDiscount.Apply(DrataniaIndex.Price(item)); // discounted unit price
            int coins = CountByShared("$item_coins");
            // A unit price of 0 or less makes nothing affordable; 95 coins at 6 each gives 15,
            // then capped to the batch.
            int affordable = unit > 0 ? coins / unit : 0;
            int take = Mathf.Min(batch, affordable);
            if (take <= 0) { Msg("Not enough coins."); return; }

            // Supply comes from the vault that holds the most of this item.
            var em = Episode3Manager.Instance;
            // Picks the vault holding the most of the item; on a tie the first one found is kept.
            UnionVault src = null;
            if (em?.Data?.Vaults != null)
                foreach (var v in em.Data.Vaults)
                    if (v != null && v.GetQuantity(item) > 0 && (src == null || v.GetQuantity(item) > src.GetQuantity(item)))
                        src = v;
            if (src == null) { Msg("The market is out of " + Localize(item) + "."); return; }
            // Cannot take more than the chosen vault holds.
            take = Mathf.Min(take, (int)src.GetQuantity(item));
            var pf = ObjectDB.instance?.GetItemPrefab(item);
            if (pf == null) { Msg("Unknown item."); return; }
            while (take > 0 && !inv.CanAddItem(pf, take)) take--;
            // The loop above shrinks take one at a time until the pack accepts it; zero means no
            // room even for one.
            if (take <= 0) { Msg("Your pack is full."); return; }
            // The vault withdrawal happens before coins are removed, so a failed withdrawal
            // charges nothing.
            if (!src.Withdraw(item, take)) { Msg("Trade failed."); return; }
            // Coins are removed by shared name, matching how CountByShared counted them.
            inv.RemoveItem("$item_coins", take * unit);
            inv.AddItem(pf, take);
            em.MarkDirty();
            Msg($"Bought {take} {Localize(item)} for <color=#FFD86A>{take * unit}</color> coins.");
            Rebuild();
        }

        /// <summary>
        /// Adds the "Coins" prefab in the given amount; zero or negative amounts, or a missing
        /// prefab, add nothing.
        /// </summary>
        private void GiveCoins(int amount)
        {
            var pf = ObjectDB.instance?.GetItemPrefab("Coins");
            if (pf != null && amount > 0)
                Player.m_localPlayer.GetInventory().AddItem(pf, amount);
        }

        /// <summary>
        /// Top-left HUD message; skipped when there is no MessageHud.
        /// </summary>
        private static void Msg(string m)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, m);
        }

        /// <summary>
        /// Creates a rich-text label under RowParent with a top-centre anchor and a 1-unit black
        /// outline, and tracks it in _objs.
        /// </summary>
        private void Lbl(string text, Vector2 pos, int size, Color col, Font font, TextAnchor align, float w)
        {
            var go = new GameObject("L");
            go.transform.SetParent(RowParent, false);
            var t = go.AddComponent<Text>();
            t.text = text;
            // Falls back to built-in Arial when the given font is null.
            t.font = font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size;
            t.color = col;
            t.alignment = align;
            t.supportRichText = true;
            // Overflow in both directions so long text is never clipped by the w × 26 box.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels ignore raycasts so they do not block buttons beneath them.
            t.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            // The pivot follows alignment: MiddleLeft puts pos at the left edge, MiddleRight at
            // the right edge, anything else at the centre.
            rt.pivot = new Vector2(align == TextAnchor.MiddleLeft ? 0f : align == TextAnchor.MiddleRight ? 1f : 0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, 26);
            rt.anchoredPosition = pos;
            var o = go.AddComponent<Outline>();
            o.effectColor = Color.black;
            o.effectDistance = new Vector2(1f, -1f);
            _objs.Add(go);
        }

        /// <summary>
        /// Top-centre pivot: (cx, topY) is the middle of the rect's top edge, and it grows downward
        /// by h. It does not receive raycasts.
        /// </summary>
        private void FillRect(float cx, float topY, float w, float h, Color col)
        {
            var go = new GameObject("R");
            go.transform.SetParent(RowParent, false);
            var img = go.AddComponent<Image>();
            img.color = col;
            img.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(cx, topY);
            _objs.Add(go);
        }

        /// <summary>
        /// Square, aspect-preserving sprite that ignores raycasts, tracked like the other elements.
        /// </summary>
        private void Icon(float cx, float cy, float size, Sprite sprite)
        {
            var go = new GameObject("I");
            go.transform.SetParent(RowParent, false);
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            // Centre pivot, unlike FillRect: (cx, cy) is the icon's middle.
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = new Vector2(cx, cy);
            _objs.Add(go);
        }

        /// <summary>
        /// Every element the helpers and builders create is registered here so Rebuild can destroy
        /// the previous frame.
        /// </summary>
        private readonly List<GameObject> _objs = new List<GameObject>();
    }
}
