// Stand-in for the game (Valheim): a player's skill levels (0–100) by skill type.
using System.Collections.Generic;
using UnityEngine;

public class Skills
{
    public enum SkillType { Swords, Axes, Clubs, Bows, Unarmed, WoodCutting, Jump, Run }

    private readonly Dictionary<SkillType, float> m_skillData = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_skillData.TryGetValue(skill, out float v) ? v : 0f;
    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;
    /// <summary>
    /// Adds the value straight to the level; the game raises levels gradually through accumulated
    /// progress.
    /// </summary>
    public void RaiseSkill(SkillType skill, float value = 1f) { m_skillData[skill] = Mathf.Clamp(GetSkillLevel(skill) + value, 0f, 100f); }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (var kv in m_skillData) { pkg.Write((int)kv.Key); pkg.Write(kv.Value); }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_skillData[(SkillType)pkg.ReadInt()] = pkg.ReadSingle();
    }
}
