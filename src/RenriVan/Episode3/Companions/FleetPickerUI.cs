/*
 * Builds a Jotunn wood panel that lets the local player summon one of three ships or dismiss the
 * current one through FleetCompanion, and also watches every frame for Ctrl+S to call
 * FleetCharter.ActivateCompanion. Toggle reaches the component through the static Instance, and a
 * non-null _root is the only marker that the panel is open. Open builds the widgets and blocks
 * game input; Close destroys them and releases input. Update also runs a three-second timer that
 * calls FleetCharter.GrantIfNeeded and MarketPiece.EnsureRegistered.
 */
using System;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using RenriVan.Episode3.Companions;
using RenriVan.Episode3.Market;

namespace RenriVan.Episode3.Companions
{
    /// <summary>
    /// Grand Fleet action panel. Summons a ship, or dismisses the current one.
    /// Keys: Escape closes the panel; Ctrl+S activates the companion.
    /// </summary>
    public class FleetPickerUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only if it still points here, so destroying an older
        /// component cannot wipe a newer one.
        /// </summary>
        public static FleetPickerUI Instance { get; private set; }

        private GameObject _root;
        private float _grantTimer;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public static void Toggle()
        {
            // Until a FleetPickerUI has awakened, Toggle does nothing.
            if (Instance == null) return;
            if (Instance._root != null) Instance.Close();
            else Instance.Open();
        }

        private void Update()
        {
            if (_root != null && Input.GetKeyDown(KeyCode.Escape)) Close();

            // Keyboard shortcut: Ctrl + S.
            bool chatting = (Console.instance != null && Console.IsVisible())
                            || (Chat.instance != null && Chat.instance.HasFocus());
            // Skipped while the console is visible or chat has focus, so Ctrl+S typed there does
            // not trigger it; it works whether or not the panel is open.
            if (!chatting && Player.m_localPlayer != null
                && Input.GetKeyDown(KeyCode.S) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
            {
                FleetCharter.ActivateCompanion(Player.m_localPlayer);
            }

            _grantTimer += Time.deltaTime;
            // At 60 fps this fires about every 180 frames; resetting to zero drops any overshoot.
            // EnsureRegistered runs even with no local player.
            if (_grantTimer >= 3f)
            {
                _grantTimer = 0f;
                var pl = Player.m_localPlayer;
                if (pl != null)
                {
                    FleetCharter.GrantIfNeeded(pl);
                }
                MarketPiece.EnsureRegistered();
            }
        }

        private void Open()
        {
            var player = Player.m_localPlayer;
            var gui    = GUIManager.Instance;
            // Without a player or GUIManager nothing is built and _root stays null, so the next
            // Toggle tries Open again.
            if (player == null || gui == null) return;

            _root = gui.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                380f, 320f, false);
            if (_root == null) return;
            Font font = gui.AveriaSerifBold;

            Label("GRAND FLEET", new Vector2(0, -34), 22, new Color(0.55f, 0.82f, 1f), font);

            // Read once when the panel opens; the contents do not refresh while it stays open.
            bool hasShip = FleetCompanion.HasShip(player);

            if (hasShip)
            {
                Label("Dismiss your ship? (15-min cooldown)", new Vector2(0, -78), 14, new Color(0.85f, 0.82f, 0.7f), font);
                // topPos.y is a distance down from the panel top: 150 becomes anchoredPosition y
                // -150.
                Button("Dismiss Ship", new Vector2(0, 150), delegate
                {
                    FleetCompanion.Dismiss(player);
                    Close();
                });
            }
            else
            {
                Label("Choose a ship to summon (face the water):", new Vector2(0, -78), 13, new Color(0.85f, 0.82f, 0.7f), font);

                // Summon receives its own string as the second argument, not the button text;
                // Longship passes "VikingShip".
                Button("Karve", new Vector2(0, 168), delegate
                {
                    FleetCompanion.Summon(player, "Karve");
                    Close();
                });
                Button("Longship", new Vector2(0, 218), delegate
                {
                    FleetCompanion.Summon(player, "VikingShip");
                    Close();
                });
                Button("Drakkar", new Vector2(0, 268), delegate
                {
                    FleetCompanion.Summon(player, "Drakkar");
                    Close();
                });
            }

            // Close button
            try
            {
                // Anchored at bottom centre, 28 units above the bottom edge. Failures are
                // swallowed, so the panel still opens and input is still blocked.
                GameObject cb = gui.CreateButton("Close", _root.transform,
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 28f), 140f, 36f);
                var cbb = cb?.GetComponent<UnityEngine.UI.Button>();
                cbb?.onClick.AddListener(delegate { Close(); });
            }
            catch { /* placement best-effort */ }

            // Input stays blocked until Close runs.
            GUIManager.BlockInput(true);
        }

        private void Close()
        {
            // Close also works when nothing is open and still calls BlockInput(false).
            if (_root != null) Destroy(_root);
            _root = null;
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Requires _root. Buttons are 220x40 and top-centre anchored; a failed creation just
        /// leaves that button out.
        /// </summary>
        private void Button(string text, Vector2 topPos, UnityEngine.Events.UnityAction onClick)
        {
            var gui = GUIManager.Instance;
            try
            {
                GameObject btn = gui.CreateButton(text, _root.transform,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -topPos.y), 220f, 40f);
                var b = btn?.GetComponent<UnityEngine.UI.Button>();
                b?.onClick.AddListener(onClick);
            }
            catch { }
        }

        private void Label(string text, Vector2 pos, int size, Color col, Font font)
        {
            var go = new GameObject("L", typeof(RectTransform));
            go.transform.SetParent(_root.transform, false);
            var t = go.AddComponent<Text>();
            t.text = text; t.font = font; t.fontSize = size; t.color = col;
            t.alignment = TextAnchor.UpperCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Height follows font size: 22 gives 30. Horizontal overflow keeps long text from
            // wrapping, and the black outline offset (1,-1) adds a drop-shadow edge.
            rt.sizeDelta = new Vector2(360, size + 8);
            rt.anchoredPosition = pos;
            var sh = go.AddComponent<Outline>();
            sh.effectColor = Color.black; sh.effectDistance = new Vector2(1, -1);
        }
    }
}
