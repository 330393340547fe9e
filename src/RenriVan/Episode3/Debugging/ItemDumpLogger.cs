using UnityEngine;

namespace RenriVan.Episode3.Debugging
{
    /// <summary>Debugging component added by Episode3Core; nothing in the code says what it logs, so it does nothing.</summary>
    public class ItemDumpLogger : MonoBehaviour
    {
    }
}
