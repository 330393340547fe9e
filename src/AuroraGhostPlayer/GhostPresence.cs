using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AuroraGhostPlayer;

/// <summary>
/// One ghost as the server's player list shows it: a fake entry under the ghost's name in ZNet's
/// player list, standing a few metres beside a real player that it follows, so that the next
/// player-list broadcast shows the ghost in the F2 list and on the map. It is never a peer, so it
/// is not counted as a real player.
/// </summary>
public class GhostPresence
{
    /// <summary>
    /// Prefix of the platform user id that ghost entries carry. A real player's id never has it,
    /// which is how ghost entries are told apart from real ones.
    /// </summary>
    public const string UserIdPrefix = "Ghost_";

    private static FieldInfo _playersField;

    public string Name { get; private set; }
    public Vector3 Position { get; private set; }
    /// <summary>True while the entry is in the server's player list.</summary>
    public bool IsOnline { get; private set; }

    // The real player this ghost stands beside; another is picked when that one leaves.
    private string _followName;
    private readonly Vector3 _offset;

    public GhostPresence(string name)
    {
        Name = name;
        // A fixed spot 3 m from the followed player, in a random direction per ghost, so two
        // ghosts following the same player don't stand on each other.
        _offset = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * (Vector3.forward * 3f);
    }

    /// <summary>
    /// Follows the real player and puts the ghost's entry (back) into the server's player list,
    /// which the game rebuilds from its peers.
    /// </summary>
    public void Tick()
    {
        List<ZNet.PlayerInfo> players = GetServerPlayerList();
        if (players == null)
        {
            IsOnline = false;
            return;
        }

        Follow(players);

        var info = new ZNet.PlayerInfo
        {
            m_name = Name,
            m_host = "",
            m_characterID = ZDOID.None,
            m_position = Position
        };
        info.m_userInfo.m_id = new Splatform.PlatformUserID(UserIdPrefix + Name);
        info.m_userInfo.m_displayName = Name;

        int index = players.FindIndex(p => p.m_name == Name && IsGhostEntry(p));
        if (index >= 0) players[index] = info;
        else players.Add(info);
        IsOnline = true;
    }

    /// <summary>
    /// Takes the old name's entry out of the player list and puts the ghost back in under the
    /// new name.
    /// </summary>
    public void Rename(string newName)
    {
        if (string.IsNullOrEmpty(newName) || newName == Name) return;
        List<ZNet.PlayerInfo> players = GetServerPlayerList();
        string oldName = Name;
        players?.RemoveAll(p => p.m_name == oldName && IsGhostEntry(p));
        Name = newName;
        Plugin.Log?.LogInfo($"[GhostPresence] '{oldName}' is now '{newName}'");
        if (players != null) Tick();
        else IsOnline = false;
    }

    private void Follow(List<ZNet.PlayerInfo> players)
    {
        var real = players.FindAll(p => !IsGhostEntry(p) && !string.IsNullOrEmpty(p.m_name));
        if (real.Count == 0) return; // nobody to follow: stay where the ghost was

        int index = _followName != null ? real.FindIndex(p => p.m_name == _followName) : -1;
        if (index < 0)
        {
            index = UnityEngine.Random.Range(0, real.Count);
            _followName = real[index].m_name;
        }
        Position = real[index].m_position + _offset;
    }

    public static bool IsGhostEntry(ZNet.PlayerInfo info)
    {
        string id = info.m_userInfo.m_id.m_userID;
        return id != null && id.StartsWith(UserIdPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// ZNet's own player list (not a copy), on the server only.
    /// </summary>
    private static List<ZNet.PlayerInfo> GetServerPlayerList()
    {
        ZNet zNet = ZNet.instance;
        if (zNet == null || !zNet.IsServer()) return null;
        try
        {
            if (_playersField == null)
                _playersField = typeof(ZNet).GetField("m_players", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (_playersField?.GetValue(zNet) is List<ZNet.PlayerInfo> players) return players;
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[GhostPresence] player list not reachable: {ex.Message}");
        }
        return zNet.GetPlayerList();
    }
}
