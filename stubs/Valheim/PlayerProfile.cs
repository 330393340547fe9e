// Stand-in for the game (Valheim): a character's profile (file name, logout and custom spawn points).
using UnityEngine;

public class PlayerProfile
{
    private readonly string m_filename;
    private Vector3? m_logoutPoint;
    private Vector3? m_customSpawnPoint;

    public PlayerProfile(string filename) { m_filename = filename; }

    public string GetFilename() => m_filename;
    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;
    public Vector3 GetLogoutPoint() => m_logoutPoint ?? Vector3.zero;
    public void SetLogoutPoint(Vector3 point) { m_logoutPoint = point; }
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
}
