using UnityEngine;

namespace RenriVan.Episode3.World
{
    /// <summary>World-save guard added by Episode3Core; nothing in the code says what it guards, so it does nothing.</summary>
    public class WorldSaveGuard : MonoBehaviour
    {
    }
}
