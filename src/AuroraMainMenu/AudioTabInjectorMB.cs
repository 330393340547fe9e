/*
 * Polls for the game's audio settings panel. For each panel instance, it clones the master volume
 * slider, and the continuous-music toggle if one exists, into the same list. The clones are
 * relabelled "Login Volume" and "Mute Login Soundtrack" and bound to the plugin's LoginVolume and
 * MuteLoginSoundtrack settings. Update throttles the search, and Inject builds the rows. The small
 * helpers sort TextMeshPro texts into word labels and numeric or percent readouts, which decides
 * where label text comes from and which text shows the percentage. A static set of processed panel
 * IDs is shared by Update and Inject and never emptied, so each panel is handled at most once,
 * even when injection throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AuroraMainMenu
{
    public class AudioTabInjectorMB : MonoBehaviour
    {
        /// <summary>
        /// Set only when a lookup succeeds, so a failed lookup is retried on every scan.
        /// </summary>
        private static Type _audioSettingsType;
        /// <summary>
        /// Unscaled time keeps scanning while the game's time scale is paused.
        /// </summary>
        private float _nextScan;
        private static readonly HashSet<int> _processedPanels = new HashSet<int>();

        private void Update()
        {
            if (Time.unscaledTime < _nextScan) return;
            // Scans every 5 seconds once a local player exists and every second otherwise, e.g. a
            // scan at 10.0 s in the menu schedules the next one at 11.0 s.
            _nextScan = Time.unscaledTime + (Player.m_localPlayer != null ? 5.0f : 1.0f);

            if (_audioSettingsType == null)
            {
                // The namespaced type name is tried first, then the bare name.
                _audioSettingsType = AccessTools.TypeByName("Valheim.SettingsGui.AudioSettings")
                                   ?? AccessTools.TypeByName("AudioSettings");
                if (_audioSettingsType == null) return;
            }

            // FindObjectsOfType returns only active objects, so a panel is picked up after it has
            // been shown.
            UnityEngine.Object[] panels = UnityEngine.Object.FindObjectsOfType(_audioSettingsType);
            if (panels == null || panels.Length == 0) return;

            foreach (UnityEngine.Object panelObj in panels)
            {
                var panel = panelObj as MonoBehaviour;
                if (panel == null) continue;
                if (_processedPanels.Contains(panel.GetInstanceID())) continue;
                try
                {
                    Inject(panel);
                    _processedPanels.Add(panel.GetInstanceID());
                }
                catch (Exception e)
                {
                    AuroraMenuPlugin.Instance?.WarnLog("[AudioTabInjector] Inject failed: " + e.Message + "\n" + e.StackTrace);
                    // A panel whose injection threw is still marked, so later scans do not repeat
                    // the failure or add more partial clones.
                    _processedPanels.Add(panel.GetInstanceID());
                }
            }
        }

        private static void Inject(MonoBehaviour audioSettings)
        {
            if (audioSettings == null) return;
            var panelId = audioSettings.GetInstanceID();
            if (_processedPanels.Contains(panelId)) return;
            // The panel is marked before any work, so an exception partway through still leaves it
            // recorded.
            _processedPanels.Add(panelId);

            var trav = Traverse.Create(audioSettings);
            // Two field names are tried, and the second is used when the first yields null.
            var masterSlider = trav.Field("m_volumeSlider").GetValue<Slider>()
                              ?? trav.Field("m_masterVolumeSlider").GetValue<Slider>();
            var continuousMusicToggle = trav.Field("m_continousMusic").GetValue<Toggle>()
                                      ?? trav.Field("m_continuousMusic").GetValue<Toggle>();

            if (masterSlider == null)
            {
                AuroraMenuPlugin.Instance?.WarnLog("[AudioTabInjector] m_volumeSlider field not found on AudioSettings — layout changed?");
                return;
            }

            // The clones go under the slider's parent, so they appear in the same settings list.
            var container = masterSlider.transform.parent;
            if (container == null) return;

            int masterSliderIdx = masterSlider.transform.GetSiblingIndex();
            int continuousToggleIdx = continuousMusicToggle != null ? continuousMusicToggle.transform.GetSiblingIndex() : -1;

            // The lines below only log the container's layout, one line per child, with its
            // slider, toggle and first TextMeshPro text.
            AuroraMenuPlugin.Instance?.InfoLog($"[AudioTabInjector] container='{container.name}', childCount={container.childCount}, masterSliderIdx={masterSliderIdx}, continuousMusicToggleIdx={continuousToggleIdx}");

            // TextMeshPro is looked up here by assembly-qualified name; a null result just leaves
            // TMP details out of the log.
            var tmpType = Type.GetType("TMPro.TMP_Text, Unity.TextMeshPro")
                       ?? Type.GetType("TMPro.TextMeshProUGUI, Unity.TextMeshPro");
            var tmpTextProp = tmpType?.GetProperty("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            for (int i = 0; i < container.childCount; i++)
            {
                var ch = container.GetChild(i);
                string tags = "";
                if (ch.GetComponent<Slider>() != null) tags += " [Slider]";
                if (ch.GetComponent<Toggle>() != null) tags += " [Toggle]";
                if (tmpType != null)
                {
                    var tmps = ch.GetComponentsInChildren(tmpType, true);
                    if (tmps.Length > 0)
                    {
                        string first = tmpTextProp?.GetValue(tmps[0]) as string ?? "";
                        tags += $" [TMP x{tmps.Length} first='{first}']";
                    }
                }
                AuroraMenuPlugin.Instance?.InfoLog($"[AudioTabInjector]   child[{i}] = '{ch.name}'{tags}");
            }

            var sliderClone = UnityEngine.Object.Instantiate(masterSlider.gameObject, container);
            sliderClone.name = "AuroraLoginVolumeSlider";
            // Moving the clone to the end places the new row after every existing row.
            sliderClone.transform.SetAsLastSibling();

            StripLocalize(sliderClone);

            // If the cloned row has no word label of its own, only a number or percentage, a label
            // row is borrowed from the list. Otherwise the clone's own label is rewritten.
            if (!HasNonNumericTMP(sliderClone))
            {
                GameObject sampleLabel = FindLabelTMPInList(container);
                if (sampleLabel != null)
                {
                    var labelClone = UnityEngine.Object.Instantiate(sampleLabel, container);
                    labelClone.name = "AuroraLoginVolumeLabel";
                    // Taking the slider's index pushes the slider down by one. For example, if the
                    // slider is last at index 7, the label takes index 7 and the slider moves to
                    // 8, so the label sits directly above it.
                    labelClone.transform.SetSiblingIndex(sliderClone.transform.GetSiblingIndex());
                    StripLocalize(labelClone);
                    SetCloneLabel(labelClone, "Login Volume");
                }
            }
            else
            {
                SetCloneLabel(sliderClone, "Login Volume");
            }

            var loginSlider = sliderClone.GetComponent<Slider>();
            // A fresh event drops every listener copied from the master slider, so moving the
            // clone does not change master volume.
            loginSlider.onValueChanged = new Slider.SliderEvent();
            loginSlider.minValue = 0f;
            loginSlider.maxValue = 1f;
            // Set while the new event has no listeners, so this starting value is not written back
            // to the setting. The default is 0.5 when the setting is missing.
            loginSlider.value = AuroraMenuPlugin.LoginVolume?.Value ?? 0.5f;

            // The readout is found by the numeric or percent text copied from the master row; if
            // none exists, updatePercent does nothing.
            var percentTmpComponent = FindNumericOrPercentTMP(sliderClone);
            System.Action<float> updatePercent = (v) =>
            {
                if (percentTmpComponent == null) return;
                var t = percentTmpComponent.GetType();
                var textProp = t.GetProperty("text");
                // For example, v = 0.734 gives RoundToInt(73.4) = 73 and shows "73%".
                textProp?.SetValue(percentTmpComponent, Mathf.RoundToInt(v * 100f).ToString() + "%");
            };
            // Shows the starting value at once, since setting value above had no listener to
            // update the readout.
            updatePercent(loginSlider.value);

            loginSlider.onValueChanged.AddListener((v) =>
            {
                if (AuroraMenuPlugin.LoginVolume != null)
                    AuroraMenuPlugin.LoginVolume.Value = v;
                updatePercent(v);
            });

            if (continuousMusicToggle != null)
            {
                var toggleClone = UnityEngine.Object.Instantiate(continuousMusicToggle.gameObject, container);
                toggleClone.name = "AuroraMuteLoginToggle";
                toggleClone.transform.SetAsLastSibling();

                StripLocalize(toggleClone);

                if (!HasNonNumericTMP(toggleClone))
                {
                    GameObject sampleLabel = FindLabelTMPInList(container);
                    if (sampleLabel != null)
                    {
                        var labelClone = UnityEngine.Object.Instantiate(sampleLabel, container);
                        labelClone.name = "AuroraMuteLoginToggleLabel";
                        // Sit directly above the toggle so the checkbox reads as its toggle
                        labelClone.transform.SetSiblingIndex(toggleClone.transform.GetSiblingIndex());
                        StripLocalize(labelClone);
                        SetCloneLabel(labelClone, "Mute Login Soundtrack");
                    }
                }
                else
                {
                    SetCloneLabel(toggleClone, "Mute Login Soundtrack");
                }

                if (toggleClone != null)
                {
                    var loginToggle = toggleClone.GetComponent<Toggle>();
                    // As with the slider, the copied listeners are dropped so the clone does not
                    // drive the continuous-music setting; it starts as false when the setting is
                    // missing.
                    loginToggle.onValueChanged = new Toggle.ToggleEvent();
                    loginToggle.isOn = AuroraMenuPlugin.MuteLoginSoundtrack?.Value ?? false;
                    loginToggle.onValueChanged.AddListener((b) =>
                    {
                        if (AuroraMenuPlugin.MuteLoginSoundtrack != null)
                            AuroraMenuPlugin.MuteLoginSoundtrack.Value = b;
                    });
                }
            }

            AuroraMenuPlugin.Instance?.InfoLog("[AudioTabInjector] Cloned Login Volume slider + Mute toggle into Audio tab.");
        }

        /// <summary>
        /// Walks only direct children and skips rows whose own object has a Slider or Toggle. It
        /// returns the first row containing a TextMeshPro text that is not blank, not a number and
        /// not ending in "%". It returns null when no such row exists or TextMeshPro cannot be
        /// resolved.
        /// </summary>
        private static GameObject FindLabelTMPInList(Transform list)
        {
            if (list == null) return null;
            var tmpType = Type.GetType("TMPro.TMP_Text, Unity.TextMeshPro")
                       ?? Type.GetType("TMPro.TextMeshProUGUI, Unity.TextMeshPro");
            if (tmpType == null) return null;

            var textProp = tmpType.GetProperty("text");
            if (textProp == null) return null;

            for (int i = 0; i < list.childCount; i++)
            {
                var obj = list.GetChild(i).gameObject;
                if (obj.GetComponent<Slider>() != null) continue;
                if (obj.GetComponent<Toggle>() != null) continue;
                var tmps = obj.GetComponentsInChildren(tmpType, true);
                foreach (var comp in tmps)
                {
                    var val = textProp.GetValue(comp) as string ?? "";
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    // float.TryParse uses the current culture, so what counts as numeric follows
                    // the system number format.
                    if (float.TryParse(val, out _)) continue;
                    if (val.EndsWith("%")) continue;
                    return obj; // First real labeled row
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first TextMeshPro under root whose text ends in "%" or parses as a number,
        /// in GetComponentsInChildren order, including inactive children.
        /// </summary>
        private static Component FindNumericOrPercentTMP(GameObject root)
        {
            if (root == null) return null;
            var tmpType = Type.GetType("TMPro.TMP_Text, Unity.TextMeshPro")
                       ?? Type.GetType("TMPro.TextMeshProUGUI, Unity.TextMeshPro");
            if (tmpType == null) return null;
            var textProp = tmpType.GetProperty("text");
            if (textProp == null) return null;
            foreach (var comp in root.GetComponentsInChildren(tmpType, true))
            {
                if (comp == null) continue;
                var val = textProp.GetValue(comp) as string ?? "";
                if (string.IsNullOrWhiteSpace(val)) continue;
                if (val.EndsWith("%")) return comp;
                if (float.TryParse(val, out _)) return comp;
            }
            return null;
        }

        /// <summary>
        /// True as soon as any TextMeshPro text is a word rather than blank, numeric or a
        /// percentage. It returns false when TextMeshPro cannot be resolved, which sends Inject
        /// down the borrowed-label path.
        /// </summary>
        private static bool HasNonNumericTMP(GameObject go)
        {
            var tmpType = Type.GetType("TMPro.TMP_Text, Unity.TextMeshPro")
                       ?? Type.GetType("TMPro.TextMeshProUGUI, Unity.TextMeshPro");
            if (tmpType == null) return false;
            var textProp = tmpType.GetProperty("text");
            if (textProp == null) return false;
            foreach (var comp in go.GetComponentsInChildren(tmpType, true))
            {
                if (comp == null) continue;
                var val = textProp.GetValue(comp) as string ?? "";
                if (string.IsNullOrWhiteSpace(val)) continue;
                if (float.TryParse(val, out _)) continue;
                if (val.EndsWith("%")) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by short type name in any namespace. Object.Destroy takes effect at the end of
        /// the frame, so these components still exist while the rest of Inject runs.
        /// </summary>
        private static void StripLocalize(GameObject root)
        {
            if (root == null) return;
            var comps = root.GetComponentsInChildren<Component>(true);
            foreach (var c in comps)
            {
                if (c == null) continue;
                var tname = c.GetType().Name;
                if (tname == "Localize" || tname == "LocalizeText" || tname == "UITooltip")
                    UnityEngine.Object.Destroy(c);
            }
        }

        private static void OffsetBelowSibling(GameObject clone, Transform source)
        {
            var parent = clone.transform.parent;
            if (parent == null) return;
            if (parent.GetComponent<VerticalLayoutGroup>() != null) return;
            if (parent.GetComponent<GridLayoutGroup>() != null) return;

            var cloneRect = clone.GetComponent<RectTransform>();
            var sourceRect = source.GetComponent<RectTransform>();
            if (cloneRect == null || sourceRect == null) return;

            float rowHeight = Mathf.Max(sourceRect.rect.height, 40f) + 8f;
            float lowestY = sourceRect.anchoredPosition.y;

            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child == clone.transform) continue;
                var rt = child.GetComponent<RectTransform>();
                if (rt == null) continue;
                if (rt.anchoredPosition.y < lowestY) lowestY = rt.anchoredPosition.y;
            }

            cloneRect.anchoredPosition = new Vector2(
                sourceRect.anchoredPosition.x,
                lowestY - rowHeight);
        }

        /// <summary>
        /// Rewrites the first non-blank, non-numeric TextMeshPro text under the row and stops
        /// there. Only when TextMeshPro is unavailable or no such text is found does it fall back
        /// to the first matching legacy UI Text.
        /// </summary>
        private static void SetCloneLabel(GameObject cloneRow, string newText)
        {
            var tmpType = Type.GetType("TMPro.TMP_Text, Unity.TextMeshPro")
                       ?? Type.GetType("TMPro.TextMeshProUGUI, Unity.TextMeshPro");
            if (tmpType != null)
            {
                var textProp = tmpType.GetProperty("text");
                var tmps = cloneRow.GetComponentsInChildren(tmpType, true);
                foreach (var comp in tmps)
                {
                    if (comp == null || textProp == null) continue;
                    var val = textProp.GetValue(comp) as string ?? "";
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    if (float.TryParse(val, out _)) continue;
                    textProp.SetValue(comp, newText);
                    return;
                }
            }

            var texts = cloneRow.GetComponentsInChildren<UnityEngine.UI.Text>(true);
            foreach (var t in texts)
            {
                if (t == null || string.IsNullOrWhiteSpace(t.text)) continue;
                if (float.TryParse(t.text, out _)) continue;
                t.text = newText;
                break;
            }
        }
    }
}
