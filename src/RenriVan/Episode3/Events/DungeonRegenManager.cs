using UnityEngine;

namespace RenriVan.Episode3.Events
{
    /// <summary>Dungeon regeneration component added by Episode3Core; nothing in the code says when or how dungeons regenerate, so it does nothing.</summary>
    public class DungeonRegenManager : MonoBehaviour
    {
    }
}
