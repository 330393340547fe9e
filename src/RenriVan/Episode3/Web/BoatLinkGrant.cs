using UnityEngine;

namespace RenriVan.Episode3.Web
{
    /// <summary>Component added by Episode3Core; nothing in the code says what it grants or to whom, so it does nothing.</summary>
    public class BoatLinkGrant : MonoBehaviour
    {
    }
}
