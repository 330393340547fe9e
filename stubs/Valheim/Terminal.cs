// Stand-in for the game (Valheim): Terminal, the base of Chat and Console — the console-command table and the lines a player reads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            IsCheat = isCheat;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    // name (lower case) -> command; typed in the console or as /name in chat.
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    // The "devcommands" switch: cheat commands run only while it is on.
    public static bool m_cheat;
    private static bool m_terminalInitialized;

    public RectTransform m_chatWindow;
    public InputField m_input;
    public List<string> m_chatBuffer = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        if (m_chatWindow == null)
        {
            var go = new GameObject(GetType().Name + "Window", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            m_chatWindow = go.GetComponent<RectTransform>();
        }
        if (m_input == null)
        {
            var go = new GameObject("Input", typeof(RectTransform));
            go.transform.SetParent(m_chatWindow, false);
            m_input = go.AddComponent<InputField>();
        }
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        // Only devcommands is registered here, unlike the game, which registers its whole console
        // command set in this method.
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        string line = text.Trim().TrimStart('/');
        var args = new ConsoleEventArgs(line, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (cmd.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            if (!silentFail) AddString("Cheats are not enabled (use devcommands): " + args[0]);
            return;
        }
        cmd.RunAction(args);
    }

    internal static bool IsCommand(string text)
    {
        var parts = (text ?? "").Trim().TrimStart('/').Split(' ');
        return parts.Length > 0 && commands.ContainsKey(parts[0].ToLowerInvariant());
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("[" + GetType().Name + "] " + Plain(text));
    }

    private readonly Dictionary<string, string> m_knownNames = new Dictionary<string, string>();

    internal void RememberName(Splatform.PlatformUserID user, string name)
    {
        if (!string.IsNullOrEmpty(user.m_userID) && !string.IsNullOrEmpty(name)) m_knownNames[user.m_userID] = name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(Splatform.PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        string name = ZNet.TryGetPlayerByPlatformUserID(user, out var info) ? info.m_name
            : (user.m_userID != null && m_knownNames.TryGetValue(user.m_userID, out var n) ? n : user.m_userID);
        string prefix = timestamp ? "[" + DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "] " : "";
        string said = type == Talker.Type.Whisper ? " whispers: " : ": ";
        if (type == Talker.Type.Shout) text = "<color=yellow>" + text + "</color>";
        AddString(prefix + "<color=orange>" + name + "</color>" + said + text);
    }

    public static void Log(object obj)
    {
        if (Console.instance != null) Console.instance.AddString(obj?.ToString());
        else System.Console.WriteLine("[Console] " + Plain(obj?.ToString()));
    }

    private static readonly Regex s_richText = new Regex("</?(color|b|i|u|s|size|sup|sub|mark|alpha|material|quad|sprite)(=[^>]*)?>", RegexOptions.IgnoreCase);

    // What a player reads: the text without its rich-text tags.
    internal static string Plain(string text) => text == null ? "" : s_richText.Replace(text, "");
}
