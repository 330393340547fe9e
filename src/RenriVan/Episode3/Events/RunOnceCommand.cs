using UnityEngine;

namespace RenriVan.Episode3.Events
{
    /// <summary>Component added by Episode3Core; nothing in the code says which command it runs, so it does nothing.</summary>
    public class RunOnceCommand : MonoBehaviour
    {
    }
}
