// Stand-in for the game (Valheim): MessageHud — centre and top-left messages, printed as the player would read them.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    private const float m_messageCenterDuration = 4f;
    private string m_centerText = "";
    private float m_msgTimer;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() { UpdateMessage(Time.deltaTime); }

    /// <summary>
    /// The game shows these on screen with icons; this stub prints them and ignores icon and
    /// showIcon.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showIcon = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        string line = Terminal.Plain(Localization.instance.Localize(text));
        if (amount > 0) line += " x" + amount;
        if (type == MessageType.Center) { m_centerText = line; m_msgTimer = 0f; }
        System.Console.WriteLine("[MessageHud:" + type + "] " + line);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMessage(float dt)
    {
        if (m_centerText.Length == 0) return;
        m_msgTimer += dt;
        if (m_msgTimer > m_messageCenterDuration) m_centerText = "";
    }
}
