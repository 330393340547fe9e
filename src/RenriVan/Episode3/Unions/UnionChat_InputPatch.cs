using System;
using HarmonyLib;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// <para><b>Union chat.</b> <c>/u &lt;text&gt;</c> sends one message to the union;
    /// <c>/u</c> on its own toggles union mode, in which every message that doesn't start
    /// with a slash goes to the union.</para>
    ///
    /// <para>A prefix on <c>Chat.SendInput</c> takes the input text whole; returning
    /// <c>false</c> keeps a handled message out of normal chat.</para>
    /// </summary>
    [HarmonyPatch(typeof(Chat), "SendInput")]
    public static class UnionChat_InputPatch
    {
        private static bool Prefix(Chat __instance)
        {
            string text;
            try
            {
                // The input field is reached by reflection; if that fails the message passes
                // through to normal chat untouched.
                var input  = Traverse.Create(__instance).Field("m_input").Property("text", null);
                text = input.GetValue<string>();
            }
            catch { return true; }

            if (string.IsNullOrEmpty(text)) return true;
            var trimmed = text.Trim();

            // Exactly "/u" toggles mode and is swallowed, so the toggle itself is never broadcast.
            if (trimmed.Equals("/u", StringComparison.OrdinalIgnoreCase))
            {
                UnionChat.UnionMode = !UnionChat.UnionMode;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    UnionChat.UnionMode ? "Union chat: ON" : "Union chat: OFF");
                ClearInput(__instance);
                return false;
            }

            // Requires the space, so commands merely starting with "/u" fall through; the
            // three-character prefix is cut off before sending.
            if (trimmed.StartsWith("/u ", StringComparison.OrdinalIgnoreCase))
            {
                UnionChat.Send(trimmed.Substring(3));
                ClearInput(__instance);
                return false;
            }

            // In union mode slash commands still reach the game rather than going to the union.
            if (UnionChat.UnionMode && !trimmed.StartsWith("/"))
            {
                UnionChat.Send(trimmed);
                ClearInput(__instance);
                return false;
            }

            return true;
        }

        private static void ClearInput(Chat chat)
        {
            try
            {
                var input = Traverse.Create(chat).Field("m_input").Property("text", null);
                input.SetValue("");
            }
            catch { }
        }
    }
}
