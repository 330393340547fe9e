// Stand-in for the game (Valheim): the main menu — its panels, character list and menu ObjectDB.
using System.Collections.Generic;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private static string ServerPassword { get; set; } = "";
    public GameObject m_mainMenu;
    public GameObject m_characterSelectScreen;
    private GameObject m_settingsWindow;
    private List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    private int m_profileIndex;
    private FileHelpers.FileSource m_profileFileSource = FileHelpers.FileSource.Local;

    private void Awake()
    {
        instance = this;
        GameObject guiRoot = new GameObject("GuiRoot");
        guiRoot.transform.SetParent(transform, false);
        m_mainMenu = new GameObject("MainMenu");
        m_mainMenu.transform.SetParent(guiRoot.transform, false);
        m_characterSelectScreen = new GameObject("CharacterSelection");
        m_characterSelectScreen.transform.SetParent(guiRoot.transform, false);
        m_characterSelectScreen.SetActive(false);
        AddButton(m_mainMenu, "StartGame", "Start Game", ShowCharacterSelection);
        AddButton(m_mainMenu, "Settings", "Settings", OnButtonSettings);
        AddButton(m_characterSelectScreen, "Start", "Start", OnCharacterStart);
        AddButton(m_characterSelectScreen, "Back", "Back", OnSelelectCharacterBack);
        SetupObjectDB();
    }

    // A menu button: a uGUI Button with a TextMeshPro label, its click calling the menu's handler.
    private static void AddButton(GameObject parent, string name, string label, UnityEngine.Events.UnityAction onClick)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(onClick);
        GameObject text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(go.transform, false);
        text.AddComponent<TMPro.TextMeshProUGUI>().text = label;
    }

    private void SetupObjectDB()
    {
        // This stub copies from a freshly added ObjectDB on a throwaway object, whereas the game
        // copies its menu database from a prefab.
        GameObject template = new GameObject("_ObjectDBTemplate");
        ObjectDB source = template.AddComponent<ObjectDB>();
        ObjectDB db = gameObject.AddComponent<ObjectDB>();
        db.CopyOtherDB(source);
        Destroy(template);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start() { }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update() { }

    private void OnDestroy() { if (instance == this) instance = null; }

    // The settings window, its Audio tab being the game's AudioSettings.
    private void OnButtonSettings()
    {
        if (m_settingsWindow != null) { m_settingsWindow.SetActive(true); return; }
        m_settingsWindow = new GameObject("Settings", typeof(RectTransform));
        m_settingsWindow.transform.SetParent(transform, false);
        GameObject audio = new GameObject("Audio", typeof(RectTransform));
        audio.transform.SetParent(m_settingsWindow.transform, false);
        audio.AddComponent<Valheim.SettingsGui.AudioSettings>();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ShowCharacterSelection()
    {
        m_mainMenu.SetActive(false);
        m_characterSelectScreen.SetActive(true);
        UpdateCharacterList();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateCharacterList()
    {
        // With no profiles, this stub makes one in memory, whereas the game lists the character
        // files saved on disk.
        if (m_profiles.Count == 0) m_profiles.Add(new PlayerProfile("StandInViking"));
        m_profileIndex = Mathf.Clamp(m_profileIndex, 0, m_profiles.Count - 1);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnCharacterStart()
    {
        if (m_profileIndex < 0 || m_profileIndex >= m_profiles.Count) return;
        // This stub only records the profile and hides the screen, whereas the game goes on to
        // world selection.
        Game.SetProfile(m_profiles[m_profileIndex].GetFilename(), m_profileFileSource);
        m_characterSelectScreen.SetActive(false);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnSelelectCharacterBack()
    {
        m_characterSelectScreen.SetActive(false);
        m_mainMenu.SetActive(true);
    }
}
