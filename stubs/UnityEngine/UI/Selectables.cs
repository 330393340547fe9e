// Stand-in for Unity: UnityEngine.UI controls (Selectable, Button, Toggle, Slider, InputField, ScrollRect, ColorBlock) — values kept, events really invoked.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f) };
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] private bool m_IsOn;

        public bool isOn
        {
            get => m_IsOn;
            set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged?.Invoke(value); }
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private float m_Value;

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
        public float value { get => m_Value; set => Set(value); }

        private void Set(float v)
        {
            // Only clamps, whereas Unity also rounds when wholeNumbers is set, a setting this stub
            // lacks.
            v = Mathf.Clamp(v, m_MinValue, m_MaxValue);
            if (m_Value == v) return;
            m_Value = v;
            onValueChanged?.Invoke(v);
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        [SerializeField] private string m_Text = "";
        /// <summary>
        /// Stores the string as given, unlike Unity, whose setter also filters characters by
        /// contentType and raises onValueChanged, an event this stub does not have.
        /// </summary>
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public ContentType contentType;

        // Keyboard focus: what is typed (the screen harness's typing) goes into the focused field.
        public void ActivateInputField() => StandInScreen.Focus(this);
        public void DeactivateInputField() { if (StandInScreen.IsFocused(this)) StandInScreen.Focus(null); }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
    }
}
