/*
 * Boots the ghost-player feature and listens to chat on the server. Boot publishes the static
 * Instance and Log, binds the settings that other ghost code reads through the static ConfigEntry
 * fields, applies the Harmony patches and adds the GhostController component. OnDestroy removes
 * those patches again. The chat postfix runs after each chat RPC and, on the server only, passes a
 * real player's non-ping line to GhostController.OnPlayerChat. It drops lines whose speaker
 * matches a ghost name and logs any exception as a warning.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RenriVan;
using UnityEngine;

namespace AuroraGhostPlayer;

/// <summary>
/// Aurora Ghost Player: server-side ghost players that sit in the player list, greet players
/// and chat back, through the generative-language API when a key is set and canned lines
/// otherwise.
/// </summary>
public class Plugin : MonoBehaviour
{
    public const string PluginGUID = "dratania.AuroraGhostPlayer";
    public const string PluginName = "AuroraGhostPlayer";

    public static Plugin Instance { get; private set; }
    public static ManualLogSource Log { get; private set; }

    public static ConfigEntry<string> PermanentName;
    public static ConfigEntry<float> QuietChatMinutes;
    public static ConfigEntry<float> QuietChatRandomMinutes;
    public static ConfigEntry<string> SystemPromptFile;
    public static ConfigEntry<string> ApiEndpoint;
    public static ConfigEntry<string> ApiKey;
    public static ConfigEntry<string> ApiModel;

    internal ConfigFile Config;
    private Harmony _harmony;

    public void Boot(CoreContext ctx)
    {
        // Instance and Log are set first so that the controller and the chat patch can reach them.
        Instance = this;
        Log = BepInEx.Logging.Logger.CreateLogSource(PluginName);
        // Passing true writes the config file as soon as it is created.
        Config = new ConfigFile(AuroraPaths.ConfigFile(PluginGUID + ".cfg"), true);

        PermanentName = Config.Bind("General", "PermanentName", "Aurora",
            "Name of the ghost that is always present. Keep it equal to AuroraProjectButter's [General] PermanentAI.");
        QuietChatMinutes = Config.Bind("Chat", "QuietChatMinutes", 5f,
            "Minutes of quiet chat before a ghost speaks up on its own.");
        QuietChatRandomMinutes = Config.Bind("Chat", "QuietChatRandomMinutes", 3f,
            "Up to this many random minutes are added to the quiet time.");
        SystemPromptFile = Config.Bind("AI", "SystemPromptFile", "ghost_prompt.txt",
            "System prompt file in BepInEx/config/AuroraGhostPlayer/ (a default is written on first start).");
        ApiEndpoint = Config.Bind("AI", "Endpoint", "https://generativelanguage.googleapis.com/v1beta",
            "Base URL of the generative-language API.");
        ApiKey = Config.Bind("AI", "ApiKey", "",
            "API key of the generative-language API. Empty: no AI, the ghosts use their canned lines.");
        ApiModel = Config.Bind("AI", "Model", "gemini-2.0-flash",
            "Model that writes the ghosts' chat lines.");

        _harmony = new Harmony(PluginGUID);
        // Only types in the AuroraGhostPlayer namespace are patched, and that namespace holds the
        // chat listener below.
        HarmonyUtil.PatchAllInNamespace(_harmony, PluginName);

        // The controller gates itself on ZNet.IsServer, so it is harmless on clients.
        gameObject.AddComponent<GhostController>();

        Log.LogInfo($"{PluginName} loaded. AI: {(GeminiAPI.IsApiAvailable ? ApiModel.Value : "off (no API key)")}");
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchSelf();
    }
}

/// <summary>
/// Server side: hands every real player's chat line to the ghost controller. The ghosts' own
/// lines also arrive here (they are sent to everybody, the server included) and are skipped.
/// </summary>
[HarmonyPatch(typeof(Chat), "RPC_ChatMessage")]
public static class Chat_RPC_ChatMessage_GhostListener
{
    [HarmonyPostfix]
    public static void Postfix(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        try
        {
            // Clients get the same RPC, but only the server passes lines on because the ghosts
            // live there.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (GhostController.Instance == null) return;
            // Map pings arrive through the same RPC and are dropped.
            if ((Talker.Type)type == Talker.Type.Ping) return;
            string playerName = userInfo?.Name;
            if (string.IsNullOrEmpty(playerName) || string.IsNullOrEmpty(text)) return;
            // Without this check, a ghost's own line, which the server also receives, would be
            // answered as if a player had said it.
            if (IsGhostName(playerName)) return;

            GhostController.Instance.OnPlayerChat(playerName, text, (Talker.Type)type);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"[GhostListener] chat hook error: {e.Message}");
        }
    }

    private static bool IsGhostName(string name)
    {
        // The name is checked against both presences, the configured permanent name (or "Aurora"
        // when unbound) and the current rotating name. A null presence therefore does not stop a
        // ghost line from being caught.
        return Same(name, GhostController.PermanentPresence?.Name)
            || Same(name, GhostController.RotatingPresence?.Name)
            || Same(name, Plugin.PermanentName?.Value ?? "Aurora")
            || Same(name, GhostNames.GetCurrentName());
    }

    /// <summary>
    /// The comparison ignores case, and a null or empty candidate never matches, so an absent ghost
    /// filters out no player.
    /// </summary>
    private static bool Same(string a, string b) =>
        !string.IsNullOrEmpty(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
