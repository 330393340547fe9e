using UnityEngine;

namespace RenriVan.Episode3.Market
{
    /// <summary>Market clean-up component added by Episode3Core; nothing in the code says what it cleans, so it does nothing.</summary>
    public class MarketPhantomCleanup : MonoBehaviour
    {
    }
}
