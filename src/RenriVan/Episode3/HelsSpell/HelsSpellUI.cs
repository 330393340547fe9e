/*
 * Shows a pending spell draw as Unity UI on the Jotunn front GUI layer. Each frame Update shows a
 * waiting button while HelsSpellManager reports a pending draw and no panel is open, and hides it
 * otherwise. Clicking that button calls ShowDraw, which takes the offer from HelsSpellCards.Roll3
 * and builds a wood panel with one clickable card per spell and an opt-out. It then blocks game
 * input so the cursor is free. A card click, the opt-out and CloseDraw each end in Close, which
 * destroys the panel, clears _panel and unblocks input. _panel is the open/closed state: while it
 * is set the prompt stays hidden and ShowDraw builds nothing.
 */
using System.Collections.Generic;
using RenriVan.Episode3.UI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RenriVan.Episode3.HelsSpell
{
    /// <summary>
    /// Spell-draw presentation: while a draw is pending a button promises a bargain
    /// waiting; clicking it reveals the offered spell cards and an opt-out.
    /// Decisions live in HelsSpellManager; this is just the flow UI.
    /// </summary>
    public class HelsSpellUI : MonoBehaviour
    {
        public static HelsSpellUI Instance { get; private set; }
        private GameObject _panel;   // the open draw - null while closed
        private GameObject _prompt;  // the persistent "bargain waiting" button
        private Text _promptText;

        private void Awake() => Instance = this;
        /// <summary>
        /// Instance is cleared only if it still points at this object, so destroying an older copy
        /// never unsets a newer one that Awake registered.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            // With no local player the prompt is hidden and no UI is built. The prompt object is
            // kept rather than destroyed, so it can reappear later.
            if (p == null) { if (_prompt != null) _prompt.SetActive(false); return; }
            // Once ShowDraw sets _panel, the next frame hides the prompt. When Close clears
            // _panel, the prompt comes back if the manager still reports a pending draw.
            bool show = HelsSpellManager.DrawPending && _panel == null;
            if (show)
            {
                // EnsurePrompt can leave _prompt null while GUIManager is not ready, hence the
                // null checks below. The label text is rewritten every frame it shows.
                EnsurePrompt();
                if (_prompt != null) _prompt.SetActive(true);
                if (_promptText != null)
                    _promptText.text = "☠  HEL OFFERS A BARGAIN  —  click to choose";
            }
            else if (_prompt != null) _prompt.SetActive(false);
        }

        // The waiting-state button - opens the real draw when clicked.
        private void EnsurePrompt()
        {
            // The prompt is built once and then reused. If GUIManager.Instance is null it returns
            // without building, and Update tries again the next frame.
            if (_prompt != null) return;
            GUIManager gui = GUIManager.Instance;
            if (gui == null) return;
            _prompt = new GameObject("HelsSpellPrompt",
                typeof(RectTransform), typeof(Image), typeof(Button));
            _prompt.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            RectTransform rt = (RectTransform)_prompt.transform;
            // Top-centre anchor with a top pivot: the 420x40 button's top edge sits 196 units
            // below the top of the screen, centred horizontally.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(420f, 40f);
            rt.anchoredPosition = new Vector2(0f, -196f);   // beneath the trial panel
            Image bg = _prompt.GetComponent<Image>();
            bg.color = new Color(0.22f, 0.08f, 0.28f, 0.94f);
            Button btn = _prompt.GetComponent<Button>();
            btn.targetGraphic = bg;
            // The click goes straight to ShowDraw, whose own guard on _panel stops repeated clicks
            // from stacking panels.
            btn.onClick.AddListener(ShowDraw);
            _promptText = new GameObject("T", typeof(RectTransform)).AddComponent<Text>();
            _promptText.transform.SetParent(_prompt.transform, false);
            _promptText.font = gui.AveriaSerifBold;
            _promptText.fontSize = 16;
            _promptText.color = new Color(0.85f, 0.66f, 1f);
            _promptText.alignment = TextAnchor.MiddleCenter;
            RectTransform tr = (RectTransform)_promptText.transform;
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
            tr.offsetMin = Vector2.zero; tr.offsetMax = Vector2.zero;
            _promptText.gameObject.AddComponent<Outline>().effectColor = Color.black;
        }


        // ---------------------------------------------------------------- the draw

        public void ShowDraw()
        {
            GUIManager gui = GUIManager.Instance;
            // Does nothing if there is no GUI manager or local player, or if a panel is already
            // open.
            if (gui == null || Player.m_localPlayer == null || _panel != null) return;
            // The count of pacts already taken is passed to Roll3. The same count plus one is
            // shown as the pact number in the subtitle.
            List<HelsSpellCards.Spell> offer = HelsSpellCards.Roll3(HelsSpellManager.Taken.Count);
            // An empty offer makes the same Choose(null) call as the opt-out, but no panel is
            // built and input is never blocked.
            if (offer.Count == 0)
            {
                // nothing to offer - the bargain is silent
                HelsSpellManager.Instance?.Choose(null);
                return;
            }

            // A 720x700 wood panel centred on screen. Every card, label and divider below is
            // parented to it.
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                720f, 700f, false);
            // If creation fails, _panel stays null, so Update shows the prompt again and another
            // click can retry.
            if (_panel == null) return;
            Font serif = gui.AveriaSerifBold;
            Font body = gui.AveriaSerif;

            Label("☠  HEL'S SPELL", new Vector2(0, -32), 27, new Color(0.8f, 0.58f, 1f), serif, 600f);
            Label($"<i>Every bargain has a price. Pact {HelsSpellManager.Taken.Count + 1} of this run.</i>",
                new Vector2(0, -64), 13, new Color(0.72f, 0.66f, 0.56f), body, 600f);
            Rect_(new Vector2(0, -84f), new Vector2(560f, 1f), new Color(0.55f, 0.42f, 0.62f, 0.5f));

            // Cards stack downward from 100 units below the panel top, 164 apart for 152-tall
            // cards, leaving 12-unit gaps. With three cards the tops are at 100, 264 and 428, y
            // ends at 592, and the opt-out sits at 596.
            float y = 100f;
            foreach (HelsSpellCards.Spell spell in offer)
            {
                AddCard(gui, spell, y);
                y += 164f;
            }
            AddOptOut(gui, y + 4f);
            // Close is the only place that releases this block, so the panel should always be
            // removed through Close or CloseDraw.
            GUIManager.BlockInput(true);   // free the cursor for the selection
        }

        // One spell card: a visible boon paid for by a visible bane,
        // the stakes shown on the face of the card.
        private void AddCard(GUIManager gui, HelsSpellCards.Spell spell, float y)
        {
            // The parsed rarity colour tints the left rim, the tag and its darkened background,
            // the tag text and the spell name.
            ColorUtility.TryParseHtmlString(HelsSpellCards.ColorOf(spell.Rarity), out Color rarity);
            // Every frame rect and badge below is placed from W and H. The 164 spacing in ShowDraw
            // assumes H is 152.
            const float W = 640f, H = 152f;
            GameObject card = new GameObject("SpellCard",
                typeof(RectTransform), typeof(Image), typeof(Button));
            card.transform.SetParent(_panel.transform, false);
            RectTransform rt = (RectTransform)card.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(W, H);
            rt.anchoredPosition = new Vector2(0f, -y);
            Image img = card.GetComponent<Image>();
            img.color = new Color(0.055f, 0.045f, 0.035f, 0.94f);
            Button btn = card.GetComponent<Button>();
            btn.targetGraphic = img;
            btn.transition = Selectable.Transition.None;  // HoverScaler supplies the feel
            // Each lambda captures its own card's spell. The choice is recorded before Close, then
            // the HUD is refreshed.
            btn.onClick.AddListener(() =>
            {
                HelsSpellManager.Instance?.Choose(spell);
                Close();
                Episode3HUD.Instance?.RefreshIfOpen();
            });
            HoverScaler hover = card.AddComponent<HoverScaler>();
            hover.target = card.transform;
            hover.peakScale = 1.020f;

            // Chiselled frame: a dull base border with a rarity rim on the left.
            Vector2 top = new Vector2(0.5f, 1f);
            Color dull = new Color(0.45f, 0.36f, 0.22f, 0.7f);
            // CardRect uses a top-centre anchor and top pivot, so x is measured from the card's
            // centre. For example, the left edge at -320+0.6 with width 1.2 spans -320 to -318.8,
            // flush with the card edge. The bottom strip at -150.8 runs down to -152.
            CardRect(card, new Vector2(0f, 0f), new Vector2(W, 1.2f), dull, top);            // top
            CardRect(card, new Vector2(0f, -H + 1.2f), new Vector2(W, 1.2f), dull, top);     // bottom
            CardRect(card, new Vector2(-W / 2f + 0.6f, 0f), new Vector2(1.2f, H), dull, top); // left edge
            CardRect(card, new Vector2(W / 2f - 0.6f, 0f), new Vector2(1.2f, H), dull, top);  // right edge
            // The rim is centred at x=-317 and 4 wide, so it spans -319 to -315, running from 5 to
            // 147 units below the card top.
            CardRect(card, new Vector2(-W / 2f + 3f, -5f), new Vector2(4f, H - 10f), rarity, top); // rarity rim

            // Rarity rune tag, wax-sealed into the top-right corner.
            CardRect(card, new Vector2(W / 2f - 62f, -10f), new Vector2(100f, 20f),
                new Color(rarity.r * 0.22f, rarity.g * 0.22f, rarity.b * 0.22f, 0.95f), top);
            CardLabel(card, "◆ " + HelsSpellCards.LabelOf(spell.Rarity), new Vector2(W / 2f - 62f, -20f),
                10, rarity, gui.AveriaSerifBold, TextAnchor.MiddleCenter, 100f);
            CardLabel(card, spell.Name, new Vector2(0, -28), 20, rarity, gui.AveriaSerifBold, TextAnchor.MiddleCenter, W - 200f);
            CardLabel(card, "<i>" + spell.Desc + "</i>", new Vector2(0, -58), 13, new Color(0.92f, 0.87f, 0.72f), gui.AveriaSerif, TextAnchor.MiddleCenter, W - 60f);

            // The pact's two sides: a boost badge and a bane badge.
            if (spell.NoBane)
            {
                Badge(card, new Vector2(0f, -92f), W - 120f,
                    "★  " + spell.Boon,
                    new Color(0.20f, 0.15f, 0.030f, 0.97f), new Color(0.95f, 0.68f, 0.16f, 0.9f), new Color(1f, 0.88f, 0.5f));
                CardLabel(card, "<i>" + spell.Bane + "</i>", new Vector2(0, -134f), 11,
                    new Color(0.95f, 0.74f, 0.36f), gui.AveriaSerif, TextAnchor.MiddleCenter, W - 120f);
            }
            else
            {
                // The two badges are centred at ±152 with width 320-32=288, so each spans 8 to 296
                // from the centre. That leaves a 16-unit gap between them and a 24-unit margin to
                // each card edge.
                Badge(card, new Vector2(-152f, -92f), W / 2f - 32f,
                    "▲  " + spell.Boon,
                    new Color(0.055f, 0.14f, 0.070f, 0.97f), new Color(0.26f, 0.52f, 0.30f, 0.9f), new Color(0.62f, 0.92f, 0.64f));
                Badge(card, new Vector2(152f, -92f), W / 2f - 32f,
                    "▼  " + spell.Bane,
                    new Color(0.160f, 0.06f, 0.045f, 0.97f), new Color(0.62f, 0.30f, 0.22f, 0.9f), new Color(1f, 0.70f, 0.58f));
            }
        }

        /// <summary>
        /// A 46-tall badge: the outer image is the border colour, and a child fill inset by 1 unit
        /// on each side leaves a 1-unit rim. All layers have raycastTarget off, so clicks fall
        /// through to the card's Button.
        /// </summary>
        private void Badge(GameObject card, Vector2 pos, float w, string text, Color fill, Color border, Color txtCol)
        {
            GameObject b = new GameObject("Badge", typeof(RectTransform), typeof(Image));
            b.transform.SetParent(card.transform, false);
            b.GetComponent<Image>().color = border;  // border reads as a chiselled rim
            b.GetComponent<Image>().raycastTarget = false;
            RectTransform brt = (RectTransform)b.transform;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 1f);
            brt.pivot = new Vector2(0.5f, 1f);
            brt.sizeDelta = new Vector2(w, 46f);
            brt.anchoredPosition = pos;
            // inner fill, inset by the border width
            GameObject fillObj = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillObj.transform.SetParent(b.transform, false);
            fillObj.GetComponent<Image>().color = fill;
            fillObj.GetComponent<Image>().raycastTarget = false;
            RectTransform fr = (RectTransform)fillObj.transform;
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            fr.offsetMin = new Vector2(1f, 1f); fr.offsetMax = new Vector2(-1f, -1f);
            // padded text layer above both - no matter how boon and bane differ
            // in length, each reads on its own side, inside its own panel.
            GameObject txt = new GameObject("Txt", typeof(RectTransform));
            txt.transform.SetParent(b.transform, false);
            Text t = txt.AddComponent<Text>();
            t.text = text;
            // Falls back to the built-in Arial font when GUIManager or its serif font is
            // unavailable.
            t.font = GUIManager.Instance != null ? GUIManager.Instance.AveriaSerifBold : null;
            if (t.font == null) t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = 12;
            t.color = txtCol;
            t.alignment = TextAnchor.MiddleCenter;
            // Overflow in both directions means long boon or bane text is never clipped. It may
            // run past the badge rather than shrink or wrap.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            RectTransform trt = (RectTransform)txt.transform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            // Pads the text 8 units from the badge's sides and 2 from its top and bottom.
            trt.offsetMin = new Vector2(8f, 2f); trt.offsetMax = new Vector2(-8f, -2f);
            txt.AddComponent<Outline>().effectColor = Color.black;
        }

        /// <summary>
        /// Draws a plain coloured rect on a card, positioned by its top-centre pivot. It is not a
        /// raycast target, so it never intercepts the card's click.
        /// </summary>
        private static void CardRect(GameObject card, Vector2 pos, Vector2 size, Color col, Vector2 anchor)
        {
            GameObject o = new GameObject("R", typeof(RectTransform), typeof(Image));
            o.transform.SetParent(card.transform, false);
            o.GetComponent<Image>().color = col;
            o.GetComponent<Image>().raycastTarget = false;
            RectTransform rt = (RectTransform)o.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        // Offset-anchored so multi-line card text keeps its place;
        // outlined so it reads against any fill.
        private static void CardLabel(GameObject card, string text, Vector2 pos, int size,
                                      Color col, Font font, TextAnchor align, float width)
        {
            // The label box is width x (fontSize+10), top-pivoted at pos. A null font falls back
            // to built-in Arial.
            GameObject o = new GameObject("L", typeof(RectTransform));
            o.transform.SetParent(card.transform, false);
            Text t = o.AddComponent<Text>();
            t.text = text;
            t.font = font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size;
            t.color = col;
            t.alignment = align;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;  // may extend past the card, not off-panel
            t.raycastTarget = false;
            RectTransform rt = (RectTransform)o.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(width, size + 10f);
            rt.anchoredPosition = pos;
            o.AddComponent<Outline>().effectColor = Color.black;
        }

        /// <summary>
        /// Unlike CardRect, the pivot here is centred, so pos is the rect's middle. The 1-tall
        /// divider at -84 spans -83.5 to -84.5 below the panel top.
        /// </summary>
        private void Rect_(Vector2 pos, Vector2 size, Color col)
        {
            GameObject o = new GameObject("R", typeof(RectTransform), typeof(Image));
            o.transform.SetParent(_panel.transform, false);
            o.GetComponent<Image>().color = col;
            o.GetComponent<Image>().raycastTarget = false;
            RectTransform rt = (RectTransform)o.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        // The opt-out, kept quietly in place: a plain grey "no pact" line.
        private void AddOptOut(GUIManager gui, float y)
        {
            // Any exception while building the opt-out button is swallowed, and the explanatory
            // label below is still added.
            try
            {
                // The 520x36 button's position is measured from the panel's top-centre, y units
                // down.
                GameObject buttonObj = gui.CreateButton("Ahh, f*** off...", _panel.transform,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -y), 520f, 36f);
                if (buttonObj != null)
                {
                    // Recolours every Text under the button, including inactive ones, to the muted
                    // grey.
                    foreach (Text t in buttonObj.GetComponentsInChildren<Text>(true))
                        t.color = new Color(0.72f, 0.74f, 0.70f);
                    Button b = buttonObj.GetComponent<Button>();
                    // Follows the same sequence as a card click, but passes null to Choose.
                    b?.onClick.AddListener(() =>
                    {
                        HelsSpellManager.Instance?.Choose(null);
                        Close();
                        Episode3HUD.Instance?.RefreshIfOpen();
                    });
                }
            }
            catch
            {
                // a fancy button isn't worth losing the panel for
            }
            // Placed 38 units below the button's top, just under its 36-unit height.
            Label("<color=#8A8674>No pact, no price. Just +10 minutes Rested.</color>",
                new Vector2(0, -(y + 38f)), 12, new Color(0.60f, 0.60f, 0.56f), gui.AveriaSerif, 540f);
        }

        /// <summary>
        /// Lets other code close the panel without making a choice. Unlike the card and opt-out
        /// handlers, it neither calls Choose nor refreshes the HUD.
        /// </summary>
        public void CloseDraw() => Close();

        private void Close()
        {
            // _panel is cleared immediately, so Update and ShowDraw treat the draw as closed from
            // this point. Input is unblocked even when no panel was open.
            if (_panel != null) Destroy(_panel);
            _panel = null;
            GUIManager.BlockInput(false);
        }

        // Explicit offsets: description and boon text can run several lines,
        // which no fixed-height anchored rect can hold.
        private void Label(string text, Vector2 pos, int size, Color col, Font font, float width)
        {
            // Must only run while _panel is set, which holds inside ShowDraw and AddOptOut. There
            // is no font fallback here, unlike CardLabel.
            GameObject o = new GameObject("L", typeof(RectTransform));
            o.transform.SetParent(_panel.transform, false);
            Text t = o.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = size;
            t.color = col;
            t.alignment = TextAnchor.MiddleCenter;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            RectTransform rt = (RectTransform)o.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // The box is fontSize+20 tall, top-pivoted at pos, so pos is the label's top edge
            // measured down from the panel top.
            rt.sizeDelta = new Vector2(width, size + 20f);
            rt.anchoredPosition = pos;
            o.AddComponent<Outline>().effectColor = Color.black;
        }
    }
}
