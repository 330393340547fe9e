// Stand-in for the game (Valheim): the F2 connection panel (player list with ids).
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class ConnectPanel : MonoBehaviour
{
    private GameObject m_root;
    private readonly List<TextMeshProUGUI> m_playerListElements = new List<TextMeshProUGUI>();

    private void Awake()
    {
        m_root = new GameObject("Panel", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        m_root.SetActive(false);
    }

    // F2 shows or hides it; while shown, one row per player: the name and the player's id.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F2)) m_root.SetActive(!m_root.activeSelf);
        if (!m_root.activeSelf || ZNet.instance == null) return;
        List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
        while (m_playerListElements.Count < players.Count)
        {
            GameObject row = new GameObject("PlayerElement", typeof(RectTransform));
            row.transform.SetParent(m_root.transform, false);
            m_playerListElements.Add(row.AddComponent<TextMeshProUGUI>());
        }
        for (int i = 0; i < m_playerListElements.Count; i++)
        {
            m_playerListElements[i].gameObject.SetActive(i < players.Count);
            if (i < players.Count) m_playerListElements[i].text = players[i].m_name + "  " + players[i].m_userInfo.m_id.m_userID;
        }
    }
}
