// Stand-in for the game (Valheim): the running game session — profile, spawn, sleep, save and logout.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    private static string s_profileFilename = "StandInViking";
    private static FileHelpers.FileSource s_profileFileSource = FileHelpers.FileSource.Local;
    private PlayerProfile m_playerProfile;
    private bool m_sleeping;

    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(s_profileFilename);
        m_playerProfile.Load();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start() { }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The file source is stored but never read: Awake loads the profile by filename alone, while
    /// the game keeps local and cloud saves apart.
    /// </summary>
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        s_profileFilename = filename;
        s_profileFileSource = fileSource;
    }

    /// <summary>
    /// This always returns true and uses the logout point or the origin at ground height; the
    /// game's search can return false while the area loads.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = m_playerProfile.HaveLogoutPoint();
        point = usedLogoutPoint ? m_playerProfile.GetLogoutPoint() : Vector3.zero;
        if (!usedLogoutPoint && ZoneSystem.instance != null) ZoneSystem.instance.GetGroundHeight(point, out point.y);
        return true;
    }

    internal Player StandInSpawnPlayer()
    {
        if (!FindSpawnPoint(out Vector3 point, out bool _, 0f)) point = Vector3.zero;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        GameObject go = Object.Instantiate(prefab, point, Quaternion.identity);
        go.SetActive(true);
        Player player = go.GetComponent<Player>();
        // The saved character is loaded; a new one is greeted with the intro, as the game does.
        if (!m_playerProfile.LoadPlayerData(player) && TextViewer.instance != null)
            TextViewer.instance.ShowText(TextViewer.Style.Intro, "$intro_topic", "$intro_text", true);
        return player;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (setLogoutPoint && Player.m_localPlayer != null) m_playerProfile.SetLogoutPoint(Player.m_localPlayer.transform.position);
        if (Player.m_localPlayer != null) { m_playerProfile.SavePlayerData(Player.m_localPlayer); m_playerProfile.Save(); }
        Debug.Log("Player profile saved: " + m_playerProfile.GetFilename());
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Logout()
    {
        SavePlayerProfile(true);
        if (ZNet.instance != null) ZNet.instance.Shutdown();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SleepStart() { m_sleeping = true; if (Player.m_localPlayer != null) Player.m_localPlayer.SetSleeping(true); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SleepStop() { m_sleeping = false; if (Player.m_localPlayer != null) Player.m_localPlayer.SetSleeping(false); }

    internal void StandInSleep(bool sleep) { if (sleep) SleepStart(); else SleepStop(); }
}
