// Stand-in for the game (Valheim): a status effect that changes a character's stats (regen, speed, carry weight, damage mods…).
using System.Collections.Generic;
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier;
    public float m_speedModifier;
    public float m_addMaxCarryWeight;
    public float m_addArmor;
    public float m_fallDamageModifier;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_raiseSkillModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        speed += baseSpeed * m_speedModifier;
    }
}
