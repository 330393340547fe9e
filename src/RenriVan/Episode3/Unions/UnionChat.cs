using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// Union-scoped chat. Messages are sent as a routed RPC and shown only to
    /// players who belong to the sender's union.
    /// </summary>
    public class UnionChat : MonoBehaviour
    {
        public static UnionChat Instance { get; private set; }
        private const string RPC_Union = "Aurora_UnionChat";
        private bool _registered;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        // Union-only chat mode flag.
        public static bool UnionMode;

        private void Update()
        {
            // Registration waits until the routed RPC system exists and happens only once per
            // instance.
            if (!_registered && ZRoutedRpc.instance != null)
            {
                _registered = true;
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Union, OnUnionChat);
            }
        }

        /// <summary>Send a message to your union.</summary>
        public static void Send(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || ZRoutedRpc.instance == null) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            var uType = UnionMembership.GetUnion(p);
            if (uType == UnionType.None)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Join a union to use union chat.");
                return;
            }
            var pkg = new ZPackage();
            // The write order (union, name, text) must match the read order in OnUnionChat.
            pkg.Write((int)uType);
            pkg.Write(p.GetPlayerName());
            pkg.Write(text);
            // Every peer receives the message. Each receiver discards it unless it shares the
            // sender's union.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_Union, pkg);
        }

        private void OnUnionChat(long sender, ZPackage pkg)
        {
            // Nothing is read from the package unless the message can be shown.
            if (Player.m_localPlayer == null || Chat.instance == null) return;
            var uType = (UnionType)pkg.ReadInt();
            var senderName = pkg.ReadString();
            var text = pkg.ReadString();
            if (uType != UnionMembership.GetUnion(Player.m_localPlayer)) return;  // not my union

            var label = UnionRegistry.Get(uType)?.ShortName ?? "Union";
            // Only the received name and text are escaped, so the surrounding colour tag still
            // applies.
            Chat.instance.AddString($"<color=#FF4040>[{label}] {PlainText(senderName)}: {PlainText(text)}</color>");
            // Resetting the private hide timer keeps the chat window visible. If this fails, the
            // message is still added.
            try { Traverse.Create(Chat.instance).Field("m_hideTimer").SetValue(0f); } catch { }
        }

        // Shows received text literally: a zero-width space after '<' keeps it from forming a rich-text tag.
        private static string PlainText(string s)
        {
            // For example, "<b>" becomes "<", a zero-width space, then "b>".
            return string.IsNullOrEmpty(s) ? s : s.Replace("<", "<\u200B");
        }
    }
}
