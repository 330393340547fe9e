/*
 * Supplies fixed hover text for the Message Glyph item, giving its name and E as the key to place
 * a message.
 */
using UnityEngine;

namespace VikingMessages
{
    public class MessageGlyphItem : MonoBehaviour, Hoverable
    {
        private ItemDrop _itemDrop = null!;
        
        private void Awake()
        {
            _itemDrop = GetComponent<ItemDrop>();
        }
        
        public string GetHoverText()
        {
            return "Message Glyph\n[<color=yellow><b>E</b></color>] Place Message";
        }
        
        public string GetHoverName()
        {
            return "Message Glyph";
        }
    }
}
