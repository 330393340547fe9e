/*
 * Draws the egg hunt panel near the top-right of the screen for the local player, using Unity's
 * immediate-mode GUI. Backspace, pressed outside chat, console and text input, toggles between a
 * title bar and a full panel. The full panel shows the player's held eggs per tier and the first
 * five rows of the EggStats leaderboard. Styles and their 1x1 textures are built lazily inside
 * OnGUI and rebuilt if the textures get destroyed. The panel hides while the large map, the
 * inventory or the build selection is open.
 */
using UnityEngine;

namespace DortaVia
{
    public class EggHUD : MonoBehaviour
    {
        public static EggHUD Instance { get; private set; }

        private GUIStyle _bgStyle, _titleStyle, _labelStyle, _countStyle;
        private GUIStyle _headerStyle, _medalStyle, _hintStyle;
        private Texture2D _bgTex, _borderTex, _accentTex, _headerBgTex;
        private bool _stylesInit = false;
        private bool _expanded = false;

        void Awake() { Instance = this; }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                bool chatFocus = false;
                // Any exception from the chat check counts as no focus, so the toggle still works
                // when Chat cannot be queried.
                try { chatFocus = Chat.instance != null && Chat.instance.HasFocus(); } catch {}
                if (!chatFocus && !Console.IsVisible() && !TextInput.IsVisible())
                {
                    _expanded = !_expanded;
                }
            }
        }

        /// <summary>
        /// Called from OnGUI because GUI.skin can only be read there. The flag makes it a one-time
        /// build until OnGUI clears it.
        /// </summary>
        void InitStyles()
        {
            if (_stylesInit) return;

            _bgTex = MakeTex(new Color(0.05f, 0.04f, 0.02f, 0.88f));
            _borderTex = MakeTex(new Color(0.72f, 0.58f, 0.22f, 0.8f));
            _accentTex = MakeTex(new Color(0.72f, 0.58f, 0.22f, 0.15f));
            _headerBgTex = MakeTex(new Color(0.12f, 0.1f, 0.05f, 0.95f));

            _bgStyle = new GUIStyle(GUI.skin.box) { normal = { background = _bgTex } };

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter, richText = true,
                normal = { textColor = new Color(1f, 0.84f, 0f) }
            };

            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter, richText = true,
                normal = { textColor = new Color(0.9f, 0.75f, 0.35f) }
            };

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13, richText = true,
                normal = { textColor = new Color(0.9f, 0.85f, 0.7f) }
            };

            _countStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleRight, richText = true,
                normal = { textColor = Color.white }
            };

            _medalStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13, richText = true,
                normal = { textColor = new Color(0.9f, 0.85f, 0.7f) }
            };

            _hintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10, fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.55f, 0.5f, 0.38f) }
            };

            _stylesInit = true;
        }

        Texture2D MakeTex(Color color)
        {
            // HideAndDontSave keeps the texture out of the hierarchy and out of scene saving and
            // unloading. The single pixel is stretched to fill any rect it is drawn into.
            var tex = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Draws four strips of the given thickness inside the rect's edges, so the border overlaps
        /// the box instead of enlarging it. The corners are painted twice.
        /// </summary>
        void DrawBorder(Rect rect, int thickness)
        {
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), _borderTex);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), _borderTex);
            GUI.DrawTexture(new Rect(rect.x, rect.y, thickness, rect.height), _borderTex);
            GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), _borderTex);
        }

        void OnGUI()
        {
            if (Player.m_localPlayer == null) return;

            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) return;
            if (InventoryGui.IsVisible()) return;
            if (Hud.IsPieceSelectionVisible()) return;

            // Textures that compare as null in Unity have been destroyed while the styles still
            // point at them. Clearing the flag forces InitStyles to rebuild everything.
            if (_stylesInit && (_bgTex == null || _borderTex == null)) _stylesInit = false;
            InitStyles();

            float w = 190f;
            // The panel is anchored 230 px in from the right edge. At a screen width of 1920 it
            // spans x 1500 to 1690, starting 10 px from the top.
            float x = Screen.width - w - 230f;
            float y = 10f;

            if (!_expanded)
            {
                // Collapsed: just the title bar
                float barHeight = 36f;
                var barRect = new Rect(x, y, w, barHeight);
                GUI.Box(barRect, "", _bgStyle);
                DrawBorder(barRect, 2);
                GUI.DrawTexture(new Rect(x + 2, y + 2, w - 4, 18), _headerBgTex);
                GUI.Label(new Rect(x, y + 2, w, 18), "Egg Hunt of Idunn", _titleStyle);
                GUI.Label(new Rect(x, y + 21, w, 14), "[Backspace] to expand", _hintStyle);

            }
            else
            {
                // Expanded: full panel
                var inventory = Player.m_localPlayer.GetInventory();
                int[] counts = new int[3];
                if (inventory != null)
                {
                    // Matches the token names EggItems gives the eggs, so index i is the tier (0
                    // Painted, 1 Silver, 2 Golden). Stacks spread over several slots are summed.
                    foreach (var item in inventory.GetAllItems())
                    {
                        string n = item.m_shared?.m_name ?? "";
                        for (int i = 0; i < 3; i++)
                            if (n == $"$aurora_egg_{i}") counts[i] += item.m_stack;
                    }
                }

                var leaderboard = EggStats.GetLeaderboard();
                int displayCount = Mathf.Min(leaderboard.Count, 5);
                // The height follows the rows shown: a 24 px header, 20 px per row with at least
                // one row for the empty hint, and 4 px padding. Five rows give 128 and a panel
                // height h of 234. An empty board gives 48 and an h of 154.
                float lbSectionHeight = 24 + (Mathf.Max(displayCount, 1) * 20) + 4;
                // The fixed 70 px holds the three 20 px tier rows plus spacing before the divider.
                float eggSectionHeight = 70f;
                float h = 28f + eggSectionHeight + 4f + lbSectionHeight + 4f;

                var bgRect = new Rect(x, y, w, h);
                GUI.Box(bgRect, "", _bgStyle);
                DrawBorder(bgRect, 2);
                GUI.DrawTexture(new Rect(x + 2, y + 2, w - 4, 22), _headerBgTex);
                GUI.Label(new Rect(x, y + 3, w, 20), "Egg Hunt of Idunn", _titleStyle);
                GUI.DrawTexture(new Rect(x + 8, y + 25, w - 16, 1), _borderTex);

                float cy = y + 28;
                string[] colors = { "#88ff88", "#c0c0ff", "#ffd700" };
                string[] names = { "Painted", "Silver", "Golden" };
                for (int i = 0; i < 3; i++)
                {
                    float rowY = cy + i * 20;
                    GUI.Label(new Rect(x + 12, rowY, 100, 20), $"<color={colors[i]}>{names[i]}</color>", _labelStyle);
                    GUI.Label(new Rect(x + w - 50, rowY, 38, 20), $"<color={colors[i]}>x{counts[i]}</color>", _countStyle);
                }
                cy += eggSectionHeight;

                // The divider sits 6 px above the leaderboard header. It falls in the gap between
                // the last tier row, which ends at 60, and the 70 px section end.
                GUI.DrawTexture(new Rect(x + 8, cy - 6, w - 16, 1), _borderTex);
                GUI.DrawTexture(new Rect(x + 2, cy, w - 4, 20), _headerBgTex);
                GUI.Label(new Rect(x, cy + 1, w, 18), "Top Egg Hunters", _headerStyle);
                cy += 22;

                if (displayCount == 0)
                {
                    GUI.Label(new Rect(x, cy, w, 18), "No eggs found yet", _hintStyle);
                }
                else
                {
                    for (int r = 0; r < displayCount; r++)
                    {
                        // Rows follow the order of the list EggStats returns. The first three get
                        // gold, silver and bronze rank colours and a highlight strip.
                        var stat = leaderboard[r];
                        float rowY = cy + r * 20;
                        int total = EggStats.GetPlayerTotalEggs(stat);
                        string rank = r == 0 ? "<color=#ffd700>#1</color>" :
                                      r == 1 ? "<color=#c0c0c0>#2</color>" :
                                      r == 2 ? "<color=#cd7f32>#3</color>" :
                                      $"<color=#888888>#{r + 1}</color>";

                        if (r < 3) GUI.DrawTexture(new Rect(x + 4, rowY, w - 8, 18), _accentTex);

                        string pName = stat.PlayerName;
                        // Names over 12 characters are cut to 11 plus two dots, so a 15-character
                        // name shows as 13 characters and stays clear of the count column.
                        if (pName != null && pName.Length > 12) pName = pName.Substring(0, 11) + "..";
                        GUI.Label(new Rect(x + 8, rowY, w - 56, 18), $"{rank} {pName}", _medalStyle);
                        GUI.Label(new Rect(x + w - 50, rowY, 38, 18), $"<color=#ffd700>{total}</color>", _countStyle);
                    }
                }
            }
        }
    }
}
