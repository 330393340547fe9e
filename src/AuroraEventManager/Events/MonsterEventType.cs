/*
 * Two monster event kinds; declaration order sets their integer values.
 */
namespace AuroraEventManager.Events
{
    public enum MonsterEventType
    {
        Giant,
        Swarm
    }
}
