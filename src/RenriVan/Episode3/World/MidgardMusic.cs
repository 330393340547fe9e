using UnityEngine;

namespace RenriVan.Episode3.World
{
    /// <summary>Client component added by Episode3Core; nothing in the code says what music it plays or when, so it does nothing.</summary>
    public class MidgardMusic : MonoBehaviour
    {
    }
}
