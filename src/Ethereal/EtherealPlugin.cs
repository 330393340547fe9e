/*
 * Keeps a table of players who may wear an aura colour, saves it as "name|colour" lines in the
 * BepInEx config folder, shows an IMGUI window where the local player picks a colour, and spreads
 * choices over routed RPCs. Boot must run first: it sets Instance, which Log reads, then patches,
 * loads the file and starts chat monitoring. A pick goes through SelectAuraColor, which updates
 * the table, saves it, applies the aura locally and broadcasts Ethereal_SyncColor. RPC_SyncColor
 * checks the change on the server and applies it everywhere. A client pulls the whole table with
 * Ethereal_RequestData, and the server answers with a ";"-joined Ethereal_SendAllData string. Name
 * lookups scan the keys case-insensitively, although the dictionary itself is case-sensitive.
 */
using RenriVan;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Ethereal
{
    /// <summary>
    /// Boot must be called before any static helper that logs, because Log dereferences Instance,
    /// which is assigned only in Boot.
    /// </summary>
    public class EtherealPlugin : MonoBehaviour
    {
        public const string PluginGUID = "com.aurora.ethereal";
        public const string PluginName = "Ethereal";
        public const string PluginVersion = "1.0.0";

        internal ManualLogSource Logger;
        private Harmony _harmony;

        // Ethereal player data
        public static Dictionary<string, EtherealPlayerData> EtherealPlayers = new Dictionary<string, EtherealPlayerData>();
        /// <summary>
        /// Shared with the Harmony patches, which block player input, keep the cursor free and
        /// report a menu as open while this is true; Escape and the Close button reset it.
        /// </summary>
        public static bool ShowColorMenu = false;
        public static EtherealPlugin Instance { get; private set; }
        public static ManualLogSource Log => Instance.Logger;

        /// <summary>
        /// Load and Save both use this file, one "name|colour" entry per line.
        /// </summary>
        private static string DataFilePath => Path.Combine(Paths.ConfigPath, "Ethereal_Players.txt");

        // Menu state
        private Rect _menuRect;
        private Vector2 _scrollPosition;
        private bool _menuInitialized = false;

        // Available aura colors (name -> Unity Color)
        public static readonly Dictionary<string, Color> AuraColors = new Dictionary<string, Color>
        {
            { "None", Color.clear },
            { "Crimson", new Color(0.86f, 0.08f, 0.24f) },
            { "Scarlet", new Color(1.0f, 0.14f, 0f) },
            { "Orange", new Color(1.0f, 0.5f, 0f) },
            { "Gold", new Color(1.0f, 0.84f, 0f) },
            { "Yellow", new Color(1.0f, 1.0f, 0.2f) },
            { "Lime", new Color(0.5f, 1.0f, 0f) },
            { "Emerald", new Color(0.31f, 0.78f, 0.47f) },
            { "Jade", new Color(0f, 0.66f, 0.42f) },
            { "Cyan", new Color(0f, 1.0f, 1.0f) },
            { "Azure", new Color(0f, 0.5f, 1.0f) },
            { "Sapphire", new Color(0.06f, 0.32f, 0.73f) },
            { "Violet", new Color(0.54f, 0.17f, 0.89f) },
            { "Purple", new Color(0.63f, 0.13f, 0.94f) },
            { "Magenta", new Color(1.0f, 0f, 1.0f) },
            { "Rose", new Color(1.0f, 0.08f, 0.58f) },
            { "Pink", new Color(1.0f, 0.41f, 0.71f) },
            { "White", new Color(1.0f, 1.0f, 1.0f) },
            { "Silver", new Color(0.75f, 0.75f, 0.75f) },
            { "Ethereal Blue", new Color(0.40f, 0.80f, 1.0f) },
            { "Ethereal Green", new Color(0.40f, 1.0f, 0.80f) },
            { "Ethereal Purple", new Color(0.80f, 0.40f, 1.0f) },
            { "Rainbow", Color.white }
        };

        /// <summary>
        /// The order matters: Instance and Logger are set before LoadEtherealData, which reports
        /// through Log, and the patches are applied before the data is read.
        /// </summary>
        public void Boot(CoreContext ctx)
        {
            Logger = global::BepInEx.Logging.Logger.CreateLogSource(PluginName);
            Instance = this;

            // The GUID is the Harmony id, so UnpatchSelf in OnDestroy removes only the patches
            // made under this id.
            _harmony = new Harmony(PluginGUID);

            // Patch all Harmony patches
            HarmonyUtil.PatchAllInNamespace(_harmony, PluginName);

            // Load Ethereal data
            LoadEtherealData();

            // Initialize chat command monitoring for client-side
            ChatCommandMonitor.Initialize();

            Logger.LogInfo($"Ethereal v{PluginVersion} loaded!");
        }

        /// <summary>
        /// Writes the whole in-memory table back to disk when the component is destroyed, after its
        /// patches are removed.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            SaveEtherealData();
        }

        private void Update()
        {
            // Close menu with Escape
            if (ShowColorMenu && Input.GetKeyDown(KeyCode.Escape))
            {
                ShowColorMenu = false;
                // Relocks and hides the cursor, undoing what OnGUI forced while the menu was open.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// Draws nothing unless the menu flag is set and a local player exists, because
        /// DrawColorMenu reads the local player's name.
        /// </summary>
        void OnGUI()
        {
            if (!ShowColorMenu) return;
            if (Player.m_localPlayer == null) return;

            // Force cursor visible
            Cursor.lockState = CursorLockMode.None;
            // This is set again on every GUI pass so the cursor stays free while the window is
            // shown.
            Cursor.visible = true;

            if (!_menuInitialized)
            {
                // The window is centred only once; for example, on a 1920x1080 screen it starts at
                // x=760, y=290 and is 400x500. After that the position comes from GUI.Window so
                // that dragging sticks.
                _menuRect = new Rect(Screen.width / 2 - 200, Screen.height / 2 - 250, 400, 500);
                _menuInitialized = true;
            }

            GUI.backgroundColor = new Color(0.1f, 0.1f, 0.15f, 0.95f);
            // 98765 is the fixed window id. Reassigning the returned rect keeps the window where
            // the user dragged it.
            _menuRect = GUI.Window(98765, _menuRect, DrawColorMenu, "Ethereal Aura Selection");
        }

        private void DrawColorMenu(int windowID)
        {
            GUILayout.Space(10);

            // Instructions
            GUIStyle instructionStyle = new GUIStyle(GUI.skin.label);
            instructionStyle.alignment = TextAnchor.MiddleCenter;
            instructionStyle.fontSize = 14;
            instructionStyle.fontStyle = FontStyle.Bold;
            instructionStyle.normal.textColor = new Color(0.8f, 0.9f, 1f);
            GUILayout.Label("Select your aura color:", instructionStyle);

            GUILayout.Space(10);

            // Current selection
            string playerName = Player.m_localPlayer.GetPlayerName();
            string currentColor = "None";
            // A player who is not listed is shown as "None"; the lookup ignores case.
            var data = GetEtherealData(playerName);
            if (data != null)
            {
                currentColor = data.SelectedColor;
            }
            Color currentColorValue = Color.white;
            // A stored name missing from AuraColors falls back to white in the label. "None" maps
            // to Color.clear, which ToHtmlStringRGB turns into "000000", so its label text is
            // black.
            if (AuraColors.TryGetValue(currentColor, out var tempColor))
            {
                currentColorValue = tempColor;
            }

            GUIStyle currentStyle = new GUIStyle(GUI.skin.label);
            currentStyle.richText = true;
            currentStyle.alignment = TextAnchor.MiddleCenter;
            GUILayout.Label($"Current: <color=#{ColorToHex(currentColorValue)}>{currentColor}</color>", currentStyle);

            GUILayout.Space(10);

            // Color grid with scroll
            _scrollPosition = GUILayout.BeginScrollView(_scrollPosition, GUILayout.Height(350));

            // The buttons are laid out two per row in the enumeration order of AuraColors. With
            // its 23 entries this gives 12 rows, and the last row holds a single button.
            int colorsPerRow = 2;
            int currentIndex = 0;

            GUILayout.BeginHorizontal();
            foreach (var colorOption in AuraColors)
            {
                // A row is closed before a button would overflow it, so the horizontal group
                // opened before the loop always has a matching EndHorizontal.
                if (currentIndex >= colorsPerRow)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    currentIndex = 0;
                }

                // "None" would get an invisible Color.clear background, so it is drawn gray
                // instead. "Rainbow" stores white and is drawn white.
                Color buttonColor = colorOption.Key == "None" ? Color.gray : colorOption.Value;
                GUI.backgroundColor = buttonColor;

                string buttonText = colorOption.Key;
                // The match is ordinal and case-sensitive, so a stored colour that differs only in
                // case is not marked with "> <".
                if (colorOption.Key == currentColor)
                {
                    buttonText = $"> {colorOption.Key} <";
                }

                if (GUILayout.Button(buttonText, GUILayout.Width(180), GUILayout.Height(35)))
                {
                    // Runs inside the GUI pass of the click, so the table, the file, the aura and
                    // the broadcast all update immediately.
                    SelectAuraColor(colorOption.Key);
                }

                currentIndex++;
            }
            GUILayout.EndHorizontal();

            GUILayout.EndScrollView();

            GUI.backgroundColor = new Color(0.1f, 0.1f, 0.15f, 0.95f);

            GUILayout.Space(10);

            // Close button
            GUI.backgroundColor = new Color(0.6f, 0.2f, 0.2f);
            if (GUILayout.Button("Close", GUILayout.Height(30)))
            {
                ShowColorMenu = false;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            // Only the top 20-pixel strip, the title bar, drags the window.
            GUI.DragWindow(new Rect(0, 0, 10000, 20));
        }

        /// <summary>
        /// Only players already in the table can pick a colour; anyone else gets a warning and
        /// nothing changes. "None" is stored and broadcast like any other colour.
        /// </summary>
        private void SelectAuraColor(string colorName)
        {
            if (Player.m_localPlayer == null) return;

            string playerName = Player.m_localPlayer.GetPlayerName();

            if (!IsEthereal(playerName))
            {
                Log.LogWarning($"Player '{playerName}' is not in Ethereal list!");
                return;
            }

            // The stored key's casing is used so the existing entry is updated. For example, a
            // table key "PlayerA" and an in-game name "playera" both resolve to "PlayerA", and no
            // second entry is created.
            string matchedKey = GetNormalizedPlayerName(playerName);
            EtherealPlayers[matchedKey].SelectedColor = colorName;
            SaveEtherealData();

            // Apply aura immediately
            AuraManager.ApplyAura(Player.m_localPlayer, colorName);

            // Sync to server
            SyncEtherealData(matchedKey, colorName);

            string message = colorName == "None" ?
                "Your Ethereal aura has been removed." :
                $"Your Ethereal aura is now {colorName}!";

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false);
            }

            Log.LogInfo($"Player '{matchedKey}' selected aura color: {colorName}");
        }

        /// <summary>
        /// Returns RRGGBB with no alpha and no '#', so callers add the '#' themselves.
        /// </summary>
        public static string ColorToHex(Color color)
        {
            return ColorUtility.ToHtmlStringRGB(color);
        }

        /// <summary>
        /// Unknown names give white, the same value that "Rainbow" stores; callers animate Rainbow
        /// themselves.
        /// </summary>
        public static Color GetAuraColor(string colorName)
        {
            if (AuraColors.TryGetValue(colorName, out Color color))
                return color;
            return Color.white;
        }

        #region Data Management
        /// <summary>
        /// The table is cleared first, so a missing file leaves it empty. Lines split on '|', and
        /// only the first two fields are trimmed and used. Blank lines and lines with fewer than
        /// two fields are skipped, and a repeated exact name keeps its last line. On an exception
        /// the table keeps whatever was read before it.
        /// </summary>
        public static void LoadEtherealData()
        {
            try
            {
                EtherealPlayers.Clear();
                if (File.Exists(DataFilePath))
                {
                    string[] lines = File.ReadAllLines(DataFilePath);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        string[] parts = line.Split('|');
                        if (parts.Length < 2) continue;
                        string playerName = parts[0].Trim();
                        string selectedColor = parts[1].Trim();
                        EtherealPlayers[playerName] = new EtherealPlayerData
                        {
                            PlayerName = playerName,
                            SelectedColor = selectedColor
                        };
                    }
                    Log.LogInfo($"Loaded {EtherealPlayers.Count} Ethereal players from file.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to load Ethereal data: {ex.Message}");
            }
        }

        /// <summary>
        /// Overwrites the file with one "PlayerName|SelectedColor" line per entry. Failures are
        /// logged and not rethrown, so callers carry on with an unsaved table.
        /// </summary>
        public static void SaveEtherealData()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (var player in EtherealPlayers)
                {
                    lines.Add($"{player.Value.PlayerName}|{player.Value.SelectedColor}");
                }
                File.WriteAllLines(DataFilePath, lines);
                Log.LogInfo($"Saved {EtherealPlayers.Count} Ethereal players to file.");
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to save Ethereal data: {ex.Message}");
            }
        }

        /// <summary>
        /// The name is trimmed; an empty or null name, or one already listed in any casing, returns
        /// false. A new entry starts at "None" and is saved right away.
        /// </summary>
        public static bool AddEtherealPlayer(string playerName)
        {
            playerName = playerName?.Trim();
            if (string.IsNullOrEmpty(playerName)) return false;
            if (IsEthereal(playerName))
            {
                return false;
            }

            EtherealPlayers[playerName] = new EtherealPlayerData
            {
                PlayerName = playerName,
                SelectedColor = "None"
            };
            SaveEtherealData();
            Log.LogInfo($"Added '{playerName}' to Ethereal players.");
            return true;
        }

        /// <summary>
        /// Removes the entry whose key matches in any casing, saves the file, then strips the aura
        /// from a live player with that name. It returns false when the name is empty or not
        /// listed.
        /// </summary>
        public static bool RemoveEtherealPlayer(string playerName)
        {
            playerName = playerName?.Trim();
            if (string.IsNullOrEmpty(playerName)) return false;
            string matchedKey = null;
            foreach (var key in EtherealPlayers.Keys)
            {
                if (key.Equals(playerName, StringComparison.OrdinalIgnoreCase))
                {
                    matchedKey = key;
                    break;
                }
            }
            if (matchedKey == null)
            {
                return false;
            }

            EtherealPlayers.Remove(matchedKey);
            SaveEtherealData();

            // Find and remove aura
            Player playerObj = FindPlayerByName(playerName);
            if (playerObj != null)
            {
                AuraManager.RemoveAura(playerObj);
            }

            Log.LogInfo($"Removed '{matchedKey}' from Ethereal players.");
            return true;
        }

        /// <summary>
        /// Returns the first loaded player whose name matches regardless of case, or null.
        /// </summary>
        public static Player FindPlayerByName(string name)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p.GetPlayerName().Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// This and the next two lookups scan every key with an ordinal ignore-case compare, so
        /// lookup cost grows with the table size.
        /// </summary>
        public static bool IsEthereal(string playerName)
        {
            foreach (string key in EtherealPlayers.Keys)
            {
                if (key.Equals(playerName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static EtherealPlayerData GetEtherealData(string playerName)
        {
            foreach (var kvp in EtherealPlayers)
            {
                if (kvp.Key.Equals(playerName, StringComparison.OrdinalIgnoreCase)) return kvp.Value;
            }
            return null;
        }

        /// <summary>
        /// Returns the key's stored casing, or the input unchanged when no key matches.
        /// </summary>
        public static string GetNormalizedPlayerName(string playerName)
        {
            foreach (string key in EtherealPlayers.Keys)
            {
                if (key.Equals(playerName, StringComparison.OrdinalIgnoreCase)) return key;
            }
            return playerName;
        }
        #endregion

        #region Network Sync
        /// <summary>
        /// Both singletons must exist; without them the choice stays local and only a warning is
        /// logged.
        /// </summary>
        private void SyncEtherealData(string playerName, string colorName)
        {
            if (ZNet.instance == null)
            {
                Log.LogWarning("SyncEtherealData: ZNet.instance is null");
                return;
            }
            if (ZRoutedRpc.instance == null)
            {
                Log.LogWarning("SyncEtherealData: ZRoutedRpc.instance is null");
                return;
            }

            Log.LogInfo($"SyncEtherealData: Broadcasting {playerName} -> {colorName}");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Ethereal_SyncColor", playerName, colorName);
        }

        /// <summary>
        /// The string names must match those passed to InvokeRoutedRPC; Ethereal_SendAllData is
        /// handled by RPC_ReceiveAllData.
        /// </summary>
        public static void RegisterRPCs()
        {
            if (ZRoutedRpc.instance == null)
            {
                Log.LogWarning("RegisterRPCs: ZRoutedRpc.instance is null!");
                return;
            }

            ZRoutedRpc.instance.Register<string, string>("Ethereal_SyncColor", RPC_SyncColor);
            ZRoutedRpc.instance.Register<string>("Ethereal_RequestData", RPC_RequestData);
            ZRoutedRpc.instance.Register<string>("Ethereal_SendAllData", RPC_ReceiveAllData);

            Log.LogInfo("Ethereal RPCs registered.");
        }

        /// <summary>
        /// Needs networking and a spawned local player; otherwise it only logs a warning.
        /// </summary>
        public static void RequestDataFromServer()
        {
            if (ZRoutedRpc.instance == null)
            {
                Log.LogWarning("RequestDataFromServer: ZRoutedRpc.instance is null");
                return;
            }
            if (ZNet.instance == null)
            {
                Log.LogWarning("RequestDataFromServer: ZNet.instance is null");
                return;
            }
            if (Player.m_localPlayer == null)
            {
                Log.LogWarning("RequestDataFromServer: No local player");
                return;
            }

            string playerName = Player.m_localPlayer.GetPlayerName();
            Log.LogInfo($"Requesting ethereal data from server for {playerName}");

            // Send to the server peer if there is one
            var serverPeer = ZNet.instance.GetServerPeer();
            // With a server peer the request goes only to its uid. Without one it is broadcast,
            // and only a receiver where IsServer is true answers.
            if (serverPeer != null)
            {
                long serverId = serverPeer.m_uid;
                Log.LogInfo($"Sending request to server peer {serverId}");
                ZRoutedRpc.instance.InvokeRoutedRPC(serverId, "Ethereal_RequestData", playerName);
            }
            else
            {
                Log.LogInfo("No server peer found, we might be the server");
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Ethereal_RequestData", playerName);
            }
        }

        /// <summary>
        /// On the server, a sender whose peer is found and is not an admin is rejected unless all
        /// of these hold: the name equals the peer's own player name in any casing, the name is
        /// already listed, and the colour is a non-empty AuraColors key. Senders with no peer entry
        /// and admins are not checked. Only the server saves accepted changes to disk.
        /// </summary>
        static void RPC_SyncColor(long sender, string playerName, string colorName)
        {
            Log.LogInfo($"RPC_SyncColor received: {playerName} -> '{colorName}' from sender {sender}");

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer != null && !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()) &&
                    (!string.Equals(playerName, peer.m_playerName, StringComparison.OrdinalIgnoreCase) ||
                     !IsEthereal(playerName) || string.IsNullOrEmpty(colorName) || !AuraColors.ContainsKey(colorName)))
                {
                    Log.LogWarning($"RPC_SyncColor rejected from sender {sender} for {playerName}");
                    return;
                }
            }

            // An empty colour means remove the player. A checked non-admin on the server cannot
            // reach this branch, because empty colours are rejected above.
            if (string.IsNullOrEmpty(colorName))
            {
                string matchedKey = null;
                foreach (string key in EtherealPlayers.Keys)
                {
                    if (key.Equals(playerName, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedKey = key;
                        break;
                    }
                }
                if (matchedKey != null)
                {
                    EtherealPlayers.Remove(matchedKey);
                    if (ZNet.instance != null && ZNet.instance.IsServer()) SaveEtherealData();
                    Log.LogInfo($"Removed {matchedKey} from Ethereal list via sync");

                    Player player = FindPlayerByName(playerName);
                    if (player != null)
                    {
                        AuraManager.RemoveAura(player);
                    }
                }
            }
            else
            {
                // Check for existing with different case
                string existingKey = null;
                foreach (string key in EtherealPlayers.Keys)
                {
                    if (key.Equals(playerName, StringComparison.OrdinalIgnoreCase))
                    {
                        existingKey = key;
                        break;
                    }
                }
                // An existing key is updated in place so a case variant does not create a second
                // entry.
                if (existingKey != null)
                {
                    EtherealPlayers[existingKey].SelectedColor = colorName;
                }
                else
                {
                    EtherealPlayers[playerName] = new EtherealPlayerData
                    {
                        PlayerName = playerName,
                        SelectedColor = colorName
                    };
                }
                if (ZNet.instance != null && ZNet.instance.IsServer()) SaveEtherealData();

                Log.LogInfo($"Updated ethereal data: {playerName} -> {colorName}, total players: {EtherealPlayers.Count}");

                Player player = FindPlayerByName(playerName);
                if (player != null)
                {
                    AuraManager.ApplyAura(player, colorName);
                }
            }
        }

        /// <summary>
        /// Only the server answers. The requester name is only logged; the full table goes back to
        /// the sender's uid.
        /// </summary>
        static void RPC_RequestData(long sender, string requesterName)
        {
            Log.LogInfo($"RPC_RequestData received from {sender} for {requesterName}");

            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Log.LogInfo("Not server, ignoring request");
                return;
            }

            string serializedData = SerializeAllData();
            Log.LogInfo($"Sending all ethereal data to {sender}: {serializedData}");

            // Send directly back to the requester
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Ethereal_SendAllData", serializedData);
        }

        /// <summary>
        /// The received data is merged into the table without clearing it first, so local entries
        /// missing from the server string survive. Every loaded, listed player then gets ApplyAura,
        /// including those whose colour is "None".
        /// </summary>
        static void RPC_ReceiveAllData(long sender, string data)
        {
            Log.LogInfo($"RPC_ReceiveAllData received: {data}");
            DeserializeAllData(data);
            Log.LogInfo($"After deserialize, ethereal players: {EtherealPlayers.Count}");
            foreach (var kvp in EtherealPlayers)
            {
                Log.LogInfo($"  - {kvp.Key}: {kvp.Value.SelectedColor}");
            }

            // Apply auras to all players after receiving data
            foreach (Player player in Player.GetAllPlayers())
            {
                string playerName = player.GetPlayerName();
                var etherealData = GetEtherealData(playerName);
                if (etherealData != null)
                {
                    AuraManager.ApplyAura(player, etherealData.SelectedColor);
                }
            }
        }

        /// <summary>
        /// Writes "key:colour" pairs joined by ';'; for example, PlayerA with Gold and PlayerB with
        /// None give "PlayerA:Gold;PlayerB:None".
        /// </summary>
        private static string SerializeAllData()
        {
            List<string> parts = new List<string>();
            foreach (var kvp in EtherealPlayers)
            {
                parts.Add($"{kvp.Key}:{kvp.Value.SelectedColor}");
            }
            return string.Join(";", parts);
        }

        /// <summary>
        /// An empty string changes nothing. Entries without a ':' are skipped, fields after the
        /// second are ignored and nothing is trimmed. Keys are written exactly as received, so an
        /// existing key that differs only in case stays as a separate entry.
        /// </summary>
        private static void DeserializeAllData(string data)
        {
            try
            {
                if (string.IsNullOrEmpty(data)) return;

                string[] entries = data.Split(';');
                foreach (string entry in entries)
                {
                    string[] parts = entry.Split(':');
                    if (parts.Length < 2) continue;

                    string playerName = parts[0];
                    string colorName = parts[1];

                    EtherealPlayers[playerName] = new EtherealPlayerData
                    {
                        PlayerName = playerName,
                        SelectedColor = colorName
                    };
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to deserialize Ethereal data: {ex.Message}");
            }
        }
        #endregion
    }

    // Data structure for Ethereal players
    [Serializable]
    public class EtherealPlayerData
    {
        public string PlayerName;
        /// <summary>
        /// "None" is the sentinel for no aura, which every visual path skips or removes.
        /// </summary>
        public string SelectedColor = "None";
    }
}
