using UnityEngine;

namespace Berserkir
{
    /// <summary>The swirl effect object that SE_Berserk keeps while berserk and destroys when it ends.</summary>
    public class BerserkSwirl : MonoBehaviour
    {
    }
}
