using UnityEngine;

namespace RenriVan.Episode3.Events
{
    /// <summary>Per-client delve state: active flag, return point and dungeon position.</summary>
    internal static class DelveClient
    {
        /// <summary>
        /// All fields are static, so there is one delve state per client process.
        /// </summary>
        public static bool Active;
        public static Vector3 ReturnPos, DungeonPos;
    }
}
