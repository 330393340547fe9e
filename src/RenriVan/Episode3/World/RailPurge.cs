using UnityEngine;

namespace RenriVan.Episode3.World
{
    /// <summary>Rail purge added by Episode3Core; nothing in the code says what it purges, so it does nothing.</summary>
    public class RailPurge : MonoBehaviour
    {
    }
}
