// Stand-in for the game (Valheim): a timed status effect on a character (name, icon, tooltip, ttl, hooks subclasses override).
using System;
using System.Reflection;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public string m_startMessage = "";
    public string m_stopMessage = "";

    [NonSerialized] public float m_time;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();

    // A fresh instance with the serialised (public or [SerializeField]) fields copied, as instantiating an asset does.
    public StatusEffect Clone()
    {
        var copy = (StatusEffect)Activator.CreateInstance(GetType(), true);
        for (var t = GetType(); t != typeof(ScriptableObject); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))) f.SetValue(copy, f.GetValue(this));
        copy.name = name;
        return copy;
    }

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) character?.Message(MessageHud.MessageType.TopLeft, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime() { m_time = 0f; }

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage)) m_character?.Message(MessageHud.MessageType.TopLeft, m_stopMessage);
    }

    public virtual void OnDamaged(HitData hit, Character attacker) { }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }

    public virtual string GetTooltipString() => m_tooltip;

    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";
}
