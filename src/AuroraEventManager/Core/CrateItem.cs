/*
 * Holds one crate row: a prefab name, with an optional "@level" suffix, and its count.
 */
namespace AuroraEventManager.Core
{
    public class CrateItem
    {
        public string PrefabName;
        public int Amount;
    }
}
