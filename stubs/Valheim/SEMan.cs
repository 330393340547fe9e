// Stand-in for the game (Valheim): a character's status effects — add by hash or instance, ttl ticking, remove, look-ups.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    /// <summary>
    /// m_nview is stored but unused, so effects are added and removed only locally, without the
    /// network routing the game's SEMan does through the character's view.
    /// </summary>
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se != null && se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0) return null;
        var existing = GetStatusEffect(nameHash);
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null) return false;
        var own = m_statusEffects.Contains(se) ? se : GetStatusEffect(se.NameHash());
        if (own == null) return false;
        m_statusEffects.Remove(own);
        if (!quiet) own.Stop();
        return true;
    }

    // Ticks every effect once; effects past their ttl stop and are removed.
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            if (se == null) { m_statusEffects.Remove(se); continue; }
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { m_statusEffects.Remove(se); se.Stop(); }
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (var se in m_statusEffects.ToArray()) se?.OnDamaged(hit, attacker);
    }

    public void ApplyDamageMods(ref HitData.DamageTypes damage)
    {
        foreach (var se in m_statusEffects) if (se is SE_Stats st) damage.ApplyMods(st.m_mods);
    }

    public void ModifySpeed(float baseSpeed, ref float speed)
    {
        foreach (var se in m_statusEffects) se?.ModifySpeed(baseSpeed, ref speed, m_character, Vector3.zero);
    }

    public void ModifyStaminaRegen(ref float regen)
    {
        foreach (var se in m_statusEffects) if (se is SE_Stats st) regen *= st.m_staminaRegenMultiplier;
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
        foreach (var se in m_statusEffects) if (se is SE_Stats st) drain += baseDrain * st.m_runStaminaDrainModifier;
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (var se in m_statusEffects) if (se is SE_Stats st) limit += st.m_addMaxCarryWeight;
    }
}
