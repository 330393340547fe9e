// Stand-in for the game (Valheim): one hit — damage by type, attacker, point, direction, push and stagger.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class HitData
{
    public enum DamageType { Damage, Blunt, Slash }
    /// <summary>
    /// These enums hold only a few of the game's values, which include more modifiers such as Weak
    /// and Immune and a type for each damage.
    /// </summary>
    public enum DamageModifier { Normal, Resistant }
    public enum HitType { Undefined, Self }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // Tool damage (chop, pickaxe) only works on trees and rocks, so it does not count against a creature.
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes o, float multiplier = 1f)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier; m_pierce += o.m_pierce * multiplier;
            m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier; m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier;
            m_lightning += o.m_lightning * multiplier; m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }

        // Resistant halves the damage of that type; Damage covers every type.
        public void ApplyMods(List<DamageModPair> mods)
        {
            // Any other modifier or type is left untouched here, whereas the game scales each
            // damage type by its own modifier.
            if (mods == null) return;
            foreach (var m in mods)
            {
                if (m.m_modifier != DamageModifier.Resistant) continue;
                if (m.m_type == DamageType.Damage) Modify(0.5f);
                else if (m.m_type == DamageType.Blunt) m_blunt *= 0.5f;
                else if (m.m_type == DamageType.Slash) m_slash *= 0.5f;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public float m_backstabBonus = 1f;
    public bool m_blockable;
    public bool m_dodgeable;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (var c in Character.GetAllCharacters()) if (c != null && c.GetZDOID() == m_attacker) return c;
        return null;
    }
}
