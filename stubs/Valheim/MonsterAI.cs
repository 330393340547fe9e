// Stand-in for the game (Valheim): a hostile creature's AI settings and current target.
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_attackPlayerObjects = true;
    public bool m_avoidFire;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;

    public Character GetTargetCreature() => m_targetCreature;
}
