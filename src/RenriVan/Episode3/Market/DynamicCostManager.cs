using UnityEngine;

namespace RenriVan.Episode3.Market
{
    /// <summary>Dynamic-cost component added by Episode3Core; nothing in the code says what it does, so it does nothing.</summary>
    public class DynamicCostManager : MonoBehaviour
    {
    }
}
