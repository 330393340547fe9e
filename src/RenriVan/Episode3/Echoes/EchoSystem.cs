using UnityEngine;

namespace RenriVan.Episode3.Echoes
{
    /// <summary>Echo system added by Episode3Core; nothing in the code says what it does, so it does nothing.</summary>
    public class EchoSystem : MonoBehaviour
    {
    }
}
