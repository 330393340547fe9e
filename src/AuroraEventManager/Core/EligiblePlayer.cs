using BepInEx;
using UnityEngine;

namespace AuroraEventManager.Core
{
    /// <summary>
    /// Wrapper class for eligible players with additional fields
    /// </summary>
    public class EligiblePlayer
    {
        public string Name { get; set; }
        public long PeerId { get; set; }
        public Vector3 Position { get; set; }
        public ZNetPeer Peer { get; set; }
    }
}
