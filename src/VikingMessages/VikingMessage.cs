using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingMessages
{
    /// <summary>
    /// One placed message: where it stands, what it says, who wrote it and how it was rated.
    /// </summary>
    public class VikingMessage
    {
        public string Id;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 LookDirection;
        public string Template;
        public string Words;
        public int EmoteIndex;
        public long AuthorId;
        public string AuthorName;
        public int Reputation;
        public DateTime CreatedTime;
        public List<long> VotedPlayers = new List<long>();
        public string[] EquippedItems;
    }

    /// <summary>
    /// A player's standing on the message leaderboard.
    /// </summary>
    public class PlayerReputation
    {
        public long PlayerId;
        public string PlayerName;
        public int TotalReputation;
        public int MessageCount;

        public PlayerReputation() { }

        public PlayerReputation(long playerId, string playerName)
        {
            PlayerId = playerId;
            PlayerName = playerName;
        }
    }
}
