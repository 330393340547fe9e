/*
 * Lets the local player's union claim grand modifiers through a clickable notice and a three-card
 * picker. Update re-derives the local modifiers about once a second and counts how many are
 * pending for the player's record and capital. While any are pending, it builds the prompt once
 * and shows it with the count. Clicking the prompt calls ShowPicker, which opens a wood panel and
 * blocks input. A chosen card claims and applies its modifier, and Close, also used by Later,
 * destroys the panel and unblocks input.
 */
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// Grand-modifier UI: a persistent clickable notice the union can always open
    /// (until they're all claimed), and a 3-card picker that claims the chosen
    /// modifier for the local player's union.
    /// </summary>
    public class GrandModifierUI : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, and OnDestroy clears it only if it still points here, so a newer
        /// instance is not nulled.
        /// </summary>
        public static GrandModifierUI Instance { get; private set; }

        private GameObject _prompt;            // persistent clickable indicator
        private GameObject _picker;            // the 3-card panel
        private Text _promptText;
        /// <summary>
        /// Seconds gathered toward the next re-derive, reset once it reaches one.
        /// </summary>
        private float _tick;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            // With no local player the prompt is hidden and nothing else runs this frame.
            if (p == null) { if (_prompt) _prompt.SetActive(false); return; }

            _tick += Time.deltaTime;
            if (_tick >= 1f)
            {
                // Reset to zero rather than reduced by one, so any overshoot is dropped: 1.02
                // becomes 0, not 0.02.
                _tick = 0f;
                GrandModifiers.ApplyLocal(p);   // re-derive (new capital, new territory, day rollover)
            }

            int pending = Pending(p);
            if (pending > 0)
            {
                EnsurePrompt();
                // Hidden while the picker is open, so it shows again after Close if claims are
                // still pending.
                _prompt.SetActive(_picker == null);
                // The count is shown only above one: 3 pending shows "×3", and 1 shows no suffix.
                if (_promptText != null)
                    _promptText.text = pending > 1 ? $"⚡ GRAND MODIFIER AVAILABLE  ×{pending}" : "⚡ GRAND MODIFIER AVAILABLE";
            }
            else if (_prompt != null) _prompt.SetActive(false);
        }

        private static int Pending(Player p)
        {
            // Players outside a union get zero; otherwise the count comes from the manager's
            // record for the player's name, and a missing manager or record also gives zero.
            if (UnionMembership.GetUnion(p) == UnionType.None) return 0;
            var rec = Episode3Manager.Instance?.FindRecord(p.GetPlayerName());
            return rec != null ? GrandModifiers.PendingFor(rec, rec.Capital) : 0;
        }

        private void EnsurePrompt()
        {
            // The prompt is built once and reused across frames.
            if (_prompt != null) return;
            var gui = GUIManager.Instance;
            if (gui == null) return;
            _prompt = new GameObject("GMPrompt", typeof(RectTransform), typeof(Image), typeof(Button));
            _prompt.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            var rt = (RectTransform)_prompt.transform;
            // Anchored top-centre, hanging 150 units below the top edge and 360 by 40 in size.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(360f, 40f);
            rt.anchoredPosition = new Vector2(0f, -150f);

            var bg = _prompt.GetComponent<Image>();
            bg.color = new Color(0.30f, 0.12f, 0.04f, 0.94f);
            var btn = _prompt.GetComponent<Button>();
            btn.targetGraphic = bg;
            btn.onClick.AddListener(ShowPicker);

            var tgo = new GameObject("T", typeof(RectTransform));
            tgo.transform.SetParent(_prompt.transform, false);
            _promptText = tgo.AddComponent<Text>();
            _promptText.font = gui.AveriaSerifBold;
            _promptText.fontSize = 16;
            _promptText.color = new Color(1f, 0.84f, 0.42f);
            _promptText.alignment = TextAnchor.MiddleCenter;
            var tr = (RectTransform)_promptText.transform;
            // The text is stretched to fill the whole prompt.
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
            tr.offsetMin = Vector2.zero; tr.offsetMax = Vector2.zero;
            tgo.AddComponent<Outline>().effectColor = Color.black;
        }

        /// <summary>
        /// Static count that other code can read; it gives zero when there is no local player.
        /// </summary>
        public static int PendingForLocal()
        {
            var p = Player.m_localPlayer;
            return p != null ? Pending(p) : 0;
        }

        public void ShowPicker()
        {
            var gui = GUIManager.Instance;
            var p = Player.m_localPlayer;
            // A non-null _picker means the panel is already open, so a second click does nothing.
            if (gui == null || p == null || _picker != null) return;

            _picker = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 460f, 340f, false);
            // If the panel cannot be made, no cards are added and input stays unblocked.
            if (_picker == null) return;

            var bold = gui.AveriaSerifBold;
            Lbl("CHOOSE A GRAND MODIFIER", new Vector2(0f, -36f), 20, new Color(1f, 0.84f, 0.42f), bold);
            Lbl("Applies to your WHOLE union — and stacks.", new Vector2(0f, -66f), 13, new Color(0.85f, 0.80f, 0.62f), gui.AveriaSerif);

            var cards = GrandModifiers.Roll3();
            // Cards go downward from the panel top: offsets 120, 176 and 232, with 56 between
            // them.
            float y = 120f;
            foreach (var mod in cards)
            {
                // The click handler captures m, so each button claims its own card's Id.
                var m = mod;
                // A failure building one card is swallowed, and the next card still gets its slot.
                try
                {
                    var go = gui.CreateButton(m.Label, _picker.transform,
                        new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -y), 320f, 44f);
                    var b = go?.GetComponent<Button>();
                    b?.onClick.AddListener(() =>
                    {
                        // ApplyLocal runs right after Claim, so the effect shows at once instead
                        // of at the next one-second tick.
                        GrandModifiers.Claim(Player.m_localPlayer, m.Id);
                        GrandModifiers.ApplyLocal(Player.m_localPlayer);
                        Close();
                        RenriVan.Episode3.UI.Episode3HUD.Instance?.RefreshIfOpen();   // reflect on modifier strip
                    });
                }
                catch { }
                y += 56f;
            }

            try
            {
                var later = gui.CreateButton("Later", _picker.transform,
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 26f), 140f, 36f);
                var lb = later?.GetComponent<Button>();
                lb?.onClick.AddListener(Close);
            }
            catch { }

            // Input stays blocked until Close releases it.
            GUIManager.BlockInput(true);
        }

        private void Close()
        {
            // Close still unblocks input when the panel is already gone.
            if (_picker != null) Destroy(_picker);
            _picker = null;
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Labels are parented to _picker, so they can only be added while it exists. Height is
        /// font size plus 8 (20 gives 28), and text may run past the 440 width.
        /// </summary>
        private void Lbl(string text, Vector2 pos, int size, Color col, Font font)
        {
            var go = new GameObject("L", typeof(RectTransform));
            go.transform.SetParent(_picker.transform, false);
            var t = go.AddComponent<Text>(); t.text = text; t.font = font; t.fontSize = size; t.color = col;
            t.alignment = TextAnchor.MiddleCenter; t.horizontalOverflow = HorizontalWrapMode.Overflow;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(440f, size + 8);
            rt.anchoredPosition = pos;
            go.AddComponent<Outline>().effectColor = Color.black;
        }
    }
}
