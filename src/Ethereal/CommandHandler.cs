/*
 * Adds the Ethereal console commands and a chat hook. A Harmony postfix on Terminal.InitTerminal
 * calls RegisterCommands, which creates four Terminal.ConsoleCommand entries once. addethereal and
 * removeethereal are admin-only; they change EtherealPlugin's player list and then send the change
 * to all peers with the Ethereal_SyncColor routed RPC. listethereals prints the list, and ethereal
 * calls HandleEtherealCommand. ChatCommandMonitor is a persistent MonoBehaviour that, when Enter
 * is pressed, reads the chat input field by reflection and runs HandleEtherealCommand if the text
 * is /ethereal.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ethereal
{
    /// <summary>
    /// The postfix runs after every InitTerminal call; the flag inside RegisterCommands stops the
    /// commands from being created twice.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    public static class Terminal_InitTerminal_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            CommandHandler.RegisterCommands();
        }
    }

    public static class CommandHandler
    {
        /// <summary>
        /// The flag is set only after all four commands are created, so if creation throws, the
        /// next InitTerminal call tries again.
        /// </summary>
        private static bool _commandsRegistered = false;

        public static void RegisterCommands()
        {
            if (_commandsRegistered) return;

            try
            {
                // Admin checks run on the calling machine through IsAdmin; the server checks the
                // sender's admin rights again when the sync RPC arrives.
                new Terminal.ConsoleCommand("addethereal", "[name] - Add a player to Ethereal list",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        if (!IsAdmin())
                        {
                            args.Context?.AddString("You must be an admin to use this command.");
                            return;
                        }

                        // Args[0] is the command word itself, so fewer than two entries means no
                        // name was given.
                        if (args.Length < 2)
                        {
                            args.Context?.AddString("Usage: addethereal <playername>");
                            return;
                        }

                        // All remaining words are joined with single spaces so names with spaces
                        // work: "addethereal Sea Wolf" gives "Sea Wolf".
                        var playerName = string.Join(" ", args.Args.Skip(1));
                        if (EtherealPlugin.AddEtherealPlayer(playerName))
                        {
                            args.Context?.AddString($"Added {playerName} to Ethereal players!");
                            // The broadcast is sent only when the list actually changed; a false
                            // result takes the else branch and sends nothing.
                            BroadcastEtherealChange(playerName, true);
                            
                            // Check if target is local player and show notification
                            Player target = EtherealPlugin.FindPlayerByName(playerName);
                            // The notice appears only when the named player is this machine's own
                            // player, such as a host adding itself.
                            if (target != null && target == Player.m_localPlayer)
                            {
                                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                                    "You have been granted Ethereal status!\nType /ethereal in chat to select your aura.");
                            }
                        }
                        else
                        {
                            args.Context?.AddString($"{playerName} is already an Ethereal player.");
                        }
                    });

                new Terminal.ConsoleCommand("removeethereal", "[name] - Remove a player from Ethereal list",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        if (!IsAdmin())
                        {
                            args.Context?.AddString("You must be an admin to use this command.");
                            return;
                        }

                        if (args.Length < 2)
                        {
                            args.Context?.AddString("Usage: removeethereal <playername>");
                            return;
                        }

                        var playerName = string.Join(" ", args.Args.Skip(1));
                        if (EtherealPlugin.RemoveEtherealPlayer(playerName))
                        {
                            args.Context?.AddString($"Removed {playerName} from Ethereal players.");
                            // Removal is broadcast the same way, but with an empty color name.
                            BroadcastEtherealChange(playerName, false);
                            
                            Player target = EtherealPlugin.FindPlayerByName(playerName);
                            if (target != null && target == Player.m_localPlayer)
                            {
                                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                                    "Your Ethereal status has been revoked.");
                            }
                        }
                        else
                        {
                            args.Context?.AddString($"{playerName} is not an Ethereal player.");
                        }
                    });

                new Terminal.ConsoleCommand("listethereals", "List all Ethereal players",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        // This command has no admin check, so any player can list the entries and
                        // their selected colors.
                        if (EtherealPlugin.EtherealPlayers.Count == 0)
                        {
                            args.Context?.AddString("No Ethereal players registered.");
                            return;
                        }

                        args.Context?.AddString("===== Ethereal Players =====");
                        foreach (var kvp in EtherealPlugin.EtherealPlayers)
                        {
                            var selectedColor = kvp.Value.SelectedColor;
                            args.Context?.AddString($"  {kvp.Key} - Aura: {selectedColor}");
                        }
                        args.Context?.AddString("============================");
                    });

                new Terminal.ConsoleCommand("ethereal", "Open Ethereal aura selection menu",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        // This is the same path the /ethereal chat text takes through
                        // ChatCommandMonitor.
                        HandleEtherealCommand();
                    });

                _commandsRegistered = true;
                EtherealPlugin.Log.LogInfo("Ethereal console commands registered!");
            }
            catch (System.Exception ex)
            {
                // Only the message is logged. Commands created before the exception stay
                // registered.
                EtherealPlugin.Log.LogError($"Failed to register commands: {ex.Message}");
            }
        }

        private static bool IsAdmin()
        {
            // With no ZNet instance the game is treated as single player and the command is
            // allowed.
            if (ZNet.instance == null) return true; // Singleplayer
            if (ZNet.instance.IsServer()) return true; // Server or host
            return ZNet.instance.LocalPlayerIsAdminOrHost();
        }
        
        private static void BroadcastEtherealChange(string playerName, bool added)
        {
            EtherealPlugin.Log.LogInfo($"BroadcastEtherealChange called: {playerName}, added={added}");
            
            if (ZRoutedRpc.instance == null)
            {
                EtherealPlugin.Log.LogWarning("ZRoutedRpc.instance is null, cannot broadcast");
                return;
            }

            if (ZNet.instance == null)
            {
                EtherealPlugin.Log.LogWarning("ZNet.instance is null, cannot broadcast");
                return;
            }
            
            // Broadcast to all clients using routed RPC
            string colorName = added ? "None" : "";
            // Payload rule: an addition sends the player's stored color, or "None" if no data is
            // found; a removal sends an empty string.
            if (added)
            {
                var data = EtherealPlugin.GetEtherealData(playerName);
                if (data != null)
                {
                    colorName = data.SelectedColor;
                }
            }
            
            EtherealPlugin.Log.LogInfo($"Broadcasting ethereal change: {playerName} -> '{colorName}' (added={added})");
            
            // ZRoutedRpc.Everybody sends the call to every peer, passing the name and the color
            // string as its two arguments.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody,
                "Ethereal_SyncColor",
                playerName,
                colorName
            );
            
            // On the server this branch only writes a log line. The local list was already changed
            // by AddEtherealPlayer or RemoveEtherealPlayer before the broadcast.
            if (ZNet.instance.IsServer())
            {
                EtherealPlugin.Log.LogInfo("Server: Also updating local ethereal data");
            }
        }

        public static void HandleEtherealCommand()
        {
            if (Player.m_localPlayer == null)
            {
                EtherealPlugin.Log.LogWarning("No local player for ethereal command");
                return;
            }

            // The lookup uses the display name, so it must match the list key exactly as an admin
            // typed it.
            string myName = Player.m_localPlayer.GetPlayerName();
            
            EtherealPlugin.Log.LogInfo($"Ethereal command called by '{myName}'");
            
            // Debug: Log all ethereal players
            EtherealPlugin.Log.LogInfo($"Current ethereal players: {EtherealPlugin.EtherealPlayers.Count}");
            // This writes every listed name and color to the log on each call.
            foreach (var kvp in EtherealPlugin.EtherealPlayers)
            {
                EtherealPlugin.Log.LogInfo($"  - '{kvp.Key}' (color: {kvp.Value.SelectedColor})");
            }
            
            bool isEthereal = EtherealPlugin.IsEthereal(myName);
            
            EtherealPlugin.Log.LogInfo($"Is '{myName}' ethereal? {isEthereal}");

            if (!isEthereal)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "You don't have Ethereal status.\nThis is a special feature for supporters!");
                return;
            }

            // Show the color menu
            EtherealPlugin.ShowColorMenu = true;
            EtherealPlugin.Log.LogInfo("Opening Ethereal menu");
        }
    }
    
    // Monitor chat input for the /ethereal command
    public class ChatCommandMonitor : MonoBehaviour
    {
        private static ChatCommandMonitor _instance;
        
        public static void Initialize()
        {
            // Initialize runs only once; later calls return while the first instance exists.
            if (_instance != null) return;
            
            GameObject monitorObj = new GameObject("EtherealChatMonitor");
            _instance = monitorObj.AddComponent<ChatCommandMonitor>();
            // DontDestroyOnLoad keeps the monitor alive across scene loads, so the chat hook works
            // after loading a world.
            UnityEngine.Object.DontDestroyOnLoad(monitorObj);
            
            EtherealPlugin.Log.LogInfo("Chat command monitor initialized");
        }
        
        /// <summary>
        /// Runs every frame, but reads the chat field only on frames where Return or keypad Enter
        /// was pressed.
        /// </summary>
        void Update()
        {
            // Check chat input when user pressed enter
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                CheckChatInput();
            }
        }
        
        void CheckChatInput()
        {
            try
            {
                if (Chat.instance == null) return;
                
                // Get the chat input field
                var chatType = typeof(Chat);
                // m_input is read by reflection, looking at both public and non-public instance
                // fields. If the field or its value is missing, the method returns quietly.
                var inputField = chatType.GetField("m_input", 
                    System.Reflection.BindingFlags.NonPublic | 
                    System.Reflection.BindingFlags.Instance | 
                    System.Reflection.BindingFlags.Public);
                
                if (inputField == null) return;
                
                var input = inputField.GetValue(Chat.instance);
                if (input == null) return;
                
                // Get text from input
                var textProperty = input.GetType().GetProperty("text");
                // The text property is also found by reflection, so any input type that has a text
                // property works.
                if (textProperty == null) return;
                
                string text = textProperty.GetValue(input) as string;
                if (string.IsNullOrEmpty(text)) return;
                
                // Check if it's our command
                if (text.Trim().Equals("/ethereal", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Clearing the field first keeps the command text from staying in the chat
                    // input, then the same handler as the console command runs.
                    EtherealPlugin.Log.LogInfo("Detected /ethereal in chat!");
                    
                    // Clear the chat input
                    textProperty.SetValue(input, "");
                    
                    // Trigger the command
                    CommandHandler.HandleEtherealCommand();
                }
            }
            catch
            {
                // Silently fail if anything goes wrong
            }
        }
    }
}
