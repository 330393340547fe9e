using UnityEngine;

namespace BriraVio.Core
{
    // Added to the BriraVio manager object by Plugin.Boot; nothing uses a member of it or says what it does.
    public class GridManager : MonoBehaviour { }
}
