/*
 * Three objective kinds; KillMonsters is the zero default value.
 */
namespace BriraVio.Data
{
    public enum ObjectiveType
    {
        KillMonsters,
        GatherResources,
        PayMaterials
    }
}
