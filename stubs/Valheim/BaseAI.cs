// Stand-in for the game (Valheim): a creature's AI state — its target and whether it is alerted.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    protected Character m_targetCreature;
    protected bool m_alerted;
}
