/*
 * Builds and runs a modal union picker on the GUIManager front canvas. Show creates a full-screen
 * dim overlay and a centred wood panel, then Build fills the panel with a two-column grid of
 * clickable cards from UnionRegistry.All, a detail text area and a disabled Join button, and Show
 * then blocks game input. Clicking a card calls SelectUnion, which records the choice, recolours
 * the cards, fills the detail text and enables the button. Confirm then writes the membership,
 * closes the panel and opens the city view. All state lives in static fields, and Close resets
 * them so the next Show starts fresh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using RenriVan.Episode3.UI;

namespace RenriVan.Episode3.Unions
{
    public static class UnionSelectionUI
    {
        /// <summary>
        /// Background of every card that is not selected; SelectUnion restores this colour on all
        /// other cards when one card is picked.
        /// </summary>
        private static readonly Color RowIdle = new Color(0.12f, 0.09f, 0.06f, 0.92f);

        /// <summary>
        /// Panel size in pixels; the grid, detail text and button offsets in Build are hand-placed
        /// to fit inside the 900 pixel height.
        /// </summary>
        private const float PanelW = 780f;
        private const float PanelH = 900f;

        private static GameObject _root;
        private static GameObject _dimOverlay;
        /// <summary>
        /// UnionType.None means nothing is picked yet, and Confirm returns early in that state.
        /// </summary>
        private static UnionType _selected = UnionType.None;
        /// <summary>
        /// Background image of each card, keyed by union, filled by CreateCard so SelectUnion can
        /// recolour the cards by type.
        /// </summary>
        private static readonly Dictionary<UnionType, Image> _rowImages
            = new Dictionary<UnionType, Image>();
        private static Text _detailText;
        private static Button _confirmButton;

        /// <summary>
        /// Based on the panel root alone; the dim overlay is not checked.
        /// </summary>
        public static bool IsOpen => _root != null;

        public static void Show()
        {
            // Prevents a second panel while one is open, and does nothing before GUIManager
            // exists.
            if (_root != null) return;
            if (GUIManager.Instance == null) return;

            _selected = UnionType.None;
            _rowImages.Clear();

            try
            {
                // The overlay stretches over the whole canvas through 0..1 anchors and a zero size
                // delta, and as a raycast target it takes clicks on anything behind the panel. If
                // it fails, the failure is ignored and the panel is still built.
                _dimOverlay = new GameObject("UnionSelect_Dim");
                _dimOverlay.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
                var dimImg = _dimOverlay.AddComponent<Image>();
                dimImg.color = new Color(0f, 0f, 0f, 0.78f);
                dimImg.raycastTarget = true;
                var dimRT = _dimOverlay.GetComponent<RectTransform>();
                dimRT.anchorMin = Vector2.zero;
                dimRT.anchorMax = Vector2.one;
                dimRT.sizeDelta = Vector2.zero;
                dimRT.anchoredPosition = Vector2.zero;
            }
            catch { /* ignore */ }

            try
            {
                _root = GUIManager.Instance.CreateWoodpanel(
                    GUIManager.CustomGUIFront.transform,
                    new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f),
                    new Vector2(0f, 0f),
                    PanelW, PanelH,
                    draggable: false);
            }
            catch (System.Exception e)
            {
                Episode3Core.Log?.LogWarning(
                    "[UnionSelect] CreateWoodpanel failed: " + e.Message);
            }

            // Nothing else can be built without the panel, so this returns before Build and before
            // input is blocked.
            if (_root == null)
            {
                Episode3Core.Log?.LogError("[UnionSelect] Could not create selection panel.");
                return;
            }

            Build();
            // Input is blocked only after a successful build; Close makes the matching call that
            // releases it.
            GUIManager.BlockInput(true);
            Episode3Core.Log?.LogInfo("[UnionSelect] Union selection panel opened.");
        }

        /// <summary>
        /// Each step tolerates fields that are already null, so a second call only releases input
        /// again.
        /// </summary>
        public static void Close()
        {
            if (_root != null)
            {
                Object.Destroy(_root);
                _root = null;
            }
            if (_dimOverlay != null)
            {
                Object.Destroy(_dimOverlay);
                _dimOverlay = null;
            }
            _rowImages.Clear();
            _detailText = null;
            _confirmButton = null;
            _selected = UnionType.None;
            GUIManager.BlockInput(false);
        }

        // --------------------------- build ---------------------------

        private static void Build()
        {
            // GUIManager may supply null fonts; the label helpers then fall back to built-in
            // Arial, and orange falls back to a fixed amber.
            var g = GUIManager.Instance;
            var bold   = g?.AveriaSerifBold;
            var serif  = g?.AveriaSerif;
            var orange = g?.ValheimOrange ?? new Color(1f, 0.64f, 0.1f);

            // Title
            Label(_root.transform, "CHOOSE YOUR TRADE UNION",
                  new Vector2(0f, -34f), 26, orange, bold, TextAnchor.MiddleCenter, 720f);

            Label(_root.transform,
                  "Your union shapes how you farm, fight and rise. Choose well — this is who you are.",
                  new Vector2(0f, -66f), 13, new Color(0.78f, 0.74f, 0.6f), serif,
                  TextAnchor.MiddleCenter, 690f);

            // ── Two-column grid of union cards ───────────────────────────────
            const float colLeftX  = -186f;
            const float colRightX =  186f;
            const float gridTopY  =  -94f;
            const float cardW     =  356f;
            const float cardH     =  150f;
            const float rowStep   =  164f;

            int index = 0;
            foreach (var def in UnionRegistry.All)
            {
                // index fills the left column, then the right, then moves down one row. The fifth
                // union (index 4) goes to column 0, row 2, at y = -94 - 2 * 164 = -422.
                int col = index % 2;
                int row = index / 2;
                float x = col == 0 ? colLeftX : colRightX;
                float y = gridTopY - row * rowStep;
                CreateCard(def, x, y, cardW, cardH, bold, serif);
                index++;
            }

            // ── Detail area ──────────────────────────────────────────────────
            const float detailTop = gridTopY - 656f - 6f;
            // 656 is four row steps (4 * 164). The detail text therefore starts at -94 - 656 - 6 =
            // -756 from the panel top, below the last card row, which ends at -586 - 150 = -736.
            _detailText = Label(_root.transform,
                "Select a union to read its full calling.",
                new Vector2(0f, detailTop), 13,
                new Color(0.85f, 0.8f, 0.66f), serif,
                TextAnchor.UpperCenter, 710f, 70f);
            // Label leaves the pivot centred. Moving the pivot to the top makes detailTop the
            // text's top edge, so longer text grows downward.
            _detailText.rectTransform.pivot = new Vector2(0.5f, 1f);

            // ── Confirm button ────────────────────────────────────────────────
            CreateConfirmButton();
        }

        // ──────────────────────────── card builder ─────────────────────────────

        private static void CreateCard(UnionDef def, float x, float y,
                                       float w, float h,
                                       Font bold, Font serif)
        {
            // Card root
            var card = new GameObject("Card_" + def.ShortName);
            card.transform.SetParent(_root.transform, false);

            // The card is anchored to the panel's top centre with a top pivot. As a result, x is
            // an offset from the centre line and y is how far the card's top edge sits below the
            // panel top.
            var cardRT = card.AddComponent<RectTransform>();
            cardRT.sizeDelta = new Vector2(w, h);
            cardRT.anchorMin = new Vector2(0.5f, 1f);
            cardRT.anchorMax = new Vector2(0.5f, 1f);
            cardRT.pivot     = new Vector2(0.5f, 1f);
            cardRT.anchoredPosition = new Vector2(x, y);

            var cardImg = card.AddComponent<Image>();
            cardImg.color = RowIdle;
            _rowImages[def.Type] = cardImg;

            var cardBtn = card.AddComponent<Button>();
            cardBtn.targetGraphic = cardImg;
            // Transition None stops the Button from tinting the card on its own; SelectUnion sets
            // the card colours by hand instead.
            cardBtn.transition    = Selectable.Transition.None;
            // The listener captures this card's type, so each card selects its own union.
            var captured = def.Type;
            cardBtn.onClick.AddListener(() => SelectUnion(captured));

            // ── Header band ──────────────────────────────────────────────────
            var headerGO = new GameObject("Header");
            headerGO.transform.SetParent(card.transform, false);
            var headerImg = headerGO.AddComponent<Image>();
            // Union colour tinted lighter for header
            headerImg.color = new Color(
                def.Color.r, def.Color.g, def.Color.b, 0.30f);
            // The anchors span the card's full width at its top edge, so a zero x size delta makes
            // the band exactly card-wide and 36 pixels tall.
            var headerRT = headerGO.GetComponent<RectTransform>();
            headerRT.anchorMin        = new Vector2(0f, 1f);
            headerRT.anchorMax        = new Vector2(1f, 1f);
            headerRT.pivot            = new Vector2(0.5f, 1f);
            headerRT.sizeDelta        = new Vector2(0f, 36f);
            headerRT.anchoredPosition = Vector2.zero;

            // ── Emblem icon ──────────────────────────────────────────────────
            var icon = ResolveIcon(def.EmblemItem);
            // The name starts 12 pixels from the card's left edge, or 42 when an emblem fills the
            // 8..36 pixel strip. The name width, w - inset - 96, is 218 pixels with an emblem on a
            // 356 pixel card, which leaves the right side free for the badge.
            float nameLeftInset = 12f;

            if (icon != null)
            {
                var emblemGO  = new GameObject("Emblem");
                emblemGO.transform.SetParent(card.transform, false);
                var emblemImg = emblemGO.AddComponent<Image>();
                emblemImg.sprite         = icon;
                emblemImg.preserveAspect = true;
                var emblemRT = emblemGO.GetComponent<RectTransform>();
                emblemRT.anchorMin = new Vector2(0f, 1f);
                emblemRT.anchorMax = new Vector2(0f, 1f);
                emblemRT.pivot     = new Vector2(0f, 1f);
                emblemRT.sizeDelta = new Vector2(28f, 28f);
                emblemRT.anchoredPosition = new Vector2(8f, -4f);
                nameLeftInset = 42f;
            }

            // Union name label (inside header)
            CardLabel(card.transform, def.Name,
                      new Vector2(nameLeftInset, -8f),
                      17, def.Color, bold,
                      TextAnchor.MiddleLeft, w - nameLeftInset - 96f, 22f);

            // ── territory / exploiter badge ───────────────────────────────────
            string badgeTxt  = def.HoldsTerritory ? "TERRITORY" : "EXPLOITER";
            var   badgeColor = def.HoldsTerritory
                ? new Color(0.55f, 0.80f, 0.55f)
                : new Color(0.92f, 0.62f, 0.32f);
            // CardLabel first places the badge top-left like every other label. The lines below
            // re-anchor it to the card's top-right with a matching pivot, so its -12 x offset sits
            // 12 pixels inside the right edge.
            var badge = CardLabel(card.transform, badgeTxt,
                      new Vector2(0f, -10f),
                      10, badgeColor, bold,
                      TextAnchor.MiddleRight, w - 16f, 22f);
            badge.rectTransform.anchoredPosition = new Vector2(-12f, -10f);
            badge.rectTransform.anchorMin = new Vector2(1f, 1f);
            badge.rectTransform.anchorMax = new Vector2(1f, 1f);
            badge.rectTransform.pivot     = new Vector2(1f, 1f);

            // ── Tagline ──────────────────────────────────────────────────────
            CardLabel(card.transform, def.Tagline,
                      new Vector2(12f, -44f),
                      12, new Color(0.74f, 0.7f, 0.56f), serif,
                      TextAnchor.UpperLeft, w - 24f, 20f);

            // ── Perk + Buff ──────────────────────────────────────────────────
            CardLabel(card.transform,
                      "<color=#FFD24D>Perk:</color> " + UnionPerks.PerkSummary(def.Type),
                      new Vector2(12f, -70f), 13,
                      new Color(0.92f, 0.88f, 0.74f), serif,
                      TextAnchor.UpperLeft, w - 24f, 56f);

            // Perk and passive text come from UnionPerks by type. The perk label starts at -70 and
            // is 56 pixels tall to hold wrapped lines, so the passive line starts at -126 and ends
            // at -146, inside the 150 pixel card.
            CardLabel(card.transform,
                      "<color=#9FE6FF>" + UnionPerks.BuffSummary(def.Type) + "</color>",
                      new Vector2(12f, -126f), 11,
                      new Color(0.70f, 0.85f, 0.95f), serif,
                      TextAnchor.UpperLeft, w - 24f, 20f);
        }

        /// <summary>
        /// Takes the item prefab's first icon from ObjectDB. A missing name, an unloaded ObjectDB,
        /// an empty icon array or any exception returns null, and the card is then drawn without an
        /// emblem.
        /// </summary>
        private static Sprite ResolveIcon(string itemPrefab)
        {
            try
            {
                if (string.IsNullOrEmpty(itemPrefab) ||
                    ObjectDB.instance == null) return null;
                var prefab = ObjectDB.instance.GetItemPrefab(itemPrefab);
                var icons  = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
                if (icons == null || icons.Length == 0) return null;
                return icons[0];
            }
            catch { return null; }
        }

        /// <summary>
        /// Anchor and pivot sit at the card's top-left corner, so positions are offsets from that
        /// corner and a negative y moves down. Text wraps to the given width, may spill past the
        /// height, and gets a one-pixel black outline offset down and right.
        /// </summary>
        private static Text CardLabel(Transform card, string text,
                                      Vector2 posFromTopLeft,
                                      int size, Color color, Font font,
                                      TextAnchor align, float width,
                                      float height = 22f)
        {
            var go  = new GameObject("L");
            go.transform.SetParent(card, false);
            var t   = go.AddComponent<Text>();
            t.text  = text;
            t.font  = font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow   = VerticalWrapMode.Overflow;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin        = new Vector2(0f, 1f);
            rt.anchorMax        = new Vector2(0f, 1f);
            rt.pivot            = new Vector2(0f, 1f);
            rt.sizeDelta        = new Vector2(width, height);
            rt.anchoredPosition = posFromTopLeft;
            var outline = go.AddComponent<Outline>();
            outline.effectColor    = Color.black;
            outline.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        /// <summary>
        /// The button is anchored at the bottom centre, 44 pixels above the panel's bottom edge.
        /// </summary>
        private static void CreateConfirmButton()
        {
            GameObject btnGo = null;
            try
            {
                btnGo = GUIManager.Instance.CreateButton(
                    "Join Union",
                    _root.transform,
                    new Vector2(0.5f, 0f),
                    new Vector2(0.5f, 0f),
                    new Vector2(0f, 44f),
                    220f, 48f);
            }
            catch (System.Exception e)
            {
                Episode3Core.Log?.LogWarning(
                    "[UnionSelect] CreateButton failed: " + e.Message);
            }

            // If creation fails, _confirmButton stays null; SelectUnion and Close both allow for
            // that.
            if (btnGo == null) return;

            _confirmButton = btnGo.GetComponent<Button>();
            if (_confirmButton != null)
            {
                _confirmButton.onClick.AddListener(Confirm);
                // Stays disabled until SelectUnion picks a union, so the button never fires while
                // _selected is None.
                _confirmButton.interactable = false;
            }
        }

        // --------------------------- actions ---------------------------

        private static void SelectUnion(UnionType type)
        {
            _selected = type;

            // Highlight selected row, dim others
            foreach (var kv in _rowImages)
            {
                var def = UnionRegistry.Get(kv.Key);
                if (kv.Key == type && def != null)
                {
                    // The selected card uses the union colour at 40% brightness. Lumber's #3FA34D,
                    // about (0.25, 0.64, 0.30), becomes about (0.10, 0.26, 0.12).
                    kv.Value.color = new Color(
                        def.Color.r * 0.4f,
                        def.Color.g * 0.4f,
                        def.Color.b * 0.4f,
                        0.95f);
                }
                else
                {
                    kv.Value.color = RowIdle;
                }
            }

            var selDef = UnionRegistry.Get(type);
            if (_detailText != null && selDef != null)
            {
                string terr = selDef.HoldsTerritory
                    ? "<color=#8FCF8F>Holds territory</color>"
                    : "<color=#E6A463>No territory — exploits other unions</color>";
                // Repeats the description, plus the same perk and buff summaries the card shows,
                // then adds resource focus and a territory note. The colour tags render because
                // Label enables rich text.
                _detailText.text =
                    $"{selDef.Description}\n\n" +
                    $"<color=#FFD24D>Perk:</color> {UnionPerks.PerkSummary(selDef.Type)}\n" +
                    $"<color=#9FE6FF>Passive:</color> {UnionPerks.BuffSummary(selDef.Type)}\n" +
                    $"<color=#C9B583>Focus:</color> {selDef.ResourceFocus}     {terr}";
            }

            if (_confirmButton != null) _confirmButton.interactable = true;
        }

        private static void Confirm()
        {
            if (_selected == UnionType.None) return;
            var def = UnionRegistry.Get(_selected);

            // Membership is written only when both a local player and a registered definition
            // exist; the log line and Close run either way.
            var p = Player.m_localPlayer;
            if (p != null && def != null)
            {
                // Primary store: per-character membership
                UnionMembership.SetUnion(p, _selected);

                // Also mirror into the shared Episode3Manager record
                Episode3Manager.Instance?.SetUnion(p.GetPlayerName(), _selected);
                Episode3Manager.Instance?.Save();

                p.Message(MessageHud.MessageType.Center,
                          $"You have joined the {def.Name}!");
            }

            Episode3Core.Log?.LogInfo(
                $"[UnionSelect] Local player joined {_selected}.");

            // Close runs first, so the panel is torn down and input released before the city view
            // opens. Any exception from opening that view is swallowed.
            Close();
            // Jump into the city view.
            try { Episode3HUD.Instance?.OpenToSeptagon(); } catch { }
        }

        // --------------------------- shared helpers ---------------------------

        private static Text Label(Transform parent, string text, Vector2 pos,
                                  int size, Color color, Font font, TextAnchor align,
                                  float width, float height = 28f)
        {
            var go  = new GameObject("Label");
            go.transform.SetParent(parent, false);
            var t   = go.AddComponent<Text>();
            t.text  = text;
            t.font  = font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow   = VerticalWrapMode.Overflow;
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(width, height);
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos;
            var outline = go.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        /// <summary>
        /// Works like Label but anchors at horizontal fraction ax on the parent's vertical middle,
        /// with a matching pivot and a fixed 24 pixel height. Horizontal overflow lets the text run
        /// past the given width instead of wrapping.
        /// </summary>
        private static void RowLabel(Transform parent, string text, Vector2 pos,
                                     int size, Color color, Font font,
                                     TextAnchor align, float width, float ax)
        {
            var go  = new GameObject("RowLabel");
            go.transform.SetParent(parent, false);
            var t   = go.AddComponent<Text>();
            t.text  = text;
            t.font  = font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow   = VerticalWrapMode.Overflow;
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(width, 24f);
            rt.anchorMin = new Vector2(ax, 0.5f);
            rt.anchorMax = new Vector2(ax, 0.5f);
            rt.pivot     = new Vector2(ax, 0.5f);
            rt.anchoredPosition = pos;
            var outline = go.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1f, -1f);
        }
    }
}
