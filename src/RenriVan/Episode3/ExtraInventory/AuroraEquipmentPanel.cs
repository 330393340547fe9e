/*
 * Builds and refreshes a Unity UI panel beside the game's inventory window. The panel shows the
 * local player's seven equipped items, which it reads by reflection from Humanoid fields. It also
 * holds a food grid cloned from the player grid and pointed at AuroraEquipmentManager's inventory,
 * a companion button, a mouse-following tooltip and Hide/Show Gear buttons. EnsureAndRefresh
 * builds everything lazily on first call; after that it either hides the panel (an open
 * TextsDialog, or the user pressed Hide) or re-pins it and redraws the slots, durability bars and
 * food grid. LatePin redoes only the positioning. All state is static and shared between the two
 * Harmony postfixes, the click closures made in MakeEquipSlot and the refresh path, and nothing
 * but HideTip has an effect before Build has run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RenriVan.Episode3.Companions;

namespace RenriVan.Episode3.ExtraInventory
{
    /// Aurora's own equipment panel, pinned to the right of the player's inventory panel.
    /// The helmet sits on top. Below it are a cape/chest/utility row and a weapon/legs/shield row,
    /// then a food bar and a companion slot. Right-click unequips. Left-click picks the item
    /// up onto the cursor.
    public static class AuroraEquipmentPanel
    {
        /// <summary>
        /// Panel size in canvas units. Every child offset in Build is measured from the panel
        /// centre, so the title at y 294 sits 26 below the top edge (640 / 2 = 320).
        /// </summary>
        private const float PanelW = 384f;
        private const float PanelH = 640f;
        /// <summary>
        /// Each slot is drawn as concentric squares sized from this value: border 62, background
        /// 58, item icon 50, ghost 46.
        /// </summary>
        private const float SlotSize = 58f;
        private const float GapX = 72f; // separation from the right edge of the inventory panel
        /// <summary>
        /// Full width of a durability fill at 100%, scaled by the durability fraction in
        /// UpdateEquipSlots; at half durability it is 22. It fits inside the 46-wide bar background
        /// (SlotSize - 12).
        /// </summary>
        private const float DuraBarW = 44f;

        /// <summary>
        /// _root also serves as the built flag: EnsureAndRefresh calls Build only while it is null,
        /// and LatePin does nothing until it exists.
        /// </summary>
        private static GameObject _root;
        private static GameObject _tipRoot;
        private static GameObject _showBtn;
        /// <summary>
        /// Set by the Hide button and cleared by Show Gear. While it is true, refreshes keep _root
        /// inactive and show only _showBtn.
        /// </summary>
        private static bool _hidden;
        private static Text _tipText;
        private static readonly Color BorderNormal = new Color(0.45f, 0.36f, 0.18f, 0.95f);
        private static readonly Color BorderRed = new Color(0.85f, 0.18f, 0.14f, 0.98f);

        /// True when a Valheim compendium/list dialog (TextsDialog) is open.
        private static TextsDialog _openDialog;
        /// <summary>
        /// Checking activeInHierarchy as well means a dialog that was deactivated without OnClose
        /// running no longer keeps the panel hidden.
        /// </summary>
        private static bool CompendiumOpen => _openDialog != null && _openDialog.gameObject != null && _openDialog.gameObject.activeInHierarchy;
        /// <summary>
        /// Forced fully opaque and interactive on every refresh by KeepVisible.
        /// </summary>
        private static CanvasGroup _cg;
        private static InventoryGrid _foodGrid;
        /// <summary>
        /// One entry per MakeEquipSlot call, in the order Build creates them, and walked by
        /// UpdateEquipSlots. Build clears it first so a rebuild does not duplicate entries.
        /// </summary>
        private static readonly List<EquipSlot> _slots = new List<EquipSlot>();
        /// <summary>
        /// Resolved by name with AccessTools in CacheReflection, so each one is null if no field of
        /// that name exists. Every use null-checks or null-conditions them.
        /// </summary>
        private static FieldInfo _fInv, _fSel, _fRight, _fDragItem;
        /// <summary>
        /// Filled lazily at first use and reused afterwards.
        /// </summary>
        private static MethodInfo _miUpdate, _miSetActive, _miTooltip, _miSetupDrag;
        /// <summary>
        /// Maps each Humanoid equipment field name to its FieldInfo, or null if the lookup failed.
        /// Both the slot closures and the two-handed check read the player's gear through it.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> _equipFields = new Dictionary<string, FieldInfo>();

        /// <summary>
        /// Widgets of one slot and the Humanoid field it mirrors. A null Field makes the slot
        /// always show its ghost and ignore clicks.
        /// </summary>
        private sealed class EquipSlot
        {
            public string Name;
            public FieldInfo Field;
            public Image ItemImg, GhostImg, BorderImg, DuraBg, DuraFill;
            /// <summary>
            /// Marks the one slot whose border turns red while the right hand holds a two-handed
            /// weapon or a bow.
            /// </summary>
            public bool IsShield;
        }

        // Track when a Valheim list/compendium dialog opens & closes, so Aurora's panels
        // (pinned to the backpack) don't stay on top of it.
        [HarmonyPatch(typeof(TextsDialog), "Setup")] private static class CompendiumOpen_Patch { private static void Postfix(TextsDialog __instance) => _openDialog = __instance; }
        /// <summary>
        /// Setup stores the dialog instance and OnClose clears it. Only one dialog is tracked, so a
        /// later Setup replaces an earlier one.
        /// </summary>
        [HarmonyPatch(typeof(TextsDialog), "OnClose")] private static class CompendiumClose_Patch { private static void Postfix() => _openDialog = null; }

        /// <summary>
        /// Does nothing until the gui, the manager and its Inv all exist. Any exception inside is
        /// logged as a warning and swallowed, so a failed refresh leaves the panel as it was.
        /// </summary>
        public static void EnsureAndRefresh(InventoryGui gui)
        {
            if (gui == null) return;
            var aem = AuroraEquipmentManager.Instance;
            if (aem == null || aem.Inv == null) return;
            try
            {
                // Build leaves _root null when gui.m_player is missing, hence the second check;
                // the build is simply retried on the next call.
                if (_root == null) Build(gui);
                if (_root == null) return;
                var p = Player.m_localPlayer;
                if (p == null) return;

                // This check comes before the _hidden branch, so an open dialog also hides the
                // Show Gear button, not only the panel.
                if (CompendiumOpen)
                {
                    _root.SetActive(false);
                    if (_showBtn != null) _showBtn.SetActive(false);
                    HideTip();
                    return;
                }
                if (_hidden)                              // minimized to just the reopen button
                {
                    _root.SetActive(false);
                    if (_showBtn != null) { _showBtn.SetActive(true); PinTopRight(gui, (RectTransform)_showBtn.transform); }
                    HideTip();
                    return;
                }

                // The panel must be active before PinToBackpack, which skips inactive roots.
                // KeepVisible resets the CanvasGroup and UIGroupHandler on every refresh before
                // anything is positioned or redrawn.
                _root.SetActive(true);
                if (_showBtn != null) _showBtn.SetActive(false);
                KeepVisible();
                PinToBackpack(gui);
                UpdateEquipSlots(p);
                UpdateTipPosition();

                // The grid is re-pointed at whatever aem.Inv currently is, then redrawn with
                // InventoryGui's current drag item. Name-matched binding objects are hidden after
                // every redraw.
                if (_foodGrid != null)
                {
                    _fInv?.SetValue(_foodGrid, aem.Inv);
                    object drag = _fDragItem != null ? _fDragItem.GetValue(gui) : null;
                    if (_miUpdate == null) _miUpdate = AccessTools.Method(typeof(InventoryGrid), "UpdateInventory");
                    _miUpdate?.Invoke(_foodGrid, new object[] { aem.Inv, p, drag });
                    HideSlotNumbers();
                }
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[ExtraInv] panel refresh failed: " + e.Message); }
        }

        /// <summary>
        /// Prefers a Jotunn wood panel and falls back to a plain dark Image of the same size if
        /// GUIManager is missing or returns null. Anchors are then reset to the parent centre with
        /// a top-left pivot, so PinTopRight can place the panel's top-left corner at a point.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            if (gui.m_player == null) return;
            CacheReflection();
            Transform parent = gui.m_player.parent; // parent the whole panel in the inventory root (same as orb dock)
            var guiManager = GUIManager.Instance;
            if (guiManager != null) _root = guiManager.CreateWoodpanel(parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelW, PanelH, false);
            if (_root == null)
            {
                _root = new GameObject("AuroraEquipPanel", typeof(RectTransform), typeof(Image));
                _root.transform.SetParent(parent, false);
                _root.GetComponent<Image>().color = new Color(0.11f, 0.085f, 0.06f, 0.95f);
                ((RectTransform)_root.transform).sizeDelta = new Vector2(PanelW, PanelH);
            }
            _root.name = "AuroraEquipPanel";
            RectTransform rt = (RectTransform)_root.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.0f, 1.0f);
            // Reuses a CanvasGroup already on the panel, otherwise adds one; KeepVisible drives
            // it.
            _cg = _root.GetComponent<CanvasGroup>() ?? _root.AddComponent<CanvasGroup>();

            // Both fonts are null without GUIManager; AddText then falls back to the built-in
            // Arial.
            Font bold = guiManager?.AveriaSerifBold, serif = guiManager?.AveriaSerif;
            Color gold = new Color(1.0f, 0.84f, 0.42f), dim = new Color(0.78f, 0.73f, 0.58f);
            AddText(_root.transform, "EQUIPMENT", new Vector2(0, 294), 24, gold, bold, PanelW - 16);
            AddText(_root.transform, "Right-click to unequip", new Vector2(0, 268), 14, dim, serif, PanelW - 16);

            // ---- equipment = paper-doll: [helmet] / [cape][chest][utility] / [weapon][legs][shield]
            _slots.Clear();
            // Column offsets from the panel centre; the rows at y 158, 70 and -22 are 88 apart.
            // Each call passes the Humanoid field the slot mirrors and an item prefab whose icon
            // becomes the empty-slot ghost.
            const float lx = -112f, cx = 0.0f, rx = 112f;
            MakeEquipSlot(cx, 158f, "Helmet",  "HelmetLeather",   "m_helmetItem", bold);    // head
            MakeEquipSlot(lx, 70f,  "Cape",    "CapeDeerHide",    "m_shoulderItem", bold);  // left
            MakeEquipSlot(cx, 70f,  "Chest",   "ArmorLeatherChest","m_chestItem", bold);    // torso
            MakeEquipSlot(rx, 70f,  "Utility", "BeltStrength",    "m_utilityItem", bold);   // right side
            MakeEquipSlot(lx, -22f, "Weapon",  "Club",            "m_rightItem", bold);     // left
            MakeEquipSlot(cx, -22f, "Legs",    "ArmorLeatherLegs","m_legItem", bold);       // legs
            MakeEquipSlot(rx, -22f, "Shield",  "ShieldWood",      "m_leftItem", bold, true);// right side (turns red with 2h)

            // food bar below the equipment
            AddText(_root.transform, "Food · auto-eaten", new Vector2(0, -104f), 13, dim, serif, PanelW - 16);
            // Leaves _foodGrid null if the player grid is missing, and EnsureAndRefresh then skips
            // every food update.
            BuildFoodGrid(gui);

            // ---- companion slot ---------------
            AddText(_root.transform, "— Companion —", new Vector2(0, -198f), 12, new Color(0.70f,0.62f,0.42f), serif, PanelW - 16);
            MakeCompanionSlot(0f, -258f, bold);

            // The tooltip is a sibling of the panel under the same parent, so SetAsLastSibling in
            // ShowTip can draw it above the panel.
            BuildTooltip(parent, bold);

            // hide / minimised show button
            MakeButton(_root.transform, new Vector2(158, 300), 52, 24, "Hide", bold, () => { _hidden = true; HideTip(); });
            // Parented to the inventory root rather than to _root, so it stays visible while _root
            // is inactive. It gets the same centre anchor and top-left pivot as the panel so
            // PinTopRight places it the same way.
            _showBtn = MakeButton(parent, Vector2.zero, 120, 30, "Show Gear", bold, () => { _hidden = false; });
            RectTransform sbr = (RectTransform)_showBtn.transform;
            sbr.anchorMin = new Vector2(0.5f, 0.5f); sbr.anchorMax = new Vector2(0.5f, 0.5f);
            sbr.pivot = new Vector2(0.0f, 1.0f); // anchor the button's top-LEFT corner so it sits to the RIGHT of the backpack
            _showBtn.SetActive(false);
            Episode3Core.Log?.LogInfo("[ExtraInv] equipment paper-doll built.");
        }

        /// <summary>
        /// Stacks the layers bottom to top: border, background, ghost, item icon (hidden until
        /// filled), durability background and fill, label, and last a near-transparent hit image.
        /// Later siblings draw on top, and only the hit image is a raycast target, so all hovers
        /// and clicks reach its AuroraSlotInput.
        /// </summary>
        private static void MakeEquipSlot(float x, float y, string label, string ghostPrefab, string fieldName, Font font, bool isShield = false)
        {
            const float C = SlotSize;
            Image border = AddImage(_root.transform, new Vector2(x, y), new Vector2(C + 4, C + 4), BorderNormal, false);
            AddImage(_root.transform, new Vector2(x, y), new Vector2(C, C), new Color(0.06f, 0.05f, 0.035f, 0.95f), false);
            Image ghost = AddImage(_root.transform, new Vector2(x, y), new Vector2(C - 12, C - 12), new Color(1, 1, 1, 0.16f), false);
            ghost.sprite = GhostIcon(ghostPrefab); ghost.preserveAspect = true;
            Image img = AddImage(_root.transform, new Vector2(x, y), new Vector2(C-8,C-8), Color.white, false);
            img.preserveAspect = true; img.enabled = false;
            // durability bar (bottom edge, clear of the item icon)
            float duraY = y - C / 2f + 7f;
            Image duraBg = AddImage(_root.transform, new Vector2(x, duraY), new Vector2(C - 12, 5f), new Color(0, 0, 0, 0.72f), false);
            var duraFillGO = new GameObject("dura", typeof(RectTransform)); duraFillGO.transform.SetParent(_root.transform, false);
            var duraFill = duraFillGO.AddComponent<Image>(); duraFill.raycastTarget = false;
            var dr = (RectTransform)duraFillGO.transform;
            dr.anchorMin = new Vector2(0.5f, 0.5f); dr.anchorMax = new Vector2(0.5f, 0.5f);
            // The pivot is at the fill's left edge, and that edge is placed at x - 22. Shrinking
            // sizeDelta.x in UpdateEquipSlots therefore shortens the bar from the right while its
            // left end stays put.
            dr.pivot = new Vector2(0f, 0.5f); dr.sizeDelta = new Vector2(DuraBarW, 3f);
            dr.anchoredPosition = new Vector2(x - DuraBarW / 2f, duraY);
            duraBg.enabled = false; duraFill.enabled = false;
            AddText(_root.transform, label, new Vector2(x, y - C / 2f - 1f), 13, new Color(0.88f, 0.83f, 0.66f), font, C + 36f);
            // The only raycast target of the slot, covering the full 58x58 square and carrying the
            // input handlers.
            Image hit = AddImage(_root.transform, new Vector2(x, y), new Vector2(SlotSize, SlotSize), new Color(1, 1, 1, 0.001f), true);
            // An unknown field name gives a null ff; the provider then returns null and both click
            // handlers do nothing.
            FieldInfo ff = _equipFields.TryGetValue(fieldName, out var p) ? p : null;
            var inp = hit.gameObject.AddComponent<AuroraSlotInput>();
            // Reads the equipped item when the pointer hovers, not when the slot is built, so the
            // tooltip always matches current gear. It returns null for an empty slot, uses the
            // slot label as the name if m_shared is null, and localizes the whole string at once.
            inp.Provider = () =>
            {
                var pl = Player.m_localPlayer; ItemDrop.ItemData it = (pl != null && ff != null) ? ff.GetValue(pl) as ItemDrop.ItemData : null;
                if (it == null) return null;
                string name = it.m_shared != null ? it.m_shared.m_name : label;
                string s = "<b><color=#FFB347>" + name + "</color></b>\n" + GetItemTooltip(it);
                return Loc(s);
            };
            // Hides the tooltip before unequipping; any exception from UnequipItem is swallowed.
            inp.OnRight = () => { var pl = Player.m_localPlayer; ItemDrop.ItemData it = (pl != null && ff != null) ? ff.GetValue(pl) as ItemDrop.ItemData : null; if (it != null) { HideTip(); try { pl.UnequipItem(it, true); } catch { } } };
            inp.OnLeft = () => { var pl = Player.m_localPlayer; ItemDrop.ItemData it = (pl != null && ff != null) ? ff.GetValue(pl) as ItemDrop.ItemData : null; if (it != null) { HideTip(); GrabToCursor(it); } };
            _slots.Add(new EquipSlot { Name = label, Field = ff, ItemImg = img, GhostImg = ghost, BorderImg = border, DuraBg = duraBg, DuraFill = duraFill, IsShield = isShield });
        }

        /// <summary>
        /// Same square layering as an equipment slot but with no item icon, durability bar or
        /// field. The ghost is stronger (alpha 0.5 instead of 0.16), and left and right clicks both
        /// call FleetCharter.ActivateCompanion.
        /// </summary>
        private static void MakeCompanionSlot(float x, float y, Font font)
        {
            const float C = SlotSize;
            AddImage(_root.transform, new Vector2(x, y), new Vector2(C + 4, C + 4), new Color(0.55f, 0.42f, 0.18f, 0.95f), false);
            AddImage(_root.transform, new Vector2(x, y), new Vector2(C, C), new Color(0.06f, 0.05f, 0.035f, 0.95f), false);
            Image ghost = AddImage(_root.transform, new Vector2(x, y), new Vector2(C - 12, C - 12), new Color(1, 1, 1, 0.50f), false);
            ghost.sprite = GhostIcon("AuroraFleetCharter"); ghost.preserveAspect = true;
            AddText(_root.transform, "Companion", new Vector2(x, y - C / 2f - 1f), 13, new Color(1f, 0.84f, 0.45f), font, C + 40f);
            Image hit = AddImage(_root.transform, new Vector2(x, y), new Vector2(C, C), new Color(1, 1, 1, 0.001f), true);
            var inp = hit.gameObject.AddComponent<AuroraSlotInput>();
            inp.Provider = () => Loc("<b><color=#FFB347>Companion</color></b>\nClick or press <b>Alt+S</b> to summon or dismiss your union companion.");
            inp.OnLeft = () => { HideTip(); FleetCharter.ActivateCompanion(Player.m_localPlayer); };
            inp.OnRight = () => { HideTip(); FleetCharter.ActivateCompanion(Player.m_localPlayer); };
        }

        /// <summary>
        /// Instantiating the player grid's GameObject copies its children and visuals. The copy is
        /// then rewired: its inventory field points at the manager's Inv, and its select and
        /// right-click callbacks become InventoryGui's own handlers bound to this gui instance.
        /// </summary>
        private static void BuildFoodGrid(InventoryGui gui)
        {
            InventoryGrid template = gui.m_playerGrid;
            if (template == null) return;
            var go = UnityEngine.Object.Instantiate(template.gameObject, _root.transform);
            go.name = "FoodGrid";
            _foodGrid = go.GetComponent<InventoryGrid>();
            if (_foodGrid == null) return;
            // Instance is not null-checked here because EnsureAndRefresh has already checked it
            // before calling Build.
            _fInv?.SetValue(_foodGrid, AuroraEquipmentManager.Instance.Inv);
            BindHandler(_fSel, gui, "OnSelectedItem");
            BindHandler(_fRight, gui, "OnRightClickItem");
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = new Vector2(0.5f, 0.5f); r.anchorMax = new Vector2(0.5f, 0.5f);
            // Sits 130 below the panel centre, 26 under the food label at -104.
            r.pivot = new Vector2(0.5f, 0.5f); r.anchoredPosition = new Vector2(0, -130);
        }

        /// <summary>
        /// A dark box with a top-left pivot, so it hangs down and to the right of the point it is
        /// placed at. Raycasts are off on both the Image and the CanvasGroup, so the tooltip never
        /// takes pointer events meant for the slots under it.
        /// </summary>
        private static void BuildTooltip(Transform parent, Font bold)
        {
            _tipRoot = new GameObject("AuroraTip", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            _tipRoot.transform.SetParent(parent, false);
            RectTransform tr = (RectTransform)_tipRoot.transform;
            tr.anchorMin = new Vector2(0.5f, 0.5f); tr.anchorMax = new Vector2(0.5f, 0.5f);
            tr.pivot = new Vector2(0.0f, 1.0f); tr.sizeDelta = new Vector2(340, 120);
            Image bg = _tipRoot.GetComponent<Image>(); bg.color = new Color(0.05f, 0.04f, 0.03f, 0.96f); bg.raycastTarget = false;
            _tipRoot.GetComponent<CanvasGroup>().blocksRaycasts = false;
            // The text area is 316 wide inside the 340 box, inset 10 from the left and 8 from the
            // top.
            _tipText = AddText(_tipRoot.transform, "", new Vector2(10, -8), 14, new Color(0.92f, 0.88f, 0.74f), bold, 316f);
            _tipText.alignment = TextAnchor.UpperLeft;
            RectTransform tth = (RectTransform)_tipText.transform;
            tth.anchorMin = new Vector2(0,1); tth.anchorMax = new Vector2(0,1); tth.pivot = new Vector2(0,1);
            tth.sizeDelta = new Vector2(316, 100);
            _tipText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _tipRoot.SetActive(false);
        }

        /// <summary>
        /// Null or empty text hides the tooltip instead. The text rect is first made 1000 tall so
        /// preferredHeight measures the text wrapped at width 316; that height is clamped to
        /// 24..900 and the box is made 18 taller. For example, a preferredHeight of 60 gives a
        /// 340x78 box.
        /// </summary>
        public static void ShowTip(string text)
        {
            if (_tipRoot == null || _tipText == null || string.IsNullOrEmpty(text)) { HideTip(); return; }
            _tipText.text = text;
            RectTransform tth = (RectTransform)_tipText.transform;
            // measure height
            tth.sizeDelta = new Vector2(316, 1000);
            float h = Mathf.Clamp(_tipText.preferredHeight, 24f, 900f);
            tth.sizeDelta = new Vector2(316, h);
            ((RectTransform)_tipRoot.transform).sizeDelta = new Vector2(340, h + 18);
            // Moved to the last sibling so it draws above the panel and the backpack.
            _tipRoot.transform.SetAsLastSibling();
            _tipRoot.SetActive(true);
            UpdateTipPosition();
        }
        /// <summary>
        /// Does nothing before BuildTooltip has run.
        /// </summary>
        public static void HideTip() { if (_tipRoot != null) _tipRoot.SetActive(false); }

        /// <summary>
        /// Converts the mouse position into the parent's local space using a null camera, which
        /// Unity treats as a screen-space overlay. It then offsets 22 right and 10 down and lets
        /// ClampToScreen pull the box back on-screen. Returns early while the tooltip is hidden.
        /// </summary>
        private static void UpdateTipPosition()
        {
            if (_tipRoot == null || !_tipRoot.activeSelf) return;
            RectTransform tr = (RectTransform)_tipRoot.transform;
            var canvasRect = tr.parent as RectTransform;
            if (canvasRect == null) return;
            Vector2 mp;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, Input.mousePosition, null, out mp))
                tr.anchoredPosition = mp + new Vector2(22f, -10f);
            ClampToScreen(tr);
        }

        /// <summary>
        /// First decides whether the right hand is two-handed: TwoHandedWeapon, TwoHandedWeaponLeft
        /// or Bow count. Then each slot is set to its item icon or its ghost, the shield border is
        /// recoloured, and the durability bar is sized.
        /// </summary>
        private static void UpdateEquipSlots(Player p)
        {
            // strong warning: any two-handed weapon equipped occupies both hands -> the shield can't be (re)equipped
            bool twoHanded = false;
            { var rfi = _equipFields.TryGetValue("m_rightItem", out var t) ? t : null; var w = rfi != null ? rfi.GetValue(p) as ItemDrop.ItemData : null;
              if (w?.m_shared != null) { var wt = w.m_shared.m_itemType; twoHanded = wt == ItemDrop.ItemData.ItemType.TwoHandedWeapon || wt == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || wt == ItemDrop.ItemData.ItemType.Bow; } }
            foreach (var s in _slots)
            {
                ItemDrop.ItemData it = (s.Field != null) ? s.Field.GetValue(p) as ItemDrop.ItemData : null;
                // An item whose icon cannot be found is drawn like an empty slot, with its ghost
                // showing.
                Sprite sp = (it != null) ? SafeIcon(it) : null;
                if (sp != null) { s.ItemImg.sprite = sp; s.ItemImg.enabled = true; if (s.GhostImg != null) s.GhostImg.enabled = false; }
                else { s.ItemImg.enabled = false; if (s.GhostImg != null) s.GhostImg.enabled = true; } // empty -> show faint silhouette hint
                if (s.IsShield && s.BorderImg != null) s.BorderImg.color = twoHanded ? BorderRed : BorderNormal;
                // durability bar
                bool hasDura = it != null && it.m_shared != null && it.m_shared.m_useDurability;
                if (s.DuraBg != null) s.DuraBg.enabled = hasDura;
                if (s.DuraFill != null)
                {
                    s.DuraFill.enabled = hasDura;
                    if (hasDura)
                    {
                        // For example, durability 50 of max 200 gives frac 0.25 and a width of 11.
                        // A max of 0 shows a full bar, and the width never drops below 1, so a
                        // broken item still shows a sliver.
                        float max = it.GetMaxDurability();
                        float frac = max > 0f ? Mathf.Clamp01(it.m_durability / max) : 1f;
                        RectTransform fr = (RectTransform)s.DuraFill.transform;
                        fr.sizeDelta = new Vector2(Mathf.Max(1f, DuraBarW * frac), fr.sizeDelta.y);
                        s.DuraFill.color = DuraColor(frac);
                    }
                }
            }
        }
        /// <summary>
        /// Two-segment gradient: red at 0 to yellow at 0.5, then yellow to green at 1. At frac 0.75
        /// the lerp factor is (0.75 - 0.5) * 2 = 0.5, halfway between yellow and green.
        /// </summary>
        private static Color DuraColor(float frac) => frac > 0.5f
            ? Color.Lerp(new Color(0.95f,0.85f,0.2f), new Color(0.35f,0.85f,0.30f), (frac-0.5f)*2f)
            : Color.Lerp(new Color(0.85f,0.20f,0.16f), new Color(0.95f,0.85f,0.2f), frac*2f);

        /// Re-sync to Valheim's backpack panel AFTER it repositions itself this frame (prevents 1-frame lag).
        public static void LatePin(InventoryGui gui)
        {
            // Only moves things that are already shown; it never builds, activates or hides
            // anything, which stays EnsureAndRefresh's job.
            if (gui == null || _root == null) return;
            if (CompendiumOpen) return; // don't drag our panels onto an open dialog
            if (_hidden) { if (_showBtn != null && _showBtn.activeSelf) PinTopRight(gui, (RectTransform)_showBtn.transform); }
            else if (_root.activeInHierarchy) PinToBackpack(gui);
        }

        private static void PinToBackpack(InventoryGui gui)
        {
            // Skips an inactive panel, so callers must activate _root first.
            if (_root == null || !_root.activeInHierarchy) return;
            PinTopRight(gui, (RectTransform)_root.transform);
        }

        /// Place rt (top-left pivot) GapX to the right of the backpack panel's top-right corner.
        private static void PinTopRight(InventoryGui gui, RectTransform rt)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[2]
            // is the backpack's top-right corner. It is turned into a screen point and then into
            // rt's parent local space. Since rt has a top-left pivot, its top-left corner lands
            // GapX to the right, level with the backpack's top.
            if (rt == null || gui.m_player == null) return;
            var parentRect = rt.parent as RectTransform;
            if (parentRect == null) return;
            Vector3[] corners = new Vector3[4];
            gui.m_player.GetWorldCorners(corners);
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screen, null, out local)) return;
            rt.anchoredPosition = local + new Vector2(GapX, 0f);
            ClampToScreen(rt);
        }

        /// Keep-in-bounds: shift the panel by whatever it overflows a screen edge, so it's never off-screen.
        private static void ClampToScreen(RectTransform rt)
        {
            // With corner order bottom-left, top-left, top-right, bottom-right, c[0] gives both
            // minimums, c[2].x the right edge and c[1].y the top edge. The left and bottom checks
            // win when a rect is wider or taller than the screen. For example, a right edge at
            // 1930 on a 1920 screen gives dx = 1914 - 1930 = -16.
            Vector3[] c = new Vector3[4]; rt.GetWorldCorners(c);
            float minX = c[0].x, maxX = c[2].x, minY = c[0].y, maxY = c[1].y;
            const float m = 6f;
            float w = Screen.width, h = Screen.height; // worldcorners are screen pixels here (screen-space canvas)
            float dx = 0f, dy = 0f;
            if (minX < m) dx = m - minX; else if (maxX > w - m) dx = (w - m) - maxX;
            if (minY < m) dy = m - minY; else if (maxY > h - m) dy = (h - m) - maxY;
            if (Mathf.Abs(dx) > 0.01f || Mathf.Abs(dy) > 0.01f)
            {   // world-corner deltas -> local units (canvas scale)
                // Pixel deltas are divided by the canvas scale to get anchored units; at scale 2
                // the -16 above becomes -8. A near-zero scale is treated as 1 to avoid dividing by
                // zero.
                float sc = rt.lossyScale.x; if (Mathf.Abs(sc) < 0.0001f) sc = 1f;
                rt.anchoredPosition += new Vector2(dx, dy) / sc;
            }
        }
        // (no-op: positions are fixed; no per-panel sliders to save)
        public static void SavePosition() { }

        /// <summary>
        /// Walks every descendant, inactive ones included, and deactivates those named "binding" or
        /// "Binding" that the clone copied from the player grid.
        /// </summary>
        private static void HideSlotNumbers()
        {
            if (_foodGrid == null) return;
            foreach (var t in _foodGrid.GetComponentsInChildren<Transform>(true))
                if (t != null && (t.name == "binding" || t.name == "Binding")) t.gameObject.SetActive(false);
        }

        /// Pick a slot item up onto the cursor: from Aurora's gear provider if it lives there,
        /// else from the player's normal inventory.
        private static void GrabToCursor(ItemDrop.ItemData it)
        {
            // Takes the item from the manager's Gear if Gear holds it, otherwise from the player's
            // inventory. It then calls InventoryGui.SetupDragItem with a stack of at least 1. If
            // the method is not found or throws, nothing happens.
            InventoryGui inv = InventoryGui.instance; if (inv == null) return;
            var aem = AuroraEquipmentManager.Instance; var p = Player.m_localPlayer;
            Inventory from = (aem?.Gear != null && aem.Gear.ContainsItem(it)) ? aem.Gear : p?.GetInventory();
            if (from == null) return;
            if (_miSetupDrag == null) _miSetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
            try { _miSetupDrag?.Invoke(inv, new object[] { it, from, Mathf.Max(1, it.m_stack) }); } catch { }
        }

        private static string GetItemTooltip(ItemDrop.ItemData it)
        {
            try
            {
                // Asks the item for its game tooltip with a stack of at least 1. A missing method,
                // an exception or a null result falls back to the localized item name, or to ""
                // when there is no shared data.
                if (_miTooltip == null) _miTooltip = AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(int) });
                if (_miTooltip != null) { string s = _miTooltip.Invoke(it, new object[] { Mathf.Max(1, it.m_stack) }) as string; if (s != null) return s; }
            }
            catch { }
            return it.m_shared != null ? Loc(it.m_shared.m_name) : "";
        }
        /// <summary>
        /// Returns the input unchanged while no Localization instance exists.
        /// </summary>
        private static string Loc(string s) => Localization.instance != null ? Localization.instance.Localize(s) : s;
        /// <summary>
        /// If GetIcon throws, falls back to the first entry of m_icons, or null if there is none.
        /// </summary>
        private static Sprite SafeIcon(ItemDrop.ItemData it) { try { return it.GetIcon(); } catch { var a = it.m_shared?.m_icons; return (a != null && a.Length > 0) ? a[0] : null; } }

        /// Faint silhouette sprite for an empty slot, taken from the item's own prefab icon.
        private static Sprite GhostIcon(string prefab)
        {
            try
            {
                // Needs ObjectDB to be loaded when Build runs; otherwise this returns null, and an
                // Image with no sprite draws as a plain faint rectangle in its colour.
                var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                var a = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
                return (a != null && a.Length > 0) ? a[0] : null;
            }
            catch { return null; }
        }

        private static void KeepVisible()
        {
            // If the root carries a UIGroupHandler, its SetActive(true) is called through
            // reflection with exceptions swallowed; otherwise only the CanvasGroup is touched.
            if (_cg != null) { _cg.alpha = 1f; _cg.interactable = true; _cg.blocksRaycasts = true; }
            var guh = _root != null ? _root.GetComponent<UIGroupHandler>() : null;
            if (guh != null) { if (_miSetActive == null) _miSetActive = AccessTools.Method(typeof(UIGroupHandler), "SetActive", new[] { typeof(bool) }); try { _miSetActive?.Invoke(guh, new object[] { true }); } catch { } }
        }

        // ---------- UI factories ----------
        private static Image AddImage(Transform parent, Vector2 pos, Vector2 size, Color col, bool raycast)
        {
            // Centre anchor and pivot make pos the image centre relative to the parent centre. The
            // raycast flag keeps decorative layers from catching the pointer.
            var go = new GameObject("img", typeof(RectTransform)); go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>(); img.color = col; img.raycastTarget = raycast;
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f); rt.sizeDelta = size; rt.anchoredPosition = pos;
            return img;
        }

        /// <summary>
        /// Returns the GameObject so a caller can re-anchor it, as Build does for Show Gear. The
        /// background uses a colour-tint transition that highlights on hover.
        /// </summary>
        private static GameObject MakeButton(Transform parent, Vector2 pos, float w, float h, string label, Font font, Action onClick)
        {
            var go = new GameObject("Btn", typeof(RectTransform)); go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f); rt.sizeDelta = new Vector2(w, h); rt.anchoredPosition = pos;
            Image bg = go.AddComponent<Image>(); bg.color = new Color(0.16f, 0.12f, 0.06f, 0.96f);
            Button b = go.AddComponent<Button>(); b.transition = Selectable.Transition.ColorTint; b.targetGraphic = bg;
            var c = b.colors; c.highlightedColor = new Color(0.28f, 0.21f, 0.10f, 1f); b.colors = c;
            // Wrapped in a lambda because onClick takes a UnityAction, not an Action.
            if (onClick != null) b.onClick.AddListener(() => onClick());
            Text t = AddText(go.transform, label, Vector2.zero, 13, new Color(1f, 0.86f, 0.50f), font, w - 6);
            t.alignment = TextAnchor.MiddleCenter;
            return go;
        }

        /// <summary>
        /// Both overflow modes are set to Overflow, so width and height only set the box used for
        /// centring and long text is not clipped. The height is fontSize + 8, and each label gets a
        /// black one-unit outline.
        /// </summary>
        private static Text AddText(Transform parent, string text, Vector2 pos, int size, Color col, Font font, float width)
        {
            var go = new GameObject("T", typeof(RectTransform)); go.transform.SetParent(parent, false);
            Text t = go.AddComponent<Text>(); t.text = text;
            t.font = font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size; t.color = col; t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
            t.supportRichText = true; t.raycastTarget = false;
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f); rt.sizeDelta = new Vector2(width, size + 8); rt.anchoredPosition = pos;
            Outline o = go.AddComponent<Outline>(); o.effectColor = Color.black; o.effectDistance = new Vector2(1, -1);
            return t;
        }

        /// <summary>
        /// Builds a delegate of the field's own type bound to this gui instance. CreateDelegate
        /// throws if the signatures don't match, and that is logged rather than rethrown.
        /// </summary>
        private static void BindHandler(FieldInfo field, InventoryGui gui, string method)
        {
            if (field == null || _foodGrid == null) return;
            MethodInfo mi = AccessTools.Method(typeof(InventoryGui), method);
            if (mi == null) return;
            try { field.SetValue(_foodGrid, Delegate.CreateDelegate(field.FieldType, gui, mi)); }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[ExtraInv] bind " + method + " failed: " + e.Message); }
        }

        private static void CacheReflection()
        {
            // _fInv doubles as the already-cached flag.
            if (_fInv != null) return;
            _fInv = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
            _fSel = AccessTools.Field(typeof(InventoryGrid), "m_onSelected");
            _fRight = AccessTools.Field(typeof(InventoryGrid), "m_onRightClick");
            _fDragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
            // Humanoid field handles are read from the Player instance in the slot closures and in
            // UpdateEquipSlots.
            foreach (var f in new[] { "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_rightItem", "m_leftItem" })
                _equipFields[f] = AccessTools.Field(typeof(Humanoid), f);
        }
    }
}
