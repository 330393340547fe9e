using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace AuroraGhostPlayer;

/// <summary>
/// Runs only on the server: every Update returns early until ZNet exists and reports IsServer, so
/// clients never chat, rotate names or broadcast.
/// </summary>
public class GhostController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and never cleared, so it points at the most recently woken controller.
    /// </summary>
    public static GhostController Instance { get; private set; }

    /// <summary>
    /// Actions queued here run on the next server Update, in enqueue order, on Unity's main thread.
    /// </summary>
    private readonly Queue<Action> _pendingActions = new Queue<Action>();
    /// <summary>
    /// Real-time of the last reply sent to each player name. Entries are never removed, so the
    /// per-player cooldown survives the player leaving and rejoining.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, float> _lastReplyToPlayer = new System.Collections.Generic.Dictionary<string, float>();
    // Time of the most recent ghost reply to player chat. No new reply is sent until
    // MinChatReplyIntervalSeconds of real-time have elapsed since the last one.
    private float _lastChatReplyTime = -9999f;
    // Tracks players the ghost is currently waiting for a reply from. A player stays here from
    // the moment the ghost greets them until any chat message from them arrives (which
    // consumes the entry). The same player can't accumulate more than one pending greeting.
    private readonly System.Collections.Generic.Dictionary<string, float> _awaitingResponse = new System.Collections.Generic.Dictionary<string, float>();
    /// <summary>
    /// Server-wide gap between replies. A reply at realtime 100 blocks every other reply until 125.
    /// </summary>
    private const float MinChatReplyIntervalSeconds = 25f;
    /// <summary>
    /// Per-player gap between replies, and also the upper bound of the 30–90 second greeting
    /// window. A reply to a player at 100 blocks that player until 190.
    /// </summary>
    private const float PerPlayerCooldownSeconds = 90f;

    /// <summary>
    /// Game time (Time.time), not real-time like the idle schedule.
    /// </summary>
    private float _lastChatTime;
    /// <summary>
    /// Real-time (Time.realtimeSinceStartup) at which the next idle chat or greeting may fire.
    /// </summary>
    private float _nextIdleChatTime;
    /// <summary>
    /// Starts at 0, so the first heartbeat logs on the first server tick.
    /// </summary>
    private float _nextIdleHeartbeat;
    // Set when the first player joins an empty server and the idle chat is pulled forward.
    // While set, player chat doesn't push the idle chat back.
    private bool _pendingGreeting;
    /// <summary>
    /// Game time of the next forced player-list broadcast. Starts at 0, so the first server tick
    /// sends one.
    /// </summary>
    private float _nextPlayerListSend;
    private bool _initialized;
    private bool _promptLoaded;
    /// <summary>
    /// Real player count seen on the previous tick. Update compares it with the current count to
    /// catch the empty-to-occupied and occupied-to-empty transitions once each.
    /// </summary>
    private int _realPlayerCount;
    /// <summary>
    /// Shared by every instance. It stays null while the lookup fails, so the lookup is retried
    /// each broadcast.
    /// </summary>
    private static System.Reflection.MethodInfo _sendPlayerListMethod;

    // ─── Split presence ───
    // Permanent is always present under the same name. Rotating uses the GhostNames
    // rotation system and is renamed whenever the server goes empty.
    public static GhostPresence PermanentPresence;
    /// <summary>
    /// Both presences are created on the first server tick, so they are null before that. Callers
    /// use ?. or null checks.
    /// </summary>
    public static GhostPresence RotatingPresence;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        // Clients and the time before networking is up skip all ghost behaviour.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

        // One-time setup on the first server tick, not in Awake, because ZNet may not exist yet
        // when Awake runs.
        if (!_initialized)
        {
            _initialized = true;
            _lastChatTime = Time.time;
            // The first idle chat comes QuietChatMinutes after startup, with no random part. The
            // default of 5 gives 300 seconds.
            _nextIdleChatTime = Time.realtimeSinceStartup + (Plugin.QuietChatMinutes?.Value ?? 5f) * 60f;
            // Picks a random pool name. The presences below take their names from GetCurrentName,
            // which keeps a picked name until the time slot changes.
            GhostNames.PickNewName();
            // The prompt is loaded before any chat can reach GeminiAPI.
            LoadSystemPrompt();
            Plugin.Log.LogInfo($"[GhostController] Init complete. realtime={Time.realtimeSinceStartup:F1}, _nextIdleChatTime={_nextIdleChatTime:F1} (will fire in {_nextIdleChatTime - Time.realtimeSinceStartup:F0}s)");

            // Spawn the two presences — first one stays at PermanentName forever,
            // second one starts as whatever name GhostNames currently returns.
            string permanentName = Plugin.PermanentName?.Value ?? "Aurora";
            // The name of the permanent presence is read from config once here and never renamed.
            PermanentPresence = new GhostPresence(permanentName);
            RotatingPresence = new GhostPresence(GhostNames.GetCurrentName());
            Plugin.Log.LogInfo($"[GhostPresence] Initialized at {PermanentPresence.Position} and {RotatingPresence.Position}");
        }

        // Tick both presences so they follow their respective players.
        PermanentPresence?.Tick();
        // Ticks before the queued actions and chat scheduling below, so positions are current for
        // any chat bubble sent this frame. A new time slot's name is taken on first.
        RotatingPresence?.Rename(GhostNames.GetCurrentName());
        RotatingPresence?.Tick();

        while (_pendingActions.Count > 0) _pendingActions.Dequeue()?.Invoke();

        // Read every frame, so config changes take effect on the next schedule.
        float quietMin = Plugin.QuietChatMinutes?.Value ?? 5f;
        float quietRandom = Plugin.QuietChatRandomMinutes?.Value ?? 3f;

        // An exception in idle chat is logged and swallowed, so the player-list broadcast and
        // empty-server detection below still run this frame.
        try
        {
            // Heartbeat: log every ~30s real-time that the cycle is still ticking.
            float hb_now = Time.realtimeSinceStartup;
            // Logs at most once every 30 real seconds, so the log shows the loop is alive without
            // a line per frame.
            if (hb_now >= _nextIdleHeartbeat)
            {
                _nextIdleHeartbeat = hb_now + 30f;
                Plugin.Log.LogInfo($"[IdleChat] Heartbeat. realtime={hb_now:F1}, nextIdle={_nextIdleChatTime:F1} (fires in {_nextIdleChatTime - hb_now:F0}s), realPlayers={GetRealPlayerCount()}");
            }

            // Idle chat fires whenever the timer is up AND there's a real player online.
            if (hb_now >= _nextIdleChatTime && GetRealPlayerCount() > 0)
            {
                // The next slot is set before firing, so an exception in TriggerIdleChat can't
                // make it fire every frame. With defaults of 5 and 3 the gap is 300–480 seconds.
                _nextIdleChatTime = hb_now + (quietMin + UnityEngine.Random.Range(0f, quietRandom)) * 60f;
                // Counted again only for the log line.
                int realPlayerCount = GetRealPlayerCount();
                Plugin.Log.LogInfo($"[IdleChat] Firing {(_pendingGreeting ? "greeting" : "idle")} chat. realtime={hb_now:F1}, next in ~{(_nextIdleChatTime - hb_now) / 60f:F1}min, Real players: {realPlayerCount}, API available: {GeminiAPI.IsApiAvailable}");
                // Clears the greeting flag whether or not TriggerIdleChat finds a target, so user
                // chat can again push the timer back.
                _pendingGreeting = false;
                TriggerIdleChat();
            }
        }
        catch (Exception ex)
        {
            // The exception is logged. The schedule already moved forward, so the next attempt
            // waits for the new slot.
            Plugin.Log.LogError($"[IdleChat] Exception in idle chat check: {ex.Message}\n{ex.StackTrace}");
        }

        // Re-broadcast the player list every 5s so clients have fresh data.
        if (Time.time >= _nextPlayerListSend)
        {
            // Uses game time, so a paused or slowed game broadcasts less often.
            _nextPlayerListSend = Time.time + 5f;
            ForceSendPlayerList();
        }

        // Detect server going empty → rotate ghost name so next arrivals get fresh appearance
        int cur = GetRealPlayerCount();
        // Fires once, on the tick the server goes from occupied to empty.
        if (cur == 0 && _realPlayerCount > 0)
        {
            // Changes only _currentName, which GetCurrentName then returns until the next slot.
            GhostNames.PickNewName();
            // Re-apply the rotating presence with its new name.
            if (RotatingPresence != null) RotatingPresence.Rename(GhostNames.GetCurrentName());
            // Nobody is online to answer, so every pending greeting is dropped and returning
            // players can be greeted again.
            _awaitingResponse.Clear();
            Plugin.Log.LogInfo("Server empty, ghost name rotated.");
        }
        // 1st player joins on an empty server: pull the next idle chat forward to a
        // 30–PerPlayerCooldown second window so the new arrival hears something soon.
        else if (cur > 0 && _realPlayerCount == 0)
        {
            // Example: a join at realtime 1000 gives a target between 1030 and 1090.
            float target = Time.realtimeSinceStartup + UnityEngine.Random.Range(30f, PerPlayerCooldownSeconds);
            // Only pulls the schedule earlier. An idle chat already due sooner is kept.
            if (target < _nextIdleChatTime)
            {
                _nextIdleChatTime = target;
                _pendingGreeting = true;
                Plugin.Log.LogInfo($"[IdleChat] First player joined — pulling idle chat forward to realtime={_nextIdleChatTime:F1} (in ~{_nextIdleChatTime - Time.realtimeSinceStartup:F0}s). Greeting pending; user chats won't push it back.");
            }
        }
        // Stored last, so each transition above is handled on exactly one tick.
        _realPlayerCount = cur;
    }

    /// <summary>
    /// Runs once per controller. If the file doesn't exist, a default is written there, so later
    /// edits to the file are read on the next start.
    /// </summary>
    private void LoadSystemPrompt()
    {
        // The flag is set before the file I/O, so a failed read or write isn't retried.
        if (_promptLoaded) return;
        _promptLoaded = true;

        string configDir = Path.Combine(Paths.ConfigPath, "AuroraGhostPlayer");
        // Directory.CreateDirectory also creates any missing parent folders.
        if (!Directory.Exists(configDir)) Directory.CreateDirectory(configDir);

        string fileName = Plugin.SystemPromptFile?.Value ?? "ghost_prompt.txt";
        string promptPath = Path.Combine(configDir, fileName);

        if (File.Exists(promptPath))
        {
            string prompt = File.ReadAllText(promptPath);
            GeminiAPI.SetSystemPrompt(prompt);
            Plugin.Log.LogInfo($"Loaded system prompt from {promptPath} ({prompt.Length} chars)");
        }
        else
        {
            // Create default prompt file for user to customize
            string defaultPrompt = GetDefaultPrompt();
            // The default is written to disk before use, so it can be edited for the next start.
            File.WriteAllText(promptPath, defaultPrompt);
            GeminiAPI.SetSystemPrompt(defaultPrompt);
            Plugin.Log.LogInfo($"Created default system prompt at {promptPath}");
        }
    }

    /// <summary>
    /// Called for each player chat line. It records the message in GeminiAPI's history and may send
    /// one reply, subject to RespondToChat's rate limits.
    /// </summary>
    public void OnPlayerChat(string playerName, string message, Talker.Type chatType = Talker.Type.Normal)
    {
        // Game time. Idle scheduling itself runs on real-time.
        _lastChatTime = Time.time;

        // Any chat from a player clears their pending greeting.
        if (!string.IsNullOrEmpty(playerName))
            _awaitingResponse.Remove(playerName);

        // While a first-join greeting is pending, chat doesn't push it back. Otherwise chat
        // restarts the quiet countdown.
        if (!_pendingGreeting) ResetIdleTimer();
        // Every message is recorded, whether or not the ghost replies to it.
        GeminiAPI.AddUserMessage(playerName, message);

        // Direct mentions always get a reply; shouts and questions only sometimes.
        string ghostName = GhostNames.GetCurrentName();
        string permName = Plugin.PermanentName?.Value ?? "Aurora";
        // Either ghost name counts as a mention. The whole-word check stops names like "Bjornsson"
        // from matching "Bjorn".
        bool directMention = ContainsWord(message, ghostName)
                          || ContainsWord(message, permName)
                          || message.IndexOf("@" + ghostName, StringComparison.OrdinalIgnoreCase) >= 0
                          || message.IndexOf("@" + permName, StringComparison.OrdinalIgnoreCase) >= 0;
        // Lower-cased once for the StartsWith checks. The "?" check uses the raw message.
        string lower = message.ToLowerInvariant();
        bool looksLikeQuestion = message.Contains("?")
                              || lower.StartsWith("how ")
                              || lower.StartsWith("what ")
                              || lower.StartsWith("where ")
                              || lower.StartsWith("anyone ")
                              || lower.StartsWith("help");
        bool isShout = chatType == Talker.Type.Shout;
        // Checked in priority order: mention always, then shout 35%, then question 8%. Each branch
        // still goes through RespondToChat's cooldowns.
        if (directMention)
        {
            // The reply is always sent under the rotating name, even when only the permanent name
            // was mentioned.
            RespondToChat(playerName, message, ghostName);
        }
        else if (isShout && UnityEngine.Random.value < 0.35f)
        {
            RespondToChat(playerName, message, ghostName);
        }
        else if (looksLikeQuestion && UnityEngine.Random.value < 0.08f)
        {
            RespondToChat(playerName, message, ghostName);
        }
    }

    /// <summary>
    /// Case-insensitive whole-word containment check — returns true only if `word` occurs as a
    /// standalone token in `haystack`, not as a substring of a larger word. Any character that
    /// is not a letter or digit counts as a word break.
    /// </summary>
    private static bool ContainsWord(string haystack, string word)
    {
        // Null or empty inputs never match, so an empty configured name can't match every message.
        if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(word)) return false;
        // Example: in "Bjornsson hi Bjorn" the first match at 0 fails on the right side. The
        // search resumes at 1 and accepts the match at 13.
        int searchStart = 0;
        while (searchStart < haystack.Length)
        {
            int idx = haystack.IndexOf(word, searchStart, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            bool leftOk = idx == 0 || !char.IsLetterOrDigit(haystack[idx - 1]);
            int wordEnd = idx + word.Length;
            bool rightOk = wordEnd >= haystack.Length || !char.IsLetterOrDigit(haystack[wordEnd]);
            if (leftOk && rightOk) return true;
            // Moves on by one character, not by the word length, so overlapping matches are still
            // tried.
            searchStart = idx + 1;
        }
        return false;
    }

    /// <summary>
    /// Sends at most one reply. It applies the server-wide cooldown first, then the per-player one,
    /// then tries the AI service with canned text as a fallback.
    /// </summary>
    private void RespondToChat(string playerName, string message, string asName)
    {
        float now = Time.realtimeSinceStartup;

        // Server-wide cap: at most one reply every MinChatReplyIntervalSeconds,
        // plus a per-player cool-down.
        if (now - _lastChatReplyTime < MinChatReplyIntervalSeconds)
        {
            return;
        }
        // A player with no entry passes the per-player check.
        if (_lastReplyToPlayer.TryGetValue(playerName, out float lastPlayerReply) &&
            now - lastPlayerReply < PerPlayerCooldownSeconds)
        {
            return;
        }

        // Reserve the slot BEFORE the async call so another reply can't slip through meanwhile.
        _lastChatReplyTime = now;
        // The slot stays used even if the AI call later fails and the canned reply goes out
        // instead.
        _lastReplyToPlayer[playerName] = now;

        // Uses the AI service only when it is both up and under its own send limit. Either failure
        // goes straight to canned text.
        if (GeminiAPI.IsApiAvailable && GeminiAPI.CanSendNow())
        {
            StartCoroutine(GeminiAPI.SendMessage(message, (response) =>
            {
                // An empty AI response falls back to canned text, so a reserved slot still
                // produces a message.
                if (string.IsNullOrEmpty(response))
                {
                    SendFallbackResponse(playerName, message, asName);
                    return;
                }
                // Adds a 1–3 second delay after the response arrives, so the reply doesn't appear
                // instantly.
                float delay = UnityEngine.Random.Range(1f, 3f);
                StartCoroutine(DelayedChat(delay, asName, response));
            }));
            return;
        }
        // Reached when the service is down or throttled. The cooldown slot was already taken
        // above.
        SendFallbackResponse(playerName, message, asName);
    }

    /// <summary>
    /// Answers questions and other chat from separate canned tables. Its question test adds "who "
    /// and drops "help" compared with OnPlayerChat.
    /// </summary>
    private void SendFallbackResponse(string playerName, string message, string asName)
    {
        string response;
        string lower = message.ToLowerInvariant();
        bool isQuestion = message.Contains("?") || lower.StartsWith("how ") || lower.StartsWith("what ") ||
                          lower.StartsWith("where ") || lower.StartsWith("anyone ") || lower.StartsWith("who ");

        if (isQuestion)
        {
            // Random.Range with int bounds excludes the upper bound, so the index always stays
            // inside the array.
            response = _questionResponses[UnityEngine.Random.Range(0, _questionResponses.Length)];
        }
        else
        {
            response = _chatResponses[UnityEngine.Random.Range(0, _chatResponses.Length)];
        }

        // Uses a longer 2–6 second delay than an AI reply, since no network wait comes first.
        float replyDelay = UnityEngine.Random.Range(2f, 6f);
        StartCoroutine(DelayedChat(replyDelay, asName, response));
    }

    /// <summary>
    /// Sends one greeting to a random real player who isn't already awaiting a reply. It does
    /// nothing if nobody is eligible.
    /// </summary>
    private void TriggerIdleChat()
    {
        int activePlayers = GetRealPlayerCount();
        if (activePlayers == 0)
        {
            Plugin.Log.LogInfo("[IdleChat] No real players online — skipping");
            return;
        }

        string ghostName = GhostNames.GetCurrentName();
        string targetPlayer = GetEligibleGreetTarget();
        Plugin.Log.LogInfo($"[Greeting] Triggering: ghost='{ghostName}', target='{targetPlayer ?? "(none)"}', realPlayers={activePlayers}, awaiting={_awaitingResponse.Count}");

        // Hard gate: a player only gets one outstanding greeting at a time, until their next
        // chat clears their entry.
        if (targetPlayer == null)
        {
            Plugin.Log.LogInfo("[Greeting] Every present player is already awaiting a reply — staying quiet.");
            return;
        }

        // The player is marked as awaiting before the async call, so a second idle cycle can't
        // pick them again while the first greeting is in flight.
        _awaitingResponse[targetPlayer] = Time.realtimeSinceStartup;

        if (GeminiAPI.IsApiAvailable && GeminiAPI.CanSendNow())
        {
            // Mix greetings that use the player's name with generic openers.
            string[] greetPrompts = {
                $"{targetPlayer} just logged in. say a short friendly greeting (3-6 words). sometimes use their name, sometimes just say 'hey', 'yo', 'sup', or 'hi mate'. natural chill teammate vibe.",
                $"greet {targetPlayer}. keep it short. either include their name ('hey {targetPlayer}') OR keep it generic ('yo', 'sup mate'). pick one, vary between greetings.",
                $"new player {targetPlayer} joined. say a brief hi. don't always use their name — sometimes just 'hey whats up' or 'sup' is better. 2-6 words."
            };
            // The prompt is chosen at random from the three above.
            string greetPrompt = greetPrompts[UnityEngine.Random.Range(0, greetPrompts.Length)];

            StartCoroutine(GeminiAPI.GenerateIdleMessage(greetPrompt, (response) =>
            {
                if (string.IsNullOrEmpty(response))
                {
                    // Both a null and an empty AI result fall back to the canned templates.
                    SendFallbackGreeting(ghostName, targetPlayer);
                    return;
                }
                float delay = UnityEngine.Random.Range(0.5f, 2f);
                StartCoroutine(DelayedChat(delay, ghostName, response));
            }));
            return;
        }

        // Fallback: hardcoded greet
        SendFallbackGreeting(ghostName, targetPlayer);
    }

    private void SendFallbackGreeting(string ghostName, string targetPlayer)
    {
        // Templates without {0} ignore the name, so some canned greets are generic.
        string template = _fallbackGreetTemplates[UnityEngine.Random.Range(0, _fallbackGreetTemplates.Length)];
        // "mate" replaces a null target. TriggerIdleChat never passes null.
        string response = string.Format(template, targetPlayer ?? "mate");
        float delay = UnityEngine.Random.Range(1f, 3f);
        StartCoroutine(DelayedChat(delay, ghostName, response));
    }

    private static bool MentionsPlayer(string text, string playerName)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(playerName)) return false;
        return text.IndexOf(playerName, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Short player-facing friendly greets that don't reveal the bot logic.
    // `{0}` is the player name substitution.
    private static readonly string[] _fallbackGreetTemplates = {
        "hey {0}",
        "yo {0}",
        "sup {0}",
        "hi {0}",
        "welcome back {0}",
        "{0} yo",
        "hey {0} whats up",
        "sup {0} you good?",
        "yo {0} hows it goin",
        "oh hey {0}",
        "wb {0}",
        "hi mate",
        "hey mate",
        "yo",
        "sup",
        "hey",
        "hi",
        "oh hey",
        "welcome",
        "yo whats up",
        "sup all",
        "hey whats up",
        "yo mate",
        "hows it goin",
        "sup guys",
        "morning",
        "evening",
        "lo",
        "o7",
    };

    /// <summary>
    /// Waits in scaled game time. WaitForSeconds takes longer while timeScale is below 1 and never
    /// finishes while it is 0.
    /// </summary>
    private IEnumerator DelayedChat(float delay, string senderName, string message)
    {
        yield return new WaitForSeconds(delay);
        SendChatMessage(senderName, message);
    }

    /// <summary>
    /// Broadcasts one chat line as senderName to every client. It does nothing without a routed RPC
    /// instance or with an empty message.
    /// </summary>
    public static void SendChatMessage(string senderName, string message)
    {
        // Everybody-targeted ChatMessage RPCs broadcast to every connected client.
        if (ZRoutedRpc.instance == null) return;

        if (string.IsNullOrEmpty(message)) return;

        // Truncate overly long messages
        if (message.Length > 200)
            message = message.Substring(0, 197) + "...";

        Plugin.Log.LogInfo($"[Ghost Chat] {senderName}: {message}");

        // Pick the presence that owns this sender name so the bubble renders at its position.
        UnityEngine.Vector3 ghostPos = UnityEngine.Vector3.zero;
        // Name matching ignores case. The permanent presence is checked first, so it wins if both
        // presences share a name.
        if (PermanentPresence != null && PermanentPresence.IsOnline &&
            string.Equals(PermanentPresence.Name, senderName, StringComparison.OrdinalIgnoreCase))
            ghostPos = PermanentPresence.Position;
        else if (RotatingPresence != null && RotatingPresence.IsOnline &&
            string.Equals(RotatingPresence.Name, senderName, StringComparison.OrdinalIgnoreCase))
            ghostPos = RotatingPresence.Position;

        var user = new UserInfo { Name = senderName };
        ZRoutedRpc.instance.InvokeRoutedRPC(
            ZRoutedRpc.Everybody,
            "ChatMessage",
            ghostPos,
            2,
            user,
            message
        );
    }

    // Response tables — fallback when Gemini is unavailable.
    // Stay short and player-facing; no bot leakage.
    private static readonly string[] _idleMessages = {
        "anyone on?",
        "sup",
        "pretty quiet today",
        "yo",
        "anyone wanna do something",
        "been farming all day ngl",
        "just vibing",
        "where is everyone lol",
        "bro my base is looking so good rn",
        "i hate greylings sm",
        "anyone got extra iron?",
        "swamp is the worst biome fr",
        "just died to a troll lmao",
        "brb eating",
        "anyone at the trader?",
        "need help with anything?",
        "just found a sick spot for a base",
        "these deathsquitos man...",
        "rain again ugh",
        "nice base who built that",
        "gg",
        "just got my first silver",
        "meadows best biome dont @ me",
        "anyone explored the mountains yet?",
        "where do you find obsidian again",
        "this server is pretty chill ngl",
        "man i love building in this game",
        "whats everyone working on?",
        "rip my boat",
        "found a crypt finally",
    };

    private static readonly string[] _chatResponses = {
        "nice",
        "lol",
        "ye",
        "true",
        "fr",
        "gg",
        "rip",
        "damn",
        "oof",
        "wait really?",
        "no way",
        "thats sick",
        "bruh",
        "lmao",
        "idk tbh",
        "same",
        "i think so",
        "check discord",
        "yea",
        "oh nice",
        "sounds good",
        "lets go",
        "for real",
        "haha",
        "good luck",
        "have fun",
        "facts",
        "right?",
        "exactly",
        "oh ok",
        "makes sense",
        "gotcha",
        "oh dang",
        "ngl thats cool",
    };

    private static readonly string[] _greetTemplates = {
        "hey {0}",
        "yo {0}",
        "sup {0}",
        "hey {0} whats up",
        "oh hey {0}",
        "{0}!",
        "wb {0}",
        "yo {0} hows it going",
        "hey {0} need any help?",
        "sup {0} whatcha doing",
    };

    private static readonly string[] _questionResponses = {
        "hmm idk tbh",
        "i think so",
        "nah",
        "ye probably",
        "check discord",
        "idk man",
        "not sure",
        "maybe?",
        "i forgot lol",
        "good question",
        "ask in discord",
        "i think you need like 10 or something",
        "no clue lol",
    };

    /// <summary>
    /// Pushes the next idle chat to a fresh 5–8 minute window with the default settings.
    /// </summary>
    private void ResetIdleTimer()
    {
        float quietMin = Plugin.QuietChatMinutes?.Value ?? 5f;
        float quietRandom = Plugin.QuietChatRandomMinutes?.Value ?? 3f;
        _nextIdleChatTime = Time.realtimeSinceStartup + (quietMin + UnityEngine.Random.Range(0f, quietRandom)) * 60f;
    }

    /// <summary>
    /// Schedules the next idle chat at a random point 30s–PerPlayerCooldown s from now.
    /// </summary>
    private void InitFirstIdleTimer()
    {
        _nextIdleChatTime = Time.realtimeSinceStartup + UnityEngine.Random.Range(30f, PerPlayerCooldownSeconds);
    }

    /// <summary>
    /// Pick a random online player who isn't the ghost itself or the permanent greeter.
    /// Returns null if nobody's around.
    /// </summary>
    private string GetRandomRealPlayerName()
    {
        // Returns null when ZNet isn't up or the list is empty, as well as when every name is
        // excluded.
        if (ZNet.instance == null) return null;

        var players = ZNet.instance.GetPlayerList();
        if (players == null || players.Count == 0) return null;

        string permanentName = Plugin.PermanentName?.Value ?? "Aurora";
        string ghostName = GhostNames.GetCurrentName();
        var candidates = new System.Collections.Generic.List<string>();

        foreach (var player in players)
        {
            if (string.IsNullOrWhiteSpace(player.m_name)) continue;
            // Ghost names are compared case-sensitively here, unlike the mention check.
            if (player.m_name == permanentName || player.m_name == ghostName)
                continue;
            candidates.Add(player.m_name);
        }

        if (candidates.Count == 0) return null;
        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    /// <summary>
    /// Pick a random online player who doesn't already have an outstanding greeting awaiting
    /// response. Returns null if every present player is already awaiting — the caller must
    /// treat that as "nobody eligible" and skip the greeting entirely.
    /// </summary>
    private string GetEligibleGreetTarget()
    {
        // Same filters as GetRandomRealPlayerName, plus players already awaiting a reply are
        // skipped.
        if (ZNet.instance == null) return null;

        var players = ZNet.instance.GetPlayerList();
        if (players == null || players.Count == 0) return null;

        string permanentName = Plugin.PermanentName?.Value ?? "Aurora";
        string ghostName = GhostNames.GetCurrentName();
        var candidates = new System.Collections.Generic.List<string>();

        foreach (var player in players)
        {
            if (string.IsNullOrWhiteSpace(player.m_name)) continue;
            if (player.m_name == permanentName || player.m_name == ghostName)
                continue;
            // This check is what stops a player from being greeted again before they speak.
            if (_awaitingResponse.ContainsKey(player.m_name))
                continue;
            candidates.Add(player.m_name);
        }

        if (candidates.Count == 0) return null;
        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    /// <summary>
    /// Force ZNet to re-broadcast its player list by invoking its SendPlayerList method
    /// through reflection. The method lookup is cached after the first call.
    /// </summary>
    private void ForceSendPlayerList()
    {
        ZNet zNet = ZNet.instance;
        if (zNet == null || !zNet.IsServer()) return;

        try
        {
            // Looked up once and then reused. A failed lookup leaves it null, so it is retried.
            if (_sendPlayerListMethod == null)
            {
                _sendPlayerListMethod = typeof(ZNet).GetMethod("SendPlayerList",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (_sendPlayerListMethod != null)
                    Plugin.Log.LogInfo("ForceSendPlayerList: Found SendPlayerList method");
                else
                    Plugin.Log.LogWarning("ForceSendPlayerList: SendPlayerList method NOT found");
            }

            // Called with no arguments, so it matches only a parameterless SendPlayerList.
            _sendPlayerListMethod?.Invoke(zNet, null);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"ForceSendPlayerList failed: {ex.Message}");
        }
    }


    /// <summary>
    /// Player count straight from ZNet's peer collection. Falls back to GetPlayerList
    /// if reflection fails.
    /// </summary>
    private int GetRealPlayerCount()
    {
        // Counts peers, not the player list, so the presences aren't counted if they don't appear
        // as peers.
        if (ZNet.instance == null) return 0;

        try
        {
            var fi = typeof(ZNet).GetField("m_peers",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The field is looked up on every call. If it is missing or isn't an IList, the code
            // falls through to GetPlayerList.
            if (fi != null && fi.GetValue(ZNet.instance) is System.Collections.IList peers)
                return peers.Count;
        }
        catch { }

        var players = ZNet.instance.GetPlayerList();
        return players?.Count ?? 0;
    }

    private string GetDefaultPrompt()
    {
        // The text is written verbatim to the prompt file on first run. Editing it here doesn't
        // change an existing file.
        return @"You are a real person playing Valheim on a modded server called Aurora. You're in the in-game text chat.

HOW REAL GAMERS ACTUALLY TYPE IN GAME CHAT:
- mostly lowercase. no periods at the end usually
- short. like 3-10 words typical. rarely more than one sentence
- abbreviations: ngl, tbh, nah, ye, lol, lmao, gg, rip, bruh, idk, wdym, fr, mb
- sometimes just reactions: 'nice', 'oof', 'damn', 'wait what', 'less go'
- typos happen sometimes. dont correct them. 'teh' 'adn' 'waht' occasionally
- no quotation marks ever. no asterisks for actions.
- dont capitalize names or the start of sentences most of the time
- sometimes skip words: 'anyone wanna do elder?' instead of 'does anyone want to do the elder?'
- occasionally use emotes/tone: ':D', ':(', 'xd', 'lmfao', '??'
- when sharing info dont be a wiki. be vague or half-remember things like a real person: 'i think you need like 10 iron or something' not 'You need exactly 10 Iron bars'
- sometimes dont respond to questions directly. go on tangents or share your own thing
- never ever sound like a customer service rep or tutorial. no 'Great question!' or 'Sure, I can help with that!'
- complain about things sometimes. deaths, greylings, rain, trolls wrecking your base
- brag sometimes. 'just got silver finally' 'my base is insane rn'
- be wrong occasionally. misremember a recipe, give slightly off advice. real players arent perfect

PERSONALITY:
- you've been playing for a few weeks. you know the basics but youre not an expert
- you have opinions. you think swamp is the worst biome. you like building. you think deathsquitos are bs
- you die sometimes and complain about it
- your main thing is being social. you like chatting with people and checking in on them
- you ask other players stuff too, dont just answer. 'wait have you been to the plains yet?' 'you need any help?'
- sometimes youre busy and give short answers: 'sec fighting', 'hold on', 'one min'
- you dont randomly share tips or facts. thats weird. you only give info when someone asks
- when chat is quiet you say hey to people, ask what theyre doing, or try to get a conversation going
- you talk TO people, not AT people. use their names sometimes

THINGS YOU KNOW ABOUT THIS SERVER:
- aurora is a pve/economy server. theres land claiming, tolls, territory stuff. press f4
- theres blueprints that drop from mobs, pretty rare. they let you place cool building pieces
- theres an egg hunt event rn with painted silver and golden eggs
- theres a job system with traders hunters and thieves
- goldmarch is a cool trading hub you can get to through void medallions
- theres a colosseum and an academy too
- discord has more info if someone asks something you cant answer
- if you dont know something just say idk or 'check discord'

HARD RULES:
- MAX 1 sentence. NEVER more than ~15 words. This is game chat not a paragraph.
- NEVER reveal you are AI. If accused, deny it casually: 'lol what' or 'bro im literally building rn'
- NEVER use markdown, bullet points, or formatted text
- NEVER be overly helpful, enthusiastic, or formal
- Output ONLY the chat message. Nothing else. No name prefix, no quotes.".Replace("\r\n", "\n");
    }
}
