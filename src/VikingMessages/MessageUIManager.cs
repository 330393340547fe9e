using UnityEngine;

namespace VikingMessages
{
    /// <summary>
    /// Static way in to the message panels; hands on to the MessageUI that the plug-in adds on
    /// clients.
    /// </summary>
    public static class MessageUIManager
    {
        public static MessageUI UI => MessageUI.Instance;

        public static void ShowCreateUI(Vector3 position, Quaternion rotation)
        {
            UI?.ShowCreateUI(position, rotation);
        }

        public static void ShowReadUI(string messageId, string messageText, int reputation)
        {
            UI?.ShowReadUI(messageId, messageText, reputation);
        }
    }
}
