using UnityEngine;

namespace VikingMessages
{
    /// <summary>
    /// The core's sounds, played through the game's own sound-effect prefabs.
    /// </summary>
    public static class SoundManager
    {
        private const string MessagePlacedSfx = "sfx_build_hammer_stone";

        /// <summary>
        /// Plays the stone-placing sound at the local player once a message is placed.
        /// </summary>
        public static void PlayMessagePlaced()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            GameObject sfx = ZNetScene.instance?.GetPrefab(MessagePlacedSfx);
            if (sfx == null)
            {
                VikingMessagesPlugin.Log?.LogWarning($"Sound prefab '{MessagePlacedSfx}' not found");
                return;
            }
            Object.Instantiate(sfx, player.transform.position, Quaternion.identity);
        }
    }
}
