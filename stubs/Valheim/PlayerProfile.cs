// Stand-in for the game (Valheim): a character's profile (file name, logout and custom spawn points, the saved character),
// kept in a file in the config folder.
using System.IO;
using UnityEngine;

public class PlayerProfile
{
    private readonly string m_filename;
    private Vector3? m_logoutPoint;
    private Vector3? m_customSpawnPoint;
    private byte[] m_playerData;

    public PlayerProfile(string filename) { m_filename = filename; }

    public string GetFilename() => m_filename;
    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;
    public Vector3 GetLogoutPoint() => m_logoutPoint ?? Vector3.zero;
    public void SetLogoutPoint(Vector3 point) { m_logoutPoint = point; }
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;

    // The character as Player.Save writes it; a new character has none.
    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public bool LoadPlayerData(Player player)
    {
        if (m_playerData == null) return false;
        player.Load(new ZPackage(m_playerData));
        return true;
    }

    private string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, m_filename + ".fch");

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_logoutPoint.HasValue);
        if (m_logoutPoint.HasValue) pkg.Write(m_logoutPoint.Value);
        pkg.Write(m_playerData ?? new byte[0]);
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllBytes(FilePath, pkg.GetArray());
    }

    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        ZPackage pkg = new ZPackage(File.ReadAllBytes(FilePath));
        if (pkg.ReadBool()) m_logoutPoint = pkg.ReadVector3();
        byte[] data = pkg.ReadByteArray();
        m_playerData = data.Length > 0 ? data : null;
        return true;
    }
}
