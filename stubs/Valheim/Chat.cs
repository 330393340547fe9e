// Stand-in for the game (Valheim): Chat — the chat window; a message goes to everybody as the routed RPC "ChatMessage" and is printed where it arrives.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Chat : Terminal
{
    public class WorldTextInstance
    {
        public long m_talkerID;
        public GameObject m_go;
        public float m_timer;
        public Talker.Type m_type;
        public string m_name;
        public TextMeshProUGUI m_textMeshField;
    }

    public static Chat instance;
    private const float m_hideDelay = 10f;
    private const float m_worldTextTTL = 5f;
    private float m_hideTimer = 9999f;
    private bool m_focus;
    private ZRoutedRpc m_registeredOn;
    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    protected override void Awake()
    {
        instance = this;
        base.Awake();
        RegisterRpc();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void RegisterRpc()
    {
        if (ZRoutedRpc.instance == null || m_registeredOn == ZRoutedRpc.instance) return;
        m_registeredOn = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage);
    }

    private void Update()
    {
        RegisterRpc();
        m_hideTimer += Time.deltaTime;
        if (m_chatWindow != null) m_chatWindow.gameObject.SetActive(m_focus || m_hideTimer < m_hideDelay);
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            if (m_focus) { m_focus = false; m_input?.DeactivateInputField(); SendInput(); }
            else { m_focus = true; m_hideTimer = 0f; m_input?.ActivateInputField(); }
        }
        UpdateWorldTexts(Time.deltaTime);
    }

    public bool HasFocus() => m_focus;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendInput()
    {
        string text = m_input != null ? m_input.text : "";
        if (m_input != null) m_input.text = "";
        if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return;
        InputText(text);
    }

    // A line typed into chat: "/s text" shouts, "/<command>" runs a registered command, anything else is said.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText(string text)
    {
        m_hideTimer = 0f;
        string t = text.Trim();
        if (t.StartsWith("/"))
        {
            string body = t.Substring(1);
            string first = body.Split(' ')[0].ToLowerInvariant();
            if (first == "s" || first == "shout") { SendText(Talker.Type.Shout, body.Substring(first.Length).Trim()); return; }
            if (IsCommand(body)) { TryRunCommand(body); return; }
        }
        SendText(Talker.Type.Normal, t);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        RegisterRpc();
        Player p = Player.m_localPlayer;
        Vector3 pos = p != null ? p.transform.position : Vector3.zero;
        UserInfo user = LocalUser();
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", pos, (int)type, user, text);
        else RPC_ChatMessage(ZNet.GetUID(), pos, (int)type, user, text);
    }

    private static UserInfo LocalUser()
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        var user = new UserInfo { Name = name, UserId = new Splatform.PlatformUserID(name) };
        if (ZNet.instance != null)
            foreach (var info in ZNet.instance.GetPlayerList())
                if (info.m_characterID.UserID == ZNet.GetUID()) { user.UserId = info.m_userInfo.m_id; if (name == "") user.Name = info.m_name; }
        return user;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        OnNewChatMessage(null, sender, position, (Talker.Type)type, userInfo, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo user, string text)
    {
        if (user == null) user = new UserInfo();
        Splatform.PlatformUserID id = string.IsNullOrEmpty(user.UserId.m_userID) ? new Splatform.PlatformUserID(user.Name) : user.UserId;
        RememberName(id, user.Name);
        m_hideTimer = 0f;
        // Pings stop here with nothing shown in this stub, whereas the game marks the pinged
        // point.
        if (type == Talker.Type.Ping) return;
        AddInworldText(go, senderID, pos, type, user, text);
        AddString(id, text, type, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        // This stub ignores the go and position arguments and never places the text in the world,
        // whereas the game shows it above the speaker.
        WorldTextInstance wt = m_worldTexts.Find(w => w.m_talkerID == senderID);
        if (wt == null)
        {
            wt = new WorldTextInstance { m_talkerID = senderID, m_go = new GameObject("WorldText", typeof(RectTransform)) };
            wt.m_textMeshField = wt.m_go.AddComponent<TextMeshProUGUI>();
            m_worldTexts.Add(wt);
        }
        wt.m_name = user?.Name;
        wt.m_type = type;
        wt.m_timer = 0f;
        wt.m_textMeshField.text = text;
        wt.m_textMeshField.color = type == Talker.Type.Shout ? Color.yellow : Color.white;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWorldTexts(float dt)
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance wt = m_worldTexts[i];
            wt.m_timer += dt;
            if (wt.m_timer <= m_worldTextTTL) continue;
            if (wt.m_go != null) Object.Destroy(wt.m_go);
            m_worldTexts.RemoveAt(i);
        }
    }
}
