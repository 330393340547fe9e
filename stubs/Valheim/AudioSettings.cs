// Stand-in for the game (Valheim): the Audio tab of the settings window — its list of rows with the volume slider and the continuous-music toggle.
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public class AudioSettings : MonoBehaviour
    {
        private Slider m_volumeSlider;
        private Toggle m_continousMusic;

        private void Awake()
        {
            GameObject list = new GameObject("List", typeof(RectTransform));
            list.transform.SetParent(transform, false);
            m_volumeSlider = Row(list, "MasterVolume").AddComponent<Slider>();
            m_continousMusic = Row(list, "ContinousMusic").AddComponent<Toggle>();
        }

        private static GameObject Row(GameObject list, string name)
        {
            GameObject row = new GameObject(name, typeof(RectTransform));
            row.transform.SetParent(list.transform, false);
            return row;
        }
    }
}
