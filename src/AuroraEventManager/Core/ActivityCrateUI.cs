using System.Collections.Generic;
using UnityEngine;

namespace AuroraEventManager.Core
{
    /// <summary>
    /// Client window over the Activity Crate: a HUD button opens it, the crate's contents are
    /// requested from the server (ActivityCrateManager.RequestCrateContents) and listed, and each
    /// row's Take button withdraws the whole stack (ActivityCrateManager.RequestWithdraw).
    /// </summary>
    public class ActivityCrateUI : MonoBehaviour
    {
        private static ActivityCrateUI _instance;
        public static ActivityCrateUI Instance => _instance;

        private const string CrateButtonText = "Activity Crate";
        private const int WindowId = 0x41454D43; // "AEMC"

        private bool _buttonReady;
        private bool _visible;
        private bool _loading;
        private List<CrateItem> _items = new List<CrateItem>();
        private Rect _windowRect = new Rect(Screen.width / 2f - 220f, Screen.height / 2f - 250f, 440f, 500f);
        private Vector2 _scroll;

        public static void Initialize()
        {
            // A dedicated server has no screen, so no window is made there.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            if (_instance != null) return;

            GameObject go = new GameObject("AEM_CrateUI");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ActivityCrateUI>();

            // The HUD may have woken before Game.Start, in which case its patch found no instance.
            if (Hud.instance != null) _instance.SetupCrateButton();
        }

        /// <summary>Shows the crate button on the HUD.</summary>
        public void SetupCrateButton()
        {
            _buttonReady = true;
            Debug.Log("[AuroraEventManager] Activity Crate button ready");
        }

        /// <summary>Called with the crate's contents as the server sent them; opens the window.</summary>
        public void ShowCrateContents(List<CrateItem> contents)
        {
            _items = contents ?? new List<CrateItem>();
            _loading = false;
            _visible = true;
        }

        /// <summary>Asks again for the contents after a withdrawal, while the window is open.</summary>
        public void RefreshCrate()
        {
            if (!_visible) return;
            _loading = true;
            ActivityCrateManager.RequestCrateContents();
        }

        private void Open()
        {
            _visible = true;
            _loading = true;
            _items = new List<CrateItem>();
            ActivityCrateManager.RequestCrateContents();
        }

        private void Close()
        {
            _visible = false;
        }

        private void Update()
        {
            if (_visible && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        private void OnGUI()
        {
            if (!_buttonReady || Hud.instance == null || Player.m_localPlayer == null) return;

            if (GUI.Button(new Rect(Screen.width - 170f, 10f, 160f, 30f), CrateButtonText))
            {
                if (_visible) Close();
                else Open();
            }

            if (_visible)
                _windowRect = GUILayout.Window(WindowId, _windowRect, DrawWindow, "Activity Crate");
        }

        private void DrawWindow(int id)
        {
            // A copy, since a withdrawal on the host refreshes the list while it is drawn.
            var items = new List<CrateItem>(_items);

            if (items.Count == 0)
            {
                GUILayout.Label(_loading ? "Opening your crate..." : "Your Activity Crate is empty.");
            }
            else
            {
                _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(380f));
                foreach (var item in items)
                {
                    string name = DisplayName(item.PrefabName);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label($"{name}  x{item.Amount}", GUILayout.Width(300f));
                    if (GUILayout.Button($"Take {name}"))
                        ActivityCrateManager.RequestWithdraw(item.PrefabName, item.Amount);
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndScrollView();

                if (GUILayout.Button("Take All"))
                {
                    foreach (var item in items)
                        ActivityCrateManager.RequestWithdraw(item.PrefabName, item.Amount);
                }
            }

            if (GUILayout.Button("Close")) Close();
            GUI.DragWindow();
        }

        /// <summary>The item's game name, with "+N" for an enchanted "prefab@N" entry.</summary>
        private static string DisplayName(string raw)
        {
            ActivityCrateManager.SplitPrefab(raw, out string prefab, out int enchant);
            string name = prefab;
            var shared = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared != null && !string.IsNullOrEmpty(shared.m_name))
            {
                try { name = Localization.instance.Localize(shared.m_name); }
                catch { name = prefab; }
            }
            return enchant > 0 ? $"{name} +{enchant}" : name;
        }
    }
}
