/*
 * Builds and drives the in-game ledger panel: a wood panel with a header, a row of tab buttons and
 * one content area that is torn down and rebuilt whenever the tab or the underlying data changes.
 * Update handles the hotkey and Escape, Open/Close create and destroy the panel root, and
 * RebuildContent dispatches on _tab to one Build* method per tab. Every Build* method draws
 * through the small C* helpers (CRect, CLabel, CIcon, Card and so on), which register what they
 * create in _contentObjs so the next rebuild can destroy it. The Unions tab temporarily reroutes
 * those helpers into a card object through _parentOverride. The Septagon tab also builds a
 * pan/zoom skill wheel whose node clicks mutate the local capital profile and rebuild the tab, and
 * a shared tooltip that hover components fill through the public SetSkillTooltip and
 * SetUnionTooltip methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.SkillTree;
using RenriVan.Episode3.Unions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RenriVan.Episode3.UI;

/// <summary>WoodPanel-based Hel's Ledger HUD: Overview / Territory / Unions / Leaderboard / Septagon / My Haul / help.</summary>
public class Episode3HUD : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and again on every Open, so other UI can reach this HUD before it has ever been
    /// shown; it holds the last instance that ran either method.
    /// </summary>
    public static Episode3HUD Instance { get; private set; }

    /// <summary>Re-renders the panel only if it's already open — never pops the panel open on its own.</summary>
    public void RefreshIfOpen() { if (_root != null) RebuildContent(); }

    /// <summary>
    /// The panel counts as open exactly while the wood panel root exists; Close destroys it and
    /// nulls the field, which is what flips this back to false.
    /// </summary>
    public bool IsOpen => _root != null;

    /// <summary>
    /// Panel size handed to CreateWoodpanel; all content positions below are offsets from the
    /// panel's top-centre, so y values run negative downward from 0.
    /// </summary>
    private const float PanelW = 1280f, PanelH = 960f;
    // The Overview tab is two equal halves with a usable margin on EVERY side of the content box.
    private const float OvLeftX = -440f;                 // portrait column centre — fully inside the left half
    private const float OvColX = 150f;                   // right-column centre — shifted right so it can't run into the tab strip
    private const float OvColW = 840f;                   // right-column width (spans OvColX ± 420, clear of both edges)
    private const float OvPortraitH = 585f;             // ~25% smaller than the original 780
    /// <summary>
    /// Root wood panel, parented to Jotunn's front GUI canvas. Null whenever the HUD is closed;
    /// every drawing helper parents to it, so they must only run while it exists.
    /// </summary>
    private GameObject _root;
    /// <summary>
    /// Everything the current tab created. RebuildContent destroys and clears it; objects parented
    /// under a tracked object (such as a union card) are removed with their parent and need not be
    /// listed.
    /// </summary>
    private readonly List<GameObject> _contentObjs = new List<GameObject>();
    /// <summary>
    /// Index into Tabs and the case value RebuildContent switches on: 0 Overview, 4 Septagon, 5 My
    /// Haul, 6 help. It keeps its value across Close/Open, so the panel reopens on the last tab.
    /// </summary>
    private int _tab;
    /// <summary>
    /// While non-null, CRect, CLabel and CIcon parent to this transform instead of _root, and their
    /// coordinates become relative to it; BuildUnions sets it for the duration of one card and
    /// resets it to null afterwards.
    /// </summary>
    private Transform _parentOverride;
    /// <summary>
    /// Together with _lastHaulSum this is the snapshot Update compares against each frame on the My
    /// Haul tab; a difference in either value triggers one rebuild.
    /// </summary>
    private int _lastHaulCount;
    private long _lastHaulSum; // so the My Haul tab refreshes when a pickup lands while it's open
    /// <summary>
    /// Seven tab captions in display order; their index is the value stored in _tab, so reordering
    /// them requires matching changes in RebuildContent and in the hard-coded 4 and 5 used
    /// elsewhere.
    /// </summary>
    private static readonly string[] Tabs = { "Overview", "Territory", "Unions", "Leaderboard", "Septagon", "My Haul", "?" };
    private UnionType _expandedUnion = UnionType.None; // union card whose member list is open on the Unions tab

    private SkillTooltip _tip;                       // the skill-node hover popup (shared by all nodes)
    private SkillTreeHoverController _hoverCtl;      // brightens the linked circuit/route on node hover
    /// <summary>
    /// Static, so it outlives the panel itself; click handlers set it just before RebuildContent,
    /// and BuildSkillTree resets it to null at its end so the flash is drawn on one rebuild only.
    /// </summary>
    private static string _justUnlockedId;           // node id to play the unlock flash on the next rebuild
    private static Sprite _discSprite, _ringSprite, _radialSprite; // shared soft-blended art: solid disc, inset ring, hub wash
    /// <summary>
    /// Static and filled lazily on the first IconByShared call; once the dictionary exists it is
    /// never rebuilt, even across panel reopenings.
    /// </summary>
    private static Dictionary<string, Sprite> _iconByShared;       // shared item name → icon, built once

    // confirm flow: a small prompt panel
    private GameObject _joinPrompt;


    /// <summary>
    /// Runs every frame, even while the panel is closed, because it is the only place the hotkey is
    /// read.
    /// </summary>
    private void Update()
    {
        // Falls back to F4 when the config entry has not been bound, so the HUD always has a
        // working hotkey.
        KeyCode toggle = Episode3Config.HudToggleKey != null ? Episode3Config.HudToggleKey.Value : KeyCode.F4;
        // The toggle key both opens and closes, subject to CanToggle; Escape only closes, and is
        // checked in the else branch so one frame never handles both keys.
        if (Input.GetKeyDown(toggle) && CanToggle()) { if (IsOpen) Close(); else Open(); }
        else if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        // Live-refresh the My Haul tab — only when the item count or total quantity actually
        // changes, so the list isn't rebuilt (and the scroll doesn't jump) every frame.
        if (IsOpen && _tab == 5)
        {
            // Polled rather than event-driven: the profile is read fresh each frame and only the
            // item count and TotalCapital are compared, which keeps the check cheap.
            var prof = Capital.CapitalApi.LocalProfile;
            int cnt = prof?.LifetimeHaul?.Count ?? 0;
            // The sum tracked is the profile's TotalCapital, not a sum over the haul entries; a
            // missing haul list reads as 0 for both values.
            long sum = prof?.LifetimeHaul != null ? prof.TotalCapital : 0;
            // Both snapshots are updated before rebuilding, so one change causes exactly one
            // rebuild, and an unchanged frame leaves the list and its scroll position alone.
            if (cnt != _lastHaulCount || sum != _lastHaulSum) { _lastHaulCount = cnt; _lastHaulSum = sum; RebuildContent(); }
        }
    }

    // The hotkey only opens — and only when it can't conflict with the game's own chat / console /
    // menu / inventory.
    private bool CanToggle()
    {
        // The checks run in order: the union picker and a missing player block even closing, then
        // closing is allowed regardless of the menus below, and only opening is blocked by menu,
        // inventory, console or chat focus.
        if (UnionSelectionUI.IsOpen) return false;                                           // the one shared picker owns all input
        if (Player.m_localPlayer == null) return false;                     // no character loaded
        if (IsOpen) return true;                                                 // always allow closing
        if (Menu.IsVisible() || InventoryGui.IsVisible() || Console.IsVisible()) return false;
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;    // typing in chat
        return true;
    }

    // Reachable before the panel is first shown (the union picker drops a new member into the Septagon).
    private void Awake() { Instance = this; }

    /// <summary>
    /// The panel root is parented to the shared GUI canvas, not to this component, so it has to be
    /// destroyed explicitly or it would outlive the HUD.
    /// </summary>
    private void OnDestroy() { if (_root != null) Destroy(_root); }

    // ============================ OPEN / CLOSE ============================
    private void Open()
    {
        // Re-asserted here so whichever HUD was opened last is the one other systems reach.
        Instance = this;
        // Opening an already-open panel does nothing; the current tab and content stay as they
        // are.
        if (_root != null) return;
        // Without Jotunn's GUIManager there is no wood panel or button factory, so the HUD quietly
        // stays closed.
        if (GUIManager.Instance == null) return;
        // No union yet? We NEVER open the panel — we just summon the 3D character-creation picker.
        // The panel only ever opens with a real union, so you can't stack reopens mid-choice.
        if (UnionMembership.LocalUnion == UnionType.None) { UnionSelectionUI.Show(); return; }
        // Panel creation failure is logged and leaves _root null, so the following check aborts
        // the open instead of drawing into nothing.
        try { _root = GUIManager.Instance.CreateWoodpanel(
            GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0, 0), PanelW, PanelH, false); }
        catch (Exception e) { Episode3Core.Log?.LogWarning($"[HUD] panel creation failed: {e.Message}"); }
        if (_root == null) return;
        // The chrome (title, tab buttons, Close button) is built once per open and parented
        // directly to _root, outside _contentObjs, so tab switches never rebuild it.
        BuildChrome();
        RebuildContent();
        // Asks Jotunn to block game input while the panel is up; Close is the matching call that
        // releases it.
        GUIManager.BlockInput(true);
    }

    /// <summary>Opens straight to the Septagon tab. Used right after a pick so the player drops into
    /// their union's wheel — with every other node tinted the other unions' colour (see BuildSkillTree).</summary>
    public void OpenToSeptagon()
    {
        // Open already rendered whatever tab was last selected; the tab is switched afterwards and
        // the content rebuilt a second time.
        Open();
        // Open leaves _root null when the player has no union (it shows the picker instead) or the
        // panel could not be created; in both cases the tab is left unchanged.
        if (_root == null) return;
        // Index 4 in Tabs is the Septagon.
        _tab = 4; // Septagon (skill tree)
        RebuildContent();
    }

    /// <summary>
    /// Destroying the root also takes the chrome, any open join or member-stats prompt and every
    /// content object with it; the list is cleared because its entries are now destroyed objects.
    /// </summary>
    private void Close()
    {
        if (_root != null) { Destroy(_root); _root = null; }
        _contentObjs.Clear();
        // Releases the input block taken in Open; it is called even if the root was already gone.
        GUIManager.BlockInput(false);
    }

    // ============================ CHROME (header + tabs) ============================
    private void BuildChrome()
    {
        // GUIManager may be null, so fonts and the orange colour are read with null propagation
        // and a hard-coded orange is the fallback.
        var gui = GUIManager.Instance;
        Font bold = gui?.AveriaSerifBold, serif = gui?.AveriaSerif; Color orange = gui?.ValheimOrange ?? new Color(1f, 0.64f, 0.1f);
        // Label is used directly instead of CLabel so the header is not added to _contentObjs and
        // survives every content rebuild.
        Label(_root.transform, "HEL'S LEDGER", new Vector2(0, -40), 30, orange, bold, TextAnchor.UpperCenter, 1220);
        Label(_root.transform, "Aurora · Episode III", new Vector2(0, -70), 13, new Color(0.7f, 0.66f, 0.52f), serif, TextAnchor.UpperCenter, 1220);
        const float gap = 10f;
        // Tab width is the smaller of 190 and an even share of 1200 px after gaps: with 7 tabs and
        // 10 px gaps that is (1200 − 60) / 7 ≈ 162.9 px, so the row spans exactly 1200 px.
        float w = Mathf.Min(190f, (1200f - (Tabs.Length - 1) * gap) / Tabs.Length);
        float total = Tabs.Length * w + (Tabs.Length - 1) * gap;
        // First tab centre sits half a tab in from the left end of the centred row: −1200/2 +
        // 162.9/2 ≈ −518.6, then each tab steps right by w + gap.
        float x = -total / 2f + w / 2f;
        for (int i = 0; i < Tabs.Length; i++) {
            // Copies the loop counter so each click handler captures its own tab index rather than
            // the shared loop variable.
            int idx = i;
            GameObject b = null;
            // A failed button is skipped silently; the loop still advances x so the remaining tabs
            // keep their positions.
            try { b = gui.CreateButton(Tabs[i], _root.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(x, -104), w, 38); } catch { }
            if (b != null) { var btn = b.GetComponent<Button>(); if (btn != null) btn.onClick.AddListener(() => { _tab = idx; RebuildContent(); }); }
            x += w + gap;
        }
        // Anchored to the panel's bottom edge, 34 px up; its width is the OvColX constant (150).
        try { var cb = gui.CreateButton("Close", _root.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 34), OvColX, 38); if (cb != null) cb.GetComponent<Button>()?.onClick.AddListener(Close); } catch { }
    }

    /// <summary>
    /// The single redraw entry point for tab content: clear everything the last build registered,
    /// then call the builder for the current tab.
    /// </summary>
    private void RebuildContent()
    {
        // Entries may already be destroyed (for example by a parent destroyed earlier), hence the
        // null check before Destroy.
        foreach (var o in _contentObjs) if (o != null) Destroy(o);
        _contentObjs.Clear();
        // A _tab outside 0–6 matches no case and leaves the content area empty.
        switch (_tab)
        {
            case 0: BuildOverview(); break;
            case 1: BuildTerritory(); break;
            case 2: BuildUnions(); break;
            case 3: BuildLeaderboard(); break;
            case 4: BuildSkillTree(); break;
            case 5: BuildHaul(); break;
            case 6: BuildHelp(); break;
        }
    }

    /// <summary>
    /// Renders the static help tab: a getting-started band across the top, then two columns of
    /// titled sections stacked by HelpSection.
    /// </summary>
    private void BuildHelp()
    {
        var gold = new UnityEngine.Color(0.95f, 0.82f, 0.42f);
        var ink = new UnityEngine.Color(0.86f, 0.82f, 0.68f);
        CLabel("HOW HEL'S LEDGER WORKS", new UnityEngine.Vector2(0, -150), 22, gold, GUIManager.Instance?.AveriaSerifBold, TextAnchor.MiddleCenter, 900);
        CLabel("A merchant's war over a dead world's debt.", new UnityEngine.Vector2(0, -176), 13, new UnityEngine.Color(0.78f, 0.6f, 0.45f), GUIManager.Instance?.AveriaSerif, TextAnchor.MiddleCenter, 900);
        CDivider(-194, 760);
        // Background band placed behind the getting-started text; both start near y −188/−206 so
        // the text sits on it.
        CRect(0, -206, 1100, 74, new UnityEngine.Color(0.14f, 0.09f, 0.03f, 0.6f));
        // The claim threshold is read from InfluenceZone.CostFor(1) at build time, so the help
        // text follows the value used by the Territory tab rather than a fixed number.
        HelpText("<color=#FFD86A><b>GETTING STARTED</b></color>\n" +
                 "<color=#E0C060>1</color>  Open the <b>Septagon</b> tab and <b>join a union</b>.   <color=#E0C060>2</color>  <b>Build outside Midgard</b> — every few pieces earns Influence, and at <color=#FFD86A>" + RenriVan.Episode3.Territory.InfluenceZone.CostFor(1).ToString("N0") + "</color> the land becomes yours.   " +
                 "<color=#E0C060>3</color>  Gather your union's resource <b>on union land</b> for <color=#FFD86A>×10</color> Capital.\n" +
                 "<color=#E0C060>4</color>  Spend tiers in the Septagon and build an <b>Aurora Market</b> (Hammer → Crafting) to trade.   <color=#E0C060>5</color>  Where your borders meet a rival's, a <b>Border Clash</b> decides the frontier.", new UnityEngine.Vector2(0, -188), 1060, 80, 14, ink, TextAnchor.UpperCenter);
        // Two 520-px columns centred at ±278, leaving a 36-px gutter between them.
        float w = 520, left = -278, right = 278;
        // Each column tracks its own running top; HelpSection returns the next free y, so sections
        // in a column stack without overlapping.
        float lastL = -308, lastR = -308;
        // With bodyH 96 each section consumes 32 + 96 + 12 = 140 px: the left column tops run
        // −308, −448, −588, −728, ending at −868.
        lastL = HelpSection("TRADE UNIONS", left, lastL, w, 96, "Seven unions, each favouring a resource with its own perks, skill tree, market shop and signature COMPANION. Switch later from the Overview (5000 coins, 7-day cooldown, resets your tree). Crowded unions lock until the others catch up.");
        lastL = HelpSection("TERRITORY & INFLUENCE", left, lastL, w, 96, "The map starts unclaimed. VARIED building outside Midgard earns <color=#8FD8FF>Influence</color> — repeating one piece pays ever less, and tearing your builds down takes it back. Bank enough and the ground becomes a named territory of your union, growing with every threshold. See the TERRITORY tab.");
        lastL = HelpSection("CAPITAL SCORE", left, lastL, w, 96, "Your economy AND your EXP. Earn it from coins, gathering your union's resource on union land (×10), and exploration — each item pays once. Every TIER grants a capital point + an Activity Crate; every 5 tiers add a GRAND MODIFIER (union-wide, stacking) and a new biome's rare drops.");
        lastL = HelpSection("THE SEPTAGON", left, lastL, w, 96, "Your union's skill wheel. Spend capital points on passives, extra inventory rows, your union shop, the central War Cry, and your union's giant COMPANION node. Connected nodes unlock outward.");
        lastR = HelpSection("THE MARKET — DRATANIA INDEX", right, lastR, w, 96, "Build an Aurora Market, then trade at live, supply-driven prices. Selling deposits into your union vault and pays coins; a fuller vault means richer SUNDAY PAYOUTS — weekly coins + your union's signature resource, delivered to every member's Activity Crate.");
        lastR = HelpSection("WAR — CLASHES & THE WAR CRY", right, lastR, w, 96, "When two unions' territory touches, a BORDER CLASH opens by itself: PvP switches on inside those two unions' land and the first kill takes the contested frontier zone. For total war, learn the War Cry at your capstone, fill the War Bar on rival land and declare.");
        lastR = HelpSection("HEL'S SPELL", right, lastR, w, 96, "Every so often of ACTIVE play, Hel offers three bargains — each a real boon tied to a real bane. Picks stack until logout, so each session becomes its own build. Your current pacts are listed in the Overview and the Compendium (Active effects book).");
        lastR = HelpSection("COMPANIONS & BIOME DROPS", right, lastR, w, 96, "Each union's companion node grants a signature ally — a ship, a war-Lox, a dragon — as a re-usable charter that returns on a cooldown if it falls. Meanwhile every 5 capital tiers unlocks a biome's gear as glowing rare drops from your kills.");
    }

    /// <summary>
    /// Draws one help block (title bar, title, wrapped body) and returns where the next block in
    /// the same column should start.
    /// </summary>
    private float HelpSection(string title, float x, float yTop, float w, float bodyH, string body)
    {
        var gui = GUIManager.Instance;
        CRect(x, yTop, w, 26, new UnityEngine.Color(0.42f, 0.28f, 0.08f, 0.85f));
        CLabel(title, new UnityEngine.Vector2(x, yTop - 13), 14, new UnityEngine.Color(1f, 0.86f, 0.45f), gui?.AveriaSerifBold, TextAnchor.MiddleCenter, w - 12);
        HelpText(body, new UnityEngine.Vector2(x, yTop - 32), w - 24, bodyH, 13, new UnityEngine.Color(0.86f, 0.82f, 0.68f), TextAnchor.UpperLeft);
        // Next top = header bar and spacing (32) + the reserved body height + a 12-px gap; the
        // body's real wrapped height is not measured, so long text can run past the reserved
        // space.
        return yTop - 32 - bodyH - 12;
    }

    /// <summary>
    /// Wrapping rich-text block for long copy, unlike Label, which never wraps; anchored and
    /// pivoted at top-centre so pos is the middle of its top edge.
    /// </summary>
    private void HelpText(string text, UnityEngine.Vector2 pos, float w, float h, int size, UnityEngine.Color col, TextAnchor anchor)
    {
        var gui = GUIManager.Instance;
        var go = new UnityEngine.GameObject("HelpText", typeof(UnityEngine.RectTransform)); go.transform.SetParent(_root.transform, false);
        var t = go.AddComponent<UnityEngine.UI.Text>();
        t.text = text; t.font = gui?.AveriaSerif ?? UnityEngine.Resources.GetBuiltinResource<UnityEngine.Font>("Arial.ttf");
        t.fontSize = size; t.color = col; t.alignment = anchor; t.lineSpacing = 1.3f;
        // Wrap horizontally within w but overflow vertically, so text is never cut off even if it
        // outgrows h.
        t.horizontalOverflow = UnityEngine.HorizontalWrapMode.Wrap; t.verticalOverflow = UnityEngine.VerticalWrapMode.Overflow; t.supportRichText = true;
        var rt = go.transform as UnityEngine.RectTransform; rt.anchorMin = rt.anchorMax = new UnityEngine.Vector2(0.5f, 1f); rt.pivot = new UnityEngine.Vector2(0.5f, 1f);
        rt.sizeDelta = new UnityEngine.Vector2(w, h); rt.anchoredPosition = pos;
        var o = go.AddComponent<UnityEngine.UI.Outline>(); o.effectColor = UnityEngine.Color.black; o.effectDistance = new UnityEngine.Vector2(1, -1);
        // Registered as content so tab switches remove it.
        _contentObjs.Add(go);
    }

    // ============================ TAB: OVERVIEW ============================
    private static string PrettyBiome(Heightmap.Biome b) => b switch {
        Heightmap.Biome.Meadows => "Meadows", Heightmap.Biome.BlackForest => "Black Forest", Heightmap.Biome.Swamp => "Swamp",
        Heightmap.Biome.Mountain => "Mountain", Heightmap.Biome.Plains => "Plains", Heightmap.Biome.Mistlands => "Mistlands",
        Heightmap.Biome.AshLands => "Ashlands", Heightmap.Biome.DeepNorth => "Deep North", Heightmap.Biome.Ocean => "Ocean", _ => b.ToString() };

    /// <summary>
    /// Overview tab: a live character portrait (and a Grand Modifier button when one is pending) in
    /// the left column, and a vertical stack of cards in the right column. The right column uses a
    /// running y (yN) that each card decrements by its height plus spacing, so optional banners
    /// push everything below them down.
    /// </summary>
    private void BuildOverview()
    {
        var gui = GUIManager.Instance;
        Font bold = gui?.AveriaSerifBold, serif = gui?.AveriaSerif;
        var gold = new UnityEngine.Color(0.86f, 0.73f, 0.42f);
        var faint = new UnityEngine.Color(0.74f, 0.70f, 0.56f);
        var ink = new UnityEngine.Color(0.96f, 0.90f, 0.70f);

        // Def may be null (no union or unknown type); each use below falls back to a neutral grey
        // or a "no union" message.
        var def = UnionRegistry.Get(UnionMembership.LocalUnion);
        var profile = Capital.CapitalApi.LocalProfile;
        // "Viking" is shown when no local player object exists.
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Viking";
        // The union colour tints the portrait frame, the banner, the crystal card and its bar.
        var accent = def != null ? def.Color : new UnityEngine.Color(0.7f, 0.7f, 0.7f);

        // ---------------- LEFT column: portrait (the dummy preview of YOUR viking) ----------------
        const float leftX = OvLeftX, colW = OvColW;
        // Left column cursor; starts level with the right column's first card so both halves share
        // a top line.
        float yL = -168;
        CPortrait(leftX, yL, 310, OvPortraitH, accent);
        yL -= OvPortraitH + 18;   // breathing room above the buff banner so it can never touch the portrait
        // Grand Modifier available → a prominent button on the character panel.
        int gm = RenriVan.Episode3.Unions.GrandModifierUI.PendingForLocal();
        // The button only appears when GrandModifierUI reports at least one pending pick; its
        // caption shows the count, for example "×2".
        if (gm > 0)
        {
            // Button creation and wiring share one try block, so any failure drops the whole
            // button rather than leaving an unwired one.
            try { var gb = gui.CreateButton($"⚡ Grand Modifier  ×{gm}", _root.transform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(leftX, yL), 300, 42);
                if (gb != null) { _contentObjs.Add(gb); foreach (var t in gb.GetComponentsInChildren<Text>(true)) t.color = new UnityEngine.Color(1f, 0.84f, 0.4f);
                    gb.GetComponent<Button>()?.onClick.AddListener(() => { RenriVan.Episode3.Unions.GrandModifierUI.Instance?.ShowPicker(); }); } } catch { }
            yL -= 50;
        }
        // Right column cursor; every card below is placed at yN and then moves it down.
        float yN = -168;

        // ---------------- RIGHT column: union banner, capital, tier ----------------
        // Union identity banner — the emblem on both sides of the name.
        Card(OvColX, yN, OvColW, 74, accent, 0.9f);
        // Thin accent stripe near the card's right edge, mirroring the Card accent bar on the
        // left.
        CRect(OvColX + OvColW / 2f - 14, yN - 6, 3, 62, accent);
        // Emblem icons are drawn on both sides only if the union's emblem item resolves to a
        // sprite; otherwise the banner shows just the texts.
        if (def != null) { var emb = TryGetItemIcon(def.EmblemItem);
            if (emb != null) { CIcon(OvColX - OvColW / 2f + 56, yN - 15, 44, emb); CIcon(OvColX + OvColW / 2f - 56, yN - 15, 44, emb); } }
        CLabel(name, new UnityEngine.Vector2(OvColX, yN - 22), 24, ink, bold, TextAnchor.UpperCenter, 660);
        CLabel(def != null
                ? $"<color={def.ColorHex}>{def.Name}</color>  ·  <i>\"{def.Tagline}\"</i>"
                : "<color=#C8A0A0>No union chosen — open the Septagon</color>",
            new UnityEngine.Vector2(OvColX, yN - 52), 13, faint, serif, TextAnchor.UpperCenter, 660);
        // Banner height (74) plus a 16-px gap.
        yN -= (74 + 16);
        // LAND RUSH banner — only during the event.
        string rushLine = RenriVan.Episode3.Events.LandRush.HudLine();
        // LandRush.HudLine returns an empty or null string outside the event, which skips the
        // banner and its 40 px entirely.
        if (!string.IsNullOrEmpty(rushLine))
        {
            CRect(OvColX, yN - 12, OvColW, 30, new UnityEngine.Color(0.10f, 0.22f, 0.10f, 0.66f));
            CLabel(rushLine, new UnityEngine.Vector2(OvColX, yN - 12), 12, new UnityEngine.Color(0.74f, 0.92f, 0.74f), bold, TextAnchor.UpperCenter, OvColW - 16);
            yN -= (30 + 10);
        }
        // Only the Runner union sees its rotating hunt biome; other unions skip these 42 px.
        if (UnionMembership.LocalUnion == UnionType.Runner)
        {
            yN -= 8;
            CRect(OvColX, yN, OvColW, 34, new UnityEngine.Color(0.20f, 0.12f, 0.04f, 0.6f));
            CLabel($"<color=#FFD86A>HUNT BIOME:</color>  {PrettyBiome(RenriVan.Episode3.Capital.RotatingBiomeFocus.Current)}", new UnityEngine.Vector2(OvColX, yN), 15, ink, bold, TextAnchor.UpperCenter, OvColW - 16);
            yN -= 34;
        }
        // Common gap before the capital card, applied whether or not the optional banners above
        // were drawn.
        yN -= 18;

        // CAPITAL panel — union-boosted earned total + the breakdown + a global rank.
        Card(OvColX, yN, OvColW, 196, new UnityEngine.Color(0.95f, 0.70f, 0.20f, 0.9f), 0.9f);
        // A missing profile reads as zero capital; the skill-tree calls below receive the same
        // possibly-null profile.
        long earnedTotal = profile?.TotalCapital ?? 0;
        // Tier progress comes from SkillTreeApi: cur is the capital earned into the current tier
        // and span is that tier's full size, which together drive the bar below.
        int avail = RenriVan.Episode3.SkillTree.SkillTreeApi.AvailablePoints(profile);
        int tier = RenriVan.Episode3.SkillTree.SkillTreeApi.Level(profile);
        long cur = RenriVan.Episode3.SkillTree.SkillTreeApi.IntoCurrentTier(profile);
        long span = RenriVan.Episode3.SkillTree.SkillTreeApi.CurrentTierSpan(profile);
        // Rank is computed from the local records only (see ComputeLocalRank); 0 means the player
        // was not found and is shown as "Unranked".
        int rank = ComputeLocalRank();
        CLabel("CAPITAL SCORE", new UnityEngine.Vector2(OvColX - 310, yN - 20), 12, gold, bold, TextAnchor.UpperLeft, 240);
        CLabel($"{(rank > 0 ? $"Ledger rank <color=#FFD86A>#{rank}</color>" : "Unranked")}" +
               $"   ·   <color=#FFD86A>{avail}</color> unspent",
            new UnityEngine.Vector2(OvColX + 310, yN - 20), 12, faint, serif, TextAnchor.UpperRight, 340);
        CLabel($"{earnedTotal:N0}", new UnityEngine.Vector2(OvColX, yN - 62), 50, new UnityEngine.Color(1f, 0.84f, 0.32f), bold, TextAnchor.UpperCenter, OvColW);
        // The per-source breakdown line is omitted entirely when there is no profile.
        if (profile != null)
            CLabel($"Coins {profile.FromCoins:N0}   ·   Resources {profile.FromResources:N0}   ·   " +
                   $"Exploration {profile.FromExploration:N0}   ·   Other {profile.FromMisc:N0}",
                new UnityEngine.Vector2(OvColX, yN - 102), 12, faint, serif, TextAnchor.UpperCenter, OvColW - 48);
        CLabel($"TIER <color=#FFD86A>{tier}</color>", new UnityEngine.Vector2(OvColX - 310, yN - 142), 17, new UnityEngine.Color(1f, 0.84f, 0.32f), bold, TextAnchor.UpperLeft, 140);
        // The progress bar starts at x = OvColX − 140 = 10 and is 570 px wide; rects are placed by
        // centre, hence the barW / 2 offsets below.
        const float barW = 570, barX = OvColX - 140;
        CRect(barX + barW / 2f, yN - 132, barW, 20, new UnityEngine.Color(0.03f, 0.025f, 0.02f, 0.92f));
        // Fill fraction is cur / span, with span floored at 1 to avoid dividing by zero and
        // clamped to 0..1: 250 into a 1000-span tier gives 570 × 0.25 = 142.5 px.
        float fillW = barW * Mathf.Clamp01(cur / Mathf.Max(1f, span));
        // Fills of 1 px or less are not drawn, so an empty tier shows only the dark groove.
        if (fillW > 1f) CRect(barX + fillW / 2f, yN - 132, fillW, 20, new UnityEngine.Color(0.95f, 0.70f, 0.20f, 0.95f));
        CLabel($"{cur:N0} / {span:N0}", new UnityEngine.Vector2(barX + barW / 2f, yN - 142), 12, ink, bold, TextAnchor.UpperCenter, barW);
        CLabel($"→ Tier {tier + 1}", new UnityEngine.Vector2(OvColX + 310, yN - 142), 13, faint, bold, TextAnchor.UpperRight, 110);
        CLabel("<i>Every tier: +1 capital point and an Activity Crate. Every 5: a Grand Modifier and a new biome's drops.</i>",
            new UnityEngine.Vector2(OvColX, yN - 174), 11, new UnityEngine.Color(0.62f, 0.58f, 0.47f), serif, TextAnchor.UpperCenter, OvColW - 48);
        yN -= (196 + 16);

        // UNION CRYSTALS — the parallel progression bar (separate from Capital).
        Card(OvColX, yN, OvColW, 78, new UnityEngine.Color(accent.r, accent.g, accent.b, 0.9f), 0.9f);
        // Crystal count and bar fraction come straight from the profile; CrystalBar is clamped so
        // an out-of-range value cannot overdraw the 780-px groove.
        int crystals = profile != null ? profile.UnionCrystals : 0;
        CLabel($"UNION CRYSTALS  <color=#FFD86A>{crystals}</color>", new UnityEngine.Vector2(OvColX - 310, yN - 20), 12, gold, bold, TextAnchor.UpperLeft, 280);
        CLabel("<i>earned doing your union's work on union land</i>", new UnityEngine.Vector2(OvColX + 310, yN - 20), 11, faint, serif, TextAnchor.UpperRight, 360);
        // Bar colour is the union colour lifted 10% toward white (c × 0.9 + 0.1), so a dark union
        // colour stays visible on the dark groove.
        OvBar(OvColX, yN - 44, 780, profile != null ? Mathf.Clamp01(profile.CrystalBar) : 0f, new UnityEngine.Color(accent.r * 0.9f + 0.1f, accent.g * 0.9f + 0.1f, accent.b * 0.9f + 0.1f, 0.95f));
        yN -= (78 + 16);

        // BIOME DROPS — unlocks with capital tier; the details sit behind a "?" hover.
        int capTier = profile != null ? RenriVan.Episode3.SkillTree.SkillTreeApi.Level(profile) : 0;
        // Number of biomes unlocked at the player's capital tier; index unlocked is the next
        // biome, index unlocked − 1 the latest.
        int unlocked = RenriVan.Episode3.Loot.BiomeLoot.UnlockedCount(capTier);
        string[] names = { "Meadows", "B.Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands" };
        // The card accent glows with the latest unlocked biome's colour; with none unlocked, or a
        // count beyond the biome table, it stays grey.
        var lit = unlocked > 0 && unlocked <= RenriVan.Episode3.Loot.BiomeLoot.Biomes.Length ? RenriVan.Episode3.Loot.BiomeLoot.Biomes[unlocked - 1].Glow : new UnityEngine.Color(0.4f, 0.38f, 0.33f);
        Card(OvColX, yN, OvColW, 136, lit, 0.9f);
        CLabel($"BIOME DROPS  <color=#FFD86A>{unlocked}</color><color=#8A8674>/{names.Length}</color>", new UnityEngine.Vector2(OvColX - 310, yN - 20), 12, gold, bold, TextAnchor.UpperLeft, 240);
        // Past the last of the seven names every biome is open and the "next" hint is replaced
        // with a closing line.
        string next = unlocked < names.Length ? $"<i>next: <color=#FFD86A>{names[unlocked]}</color> at Tier {RenriVan.Episode3.Loot.BiomeLoot.MilestoneTier(unlocked)}</i>" : "<i>every biome's gear can drop for you</i>";
        CLabel(next, new UnityEngine.Vector2(OvColX - 350, yN - 20), 11, new UnityEngine.Color(0.68f, 0.63f, 0.51f), serif, TextAnchor.UpperCenter, 400);
        CHelp(OvColX + OvColW / 2f - 14, yN - 20, "<color=#FFD86A><b>Biome Drops</b></color>\nEvery 5 capital tiers unlocks a biome. Monsters you slay can then rarely drop that biome's gear — glowing, beam-lit and carrying a random Chaos enchantment. More tiers, more biomes, better loot.");
        // Biome cards — sized to fit all 7 inside the centre column with breathing room between them.
        float cardW = (OvColW - 48f) / 7f;
        float cardGap = 8f;               // breathing room between cards
        // First card centre: the left edge of that 792-px strip (150 − 396 = −246) plus half a
        // card, ≈ −189.4; each later card steps cardW + 8 ≈ 121.1 px right.
        float sx = OvColX - (OvColW - 48f) / 2f + cardW / 2f;
        float rowTopC = yN - 38;
        for (int j = 0; j < names.Length; j++)
        {
            // Cards before the unlocked count are lit, the card at exactly that index is marked as
            // next, and the rest stay dim.
            bool on = j < unlocked;
            bool nxt = j == unlocked;
            var bc = j < RenriVan.Episode3.Loot.BiomeLoot.Biomes.Length ? RenriVan.Episode3.Loot.BiomeLoot.Biomes[j].Glow : UnityEngine.Color.grey;
            // The "next" ring is drawn first and 4 px wider; the inner card is then shrunk by 3 px
            // and nudged down 1.5 px so the ring shows around it.
            if (nxt) CRect(sx, rowTopC, cardW + 4, 86, new UnityEngine.Color(1f, 0.84f, 0.32f, 0.8f)); // "next up" ring
            // Unlocked cards are filled with the biome colour darkened to 22%; locked ones use a
            // fixed near-black.
            CRect(sx, rowTopC - (nxt ? 1.5f : 0f), cardW - (nxt ? 3f : 0), 86 - (nxt ? 3f : 0),
                  on ? new UnityEngine.Color(bc.r * 0.22f, bc.g * 0.22f, bc.b * 0.22f, 0.96f) : new UnityEngine.Color(0.055f, 0.05f, 0.04f, 0.94f));
            CRect(sx, rowTopC - (nxt ? 1.5f : 0f), cardW - 3, 3, on ? bc : new UnityEngine.Color(0.25f, 0.23f, 0.19f, 0.9f));
            // The card icon is the biome's first gear item; a biome with no gear, or an index past
            // the table, gets no icon.
            var icon = j < RenriVan.Episode3.Loot.BiomeLoot.Biomes.Length && RenriVan.Episode3.Loot.BiomeLoot.Biomes[j].Gear.Length > 0 ? TryGetItemIcon(RenriVan.Episode3.Loot.BiomeLoot.Biomes[j].Gear[0]) : null;
            if (icon != null) CIcon(sx, rowTopC - 10, 36, icon, on ? UnityEngine.Color.white : new UnityEngine.Color(0.34f, 0.33f, 0.3f, 0.95f));
            CLabel(names[j], new UnityEngine.Vector2(sx, rowTopC - 57), 11, on ? bc : new UnityEngine.Color(0.55f, 0.52f, 0.45f), bold, TextAnchor.UpperCenter, cardW + 10); // lower — clear of the icon
            // Sub-label priority: unlocked, then a gold tier requirement for the next biome, then
            // a dim tier requirement for later ones.
            string sub = on ? "<color=#8FCF8F>unlocked</color>"
                          : nxt ? $"<color=#FFD86A>Tier {RenriVan.Episode3.Loot.BiomeLoot.MilestoneTier(j)}</color>"
                          : $"<color=#6A6357>Tier {RenriVan.Episode3.Loot.BiomeLoot.MilestoneTier(j)}</color>";
            CLabel(sub, new UnityEngine.Vector2(sx, rowTopC - 73), 10, faint, bold, TextAnchor.UpperCenter, cardW + 10); // below the name
            sx += cardW + cardGap;
        }
        // Moves past the card row: 38 px header offset + 86 px cards + 16 px gap.
        yN -= (38 + 86 + 16);
        // HEL'S SPELL — pact strip: live countdown to the next draw + the pacts currently in force.
        BuildHelsSpellStrip(gui, bold, serif, gold, faint, OvColX, OvColW, ref yN);

        // My Haul button
        yN -= 6;
        // Both buttons sit side by side at the same yN; My Haul switches to tab 5 in place, while
        // Union Vault hands this HUD to UnionVaultUI.Open.
        try { var hb = gui.CreateButton("View My Haul", _root.transform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(5, yN), 270, 44); if (hb != null) { _contentObjs.Add(hb); hb.GetComponent<Button>()?.onClick.AddListener(() => { _tab = 5; RebuildContent(); }); } } catch { }
        // Union Vault — the shared stock, deposit & withdraw (bank vault)
        try { var vb = gui.CreateButton("Union Vault", _root.transform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(295, yN), 270, 44); if (vb != null) { _contentObjs.Add(vb); vb.GetComponent<Button>()?.onClick.AddListener(() => UnionVaultUI.Open(this)); } } catch { }
    }

    // -- Overview shared helpers --
    /// <summary>A standalone progress bar with a dark groove (the boxed-chip pill style).</summary>
    private void OvBar(float cx, float cy, float w, float pct, UnityEngine.Color fill)
    {
        // Dark groove first, then the fill on top; the same 18-px pill shape is reused on the
        // Overview and Territory tabs.
        CRect(cx, cy, w, 18f, new UnityEngine.Color(0.05f, 0.04f, 0.03f, 0.88f));
        float fillW = w * Mathf.Clamp01(pct);
        // The fill is left-aligned inside the groove: its centre is the groove's left edge plus
        // half the fill width. Fills of 1 px or less are skipped.
        if (fillW > 1f) CRect(cx - w / 2f + fillW / 2f, cy, fillW, 18f, fill);
    }

    /// <summary>HEL'S SPELL pact strip on the Overview: the live session-clock countdown, a progress
    /// bar to the next draw, the pending-draw button when one's waiting, and every pact in force.
    /// Silently does nothing if the feature is disabled in config.</summary>
    private void BuildHelsSpellStrip(GUIManager gui, Font bold, Font serif, UnityEngine.Color gold, UnityEngine.Color faint,
                                     float cx, float w, ref float y)
    {
        // A config entry that is not bound counts as enabled; only an explicit false hides the
        // strip.
        if (Episode3Config.HelsSpellEnabled != null && !Episode3Config.HelsSpellEnabled.Value) return;
        var acc = new UnityEngine.Color(0.74f, 0.55f, 0.96f);
        var taken = RenriVan.Episode3.HelsSpell.HelsSpellManager.Taken;
        bool pending = RenriVan.Episode3.HelsSpell.HelsSpellManager.DrawPending;
        // The card grows from 84 to 104 px when there are pacts, to make room for the pact-name
        // line at y − 78.
        float h = taken.Count > 0 ? 104 : 84;
        Card(cx, y, w, h, new UnityEngine.Color(acc.r, acc.g, acc.b, 0.9f), 0.9f);
        // header: title + pact count (left/center)
        string title = taken.Count > 0 ? $"HEL'S SPELL  <color=#FFD86A>{taken.Count}</color><color=#8A8674> pact{(taken.Count == 1 ? "" : "s")}</color>" : "HEL'S SPELL";
        CLabel(title, new UnityEngine.Vector2(cx - w / 2f + 24, y - 20), 12, acc, bold, TextAnchor.UpperLeft, 280);
        // suffix: either "draw pending" or the countdown line
        string suffix = pending ? "<color=#D8A0FF>a bargain awaits — choose below</color>"
                       : RenriVan.Episode3.HelsSpell.HelsSpellManager.IsIdle ? "<color=#8A8674><i>paused — you've gone idle</i></color>"
                       : $"<color=#9A9380><i>next pact in ~{Mathf.CeilToInt(RenriVan.Episode3.HelsSpell.HelsSpellManager.SecondsRemaining / 60f)} min of play</i></color>";
        // The status line is chosen in order: a pending draw wins, then idle, then a countdown
        // rounded up to whole minutes (61 s remaining reads "~2 min").
        CLabel(suffix, new UnityEngine.Vector2(cx + 60, y - 20), 11, faint, serif, TextAnchor.UpperLeft, 400);
        CHelp(cx + w / 2f - 30, y - 20, "<color=#B07FD0><b>Hel's Spell</b></color>\nEvery so often of ACTIVE play, Hel offers three bargains — a boon tied to a bane, in four rarities up to legendary. Picks stack until you log out. Your current pacts are listed here and in the Compendium.");
        // progress bar to the next draw (full while a draw is pending)
        OvBar(cx, y - 44, w - 60, pending ? 1f : RenriVan.Episode3.HelsSpell.HelsSpellManager.Progress, pending ? new UnityEngine.Color(0.86f, 0.56f, 1f, 0.95f) : new UnityEngine.Color(0.48f, 0.32f, 0.62f, 0.95f));
        // At most four pact names are listed; any extra are summarised as "+N", so seven pacts
        // read four names then "+3".
        if (taken.Count > 0)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < taken.Count && i < 4; i++)
            {
                if (i > 0) sb.Append("<color=#6A6357>  ·  </color>");
                sb.Append($"<color=#B08FD8>{taken[i].Name}</color>");
            }
            if (taken.Count > 4) sb.Append($"<color=#8A8674>  +{taken.Count - 4}</color>");
            sb.Append("<color=#6A6357>   —   see Compendium</color>");
            CLabel(sb.ToString(), new UnityEngine.Vector2(cx, y - 78), 12, faint, serif, TextAnchor.UpperCenter, w - 40);
        }
        // The caller's cursor moves past the card and a 14-px gap; because y is passed by ref,
        // BuildOverview continues from here.
        y -= h + 14;
        // big pending-draw button under the strip
        if (pending)
        {
            try {
                // The pending-draw button is only created while a draw waits, and moves the cursor
                // by a further 42 px.
                var db = gui.CreateButton("☠  Choose your bargain", _root.transform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(cx, y), 260, 36);
                if (db != null) { _contentObjs.Add(db);
                    foreach (var t in db.GetComponentsInChildren<Text>(true)) t.color = acc;
                    // The HUD is closed before the draw UI opens, which also releases the input
                    // block taken in Open.
                    db.GetComponent<Button>()?.onClick.AddListener(() => { Close(); RenriVan.Episode3.HelsSpell.HelsSpellUI.Instance?.ShowDraw(); }); }
            } catch { }
            y -= 42;
        }
    }

    // ============================ TAB: TERRITORY ============================
    // Land is claimed by VARIED building outside Midgard, which raises Influence toward a banked
    // threshold. This tab shows where the player stands, the world's powers and the union's holdings.
    private void BuildTerritory()
    {
        // Territory tab: a header, an optional Land Rush banner, then one of three layouts: a
        // message when the player has no union, an empty-world explainer when nothing is claimed
        // and the player is outside Midgard, or the full view with the "where you stand" card,
        // influence progress, world standings and the union's holdings.
        var gui = GUIManager.Instance;
        Font bold = gui?.AveriaSerifBold, serif = gui?.AveriaSerif;
        var gold  = new UnityEngine.Color(0.86f, 0.73f, 0.42f);
        var faint = new UnityEngine.Color(0.74f, 0.70f, 0.56f);
        var ink   = new UnityEngine.Color(0.96f, 0.90f, 0.70f);
        var infl  = new UnityEngine.Color(0.50f, 0.82f, 1.00f);

        CLabel("TERRITORY", new UnityEngine.Vector2(0, -158), 22, gold, bold, TextAnchor.UpperCenter, 500);
        CLabel("<i>Land is not granted here. It is built.</i>", new UnityEngine.Vector2(0, -182), 12, new UnityEngine.Color(0.78f, 0.62f, 0.45f), serif, TextAnchor.MiddleCenter, 500);
        CDivider(-198, 1160);
        // LAND RUSH banner — while the event runs.
        float topRush = -214;
        string rush = RenriVan.Episode3.Events.LandRush.HudLine();
        // When the banner is shown, topRush moves down 40 px and every section below, including
        // the holdings column, starts lower.
        if (!string.IsNullOrEmpty(rush)) { CRect(0, topRush, 1160, 28, new UnityEngine.Color(0.10f, 0.22f, 0.10f, 0.66f));
            CLabel(rush, new UnityEngine.Vector2(0, topRush - 14), 12, new UnityEngine.Color(0.74f, 0.92f, 0.74f), bold, TextAnchor.UpperCenter, 1136); topRush -= 40; }

        var me = Player.m_localPlayer;
        var myUnion = UnionMembership.LocalUnion;
        // Without a local player there is no position to query, so only the header and banner are
        // drawn.
        if (me == null) return;

        // ---- NO UNION YET -------------------------------------------------
        if (myUnion == UnionType.None)
        {
            CLabel("<color=#C8A0A0>Join a union before you can claim ground.</color>",
                new UnityEngine.Vector2(0, topRush - 40), 15, faint, serif, TextAnchor.UpperCenter, 1160);
            return;
        }

        // Whether the player stands on neutral hub ground; this decides the "Midgard" card and
        // forbids the empty-world layout.
        var here = RenriVan.Episode3.Territory.UnionInfluence.IsNeutral(me.transform.position);
        var zone = RenriVan.Episode3.Territory.UnionInfluence.ZoneAt(me.transform.position);
        // The zone under the player is preferred; otherwise the nearest zone belonging to the
        // player's union is used for the influence panel. Null when neither exists.
        var near = zone ?? RenriVan.Episode3.Territory.UnionInfluence.NearestFor(me.transform.position, myUnion);
        var ud   = UnionRegistry.Get(myUnion);
        var ua   = ud != null ? ud.Color : gold;

        // The empty-world layout is used only when no zone exists at all and the player is outside
        // the neutral hub.
        if (RenriVan.Episode3.Territory.UnionInfluence.Zones.Count == 0 && !here)
        {
            // TRUE EMPTY WORLD — nothing claimed by anyone yet. Say it plainly and give the player a
            // clear first step.
            BuildEmptyWorldTerritory(bold, serif, gold, faint, ink, infl, topRush, 1160);
            return;
        }

        // ---- WHERE YOU STAND ---------------------------------------------
        float by = topRush;
        // Card accent: hub gold in Midgard, the union colour inside any zone (including a
        // rival's), grey in unclaimed wilds.
        Card(-300, by, 580, 66, here ? new UnityEngine.Color(0.91f, 0.76f, 0.48f) : zone != null ? ua : new UnityEngine.Color(0.42f, 0.40f, 0.35f), 0.9f);
        string standName = here ? "Midgard" : zone != null ? zone.Name : "The Wilds";
        // Inside a zone the subtitle shows the owning union's name and the zone founder, even when
        // that zone belongs to another union.
        string standSub = here ? "Neutral hub · never claimable"
                        : zone != null ? $"{UnionRegistry.Get(zone.Union)?.Name} · founded by {zone.OwnerName}"
                        : "Unclaimed land — nobody's banner flies here";
        CLabel("WHERE YOU STAND", new UnityEngine.Vector2(-566, by - 13), 9, new UnityEngine.Color(0.60f, 0.55f, 0.44f), bold, TextAnchor.MiddleLeft, 540);
        CLabel(standName, new UnityEngine.Vector2(-566, by - 32), 19, ink, bold, TextAnchor.MiddleLeft, 380);
        CLabel(standSub, new UnityEngine.Vector2(-566, by - 52), 11, faint, serif, TextAnchor.MiddleLeft, 532);
        // Cell count is shown only for the zone the player is physically in.
        if (zone != null)
            CLabel($"<color=#8FD8FF>{zone.Cells.Count}</color> <color=#8A8674>cells</color>", new UnityEngine.Vector2(-34, by - 32), 13, faint, bold, TextAnchor.MiddleRight, 140);
        by -= 84;

        // Three mutually exclusive panels follow: hub notice, "nothing claimed" with the
        // first-claim cost, or progress for the zone in near.
        if (here)
        {
            Card(-300, by, 580, 96, new UnityEngine.Color(0.91f, 0.76f, 0.48f, 0.9f), 0.9f);
            CLabel("<color=#E8C27A>Neutral ground</color>", new UnityEngine.Vector2(-300, by - 26), 16, gold, bold, TextAnchor.MiddleCenter, 540);
            CLabel("No influence can be earned inside the hub.\nStrike out past the walls and raise something of your own.",
                   new UnityEngine.Vector2(-300, by - 62), 12, faint, serif, TextAnchor.MiddleCenter, 520);
            by -= 114;
        }
        else if (near == null)
        {
            Card(-300, by, 580, 118, new UnityEngine.Color(infl.r, infl.g, infl.b, 0.85f), 0.9f);
            CLabel("<color=#8FD8FF>Nothing claimed here yet</color>", new UnityEngine.Vector2(-300, by - 26), 17, infl, bold, TextAnchor.MiddleCenter, 540);
            CLabel("Build here and this land becomes yours.", new UnityEngine.Vector2(-300, by - 52), 13, faint, serif, TextAnchor.MiddleCenter, 540);
            CLabel("<color=#8A8674>Varied building earns</color> <color=#8FD8FF>Influence</color>" +
                   $"<color=#8A8674> — claim this ground at</color> <color=#FFD86A>{RenriVan.Episode3.Territory.InfluenceZone.CostFor(1):N0}</color>",
                   new UnityEngine.Vector2(-300, by - 82), 12, faint, serif, TextAnchor.MiddleCenter, 540);
            by -= 136;
        }
        else
        {
            // Level 0 means the zone is still gathering toward its first claim; above 0 it is a
            // formed territory working toward the next expansion.
            bool formed = near.Level > 0;
            float cost = near.NextCost;
            float have = near.Influence;
            CLabel(formed ? "INFLUENCE HERE" : "GATHERING INFLUENCE", new UnityEngine.Vector2(-300, by), 12, gold, bold, TextAnchor.MiddleCenter, 580);
            by -= 48;
            // Influence is shown as "have / cost", the cost in a smaller grey size tag within the
            // same label.
            CLabel($"{have:N0}<size=20><color=#6E6A5C>  /  {cost:N0}</color></size>", new UnityEngine.Vector2(-300, by), 42, infl, bold, TextAnchor.MiddleCenter, 580);
            by -= 44;
            // Progress fraction have / cost with cost floored at 1: 300 of 1200 gives a
            // quarter-filled 460-px bar.
            OvBar(-300, by, 460, Mathf.Clamp01(have / Mathf.Max(1f, cost)), new UnityEngine.Color(0.35f, 0.66f, 0.92f, 0.95f));
            by -= 26;
            CLabel(formed ? "to the next border expansion" : "to claim this land for your union", new UnityEngine.Vector2(-300, by), 12, faint, serif, TextAnchor.MiddleCenter, 580);
            by -= 32;
            if (formed)
            {
                float statW = (580 - 24) / 3f;
                string[] statHead = { "SIZE", "EXPANSIONS", "FOUNDER" };
                // Expansions is Level − 1, since the first level is the claim itself: a level-3
                // zone reads "2".
                string[] statVal = { $"{near.Cells.Count} cells", $"{near.Level - 1}", near.OwnerName };
                for (int i = 0; i < 3; i++)
                {
                    // Three stat cards across the 580-px column starting at x −590, each (580 −
                    // 24) / 3 ≈ 185.3 px wide with 12-px gaps.
                    float sx = -590 + statW / 2f + i * (statW + 12);
                    Card(sx, by, statW, 48, null, 0.9f);
                    CLabel(statHead[i], new UnityEngine.Vector2(sx, by - 13), 10, new UnityEngine.Color(0.62f, 0.58f, 0.48f), bold, TextAnchor.MiddleCenter, statW - 10);
                    CLabel(statVal[i], new UnityEngine.Vector2(sx, by - 32), 14, ink, bold, TextAnchor.MiddleCenter, statW - 10);
                }
                by -= 64;
                // The founder may rename the territory.
                bool founder = string.Equals(near.OwnerName, me.GetPlayerName(), StringComparison.OrdinalIgnoreCase);
                if (founder)
                {
                    try
                    {
                        // Only the founder (matched to the local player's name without regard to
                        // case) gets the rename field, pre-filled with the current name.
                        var field = gui.CreateInputField(_root.transform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f),
                            new UnityEngine.Vector2(-378, by), InputField.ContentType.Standard, near.Name, 16, 320, 34);
                        if (field != null)
                        {
                            _contentObjs.Add(field);
                            var input = field.GetComponentInChildren<InputField>();
                            // The zone id and the input reference are copied into locals so the
                            // click handler uses this zone even after the tab is rebuilt.
                            string zid = near.Id;
                            var rb = gui.CreateButton("Rename", _root.transform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(-132, by), 140, 34);
                            if (rb != null)
                            {
                                _contentObjs.Add(rb);
                                rb.GetComponent<Button>()?.onClick.AddListener(() =>
                                {
                                    // The rename goes out as a request through UnionInfluenceRPC;
                                    // the tab is redrawn right away and shows whatever name the
                                    // zone holds at that moment.
                                    RenriVan.Episode3.Territory.UnionInfluenceRPC.Instance?.RequestRename(zid, input != null ? input.text : null);
                                    RebuildContent();
                                });
                            }
                        }
                    }
                    catch { }
                    by -= 46;
                }
            }
        }

        // ---- WORLD POWERS + HOLDINGS (the two columns) -------------------
        BuildWorldPowers(bold, serif, gold, faint, -300, 580, ref by);
        // The holdings column ignores the left column's running y and starts at topRush, so the
        // two columns are laid out independently.
        BuildHoldingsList(bold, serif, gold, faint, myUnion, ua, 320, 560, topRush);

        // ---- how the loop works ----------------------------------------
        CDivider(-796, 1160);
        // Three equal footer columns across 1160 px with 24-px gaps: (1160 − 48) / 3 ≈ 370.7 px
        // each.
        float w3 = (1160 - 48) / 3f;
        string[] lines = {
            "<color=#FFD86A><b>BUILD</b></color>   Varied building outside Midgard earns <color=#8FD8FF>Influence</color>. Spamming one piece pays ever less — and tearing your works down takes it back.",
            $"<color=#FFD86A><b>CLAIM</b></color>   Bank <color=#FFD86A>{RenriVan.Episode3.Territory.InfluenceZone.CostFor(1):N0}</color> and the land becomes your union's — an irregular, Norse-named territory.",
            $"<color=#FFD86A><b>EXPAND</b></color>   Each threshold after that pushes the borders outward. Where two unions meet, a clash decides the frontier.",
        };
        for (int i = 0; i < 3; i++)
        {
            // Column centre i: the left edge −580 plus half a column, plus i × (width + gap),
            // giving about −394.7, 0 and 394.7.
            float xx = -580 + w3 / 2f + i * (w3 + 24);
            HelpText(lines[i], new UnityEngine.Vector2(xx, -814), w3 - 12, 60, 12,
                     new UnityEngine.Color(0.80f, 0.76f, 0.62f), TextAnchor.UpperLeft);
        }
    }

    /// <summary>Nobody on the server has raised Influence yet. Shown instead of the zone panel.</summary>
    private void BuildEmptyWorldTerritory(Font bold, Font serif, UnityEngine.Color gold, UnityEngine.Color faint,
        UnityEngine.Color ink, UnityEngine.Color infl, float top, float fullW)
    {
        // Everything in this layout is placed relative to the given top, so the Land Rush banner
        // pushes it down as well.
        float start = top - 8;
        CLabel("AN UNCLAIMED WORLD", new UnityEngine.Vector2(0, start - 26), 30,
               new UnityEngine.Color(0.95f, 0.84f, 0.50f), bold, TextAnchor.MiddleCenter, fullW);
        CLabel("<i>No union holds a single cell of Midgard's wilds. The first banner raised will be remembered.</i>",
               new UnityEngine.Vector2(0, start - 62), 14, faint, serif, TextAnchor.MiddleCenter, fullW - 120);

        start -= 96;
        // Three cards across fullW with 26-px gaps: for 1160 px each is (1160 − 52) / 3 ≈ 369.3
        // px.
        float w3 = (fullW - 52) / 3f;
        string[] head = { "BUILD", "CLAIM", "EXPAND" };
        string[] body = {
            "Raise anything outside Midgard's walls. Every piece feeds <color=#8FD8FF>Influence</color> into the ground beneath it — and VARIETY pays: each new piece type earns full credit, spam earns scraps. Stone and metal are worth more than sticks.",
            $"Bank <color=#FFD86A>{RenriVan.Episode3.Territory.InfluenceZone.CostFor(1):N0} Influence</color> in one place and the land becomes your union's " +
                "— an irregular, Norse-named territory drawn around your works. Your union gathers <color=#FFD86A>×10 Capital</color> on its own land.",
            "Keep building and every threshold pushes the borders outward. Where two unions' land meets, a <color=#FF8A5A>Border Clash</color> opens — first kill takes the frontier. Tear your works down and the land forgets you.",
        };
        var accent = new UnityEngine.Color[] { infl, new UnityEngine.Color(0.95f, 0.70f, 0.20f), new UnityEngine.Color(0.95f, 0.45f, 0.30f) };
        for (int i = 0; i < 3; i++)
        {
            // Card centres step from the left edge; with 369.3-px cards they land at about −395.3,
            // 0 and 395.3.
            float xx = -fullW / 2f + w3 / 2f + i * (w3 + 26);
            Card(xx, start, w3, 240, accent[i], 0.9f);
            CLabel((i + 1).ToString(), new UnityEngine.Vector2(xx - w3 / 2f + 40, start - 44), 52,
                   new UnityEngine.Color(accent[i].r, accent[i].g, accent[i].b, 0.85f), bold, TextAnchor.MiddleCenter, 70);
            CLabel(head[i], new UnityEngine.Vector2(xx + 28, start - 40), 19, ink, bold, TextAnchor.MiddleCenter, w3 - 120);
            CRect(xx, start - 74, w3 - 44, 1f, new UnityEngine.Color(accent[i].r, accent[i].g, accent[i].b, 0.35f));
            HelpText(body[i], new UnityEngine.Vector2(xx, start - 88), w3 - 40, 140, 13,
                     new UnityEngine.Color(0.86f, 0.82f, 0.68f), TextAnchor.UpperLeft);
        }

        // Moves below the 240-px cards plus a 26-px gap for the closing "you stand in" bar.
        start -= 266;
        Card(0, start, fullW, 64, new UnityEngine.Color(0.42f, 0.40f, 0.35f));
        CLabel("YOU STAND IN  <color=#F0E6C8>The Wilds</color><color=#8A8674>  ·  unclaimed ground, ready to be yours</color>",
               new UnityEngine.Vector2(-fullW / 2f + 24, start - 32), 14, gold, bold, TextAnchor.MiddleLeft, fullW - 420);
        CLabel("<color=#8FD8FF>Place your first piece — the panel starts counting.</color>",
               new UnityEngine.Vector2(fullW / 2f - 24, start - 32), 13, infl, bold, TextAnchor.MiddleRight, 380);
    }

    /// <summary>WORLD POWERS — cell-count standings across every union.</summary>
    private void BuildWorldPowers(Font bold, Font serif, UnityEngine.Color gold, UnityEngine.Color faint,
                                  float cx, float w, ref float y)
    {
        // Collects cell counts for every union type except None, keeping only unions that hold at
        // least one cell.
        var counts = new List<KeyValuePair<UnionType, int>>();
        foreach (UnionType u in Enum.GetValues(typeof(UnionType)))
        {
            if (u == UnionType.None) continue;
            int held = RenriVan.Episode3.Territory.UnionInfluence.CellsHeldBy(u);
            if (held > 0) counts.Add(new KeyValuePair<UnionType, int>(u, held));
        }
        // Sorted largest first, so the first entry is the leader and sets the 100% bar length.
        counts.Sort((a, b) => b.Value.CompareTo(a.Value));

        y -= 12;
        CDivider(y + 4, w);
        y -= 16;
        CLabel("WORLD POWERS", new UnityEngine.Vector2(cx, y), 12, gold, bold, TextAnchor.MiddleCenter, w);
        y -= 24;

        if (counts.Count == 0)
        {
            CLabel("<i>No union holds any land yet. The map is waiting.</i>",
                   new UnityEngine.Vector2(cx, y), 12, faint, serif, TextAnchor.MiddleCenter, w);
            y -= 24;
            return;
        }

        // The list is non-empty here, so counts[0] exists, and its value is above 0 by the filter.
        int max = counts[0].Value;
        for (int i = 0; i < counts.Count && i < 7; i++)
        {
            var u = counts[i].Key;
            var d = UnionRegistry.Get(u);
            var col = d != null ? d.Color : UnityEngine.Color.grey;
            // Bars are relative to the leader, not to the world: holdings of 40 and 10 cells fill
            // 100% and 25% of the bar.
            float pct = max > 0 ? (float)counts[i].Value / max : 0;
            CLabel(d != null ? d.Name : u.ToString(), new UnityEngine.Vector2(cx - w / 2f + 4, y - 8), 11,
                   u == UnionMembership.LocalUnion ? new UnityEngine.Color(0.98f, 0.92f, 0.70f) : faint,
                   bold, TextAnchor.MiddleLeft, 170);
            // Bars start 180 px in from the column's left edge, after the union name, and are w −
            // 260 wide (320 px for a 580 column), leaving room for the number at the right.
            float barW = w - 260, barX0 = cx - w / 2f + 180;
            CRect(barX0 + barW / 2f, y - 2, barW, 12, new UnityEngine.Color(0.05f, 0.04f, 0.03f, 0.85f));
            float fw = barW * Mathf.Clamp01(pct);
            if (fw > 1f) CRect(barX0 + fw / 2f, y - 2, fw, 12, new UnityEngine.Color(col.r, col.g, col.b, 0.92f));
            CLabel($"{counts[i].Value:N0}", new UnityEngine.Vector2(cx + w / 2f - 4, y - 8), 11, faint, serif, TextAnchor.MiddleRight, 70);
            // Rows are 22 px apart and at most seven are drawn; y is returned to the caller
            // through ref.
            y -= 22;
        }
    }

    /// <summary>The player's own union's settlements with Influence progress.</summary>
    private void BuildHoldingsList(Font bold, Font serif, UnityEngine.Color gold, UnityEngine.Color faint,
                                   UnionType myUnion, UnityEngine.Color uc, float cx, float w, float top)
    {
        // Only the player's own union's zones with some Influence are listed; zones with zero
        // Influence are left out.
        var zones = new List<RenriVan.Episode3.Territory.InfluenceZone>();
        foreach (var z in RenriVan.Episode3.Territory.UnionInfluence.Zones)
            if (z != null && z.Union == myUnion && z.Influence > 0f) zones.Add(z);
        // Formed territories come first, highest level first; ties and ungrown settlements are
        // ordered by Influence, highest first.
        zones.Sort((a, b) =>
        {
            int c = b.Level.CompareTo(a.Level);
            return c != 0 ? c : b.Influence.CompareTo(a.Influence);
        });
        // Counts zones at level 1 or more for the "claimed" figure; the rest of the list is
        // reported as "growing".
        int formed = 0;
        foreach (var z in zones) if (z.Level > 0) formed++;

        float y = top;
        CLabel($"YOUR UNION'S HOLDINGS   <color=#FFD86A>{formed}</color><color=#8A8674> claimed</color>" +
               (zones.Count > formed ? $"   ·   <color=#8FD8FF>{zones.Count - formed}</color><color=#8A8674> growing</color>" : ""),
               new UnityEngine.Vector2(cx, y), 12, gold, bold, TextAnchor.MiddleCenter, w);
        y -= 26;

        var infl = new UnityEngine.Color(0.50f, 0.82f, 1.00f);

        if (zones.Count == 0)
        {
            Card(cx, y, w, 88, new UnityEngine.Color(infl.r, infl.g, infl.b, 0.85f));
            CLabel("<color=#8FD8FF>No banners raised yet</color>", new UnityEngine.Vector2(cx, y - 24), 14,
                   new UnityEngine.Color(0.50f, 0.82f, 1.00f), bold, TextAnchor.MiddleCenter, w - 30);
            CLabel("Build anywhere outside Midgard and your union's\nfirst settlement will appear here.",
                   new UnityEngine.Vector2(cx, y - 56), 12, faint, serif, TextAnchor.MiddleCenter, w - 40);
            return;
        }

        var me = Player.m_localPlayer;
        int shown = 0;
        // At most ten rows are drawn; the count of the rest is reported below.
        for (int i = 0; i < zones.Count && shown < 10; i++, shown++)
        {
            var z = zones[i];
            bool formedNow = z.Level > 0;
            float rowH = 42;
            // Claimed zones use the union colour as accent; growing ones use a half-transparent
            // influence blue. Alternate rows get a slightly lighter fill.
            Card(cx, y, w, rowH, formedNow ? uc : new UnityEngine.Color(infl.r, infl.g, infl.b, 0.55f), shown % 2 == 0 ? 0.9f : 0.8f);
            CLabel(formedNow ? z.Name : "<i>unclaimed settlement</i>",
                   new UnityEngine.Vector2(cx - w / 2f + 20, y - 13), 13,
                   formedNow ? new UnityEngine.Color(0.95f, 0.90f, 0.72f) : new UnityEngine.Color(0.50f, 0.82f, 1.00f),
                   bold, TextAnchor.MiddleLeft, w - 160);
            // Straight-line distance from the player to the zone centre, in metres; omitted when
            // there is no player.
            float dist = me != null ? UnityEngine.Vector3.Distance(me.transform.position, z.Center) : 0;
            CLabel((formedNow ? $"<color=#8A8674>lvl {z.Level}   ·   </color>" : "") +
                   (me != null ? $"<color=#6E6A5C>{dist:N0}m</color>" : ""),
                   new UnityEngine.Vector2(cx + w / 2f - 14, y - 13), 11, faint, serif, TextAnchor.MiddleRight, 190);
            // Influence bar up to the next threshold.
            float barW = w - 170, barX0 = cx - w / 2f + 20;
            CRect(barX0 + barW / 2f, y - 26, barW, 8, new UnityEngine.Color(0.05f, 0.04f, 0.03f, 0.85f));
            // Fill is Influence / NextCost with the cost floored at 1, over a bar w − 170 px wide.
            float fw = barW * Mathf.Clamp01(z.Influence / Mathf.Max(1f, z.NextCost));
            if (fw > 1f) CRect(barX0 + fw / 2f, y - 26, fw, 8, new UnityEngine.Color(0.35f, 0.66f, 0.92f, 0.9f));
            CLabel($"<color=#8FD8FF>{z.Influence:N0}</color><color=#6E6A5C>/{z.NextCost:N0}</color>",
                   new UnityEngine.Vector2(cx + w / 2f - 14, y - 30), 10, faint, serif, TextAnchor.MiddleRight, 130);
            y -= 46;
        }
        // Reports how many zones were not shown: 13 holdings show ten rows and "…and 3 more".
        if (zones.Count > 10)
            CLabel($"<color=#8A8674>…and {zones.Count - 10} more</color>", new UnityEngine.Vector2(cx, y - 8),
                   11, faint, serif, TextAnchor.MiddleCenter, w);
    }



    // ============================ TAB: UNIONS LEADERBOARD ============================
    private void BuildUnions()
    {
        // Unions tab: one clickable card per union ranked by summed member capital, with an
        // optional member list expanded under the card chosen by _expandedUnion.
        var gui   = GUIManager.Instance;
        Font bold = gui?.AveriaSerifBold, serif = gui?.AveriaSerif;
        var gold     = new UnityEngine.Color(0.86f, 0.73f, 0.42f);
        var faint    = new UnityEngine.Color(0.72f, 0.68f, 0.55f);
        CLabel("THE SEVEN TRADE UNIONS  ·  <size=12>click a union for members</size>", new UnityEngine.Vector2(0, -158), 16, gold, bold, TextAnchor.MiddleCenter, 760);
        CDivider(-180, 800);

        float y = -200;
        int rank = 0;
        var mine = UnionMembership.LocalUnion;
        var vm = Episode3Manager.Instance;
        // Ranking sums each union's roster capital once here; ties keep the registry order, since
        // OrderByDescending is a stable sort.
        var ordered = UnionRegistry.All
            .Select(d => new { Def = d, Sum = SumUnionCapital(d.Type) })
            .OrderByDescending(x => x.Sum)
            .ToList();
        // Rank is the position in this ordering, so it restarts from 1 every rebuild.
        foreach (var entry in ordered)
        {
            var def = entry.Def;
            long cap = entry.Sum;
            rank++;
            bool isMine = def.Type == mine;
            bool expanded = _expandedUnion == def.Type;

            // The card is its own child of root; its pieces are parented to it while it's built.
            var rowGo = new GameObject("UnionCard");
            // Each card is a real object anchored at the panel's top-centre with its own 1100×84
            // rect; the pieces drawn into it below use card-relative coordinates.
            rowGo.transform.SetParent(_root.transform, false);
            var ar = rowGo.AddComponent<RectTransform>();
            ar.anchorMin = new Vector2(0.5f, 1); ar.anchorMax = new Vector2(0.5f, 1); ar.pivot = new Vector2(0.5f, 1);
            ar.sizeDelta = new Vector2(1100, 84); ar.anchoredPosition = new Vector2(0, y);
            _contentObjs.Add(rowGo);
            // From here until the reset below, CRect and CLabel parent into the card and skip
            // _contentObjs; destroying the tracked card removes them all.
            _parentOverride = rowGo.transform;
            // drop shadow + gold frame
            CRect(3, -3, 1100, 84, new Color(0f, 0f, 0f, 0.45f));
            CRect(0, 0, 1100, 84, new Color(0.32f, 0.24f, 0.12f, 0.95f));
            // The player's own union gets a background tinted to 18% of its colour; other cards
            // alternate between two dark fills by rank parity.
            CRect(0, -2, 1096, 80, isMine
                ? new Color(def.Color.r * 0.18f, def.Color.g * 0.18f, def.Color.b * 0.18f, 0.92f)
                : (rank % 2 == 1 ? new Color(0.08f, 0.07f, 0.05f, 0.92f) : new Color(0.05f, 0.04f, 0.03f, 0.92f)));
            CRect(-540, -8, 8, 68, def.Color);
            // emblem badge + rank medal
            var icon = TryGetItemIcon(def.EmblemItem);
            if (icon != null) { CRect(-452, -12, 56, 56, new Color(0.02f, 0.02f, 0.02f, 0.55f)); CIcon(-452, -16, 48, icon); }
            // Gold, silver and bronze medal colours for ranks 1–3; every lower rank uses the same
            // muted tone.
            var medal = rank == 1 ? new Color(1f, 0.84f, 0.32f) : rank == 2 ? new Color(0.85f, 0.85f, 0.88f) : rank == 3 ? new Color(0.85f, 0.55f, 0.30f) : new Color(0.62f, 0.58f, 0.45f);
            CLabel($"#{rank}", new UnityEngine.Vector2(-510, -34), 22, medal, bold, TextAnchor.MiddleCenter, 44);
            CLabel((expanded ? "▾ " : "▸ ") + def.Name + (isMine ? "  <color=#FFD86A>(yours)</color>" : ""), new UnityEngine.Vector2(-420, -14), 20, def.Color, bold, TextAnchor.MiddleLeft, 380);
            CLabel(def.ResourceFocus, new UnityEngine.Vector2(-420, -44), 12, faint, serif, TextAnchor.MiddleLeft, 420);

            // Mid chips: vault · members · leader · land
            var vault = vm != null ? vm.FindVault(def.Type) : null;
            // A union with no vault found reads as 0 units.
            long stock = vault != null ? vault.TotalUnits() : 0;
            // The roster is sorted by capital, highest first, so roster[0] is the member shown as
            // leader.
            var roster = BuildUnionRoster(def.Type);
            int members = roster.Count;
            string leader = roster.Count > 0 ? roster[0].Name : null;
            // Land is counted from the territory manager's cells mapped to this union, not from
            // the influence zones on the Territory tab.
            int land = CountUnionTerritories(def.Type);
            // Each chip is drawn first and its label placed over it; the chip's y is its top edge,
            // so the label sits about half the chip height lower.
            DrawChip(100, -14, 220, 28); CLabel($"<color=#E0CE94>{stock:N0}</color> vault  ·  <color=#E0CE94>{members}</color> mbr  ·  <color=#E0CE94>{land}</color> land", new UnityEngine.Vector2(100, -28), 13, faint, serif, TextAnchor.MiddleCenter, 210);
            DrawChip(100, -46, 220, 22, 0.7f); CLabel(string.IsNullOrEmpty(leader) ? "<i>no leader yet</i>" : $"Leader: <color=#FFD86A>{leader}</color>", new UnityEngine.Vector2(100, -57), 12, faint, serif, TextAnchor.MiddleCenter, 200);

            // Boxed capital display
            DrawChip(290, -14, OvColX, 56); CLabel("UNION CAPITAL", new UnityEngine.Vector2(290, -22), 10, faint, bold, TextAnchor.MiddleCenter, OvColX);
            CLabel($"<color=#FFD86A>{cap:N0}</color>", new UnityEngine.Vector2(290, -48), 18, gold, bold, TextAnchor.MiddleCenter, OvColX);

            // TERRITORY / EXPLOITER tab on the outside right
            bool holds = def.HoldsTerritory;
            var segBg = holds ? new UnityEngine.Color(0.18f, 0.32f, 0.18f, 0.95f) : new UnityEngine.Color(0.32f, 0.22f, 0.08f, 0.95f);
            var outBg = holds ? new UnityEngine.Color(0.55f, 0.85f, 0.55f, 1f) : new UnityEngine.Color(0.95f, 0.72f, 0.30f, 1f);
            CRect(460, -20, 130, 32, outBg);
            CRect(460, -22, 126, 28, segBg);
            CLabel(holds ? "TERRITORY" : "EXPLOITER", new UnityEngine.Vector2(460, -36), 13, holds ? new UnityEngine.Color(0.85f, 1f, 0.85f) : new UnityEngine.Color(1f, 0.86f, 0.5f), bold, TextAnchor.MiddleCenter, 130);

            // Must be reset before anything else is drawn; otherwise the expanded member list and
            // later cards would be parented into this card.
            _parentOverride = null;

            // hover (scale up the whole card) + hover tooltip
            var hs = rowGo.AddComponent<HoverScaler>(); hs.target = rowGo.transform; hs.peakScale = 1.015f;
            // Hover scaling and the union tooltip are attached to the card itself, so they work
            // across the whole card area.
            var hd = rowGo.AddComponent<UnionHoverDescription>(); hd.Init(this, def);
            // Make the whole card clickable via a transparent image + Button
            var img = rowGo.AddComponent<Image>();
            // An almost fully transparent Image gives the card a raycast target, so the Button
            // added below can receive clicks on empty areas of the card.
            img.color = new Color(1f, 1f, 1f, 0.001f); // nearly invisible but catches raycasts
            var btn = rowGo.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            var capturedType = def.Type;
            // Clicking the open card collapses it; clicking another card moves the expansion
            // there, so at most one member list is shown.
            btn.onClick.AddListener(() => {
                _expandedUnion = _expandedUnion == capturedType ? UnionType.None : capturedType;
                RebuildContent();
            });

            // Next card slot: 84-px card plus a 10-px gap, in panel coordinates again.
            y -= 94;

            // ---- expanded member list (rendered right below the card) ----
            if (expanded)
            {
                // background stripe
                CRect(0, y, 1060, 26, new Color(0.1f, 0.07f, 0.03f, 0.5f));
                // The expanded block starts with the union's Grand Modifier summary on its own
                // stripe.
                CLabel($"<color=#FFD86A>Grand Modifiers:</color> {GrandModifiers.Summary(def.Type)}", new UnityEngine.Vector2(0, y - 13), 12, faint, serif, TextAnchor.MiddleCenter, 1020);
                y -= 32;

                // An empty roster shows a single "No members yet." row instead of member stripes.
                if (roster.Count == 0)
                {
                    CRect(0, y, 1060, 30, new Color(0.03f, 0.03f, 0.03f, 0.4f));
                    CLabel("No members yet.", new UnityEngine.Vector2(0, y - 15), 12, faint, serif, TextAnchor.MiddleCenter, 1020);
                    y -= 36;
                }
                else
                {
                    // Members appear in roster order (highest capital first); each tier figure is
                    // derived from that member's capital alone.
                    foreach (var e in roster)
                    {
                        // stripe
                        CRect(0, y, 1060, 30, new Color(0.03f, 0.03f, 0.03f, 0.45f));

                        // left: name
                        CLabel(e.Name, new UnityEngine.Vector2(-500, y - 15), 14, new UnityEngine.Color(0.9f, 0.86f, 0.72f), serif, TextAnchor.MiddleLeft, 360);

                        // center-right: capital + tier
                        CLabel($"<color=#E0CE94>{e.Capital:N0}</color> capital  ·  Tier {RenriVan.Episode3.SkillTree.SkillTreeApi.Level(e.Capital)}", new UnityEngine.Vector2(510, y - 15), 13, faint, serif, TextAnchor.MiddleRight, 360);

                        // click for the member's stats
                        string mName = e.Name;
                        // Created after the row's labels, so this click catcher sits above them
                        // and receives the click; the name is copied first so each row opens its
                        // own member.
                        CRowButton(y, 1060, 30, () => ShowMemberStats(mName));

                        y -= 34;
                    }
                }
                y -= 6; // extra gap below expanded member list before next union card
            }
        }

        // union-card hover tooltip (the same shared popup as the skill nodes')
        BuildTooltipPopup(bold, serif);
    }

    // Plain clickable hover area (no visual element) for rows.
    private void CRowButton(float topY, float w, float h, UnityAction onClick)
    {
        // Invisible click strip anchored like the other helpers: top-centre of the panel, with
        // topY as its top edge.
        var go = new GameObject("RowBtn"); go.transform.SetParent(_root.transform, false);
        // Alpha 0.002 keeps the strip effectively invisible while still letting it catch raycasts.
        var img = go.AddComponent<Image>(); img.color = new Color(1f, 1f, 1f, 0.002f); img.raycastTarget = true;
        var rt = go.GetComponent<RectTransform>(); rt.anchorMin = new Vector2(0.5f, 1); rt.anchorMax = new Vector2(0.5f, 1); rt.pivot = new Vector2(0.5f, 1);
        rt.sizeDelta = new Vector2(w, h); rt.anchoredPosition = new Vector2(0, topY);
        var b = go.AddComponent<Button>(); b.transition = Selectable.Transition.None; b.onClick.AddListener(onClick);
        // Tracked as content so the next rebuild removes it with the row it covers.
        _contentObjs.Add(go);
    }

    private void ShowMemberStats(string playerName)
    {
        // All four conditions are required; otherwise no popup is opened.
        var gui = GUIManager.Instance; var m = Episode3Manager.Instance;
        if (gui == null || _root == null || m == null || string.IsNullOrEmpty(playerName)) return;
        // The member popup reuses the join prompt's field, so opening it replaces any open join or
        // stats prompt.
        if (_joinPrompt != null) Destroy(_joinPrompt);

        // Starts from the local manager's record for this name, which can carry the per-source
        // breakdown.
        var rec = m.FindRecord(playerName);
        long capital  = rec?.Capital?.TotalCapital ?? 0;
        var union     = rec?.Union ?? UnionType.None;

        // Fallback: leaderboard snapshot for non-local players
        if (rec == null || capital == 0)
        {
            // When there is no local record, or it shows zero capital, the synced leaderboard
            // snapshot supplies capital and union (name matched without regard to case).
            var snap = Sync.LeaderboardSync.Snapshot;
            if (snap != null) { var lb = snap.FirstOrDefault(x => x != null && string.Equals(x.Name, playerName, StringComparison.OrdinalIgnoreCase)); if (lb != null) { capital = lb.Capital; union = (UnionType)lb.Union; } }
        }

        var def  = UnionRegistry.Get(union);
        // Tier is derived from the capital figure alone, so it matches the one shown in union
        // member rows.
        int tier = RenriVan.Episode3.SkillTree.SkillTreeApi.Level(capital);

        var bold  = gui.AveriaSerifBold;
        var serif = gui.AveriaSerif;
        var gold  = new Color(0.74f, 0.70f, 0.56f);

        // Parented to _root but not tracked in _contentObjs, so a tab rebuild leaves it open; it
        // goes away with its Close button or when the panel closes.
        _joinPrompt = new GameObject("MemberStats");
        _joinPrompt.transform.SetParent(_root.transform, false);
        var rt = _joinPrompt.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        var bg = _joinPrompt.AddComponent<UnityEngine.UI.Image>();
        // A full-panel dim backdrop with raycasts on, which stops clicks from reaching the tab
        // content beneath it.
        bg.color = new Color(0, 0, 0, 0.72f); bg.raycastTarget = true;

        GameObject panel = null;
        try { panel = gui.CreateWoodpanel(_joinPrompt.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, 480, 300, false); } catch { }
        // If the inner wood panel cannot be made, labels are drawn straight onto the dim overlay
        // instead.
        var pc = panel != null ? panel.transform : _joinPrompt.transform;

        Label(pc, playerName, new Vector2(0, -40), 24, new Color(0.96f, 0.9f, 0.7f), bold, TextAnchor.UpperCenter, 440);
        Label(pc, def != null ? $"<color={def.ColorHex}>{def.Name}</color>" : "No union",
            new Vector2(0, -74), 15, gold, serif, TextAnchor.UpperCenter, 440);
        Label(pc, $"Capital Score: <color=#FFD86A>{capital:N0}</color>", new Vector2(0, -120), 16, gold, serif, TextAnchor.UpperCenter, 440);
        Label(pc, $"Tier: <color=#FFD86A>{tier}</color>", new Vector2(0, -150), 16, gold, serif, TextAnchor.UpperCenter, 440);
        // The breakdown only exists on a local record; snapshot-only players show capital and tier
        // without it.
        if (rec?.Capital != null)
            Label(pc, $"Coins {rec.Capital.FromCoins:N0}  ·  Resources {rec.Capital.FromResources:N0}\n" +
                      $"Exploration {rec.Capital.FromExploration:N0}  ·  Other {rec.Capital.FromMisc:N0}",
                new Vector2(0, -186), 12, gold, serif, TextAnchor.UpperCenter, 440);

        try { var cb = gui.CreateButton("Close", pc, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 36), 160, 40);
            // The field is cleared before destroying, so a later prompt is not confused by a
            // reference to an object being destroyed.
            cb?.GetComponent<UnityEngine.UI.Button>()?.onClick.AddListener(() => { var g = _joinPrompt; _joinPrompt = null; if (g != null) Destroy(g); });
        } catch { }
    }


    // ============================ TAB: LEADERBOARD ============================
    private void BuildLeaderboard()
    {
        // Leaderboard tab: the top twelve players by capital, taken from the synced snapshot or,
        // when that is empty, from the local records.
        var gui = GUIManager.Instance;
        Font bold = gui?.AveriaSerifBold, serif = gui?.AveriaSerif;
        var gold     = new UnityEngine.Color(0.86f, 0.73f, 0.42f);
        CLabel("UNION LEDGER — TOP VIKINGS", new UnityEngine.Vector2(0, -158), 16, gold, bold, TextAnchor.MiddleCenter, 560);

        var m = Episode3Manager.Instance;
        // Prefer the network snapshot (realm-wide); fall back to the local records when offline.
        List<PlayerRecord> top = null;
        // The snapshot wins whenever it has at least one entry; hidden names are filtered out in
        // both sources.
        if (Sync.LeaderboardSync.Snapshot is { Count: > 0 } snapAll)
        {
            // Snapshot entries are wrapped in PlayerRecord objects carrying only name, union and
            // total capital, so the table code below handles both sources the same way.
            top = snapAll.Where(e => e != null && !Episode3Manager.IsHidden(e.Name))
                         .OrderByDescending(e => e.Capital).Take(12)
                         .Select(e => new PlayerRecord { PlayerName = e.Name, Union = (UnionType)e.Union, Capital = new Capital.CapitalProfile { TotalCapital = e.Capital } })
                         .ToList();
        }
        else
        {
            // With no manager instance the list is empty and the "No vikings" message is shown.
            top = m != null
                ? m.Data.Players.Where(r => r != null && r.Capital != null && !Episode3Manager.IsHidden(r.PlayerName))
                    .OrderByDescending(r => r.Capital.TotalCapital).Take(12).ToList()
                : new List<PlayerRecord>();
        }

        // Only an empty list shows the message; otherwise a header row and up to twelve data rows
        // are drawn.
        if (top.Count == 0)
        {
            CLabel("No vikings on the ledger yet.", new UnityEngine.Vector2(0, -172), 14, new UnityEngine.Color(0.7f, 0.66f, 0.52f), serif, TextAnchor.MiddleCenter, 520);
        }
        else
        {
            // Column x-positions (centered table).
            const float rankX   = -424;  // rank in the first 60 px of the table
            const float nameX   = -380;  // left-aligned name column
            const float nameW   = 280;
            const float unionX  = 150;   // center of union column
            const float unionW  = 200;
            const float capX    = 426;   // right-aligned capital value
            // Header row at −190; data rows start 38 px lower and are 45 px apart, so the twelfth
            // row's top lands at −228 − 11 × 45 = −723.
            float hy = -190;
            CRect(0, hy, 900, 30, new UnityEngine.Color(0.04f, 0.03f, 0.02f, 0.55f));
            CLabel("#", new UnityEngine.Vector2(rankX, hy - 15), 13, gold, bold, TextAnchor.MiddleLeft, 60);
            CLabel("VIKING", new UnityEngine.Vector2(nameX, hy - 15), 13, gold, bold, TextAnchor.MiddleLeft, 260);
            CLabel("UNION", new UnityEngine.Vector2(unionX, hy - 15), 13, gold, bold, TextAnchor.MiddleCenter, unionW);
            CLabel("CAPITAL", new UnityEngine.Vector2(capX, hy - 15), 13, gold, bold, TextAnchor.MiddleRight, 160);
            hy -= 38;
            // The local name is compared without regard to case to mark the player's own row.
            string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
            int n = 1;
            foreach (var r in top)
            {
                var def = UnionRegistry.Get(r.Union);
                bool isMe = me != null && string.Equals(r.PlayerName, me, StringComparison.OrdinalIgnoreCase);
                // Rows 1–3 get gold, silver and bronze stripes; the rest alternate dark tones by
                // row parity.
                var stripe = n == 1 ? new UnityEngine.Color(0.34f, 0.27f, 0.05f, 0.55f) : n == 2 ? new UnityEngine.Color(0.24f, 0.25f, 0.27f, 0.5f) : n == 3 ? new UnityEngine.Color(0.28f, 0.17f, 0.07f, 0.5f) : (n % 2 == 0 ? new UnityEngine.Color(0.09f, 0.07f, 0.05f, 0.34f) : new UnityEngine.Color(0.05f, 0.04f, 0.03f, 0.3f));
                CRect(0, hy, 900, 40, stripe);
                // A 6-px gold bar at the table's left edge marks the local player's row.
                if (isMe) CRect(-445, hy - 3, 6, 34, new UnityEngine.Color(1f, 0.84f, 0.32f));
                string rank = n == 1 ? "<color=#FFD54A>①</color>" : n == 2 ? "<color=#D6DCE2>②</color>" : n == 3 ? "<color=#D08A4A>③</color>" : $"{n}";
                string uTag = def != null ? $"<color={def.ColorHex}>{def.ShortName}</color>" : "—";
                string name = string.IsNullOrEmpty(r.PlayerName) ? "Unknown" : r.PlayerName;
                if (isMe) name = "<color=#FFE9A8>" + name + "</color>";
                var rowCol = n <= 3 ? new UnityEngine.Color(1f, 0.88f, 0.55f) : new UnityEngine.Color(0.88f, 0.84f, 0.7f);
                CLabel(rank, new UnityEngine.Vector2(rankX, hy - 20), 16, rowCol, bold, TextAnchor.MiddleLeft, 60);
                CLabel(name, new UnityEngine.Vector2(nameX, hy - 20), 16, rowCol, serif, TextAnchor.MiddleLeft, nameW);
                CLabel(uTag, new UnityEngine.Vector2(unionX, hy - 20), 15, UnityEngine.Color.white, serif, TextAnchor.MiddleCenter, unionW);
                CLabel($"{r.Capital.TotalCapital:N0}", new UnityEngine.Vector2(capX, hy - 20), 16, rowCol, bold, TextAnchor.MiddleRight, 160);
                string pn = r.PlayerName; // capture
                // The row's name is copied into its own local so each row's click opens the right
                // player's stats.
                CRowButton(hy, 900, 40, () => ShowMemberStats(pn));
                hy -= 45;
                n++;
            }
        }
    }

    // ============================ TAB: RAILROAD LEADERBOARD ============================
    private void BuildRailroad()
    {
        // Draws a rail-building leaderboard from the synced snapshot only: the top twelve entries
        // with at least one rail piece, with the 300/200/100 iron payouts written beside the first
        // three.
        var gui = GUIManager.Instance;
        Font bold = gui?.AveriaSerifBold, serif = gui?.AveriaSerif;
        var gold  = new UnityEngine.Color(0.86f, 0.73f, 0.42f);
        var rail  = new UnityEngine.Color(0.62f, 0.88f, 1f);

        CLabel("RAILROAD LEADERBOARD", new UnityEngine.Vector2(0, -150), 16, gold, bold, TextAnchor.MiddleCenter, 700);
        CLabel("<color=#9FD8FF>Mid-summer Rail Rush</color> — every rail piece you place is +1.  Rail mats weigh nothing; monsters on claimed land drop rail parts.\nEvery <b>Sunday</b> the top three builders get Iron in their Activity Crate:   " +
               "<color=#FFD54A>① +300</color>    <color=#D6DCE2>② +200</color>    <color=#D08A4A>③ +100</color>.",
            new UnityEngine.Vector2(0, -180), 13, new UnityEngine.Color(0.78f, 0.74f, 0.6f), serif, TextAnchor.MiddleCenter, OvColW);

        // Realm snapshot only: every listed viking with at least one rail piece placed.
        var snap = Sync.LeaderboardSync.Snapshot;
        // Entries with no rail pieces and hidden names are excluded, so an empty or missing
        // snapshot leads to the "No rails" message.
        var top = System.Linq.Enumerable.ToList((snap ?? new List<Sync.LeaderboardEntry>())
            .Where(e => e != null && e.RailBuilt > 0 && !Episode3Manager.IsHidden(e.Name))
            .OrderByDescending(e => e.RailBuilt)
            .Take(12));

        if (top.Count == 0)
        {
            CLabel("No rails laid yet — be the first to build!", new UnityEngine.Vector2(0, -224), 14, new UnityEngine.Color(0.7f, 0.66f, 0.52f), serif, TextAnchor.MiddleCenter, 520);
        }
        else
        {
            const float rankX = -424, nameX = -380, nameW = 280, railW = 160, railCtrX = 250;
            const float sunX  = 426, sunW = 160;
            float hy = -214; // shifted down so the two-line note above doesn't collide with the header row
            CRect(0, hy, 900, 30, new UnityEngine.Color(0.04f, 0.03f, 0.02f, 0.55f));
            CLabel("#",       new UnityEngine.Vector2(rankX, hy - 15), 13, gold, bold, TextAnchor.MiddleLeft, 60);
            CLabel("VIKING",  new UnityEngine.Vector2(nameX, hy - 15), 13, gold, bold, TextAnchor.MiddleLeft, 260);
            CLabel("PIECES",  new UnityEngine.Vector2(railCtrX, hy - 15), 13, gold, bold, TextAnchor.MiddleCenter, railW);
            CLabel("SUNDAY",  new UnityEngine.Vector2(sunX, hy - 15), 13, gold, bold, TextAnchor.MiddleRight, sunW);
            hy -= 38;
            string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
            int n = 1;
            // Payouts by place: index n − 1 for n = 1..3, guarded by the n <= 3 check below.
            int[] payout = { 300, 200, 100 };
            foreach (var e in top)
            {
                bool isMe = me != null && string.Equals(e.Name, me, StringComparison.OrdinalIgnoreCase);
                var stripe = n == 1 ? new UnityEngine.Color(0.34f, 0.27f, 0.05f, 0.55f) : n == 2 ? new UnityEngine.Color(0.24f, 0.25f, 0.27f, 0.5f) : n == 3 ? new UnityEngine.Color(0.28f, 0.17f, 0.07f, 0.5f) : (n % 2 == 0 ? new UnityEngine.Color(0.09f, 0.07f, 0.05f, 0.34f) : new UnityEngine.Color(0.05f, 0.04f, 0.03f, 0.3f));
                CRect(0, hy, 900, 40, stripe);
                if (isMe) CRect(-445, hy - 3, 6, 34, new UnityEngine.Color(1f, 0.84f, 0.32f));
                string rank = n == 1 ? "<color=#FFD54A>①</color>" : n == 2 ? "<color=#D6DCE2>②</color>" : n == 3 ? "<color=#D08A4A>③</color>" : $"{n}";
                string name = string.IsNullOrEmpty(e.Name) ? "Unknown" : e.Name;
                if (isMe) name = "<color=#FFE9A8>" + name + "</color>";
                var rowCol = n <= 3 ? new UnityEngine.Color(1f, 0.88f, 0.55f) : new UnityEngine.Color(0.88f, 0.84f, 0.7f);
                CLabel(rank, new UnityEngine.Vector2(rankX, hy - 20), 16, rowCol, bold, TextAnchor.MiddleLeft, 60);
                CLabel(name, new UnityEngine.Vector2(nameX, hy - 20), 16, rowCol, serif, TextAnchor.MiddleLeft, nameW);
                CLabel($"{e.RailBuilt:N0}", new UnityEngine.Vector2(railCtrX, hy - 20), 16, rail, bold, TextAnchor.MiddleCenter, railW);
                // Places below third show a dash instead of a payout.
                CLabel(n <= 3 ? $"<color=#FFD54A>+{payout[n - 1]} iron</color>" : "—", new UnityEngine.Vector2(sunX, hy - 20), 15, rowCol, serif, TextAnchor.MiddleRight, sunW);
                hy -= 45;
                n++;
            }
        }
    }

    /// <summary>
    /// Septagon tab: a masked, pannable and zoomable viewport holding the whole skill wheel.
    /// Drawing order decides layering: backdrop and hub wash, then prerequisite lines, then
    /// capstone-to-hub lines, then nodes, and the tooltip last so it sits above the viewport.
    /// </summary>
    private void BuildSkillTree()
    {
        var gui  = GUIManager.Instance;
        Font bold = gui?.AveriaSerifBold, serif = gui?.AveriaSerif;
        var gold    = new UnityEngine.Color(0.86f, 0.73f, 0.42f);
        var faint   = new UnityEngine.Color(0.72f, 0.68f, 0.55f);
        var mine    = UnionMembership.LocalUnion;
        var myDef   = UnionRegistry.Get(mine);
        var profile = Capital.CapitalApi.LocalProfile;
        // With no union the wheel is a picker: every petal node is tinted with its union's colour
        // and clicking it opens the join prompt.
        bool select = mine == UnionType.None; // not in a union yet → pick one here
        int avail   = SkillTreeApi.AvailablePoints(profile);

        CLabel("CAPITAL SEPTAGON", new UnityEngine.Vector2(0, -154), 32, new UnityEngine.Color(1f, 0.84f, 0.32f), bold, TextAnchor.MiddleCenter, 900);
        string head = !select && myDef != null ? $"<color={myDef.ColorHex}>{myDef.Name}</color>" : "<color=#FFD86A>Choose Your Union</color>";
        CLabel(head, new UnityEngine.Vector2(0, -184), 16, gold, bold, TextAnchor.MiddleCenter, 700);
        CLabel(select ? "<color=#9FE0A0>Click a petal's node to join that union.</color>" : $"<color=#FFD86A>{avail}</color> capital points", new UnityEngine.Vector2(0, -206), 12, faint, serif, TextAnchor.MiddleCenter, 700);


        var vp = new GameObject("SkillViewport"); vp.transform.SetParent(_root.transform, false);
        // 1220×626 window anchored 228 px below the panel top; it is tracked as content, so
        // destroying it takes the whole wheel and its controllers with it.
        var vrt = vp.AddComponent<RectTransform>(); vrt.anchorMin = new Vector2(0.5f, 1); vrt.anchorMax = new Vector2(0.5f, 1); vrt.pivot = new Vector2(0.5f, 1); vrt.sizeDelta = new Vector2(1220, 626); vrt.anchoredPosition = new Vector2(0, -228);
        var frame = vp.AddComponent<Image>(); frame.color = new Color(0.055f, 0.04f, 0.065f, 0.99f); frame.raycastTarget = true;
        // RectMask2D clips the larger wheel content to the viewport bounds while it is panned or
        // zoomed.
        vp.AddComponent<RectMask2D>(); _contentObjs.Add(vp);
        var content = new GameObject("SkillContent"); content.transform.SetParent(vp.transform, false);
        // The wheel canvas is 2400×2400 and centred, so node X/Y values are offsets from the wheel
        // centre, which is also the hub at (0,0).
        var crt = content.AddComponent<RectTransform>(); crt.anchorMin = new Vector2(0.5f, 0.5f); crt.anchorMax = new Vector2(0.5f, 0.5f); crt.pivot = new Vector2(0.5f, 0.5f); crt.sizeDelta = new Vector2(2400, 2400); crt.anchoredPosition = Vector2.zero;
        var crtContent = content.transform;

        // node-hover highlight controller + the skill tooltip (shared by every node)
        _hoverCtl = vp.AddComponent<SkillTreeHoverController>(); _hoverCtl.Hud = this; _hoverCtl.Content = crt; SkillTreeHoverController.HoveredNodeId = null;
        // Disc and ring sprites must exist before any node or hub image uses them.
        EnsureNodeSprites();
        // The registry is copied into a local list once, so the line pass and the node pass walk
        // the same nodes.
        var skillIds = new List<SkillNode>();
        foreach (var s in SkillTreeRegistry.All) skillIds.Add(s);

        // ── faint radial wash + soft hub disc behind everything ──
        var backdrop = new GameObject("Backdrop"); backdrop.transform.SetParent(crtContent, false);
        // A 2200-px radial wash at the bottom of the draw order; it and the hub disc have raycasts
        // off so they never catch clicks.
        var bdImg = backdrop.AddComponent<Image>();
        bdImg.sprite = GetRadialSprite();
        bdImg.color = new Color(0.18f, 0.12f, 0.10f, 0.55f);
        bdImg.raycastTarget = false;
        var bdRt = backdrop.GetComponent<RectTransform>();
        bdRt.anchorMin = bdRt.anchorMax = new Vector2(0.5f, 0.5f); bdRt.pivot = new Vector2(0.5f, 0.5f);
        bdRt.sizeDelta = new Vector2(2200, 2200); bdRt.anchoredPosition = Vector2.zero;
        // A 150-px soft disc behind the central node.
        var hubWash = new GameObject("Hub"); hubWash.transform.SetParent(crtContent, false);
        var hubImg = hubWash.AddComponent<Image>();
        hubImg.sprite = _discSprite;
        hubImg.color = new Color(0.20f, 0.15f, 0.08f, 0.35f);
        hubImg.raycastTarget = false;
        var hubRt = hubWash.GetComponent<RectTransform>();
        hubRt.anchorMin = hubRt.anchorMax = new Vector2(0.5f, 0.5f); hubRt.pivot = new Vector2(0.5f, 0.5f);
        hubRt.sizeDelta = new Vector2(150, 150); hubRt.anchoredPosition = Vector2.zero;

        // ── connection web: a line from each prerequisite to the node it unlocks ──
        foreach (var s in skillIds)
        {
            // Each prerequisite line is drawn from the prerequisite's position to this node's
            // position.
            var fromPos = new UnityEngine.Vector2(s.X, s.Y);
            foreach (var pid in s.Prereqs)
            {
                // Prerequisite ids with no registry entry are skipped instead of drawing a line to
                // nowhere.
                var p = SkillTreeRegistry.Get(pid); if (p == null) continue;
                var toPos = new UnityEngine.Vector2(p.X, p.Y);
                // A line is drawn lit only when both ends are unlocked; in picker mode every line
                // stays dim.
                bool unlocked = !select && SkillTreeApi.IsUnlocked(profile, pid) && SkillTreeApi.IsUnlocked(profile, s.Id);
                UnityEngine.Color lineCol;
                float width;
                if (unlocked)
                {
                    lineCol = new UnityEngine.Color(0.98f, 0.80f, 0.30f, 0.95f);
                    width = 4f;
                }
                else
                {
                    lineCol = new UnityEngine.Color(0.24f, 0.20f, 0.15f, 0.45f);
                    width = 2f;
                }
                // Only lines leading into the just-unlocked node animate; other lines are static.
                bool flashLine = !string.IsNullOrEmpty(_justUnlockedId) && s.Id == _justUnlockedId;
                // Argument order matters for the flash: the growing line starts at its from point,
                // which here is the prerequisite (toPos).
                DrawConnLine(crtContent, toPos, fromPos, lineCol, width, flashLine);
            }
        }
        // Capstone links always flow INTO the hub.
        foreach (var u in UnionRegistry.All)
        {
            // Every union's capstone gets a line to the hub at (0,0); unions without a capstone
            // are skipped.
            var cap = SkillTreeRegistry.Capstone(u.Type); if (cap == null) continue;
            // A capstone line is drawn lit only when that capstone and the central War Cry node
            // are both unlocked.
            bool caplit = !select && SkillTreeApi.IsUnlocked(profile, cap.Id) && SkillTreeApi.IsUnlocked(profile, "ultimate_discount");
            var capCol = caplit ? new UnityEngine.Color(0.95f, 0.45f, 0.25f, 0.9f) : new UnityEngine.Color(0.26f, 0.16f, 0.14f, 0.4f);
            DrawConnLine(crtContent, new UnityEngine.Vector2(cap.X, cap.Y), UnityEngine.Vector2.zero, capCol, caplit ? 3.5f : 2f);
        }

        // ── nodes on top of the soft backdrop ──
        foreach (var s in skillIds)
        {
            var pos = new UnityEngine.Vector2(s.X, s.Y);
            // Outside picker mode only nodes of the player's own union count as theirs; other
            // unions' branches are drawn dimmed and are not clickable.
            bool ownUnion = !select && s.Union == mine;
            // Node diameter by kind: hub 84, companion 60, giant 40, anything else 26 px.
            float sz = s.IsCenter ? 84f : s.IsCompanion ? 60f : s.Giant ? 40f : 26f;
            BuildSkillNode(crtContent, s, pos, sz, profile, bold, ownUnion, select);
        }

        // ── drag-on-blank pan + wheel-centred zoom — control script on the viewport ──
        var pz = vp.AddComponent<SkillTreePanZoom>();
        // The pan/zoom script moves and scales the content rect, so lines and nodes move together.
        pz.Content = crt;
        // Init receives 0.32; its meaning is defined by SkillTreePanZoom.
        pz.Init(0.32f);

        // skill-node hover tooltip (one shared popup, clamped inside the panel)
        BuildTooltipPopup(bold, serif);

        // one-shot: the flash only plays on the rebuild right after an allocation
        _justUnlockedId = null;
    }

    /// <summary>Builds the shared skill-node tooltip popup (name / cost / status / description).</summary>
    private void BuildTooltipPopup(Font bold, Font serif)
    {
        // Builds the one tooltip shared by all skill nodes and union cards; each build replaces
        // _tip, and the previous popup is destroyed with the old content.
        var tipGo = new GameObject("SkillTip"); tipGo.transform.SetParent(_root.transform, false);
        var tipRt = tipGo.AddComponent<RectTransform>();
        tipRt.anchorMin = tipRt.anchorMax = new Vector2(0.5f, 0.5f);
        // Pivot at the top-left corner, so the position SkillTooltip assigns is where the card's
        // top-left corner goes.
        tipRt.pivot = new Vector2(0f, 1f); tipRt.sizeDelta = new Vector2(348, 156);
        // Alpha 0 and no raycasts, so while hidden the popup neither shows nor intercepts pointer
        // events.
        var tipCg = tipGo.AddComponent<CanvasGroup>(); tipCg.alpha = 0; tipCg.interactable = false; tipCg.blocksRaycasts = false;
        _contentObjs.Add(tipGo);

        // Gold border on a solid panel: frames the card and separates it from the node rings.
        var tipImg = tipGo.AddComponent<Image>();
        tipImg.color = new Color(0.30f, 0.22f, 0.09f, 0.98f); // gold border ring (the frame)
        tipImg.raycastTarget = false;

        // The body fills the frame inset 2 px on each side, leaving a 2-px gold border around the
        // dark panel.
        GameObject tipBody = new GameObject("Body"); tipBody.transform.SetParent(tipGo.transform, false);
        var tipBodyImg = tipBody.AddComponent<Image>();
        tipBodyImg.color = new Color(0.08f, 0.06f, 0.04f, 0.99f); // dark brown panel
        tipBodyImg.raycastTarget = false;   // must NOT block hover on the nodes behind it
        var tipBodyRt = tipBody.GetComponent<RectTransform>();
        tipBodyRt.anchorMin = Vector2.zero; tipBodyRt.anchorMax = Vector2.one;
        tipBodyRt.offsetMin = new Vector2(2, 2); tipBodyRt.offsetMax = new Vector2(-2, -2);

        // gold accent bar along the panel's TOP edge (matches the card family's top band)
        var gAccent = new GameObject("Accent"); gAccent.transform.SetParent(tipBody.transform, false);
        var gAccentImg = gAccent.AddComponent<Image>();
        gAccentImg.color = new Color(0.92f, 0.74f, 0.30f, 0.95f);
        gAccentImg.raycastTarget = false;
        var gAccentRt = gAccent.GetComponent<RectTransform>();
        gAccentRt.anchorMin = new UnityEngine.Vector2(0f, 1f);
        gAccentRt.anchorMax = new UnityEngine.Vector2(1f, 1f);
        gAccentRt.pivot = new UnityEngine.Vector2(0.5f, 1f);
        gAccentRt.sizeDelta = new UnityEngine.Vector2(0, 3);
        gAccentRt.anchoredPosition = UnityEngine.Vector2.zero;

        // one top-anchored text line of the tooltip body
        Text TipText(string nm, int size, Color col, Font font, float top, float height, bool wrap)
        {
            // Each text line stretches across the body less 28 px (14 px per side) and sits top px
            // below the body's top edge.
            var t = new GameObject(nm).AddComponent<Text>();
            t.transform.SetParent(tipBody.transform, false);
            t.font = font ?? UnityEngine.Resources.GetBuiltinResource<UnityEngine.Font>("Arial.ttf");
            t.fontSize = size; t.color = col; t.alignment = TextAnchor.UpperLeft; t.supportRichText = true;
            t.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            var rt = t.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(0.5f, 1f);
            // A negative width delta on a stretched rect shrinks it, giving the 14-px side
            // margins.
            rt.sizeDelta = new Vector2(-28f, height); rt.anchoredPosition = new Vector2(0f, -top);
            var o = t.gameObject.AddComponent<Outline>(); o.effectColor = Color.black; o.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        // Rows stack at fixed offsets: name at 12, cost/status at 42, description at 70.
        var tipName  = TipText("Name", 19, new Color(0.97f, 0.85f, 0.46f), bold, 12, 28, false);
        var tipCost  = TipText("Cost", 13, new Color(0.85f, 0.8f, 0.62f), serif, 42, 20, false);
        var tipDesc  = TipText("Desc", 14, new Color(0.88f, 0.84f, 0.7f), serif, 70, 78, true);
        // The description is switched to vertical overflow after creation so long texts are not
        // truncated like the name and cost lines.
        tipDesc.verticalOverflow = VerticalWrapMode.Overflow;

        // node icon anchored top-right of the card
        var gTipIcon = new GameObject("TipIcon"); gTipIcon.transform.SetParent(tipBody.transform, false);
        var tipIconImg = gTipIcon.AddComponent<Image>();
        tipIconImg.preserveAspect = true;
        tipIconImg.raycastTarget = false;
        // The icon starts disabled; it is up to SkillTooltip to enable it when a sprite is
        // supplied.
        tipIconImg.enabled = false;
        var tipIconRt = tipIconImg.rectTransform;
        tipIconRt.anchorMin = new Vector2(1f, 1f);
        tipIconRt.anchorMax = new Vector2(1f, 1f);
        tipIconRt.pivot = new Vector2(1f, 1f);
        tipIconRt.sizeDelta = new Vector2(46, 46);
        tipIconRt.anchoredPosition = new Vector2(-8, -8);

        // The component receives every piece it needs to fill, size and place the card; PanelRect
        // is the panel root.
        var tip = tipGo.AddComponent<SkillTooltip>();
        tip.Rt = tipRt; tip.Cg = tipCg; tip.PanelRect = (RectTransform)_root.transform;
        tip.NameText = tipName; tip.CostText = tipCost; tip.DescText = tipDesc;
        tip.IconImage = tipIconImg;
        // DescTop repeats the 70-px description offset used above, and TipWidth the 348-px card
        // width; keep them in step when changing the layout.
        tip.DescTop = 70; tip.TipWidth = 348;
        // Left inactive until SkillTooltip shows it.
        tipGo.SetActive(false);
        _tip = tip;
    }


    /// <summary>Outlines a regular octagon of the given radius with eight straight strips.</summary>
    private void DrawOctagonFrame(UnityEngine.Transform parent, float radius, UnityEngine.Color color)
    {
        // Vertices are placed on a circle of the given radius, starting at −90° and stepping 45°:
        // for radius 100 the first vertex is (0, −100), the bottom point.
        var pts = new UnityEngine.Vector2[8];
        for (int i = 0; i < 8; i++)
        {
            // Angles run −90°, −45°, 0°, … 225°, eight vertices evenly spaced.
            float ang = (-90f + i * 45f) * Mathf.Deg2Rad;
            pts[i] = new UnityEngine.Vector2(Mathf.Cos(ang) * radius, Mathf.Sin(ang) * radius);
        }

        // One strip per side, vertex to vertex.
        for (int i = 0; i < 8; i++)
            DrawConnLine(parent, pts[i], pts[(i + 1) % 8], color, 4f);
    }

    /// <summary>
    /// Draws a straight line as a thin rotated Image: width is the segment length, height the
    /// thickness, rotation the segment's angle.
    /// </summary>
    private void DrawConnLine(UnityEngine.Transform parent, UnityEngine.Vector2 from, UnityEngine.Vector2 to, UnityEngine.Color col, float thickness, bool flash = false)
    {
        var go = new GameObject("ConnLine"); go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        img.color = col;
        img.raycastTarget = false;
        var rt = go.GetComponent<RectTransform>();
        // Example: from (0,0) to (30,40) gives a length of 50 px.
        float dist = UnityEngine.Vector2.Distance(from, to);
        // The same example gives atan2(40, 30) ≈ 53.13°, the angle the strip is rotated by.
        float angle = Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg;
        rt.anchorMin = new UnityEngine.Vector2(0.5f, 0.5f); rt.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
        if (flash)
        {
            // pivot at the line's START so it GROWS from the prerequisite out to the
            // newly unlocked node
            rt.pivot = new UnityEngine.Vector2(0f, 0.5f); rt.sizeDelta = new UnityEngine.Vector2(dist, thickness + 1); rt.anchoredPosition = from;
            rt.localRotation = UnityEngine.Quaternion.Euler(0, 0, angle);
            // Pivoting at the start and placing it at from lets LineGrow extend the strip outward
            // from that end; it is also 1 px thicker than a static line.
            go.AddComponent<LineGrow>().Init(rt, img, dist, col);
        }
        else
        {
            // A static line is centred on the midpoint of the two points, with the pivot in its
            // middle so the rotation happens about that midpoint.
            rt.pivot = new UnityEngine.Vector2(0.5f, 0.5f); rt.sizeDelta = new UnityEngine.Vector2(dist, thickness); rt.anchoredPosition = (from + to) * 0.5f;
            rt.localRotation = UnityEngine.Quaternion.Euler(0, 0, angle);
        }
    }

    /// <summary>
    /// Draws one wheel node (optional halo, border ring, filled disc, icon or initial letter),
    /// registers it with the hover controller, and wires its click according to the node's kind and
    /// the current mode.
    /// </summary>
    private void BuildSkillNode(
        UnityEngine.Transform parent,
        SkillNode skill, UnityEngine.Vector2 pos, float size,
        Capital.CapitalProfile prof, Font bold,
        bool ownUnion = true, bool selectMode = false)
    {
        // Called again here so the method works even when used outside BuildSkillTree.
        EnsureNodeSprites(); // make sure the shared node art exists

        bool center     = skill.IsCenter;
        // A node is drawn as unlocked only outside picker mode, when the profile has it, and when
        // it is the player's own branch or the hub.
        bool unlocked   = !selectMode && SkillTreeApi.IsUnlocked(prof, skill.Id) && (ownUnion || center);
        bool canUnlock;
        // Clickable state: in picker mode every non-hub node; the hub when the War Cry can be
        // bought; otherwise own-branch nodes that SkillTreeApi allows.
        if (selectMode)            canUnlock = !center;
        else if (center)           canUnlock = UltimateReady(prof);
        else                       canUnlock = ownUnion && SkillTreeApi.CanUnlock(prof, skill);

        UnityEngine.Color borderCol, fillCol;
        // Colour cases are checked in order (picker, hub, other union, unlocked, available,
        // locked), so an earlier case wins for any node it matches.
        if (selectMode && !center)
        {
            // selection view: every non-center node carries its union's TINT so the petals read as
            // the unions you can join
            var ud = UnionRegistry.Get(skill.Union);
            var unionColor = ud != null ? ud.Color : UnityEngine.Color.gray;
            borderCol = unionColor;
            fillCol   = new UnityEngine.Color(unionColor.r * 0.18f, unionColor.g * 0.18f, unionColor.b * 0.18f, 0.95f);
        }
        else if (center)
        {
            // the hub (War Cry): green once learned, fiery when it can be bought, dark red otherwise
            borderCol = unlocked  ? new UnityEngine.Color(0.55f, 0.95f, 0.45f)
                      : canUnlock ? new UnityEngine.Color(1.00f, 0.45f, 0.20f)
                      :             new UnityEngine.Color(0.55f, 0.20f, 0.16f);
            fillCol   = new UnityEngine.Color(0.18f, 0.04f, 0.03f, 0.97f);
        }
        else if (!ownUnion)
        {
            // another union's branch: DIM that union's own colour
            var ud = UnionRegistry.Get(skill.Union);
            var t  = ud != null ? ud.Color : UnityEngine.Color.gray;
            borderCol = new UnityEngine.Color(t.r * 0.45f, t.g * 0.45f, t.b * 0.45f, 0.85f);
            fillCol   = new UnityEngine.Color(0.025f, 0.022f, 0.02f, 0.95f);
        }
        else if (unlocked)
        {
            // unlocked: GREEN border + dark-green FILL
            borderCol = new UnityEngine.Color(0.55f, 0.95f, 0.45f);
            fillCol   = new UnityEngine.Color(0.16f, 0.30f, 0.16f, 0.97f);
        }
        else if (canUnlock)
        {
            // available: muted gold border + dark FILL
            borderCol = new UnityEngine.Color(0.62f, 0.52f, 0.34f);
            fillCol   = new UnityEngine.Color(0.16f, 0.13f, 0.08f, 0.97f);
        }
        else
        {
            // locked: grey border + dark FILL
            borderCol = new UnityEngine.Color(0.34f, 0.28f, 0.18f);
            fillCol   = new UnityEngine.Color(0.09f, 0.07f, 0.05f, 0.97f);
        }

        // Same id test as for lines: only the node that was just allocated flashes.
        bool flash = !string.IsNullOrEmpty(_justUnlockedId) && skill.Id == _justUnlockedId;

        // soft outer halo behind unlocked nodes
        if (unlocked)
        {
            // The halo is a radial sprite twice the node size; the hub's is orange, others green.
            var haloCol = center
                ? new UnityEngine.Color(1f, 0.45f, 0.25f, 0.55f)
                : new UnityEngine.Color(0.50f, 1f, 0.45f, 0.50f);
            var glowGo = new GameObject("Glow"); glowGo.transform.SetParent(parent, false);
            var glowImg = glowGo.AddComponent<Image>();
            glowImg.sprite = GetRadialSprite(); glowImg.color = haloCol; glowImg.raycastTarget = false;
            var glowRt = glowGo.GetComponent<RectTransform>();
            glowRt.anchorMin = glowRt.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f); glowRt.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            glowRt.sizeDelta = new UnityEngine.Vector2(size * 2f, size * 2f); glowRt.anchoredPosition = pos;
            // "just unlocked" shockwave: a brighter expanding ring right on the allocation
            if (flash) { var f = glowGo.AddComponent<UnlockFlash>(); f.Init(glowRt, glowImg, size * 2f); }
        }

        // ---- border ring: full colour when unlocked, dimmed otherwise (the hover controller swaps them) ----
        var border = new GameObject("Border_" + skill.Id); border.transform.SetParent(parent, false);
        var bRt = border.AddComponent<RectTransform>();
        bRt.anchorMin = new UnityEngine.Vector2(0.5f, 0.5f); bRt.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f); bRt.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
        // The ring is 8 px larger than the disc, so it shows a 4-px band around it.
        bRt.sizeDelta = new UnityEngine.Vector2(size + 8f, size + 8f);
        bRt.anchoredPosition = pos;
        var bImg = border.AddComponent<Image>();
        bImg.sprite = _ringSprite;
        bImg.raycastTarget = false;
        var litCol = borderCol;
        // Own-branch and hub rings dim to 78% of their lit colour; other unions' rings drop to a
        // faint near-black.
        var dimCol = ownUnion || center
            ? new UnityEngine.Color(litCol.r * 0.78f, litCol.g * 0.78f, litCol.b * 0.78f, 0.92f)
            : new UnityEngine.Color(0.10f, 0.09f, 0.08f, 0.55f);
        bImg.color = unlocked ? litCol : dimCol;
        // The controller gets both colours so hover can light or dim a ring; the hub is registered
        // with UnionType.None.
        _hoverCtl?.Add(skill.Id, center ? UnionType.None : skill.Union, bImg, litCol, dimCol, unlocked);

        var node = new GameObject("Node_" + skill.Id); node.transform.SetParent(parent, false);
        var nRt = node.AddComponent<RectTransform>();
        nRt.anchorMin = new UnityEngine.Vector2(0.5f, 0.5f); nRt.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f); nRt.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
        nRt.sizeDelta = new UnityEngine.Vector2(size, size); nRt.anchoredPosition = pos;

        var nImg = node.AddComponent<Image>();
        nImg.sprite = _discSprite;
        // The disc is tinted with the state fill chosen above; being a Button's targetGraphic, it
        // is also where clicks land.
        nImg.color  = fillCol;

        // icon from the node's item, else its initial
        var sq = TryGetItemIcon(skill.IconItem);
        // Nodes whose icon item resolves get an icon 16 px smaller than the disc; others fall back
        // to a letter.
        if (sq != null)
        {
            var glyph = new GameObject("Icon"); glyph.transform.SetParent(node.transform, false);
            var gImg = glyph.AddComponent<Image>();
            gImg.sprite = sq; gImg.preserveAspect = true; gImg.raycastTarget = false;
            // locked icons fade: other unions' branches almost out, our own to grey
            if (!(selectMode || unlocked || canUnlock))
                gImg.color = !ownUnion && !center ? new UnityEngine.Color(0.2f, 0.19f, 0.17f, 0.4f) : new UnityEngine.Color(0.55f, 0.55f, 0.55f, 0.85f);
            var gRt = glyph.GetComponent<RectTransform>();
            gRt.anchorMin = new UnityEngine.Vector2(0.5f, 0.5f); gRt.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f); gRt.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            gRt.sizeDelta = new UnityEngine.Vector2(size - 16f, size - 16f); gRt.anchoredPosition = UnityEngine.Vector2.zero;
        }
        else
        {
            var glyph = new GameObject("Glyph").AddComponent<Text>();
            glyph.transform.SetParent(node.transform, false);
            // First letter of the name in upper case, or "?" when the name is empty.
            glyph.text = string.IsNullOrEmpty(skill.Name) ? "?" : skill.Name.Substring(0, 1).ToUpper();
            glyph.font = bold ?? UnityEngine.Resources.GetBuiltinResource<UnityEngine.Font>("Arial.ttf");
            // Letter size is half the node size: a 26-px node gets a 13-pt letter, the 84-px hub
            // 42.
            glyph.fontSize = Mathf.RoundToInt(size * 0.5f); glyph.alignment = UnityEngine.TextAnchor.MiddleCenter;
            glyph.raycastTarget = false;
            glyph.color = center ? new UnityEngine.Color(1f, 0.70f, 0.50f)
                        : (selectMode || unlocked || canUnlock) ? new UnityEngine.Color(0.92f, 0.86f, 0.66f)
                        : new UnityEngine.Color(0.55f, 0.50f, 0.40f);
            var gRt = glyph.rectTransform; gRt.anchorMin = UnityEngine.Vector2.zero; gRt.anchorMax = UnityEngine.Vector2.one; gRt.sizeDelta = UnityEngine.Vector2.zero; gRt.anchoredPosition = UnityEngine.Vector2.zero;
            var o = glyph.gameObject.AddComponent<Outline>(); o.effectColor = UnityEngine.Color.black; o.effectDistance = new UnityEngine.Vector2(1, -1);
        }

        // Click behaviour, in order: picker mode joins the clicked petal's union, the hub buys the
        // War Cry, and own-branch nodes allocate; other unions' nodes get no button.
        if (selectMode && !center)
        {
            // joining: clicking a non-center node picks THAT node's union (the petal you clicked)
            var btn = node.AddComponent<Button>();
            btn.targetGraphic = nImg;
            btn.transition = Selectable.Transition.None;
            var pick = skill.Union;
            btn.onClick.AddListener(() => ShowJoinPrompt(pick));
        }
        else if (center)
        {
            // the hub buys the War Cry once it's ready
            var btn = node.AddComponent<Button>();
            btn.targetGraphic = nImg;
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() =>
            {
                // The profile is read at click time, not build time, so the handler acts on
                // current data.
                var p = Capital.CapitalApi.LocalProfile;
                // Readiness is checked again at the moment of the click, since points or unlocks
                // may have changed since the wheel was drawn.
                if (p == null || !UltimateReady(p)) return;
                // A missing unlocked list is created before it is added to.
                p.UnlockedSkills = p.UnlockedSkills ?? new List<string>();
                // Duplicate guard: a second click cannot buy the War Cry twice or charge its cost
                // twice.
                if (p.UnlockedSkills.Contains("ultimate_discount")) return;
                p.UnlockedSkills.Add("ultimate_discount");
                // its cost comes off the capital points as it's bought
                p.SpentSkillPoints += SkillTreeRegistry.Ultimate.Cost;
                // Marks the manager data as changed so the new unlock is kept.
                Episode3Manager.Instance?.MarkDirty();
                _justUnlockedId = "ultimate_discount";
                RebuildContent();
            });
        }
        else if (ownUnion)
        {
            // Own-branch nodes get a button even while locked; SkillTreeApi.Unlock decides whether
            // the click does anything.
            var btn = node.AddComponent<Button>();
            btn.targetGraphic = nImg;
            btn.transition = Selectable.Transition.None;
            // capture the id for the click handler
            string nodeId = skill.Id;
            btn.onClick.AddListener(() =>
            {
                var p  = Capital.CapitalApi.LocalProfile;
                var sk = SkillTreeRegistry.Get(nodeId);
                // The node is looked up again by its captured id when clicked.
                if (p == null || sk == null) return;
                // Sound, flash and rebuild happen only when Unlock reports success; a refused
                // click changes nothing on screen.
                if (SkillTreeApi.Unlock(p, sk))
                {
                    SkillSound.Play();
                    _justUnlockedId = nodeId;
                    RebuildContent();
                }
            });
        }

        // The disc itself also gets the unlock flash, scaled to the node size.
        if (flash) node.AddComponent<UnlockFlash>().Init(nRt, null, size);

        // hover drives the shared tooltip and the linked-line highlight
        var hw = node.AddComponent<SkillHoverWatcher>();
        // Every node, clickable or not, gets a hover watcher so the tooltip and line highlight
        // work across the whole wheel.
        hw.Hud = this; hw.SkillId = skill.Id;
    }

    /// <summary>TRUE when the War Cry can be bought: not learned yet, the union's capstone is
    /// unlocked and enough capital points remain.</summary>
    private static bool UltimateReady(RenriVan.Episode3.Capital.CapitalProfile prof)
    {
        // Conditions in order: a profile exists, the War Cry is not already learned, the local
        // union's capstone is unlocked, and the free points cover the War Cry's cost.
        if (prof == null) return false;
        if (SkillTreeApi.IsUnlocked(prof, "ultimate_discount")) return false; // already learned — nothing to buy
        var cap = SkillTreeRegistry.Capstone(UnionMembership.LocalUnion);
        if (cap == null || !SkillTreeApi.IsUnlocked(prof, cap.Id)) return false; // capstone still locked
        // For example, with the capstone unlocked, 3 free points and a cost of 3 the hub is
        // buyable; with 2 it is not.
        return SkillTreeApi.AvailablePoints(prof) >= SkillTreeRegistry.Ultimate.Cost;
    }

    /// <summary>Confirmation dialog for joining / switching to a clicked union.</summary>
    private void ShowJoinPrompt(UnionType union)
    {
        // No prompt is built without GUIManager or an open panel, for the None union, or for a
        // union with no registry entry.
        var gui = GUIManager.Instance;
        if (gui == null || _root == null || union == UnionType.None) return;
        // Only one prompt exists at a time; any open join or member-stats prompt is replaced.
        if (_joinPrompt != null) Destroy(_joinPrompt);
        var def = UnionRegistry.Get(union);
        if (def == null) return;
        Font bold = gui.AveriaSerifBold, serif = gui.AveriaSerif;
        var gold = new UnityEngine.Color(0.74f, 0.7f, 0.56f);
        var ink  = new UnityEngine.Color(0.88f, 0.84f, 0.7f);

        _joinPrompt = new GameObject("JoinPrompt"); _joinPrompt.transform.SetParent(_root.transform, false);
        var pr = _joinPrompt.AddComponent<RectTransform>();
        pr.anchorMin = Vector2.zero; pr.anchorMax = Vector2.one; pr.offsetMin = Vector2.zero; pr.offsetMax = Vector2.zero;
        var bg = _joinPrompt.AddComponent<UnityEngine.UI.Image>();
        // Dimming backdrop across the whole panel that catches raycasts, so the wheel behind it
        // cannot be clicked while the prompt is up.
        bg.color = new UnityEngine.Color(0, 0, 0, 0.72f); bg.raycastTarget = true;

        GameObject panel = null;
        try { panel = gui.CreateWoodpanel(_joinPrompt.transform, new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0.5f, 0.5f),
            UnityEngine.Vector2.zero, 540, 280, false); } catch { }
        // If the wood panel cannot be built, the texts and buttons go straight onto the backdrop.
        var pc = panel != null ? panel.transform : _joinPrompt.transform;

        Label(pc, $"Join the <color={def.ColorHex}>{def.Name}</color>?", new UnityEngine.Vector2(0, -44), 24, new UnityEngine.Color(0.95f, 0.85f, 0.45f), bold, TextAnchor.UpperCenter, 500);
        Label(pc, $"<i>\"{def.Tagline}\"</i>", new UnityEngine.Vector2(0, -84), 13, gold, serif, TextAnchor.UpperCenter, 500);
        // A union that UnionBalance reports as locked gets a warning instead of the switching
        // terms, and no Join button.
        bool crowded = UnionBalance.IsLocked(union);
        Label(pc,
            crowded
                ? "<color=#FF7777>This union is too crowded right now.</color>\nPick a smaller union to keep things balanced."
                : "Switching later costs <color=#E08A2B>5000 coins</color>, has a 7-day cooldown,\nand resets your skill tree. Choose wisely, Viking.",
            new UnityEngine.Vector2(0, -128), 14, ink, serif, TextAnchor.UpperCenter, 500);

        try
        {
            GameObject joinBtn = null;
            // joinBtn stays null when crowded; the null-conditional calls below then skip wiring
            // it.
            if (!crowded) joinBtn = gui.CreateButton($"Join {def.ShortName}", pc, new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(-115, 44), 190, 42);
            // The prompt is removed before JoinUnion runs, so the rebuild that JoinUnion triggers
            // starts with no overlay.
            joinBtn?.GetComponent<Button>()?.onClick.AddListener(() => { var g = _joinPrompt; _joinPrompt = null; if (g != null) Destroy(g); JoinUnion(union); });
            var cancelBtn = gui.CreateButton(crowded ? "Close" : "Cancel", pc, new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(115, 44), 190, 42);
            cancelBtn?.GetComponent<Button>()?.onClick.AddListener(() => { var g = _joinPrompt; _joinPrompt = null; if (g != null) Destroy(g); });
        }
        catch { }
    }

    private void JoinUnion(UnionType union)
    {
        // Does nothing without a local player or for the None union.
        var me = Player.m_localPlayer;
        if (me == null || union == UnionType.None) return;
        // The membership is set on the player and recorded in the manager under the player's name,
        // then the data is marked changed.
        UnionMembership.SetUnion(me, union);
        Episode3Manager.Instance?.SetUnion(me.GetPlayerName(), union);
        Episode3Manager.Instance?.MarkDirty();
        var d = UnionRegistry.Get(union);
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, d != null ? "You have joined the " + d.Name + "!" : "Union joined.", 0, null, false);
        // The rebuild happens on whichever tab is current, so the Septagon redraws with the new
        // union's branch as its own.
        RebuildContent(); // refresh tabs to reflect the new union colour
    }

    /// <summary>Best-effort icon from an item or piece prefab.</summary>
    private Sprite TryGetItemIcon(string itemName)
    {
        // Looks up a prefab by name in ObjectDB and returns a sprite or null; any exception along
        // the way also yields null.
        if (string.IsNullOrEmpty(itemName)) return null;
        try {
            if (ObjectDB.instance == null) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(itemName);
            if (prefab == null) return null;
            var item = prefab.GetComponent<ItemDrop>();
            // Item prefabs use their first icon.
            if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                && item.m_itemData.m_shared.m_icons != null && item.m_itemData.m_shared.m_icons.Length > 0)
                return item.m_itemData.m_shared.m_icons[0];
            // A prefab with no usable item icon is tried as a building piece and uses the piece
            // icon.
            var piece = prefab.GetComponent<Piece>();
            if (piece != null && piece.m_icon != null) return piece.m_icon;
        } catch { }
        // Null means no icon; callers draw a letter or simply skip the icon.
        return null;
    }

    /// <summary>Sets the shared skill-node tooltip content for the hovered node (name/cost/status/desc).</summary>
    public void SetSkillTooltip(string skillId)
    {
        // Called by hover components; an empty id or an unknown node hides the tooltip rather than
        // showing stale content.
        if (_tip == null) return;
        if (string.IsNullOrEmpty(skillId)) { _tip.Hide(); return; }
        var sk = SkillTreeRegistry.Get(skillId);
        if (sk == null) { _tip.Hide(); return; }
        var prof = Capital.CapitalApi.LocalProfile;
        var mine = UnionMembership.LocalUnion;
        // The hub has its own status line and is described in orange without a tier.
        if (sk.IsCenter)
        {
            // the hub: the War Cry
            bool lit = UltimateReady(prof);
            // Hub status priority: already learned, then buyable, then no union, then capstone
            // still needed.
            string statusU = SkillTreeApi.IsUnlocked(prof, "ultimate_discount") ? "<color=#8FCF8F>READY — go declare a war</color>"
                : lit ? "<color=#FF8A5A>click to learn the War Cry</color>"
                : mine == UnionType.None ? "<color=#C77E6A>join a union first</color>"
                : "<color=#C77E6A>take your union capstone first</color>";
            _tip.SetData($"<color=#FF7A4D>{sk.Name}</color>",
                $"<color=#FFD86A>Cost {sk.Cost}</color>   ·   {statusU}",
                sk.Description, TryGetItemIcon(sk.IconItem));
            _tip.Show(); return;
        }
        // Nodes of other unions only get a neutral status; unlocked and clickable are checked for
        // the player's own branch only.
        bool ownBranch = sk.Union == mine;
        bool unlocked = ownBranch && SkillTreeApi.IsUnlocked(prof, sk.Id);
        bool canHere  = ownBranch && SkillTreeApi.CanUnlock(prof, sk);
        // Branch status priority: another union, unlocked, allocatable, locked.
        string status = !ownBranch ? "<color=#9A8B68>another union's calling</color>"
            : unlocked ? "<color=#8FCF8F>UNLOCKED</color>"
            : canHere ? "<color=#9FE0A0>click to allocate</color>"
            : "<color=#C77E6A>locked</color>";
        var udSk = UnionRegistry.Get(sk.Union);
        string ucSk = udSk != null ? udSk.ColorHex : "#CFCFCF";
        _tip.SetData(
            $"<color={ucSk}>{sk.Name}</color>",
            $"Tier {sk.Tier}   ·   <color=#FFD86A>Cost {sk.Cost}</color>   ·   {status}",
            sk.Description, TryGetItemIcon(sk.IconItem));
        _tip.Show();
    }

    /// <summary>Tooltip for a hovered union: name / tagline / description.</summary>
    public void SetUnionTooltip(UnionType union)
    {
        // Used for union cards and petals; the tooltip shows the union's name, tagline and
        // description, without an icon.
        if (_tip == null) return;
        var d = UnionRegistry.Get(union);
        if (d == null) { _tip.Hide(); return; }
        // Not in a union yet: hint that any of its nodes can be clicked to join.
        string joinHint = UnionMembership.LocalUnion == UnionType.None ? "\n\n<color=#9FE0A0>Click any of its nodes to join this union.</color>" : "";
        // The join hint is appended only while the player has no union.
        _tip.SetData($"<color={d.ColorHex}>{d.Name}</color>", $"<i>\"{d.Tagline}\"</i>", d.Description + joinHint, null);
        _tip.Show();
    }

    /// <summary>A soft radial halo sprite (white, alpha falling off to the edge), generated once.</summary>
    private static Sprite GetRadialSprite()
    {
        // Cached in a static field, so the texture is generated only once per session.
        if (_radialSprite != null) return _radialSprite;
        int n = 128;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        float c = n / 2f;
        var pixels = new UnityEngine.Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Each pixel's distance from the centre, measured at its midpoint and scaled so
                // the edge midpoints lie at distance 1.
                float dx = (x - c + 0.5f) / c, dy = (y - c + 0.5f) / c;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // Alpha is (1 − d)², clamped: 1 at the centre, 0.25 halfway out, 0 at and beyond
                // the edge.
                float a = Mathf.Clamp01(1f - d); a *= a; // soft falloff
                pixels[y * n + x] = new UnityEngine.Color(1, 1, 1, a);
            }
        tex.SetPixels(pixels);
        tex.Apply();
        // A 128-px texture at 100 pixels per unit with a centred pivot.
        _radialSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        return _radialSprite;
    }

    /// <summary>One-time generation of the shared skill-node art: a SOLID disc (the node surface) and an
    /// INSET ring (≈11px thick band just inside the 96px edge), both ANTI-ALIASED at the boundary:
    /// 0..1 coverage computed from the distance to the edge.</summary>
    private static void EnsureNodeSprites()
    {
        // Both sprites are regenerated only if either is missing.
        if (_discSprite != null && _ringSprite != null) return;
        _discSprite = MakeCircleSprite(96, true, 0f);
        _ringSprite = MakeCircleSprite(96, false, 11f);
    }

    private static Sprite MakeCircleSprite(int size, bool filled, float ringPx)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        // For size 96: centre 48, outer radius 46.5 and, with an 11-px ring, inner radius 35.5.
        float c = size * 0.5f, outer = c - 1.5f, inner = outer - ringPx;
        var px = new UnityEngine.Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = x - c + 0.5f, dy = y - c + 0.5f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // Coverage is anti-aliased over one pixel: at r = 46 it is 1, at 46.5 it is 0.5,
                // at 47 it is 0. The ring also fades in across the inner radius, reaching 0.5 at r
                // = 35.5.
                float cov = filled
                    ? Mathf.Clamp01(outer - r + 0.5f)
                    : Mathf.Min(Mathf.Clamp01(outer - r + 0.5f), Mathf.Clamp01(r - inner + 0.5f));
                // The texture is white with coverage as alpha, so the Image colour sets the final
                // tint.
                px[y * size + x] = new UnityEngine.Color(1, 1, 1, Mathf.Clamp01(cov));
            }
        tex.SetPixels(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

    // ============================ TAB: MY HAUL ============================
    private void BuildHaul()
    {
        // My Haul tab: the 28 largest stacks of the lifetime haul, largest first, laid out as an
        // 8-wide inventory grid.
        var gui = GUIManager.Instance;
        Font bold = gui?.AveriaSerifBold, serif = gui?.AveriaSerif;
        var gold = new UnityEngine.Color(0.86f, 0.73f, 0.42f);
        CLabel("MY HAUL", new UnityEngine.Vector2(0, -158), 17, gold, bold, TextAnchor.MiddleCenter, 600);
        CDivider(-180, 780);

        var prof = Capital.CapitalApi.LocalProfile;
        // No profile means an empty list and the "Nothing hauled yet" message.
        var items = prof != null ? prof.LifetimeHaul.OrderByDescending(h => h.Quantity).Take(28).ToList() : new System.Collections.Generic.List<Capital.HaulEntry>();
        if (items.Count == 0)
        {
            CLabel("Nothing hauled yet — go gather, Viking.", new UnityEngine.Vector2(0, -220), 14, new UnityEngine.Color(0.7f, 0.66f, 0.52f), serif, TextAnchor.MiddleCenter, 560);
            return;
        }
        // Horizontal inventory-style grid: 8 wide, wrapping downward.
        const float size = 76, gapX = 82;
        const int perRow = 8;
        // Grid left: the grid is 7 × 82 + 76 = 650 px wide, so the first slot centre is −325 + 38
        // = −287.
        float left = -((perRow - 1) * gapX + size) / 2f + size / 2f;
        float iy = -210;
        for (int idx = 0; idx < items.Count; idx++)
        {
            // Item index to cell: item 10 lands in column 2 of row 1, at x = −287 + 164 = −123 and
            // top −292.
            int col = idx % perRow, row = idx / perRow;
            float cx = left + col * gapX;
            float top = iy - row * gapX;
            DrawInventorySlot(cx, top, size);
            var icon = IconByShared(items[idx].Item);
            if (icon != null) CIcon(cx, top - 8, 54, icon);
            // The stack count is right-aligned in the slot's bottom-right corner and shortened by
            // FormatStack.
            CLabel(FormatStack(items[idx].Quantity), new UnityEngine.Vector2(cx + size / 2f - 6, top - size + 14), 13, new UnityEngine.Color(1f, 0.94f, 0.70f), bold, TextAnchor.MiddleRight, size - 4);
        }
    }

    /// <summary>A single 76×76 inventory-style slot (gold-trimmed dark square).</summary>
    private void DrawInventorySlot(float cx, float topY, float size)
    {
        // Four layers from back to front: offset shadow, gold frame, inner slot inset 2 px, and a
        // faint 1-px highlight near the top.
        CRect(cx + 1, topY - 1, size, size, new UnityEngine.Color(0f, 0f, 0f, 0.55f));     // shadow
        CRect(cx, topY, size, size, new UnityEngine.Color(0.40f, 0.28f, 0.10f, 0.95f));     // gold frame
        CRect(cx, topY - 2, size - 4, size - 4, new UnityEngine.Color(0.06f, 0.05f, 0.04f, 0.96f)); // inner slot
        CRect(cx, topY - 3, size - 6, 1, new UnityEngine.Color(0.85f, 0.62f, 0.20f, 0.35f)); // inner highlight
    }

    private static string FormatStack(long n)
    {
        // Counts below 1000 are shown whole.
        if (n < 1000) return n.ToString();
        // Thousands keep one optional decimal: 1500 → "1.5k", 2000 → "2k".
        if (n < 1000000) return (n / 1000f).ToString("0.#") + "k";
        // Millions likewise: 1,234,567 → "1.2M".
        return (n / 1000000f).ToString("0.#") + "M";
    }

    /// <summary>Icon first found via any ItemDrop prefab whose `m_shared.m_name == sharedName`.</summary>
    private Sprite IconByShared(string sharedName)
    {
        // Haul entries store an item's shared name, so icons are looked up by that name rather
        // than by prefab name.
        if (string.IsNullOrEmpty(sharedName)) return null;
        // The map is built only on the first call, so it reflects whatever ObjectDB holds at that
        // moment.
        if (_iconByShared == null)
        {
            _iconByShared = new Dictionary<string, Sprite>();
            try {
                if (ObjectDB.instance != null) foreach (var go in ObjectDB.instance.m_items)
                {
                    var sh = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    // When several prefabs share a name, the first one found keeps the entry.
                    if (sh?.m_icons != null && sh.m_icons.Length > 0 && !string.IsNullOrEmpty(sh.m_name) && !_iconByShared.ContainsKey(sh.m_name))
                        _iconByShared[sh.m_name] = sh.m_icons[0];
                }
            } catch { }
        }
        // TryGetValue leaves the sprite null for names not in the map.
        _iconByShared.TryGetValue(sharedName, out var s);
        return s;
    }

    // ============================ DRAWING HELPERS ============================
    // Portrait: a live preview of the player's character.
    private void CPortrait(float centerX, float topY, float w, float h, UnityEngine.Color uc)
    {
        // The RawImage is handed to CharacterPreview, which supplies the picture; the portrait is
        // top-centre anchored like the other content.
        var go = new GameObject("Portrait"); go.transform.SetParent(_root.transform, false);
        var raw = go.AddComponent<RawImage>();
        raw.color = Color.white;
        raw.raycastTarget = false;                 // pure view: clicks pass straight through to the panel
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new UnityEngine.Vector2(0.5f, 1f); rt.anchorMax = new UnityEngine.Vector2(0.5f, 1f); rt.pivot = new UnityEngine.Vector2(0.5f, 1f);
        rt.sizeDelta = new UnityEngine.Vector2(w, h); rt.anchoredPosition = new UnityEngine.Vector2(centerX, topY);
        _contentObjs.Add(go);
        // Tracked as content, so its preview component is destroyed with it on the next rebuild.
        go.AddComponent<CharacterPreview>().Init(raw);
    }

    /// <summary>
    /// Untinted shortcut for the overload below.
    /// </summary>
    private void CIcon(float centerX, float topY, float size, UnityEngine.Sprite sprite) => CIcon(centerX, topY, size, sprite, Color.white);
    private void CIcon(float centerX, float topY, float size, UnityEngine.Sprite sprite, UnityEngine.Color tint)
    {
        // Follows _parentOverride like CRect, but is always added to _contentObjs, even inside a
        // union card.
        var go = new GameObject("HaulIcon"); go.transform.SetParent(_parentOverride != null ? _parentOverride : _root.transform, false);
        var img = go.AddComponent<Image>();
        img.color = tint; img.sprite = sprite; img.preserveAspect = true; img.raycastTarget = false;
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new UnityEngine.Vector2(0.5f, 1f); rt.anchorMax = new UnityEngine.Vector2(0.5f, 1f); rt.pivot = new UnityEngine.Vector2(0.5f, 1f);
        rt.sizeDelta = new UnityEngine.Vector2(size, size); rt.anchoredPosition = new UnityEngine.Vector2(centerX, topY);
        _contentObjs.Add(go);
    }

    /// <summary>This player's rank on the local all-time capital leaderboard (1 = top), 0 if unranked.</summary>
    private int ComputeLocalRank()
    {
        // Rank from local records only, not the synced snapshot, so it can differ from the
        // Leaderboard tab.
        var m = Episode3Manager.Instance; var me = Player.m_localPlayer;
        if (m == null || me == null) return 0;
        string name = me.GetPlayerName();
        // Records without a capital profile are left out before sorting, highest capital first.
        var sorted = m.Data.Players.Where(r => r != null && r.Capital != null)
            .OrderByDescending(r => r.Capital.TotalCapital).ToList();
        for (int i = 0; i < sorted.Count; i++)
            if (string.Equals(sorted[i].PlayerName, name, StringComparison.OrdinalIgnoreCase)) return i + 1;
        // Returning 0 means the player was not found; the Overview shows that as "Unranked".
        return 0;
    }

    /// <summary>
    /// Labels go through _parentOverride like rects, and are tracked only when drawn directly on
    /// the panel.
    /// </summary>
    private void CLabel(string text, UnityEngine.Vector2 pos, int size, UnityEngine.Color color, Font font, TextAnchor align, float width)
    {
        // Labels inside a union card are parented to the card and go with it.
        var parent = _parentOverride != null ? _parentOverride : _root.transform;
        var t = Label(parent, text, pos, size, color, font, align, width);
        // Labels inside a card are not tracked; they are destroyed with the card.
        if (_parentOverride == null) _contentObjs.Add(t.gameObject);
    }

    // Outlined rich-text label anchored at top-center, pivoted by its alignment.
    private static Text Label(Transform parent, string text, UnityEngine.Vector2 pos, int size, UnityEngine.Color color, Font font, TextAnchor align, float width)
    {
        // Static and untracked, so it can build labels for the chrome and the prompts; CLabel
        // wraps it for tab content.
        var go = new GameObject("Label"); go.transform.SetParent(parent, false);
        var t = go.AddComponent<Text>();
        t.text = text;
        t.font = font ?? UnityEngine.Resources.GetBuiltinResource<UnityEngine.Font>("Arial.ttf");
        t.fontSize = size; t.color = color; t.alignment = align; t.supportRichText = true;
        // Text never wraps or clips; width mainly sets the alignment box, and long strings spill
        // beyond it.
        t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
        var rt = go.GetComponent<RectTransform>();
        // A fixed 30-px box height: text larger than that overflows the box without moving the
        // label.
        rt.sizeDelta = new UnityEngine.Vector2(width, 30f);
        rt.anchorMin = new UnityEngine.Vector2(0.5f, 1f); rt.anchorMax = new UnityEngine.Vector2(0.5f, 1f);
        // The pivot follows the alignment, so pos is the point the text aligns to: UpperLeft puts
        // pos at the top-left corner, MiddleRight at the middle of the right edge.
        rt.pivot = PivotForAnchor(align);
        rt.anchoredPosition = pos;
        var o = go.AddComponent<Outline>(); o.effectColor = UnityEngine.Color.black; o.effectDistance = new UnityEngine.Vector2(1, -1);
        return t;
    }

    // Anchor pivot by alignment for labels
    private static UnityEngine.Vector2 PivotForAnchor(UnityEngine.TextAnchor a)
    {
        // Left alignments give pivot x 0, right ones 1, centre 0.5; Lower alignments give y 0,
        // Upper 1, Middle 0.5.
        float x = (a == TextAnchor.UpperLeft || a == TextAnchor.MiddleLeft || a == TextAnchor.LowerLeft)
            ? 0f : (a == TextAnchor.UpperRight || a == TextAnchor.MiddleRight || a == TextAnchor.LowerRight) ? 1f : 0.5f;
        float y = (a == TextAnchor.LowerLeft || a == TextAnchor.LowerCenter || a == TextAnchor.LowerRight)
            ? 0f : (a == TextAnchor.UpperLeft || a == TextAnchor.UpperCenter || a == TextAnchor.UpperRight) ? 1f : 0.5f;
        return new UnityEngine.Vector2(x, y);
    }

    // Small "?" circle button — hover over it to show the hint text.
    private void CHelp(float cx, float cy, string text)
    {
        // A 20-px "?" chip whose hint appears on hover via HoverHint.
        var go = new GameObject("HelpChip"); go.transform.SetParent(_root.transform, false);
        var img = go.AddComponent<Image>(); img.color = new UnityEngine.Color(0.32f, 0.25f, 0.12f, 0.95f);
        var rt = (RectTransform)go.transform;
        // Unlike most helpers, the chip is pivoted at its centre, so (cx, cy) is the middle of the
        // circle rather than its top edge.
        rt.anchorMin = rt.anchorMax = new UnityEngine.Vector2(0.5f, 1f); rt.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
        rt.sizeDelta = new UnityEngine.Vector2(20, 20); rt.anchoredPosition = new UnityEngine.Vector2(cx, cy);
        var q = Label(go.transform, "?", UnityEngine.Vector2.zero, 13, new UnityEngine.Color(1f, 0.86f, 0.45f), GUIManager.Instance?.AveriaSerifBold, TextAnchor.MiddleCenter, 20);
        var qRt = (RectTransform)q.transform;
        qRt.anchorMin = qRt.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f); qRt.pivot = new UnityEngine.Vector2(0.5f, 0.5f); qRt.anchoredPosition = UnityEngine.Vector2.zero;
        // The hint is given the panel root, so it can be placed relative to the panel.
        var hint = go.AddComponent<HoverHint>(); hint.Text = text; hint.Panel = _root.transform;
        _contentObjs.Add(go);
    }

    // Thin horizontal divider line for section separation.
    private void CDivider(float y, float width)
    {
        // A 1-px line centred on y, so y is the line itself rather than a top edge.
        var go = new GameObject("Divider"); go.transform.SetParent(_root.transform, false);
        var img = go.AddComponent<Image>(); img.color = new UnityEngine.Color(0.55f, 0.42f, 0.22f, 0.45f);
        var rt = go.GetComponent<RectTransform>();
        rt.sizeDelta = new UnityEngine.Vector2(width, 1f);
        rt.anchorMin = rt.anchorMax = new UnityEngine.Vector2(0.5f, 1f); rt.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new UnityEngine.Vector2(0, y);
        _contentObjs.Add(go);
    }

    // A small framed CONTAINER box for a key-value data chip (e.g. UNION / CAPITAL), slightly
    // bigger than the text, with a gold border. The linked y is the top edge.
    private void DrawChip(float cx, float topY, float w, float h, float alpha = 0.85f)
    {
        // Border colour is fixed; only the fill alpha varies per call.
        var border = new UnityEngine.Color(0.62f, 0.44f, 0.14f, 0.95f);
        var fill   = new UnityEngine.Color(0.03f, 0.025f, 0.015f, alpha);
        CRect(cx, topY, w, h, border);
        // The fill is inset by 1.5 px on every side (3 px smaller, 1.5 px lower), leaving a thin
        // gold rim.
        CRect(cx, topY - 1.5f, w - 3, h - 3, fill);
    }

    // A solid square card: dark fill with a thin gold border and an optional colour bar,
    // axis-aligned so the containers and their buttons read as the sharp squares they are.
    private void Card(float cx, float topY, float w, float h, UnityEngine.Color? accent = null, float fillA = 0.9f)
    {
        // Drawn as separate rects: the fill first, then the four 1-px edges on top of it.
        CRect(cx, topY, w, h, new UnityEngine.Color(0.075f, 0.06f, 0.04f, fillA));      // dark container, translucent per callsite
        var g = new UnityEngine.Color(0.52f, 0.38f, 0.16f, 0.55f);
        // Top and bottom edges; the bottom one sits at topY − h + 1 so it stays inside the card's
        // height.
        CRect(cx, topY, w, 1f, g);                                          CRect(cx, topY - h + 1f, w, 1f, g);
        CRect(cx - w / 2f + 0.5f, topY, 1f, h, g);                          CRect(cx + w / 2f - 0.5f, topY, 1f, h, g);
        if (accent.HasValue) CRect(cx - w / 2f + 4f, topY - 6f, 3f, h - 12f, accent.Value); // union colour bar
    }


    /// <summary>Non-raycast solid color rect anchored at top-center.</summary>
    private void CRect(float centerX, float topY, float w, float h, UnityEngine.Color color)
    {
        // The base primitive nearly all drawing goes through: a plain coloured rect, centred
        // horizontally on centerX and hanging down from topY.
        var go = new GameObject("Rect"); go.transform.SetParent(_parentOverride != null ? _parentOverride : _root.transform, false);
        var img = go.AddComponent<Image>(); img.color = color; img.raycastTarget = false;
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new UnityEngine.Vector2(0.5f, 1); rt.anchorMax = new UnityEngine.Vector2(0.5f, 1); rt.pivot = new UnityEngine.Vector2(0.5f, 1);
        rt.sizeDelta = new UnityEngine.Vector2(w, h); rt.anchoredPosition = new UnityEngine.Vector2(centerX, topY);
        // Only track in _contentObjs if not in a union card override context (those live in _contentObjs via rowGo)
        if (_parentOverride == null) _contentObjs.Add(go);
    }


    private List<RenriVan.Episode3.Sync.LeaderboardEntry> BuildUnionRoster(RenriVan.Episode3.Unions.UnionType u)
    {
        // Keyed by name without regard to case, so a local record and a snapshot entry for the
        // same player collapse into one.
        var byName = new Dictionary<string, RenriVan.Episode3.Sync.LeaderboardEntry>(StringComparer.OrdinalIgnoreCase);
        // Local records first, then the realm snapshot overrides by name.
        var m = Episode3Manager.Instance;
        if (m != null)
        {
            // Local records go in first, converted to snapshot-style entries; hidden or unnamed
            // players are skipped.
            foreach (var r in m.Data.Players)
                if (r != null && r.Union == u && !string.IsNullOrEmpty(r.PlayerName) && !Episode3Manager.IsHidden(r.PlayerName))
                    byName[r.PlayerName] = new RenriVan.Episode3.Sync.LeaderboardEntry {
                        Name = r.PlayerName, Union = (int)u, Capital = r.Capital?.TotalCapital ?? 0 };
        }
        var snap = RenriVan.Episode3.Sync.LeaderboardSync.Snapshot;
        if (snap != null)
        {
            // Snapshot entries overwrite local ones with the same name, so synced figures win
            // wherever both exist.
            foreach (var e in snap)
                if (e != null && e.Union == (int)u && !string.IsNullOrEmpty(e.Name) && !Episode3Manager.IsHidden(e.Name)) byName[e.Name] = e;
        }
        var list = byName.Values.ToList();
        // Sorted by capital, highest first; BuildUnions relies on this for the leader and the
        // member order.
        list.Sort((a, b) => b.Capital.CompareTo(a.Capital));
        return list;
    }

    /// <summary>
    /// Counts members through the same roster, so the count matches the expanded list.
    /// </summary>
    private int CountUnionMembers(RenriVan.Episode3.Unions.UnionType u) => BuildUnionRoster(u).Count;

    private int CountUnionTerritories(RenriVan.Episode3.Unions.UnionType u)
    {
        // Counts territory cells from the territory manager whose grid cell TerritoryUnionMap
        // assigns to the union; a missing manager or data gives 0.
        int ht = 0;
        var tm = BriraVio.Core.TerritoryManager.Instance;
        if (tm?.Data?.Territories != null) foreach (var t in tm.Data.Territories.Values)
            if (t != null && RenriVan.Episode3.Unions.TerritoryUnionMap.ForCell(t.GridX, t.GridY) == u) ht++;
        return ht;
    }

    private long SumUnionCapital(RenriVan.Episode3.Unions.UnionType u)
    {
        // Union capital is the sum over the roster, so it follows the same hidden-name and
        // snapshot-override rules.
        long total = 0;
        foreach (var e in BuildUnionRoster(u)) total += e.Capital;
        return total;
    }
}
