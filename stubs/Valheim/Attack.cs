// Stand-in for the game (Valheim): one weapon attack — who swings, with what, and how fast.
using System;
using System.Runtime.CompilerServices;

[Serializable]
public class Attack
{
    public float m_speedFactor = 1f;
    [NonSerialized] public Humanoid m_character;

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character == null) return false;
        m_character = character;
        return true;
    }
}
