using UnityEngine;

namespace RenriVan.Episode3.Debugging
{
    /// <summary>Debugging component added by Episode3Core; nothing in the code says what it probes, so it does nothing.</summary>
    public class InstanceProbe : MonoBehaviour
    {
    }
}
