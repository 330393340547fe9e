// Stand-in for Jotunn: the library's plug-in id, the config types, the Utils namespace, and the hook the game stand-in calls.
using Jotunn.Managers;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    // Not part of Jotunn: what the game stand-in and tests call.
    public static class StandInHooks
    {
        // The last state GUIManager.BlockInput was given.
        public static bool InputBlocked { get; internal set; }

        // Called by StandInWorld.StartGame at the main menu, before the world's databases exist, as the
        // game's start raises them: handlers clone vanilla prefabs and add items/creatures.
        public static void VanillaPrefabsAvailable()
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            CreatureManager.RaiseVanillaCreaturesAvailable();
        }

        // Called at the end of ObjectDB.Awake/CopyOtherDB and ZNetScene.Awake: what the managers keep goes
        // into the databases before any patch on those methods runs.
        public static void DatabaseAwake()
        {
            ItemManager.Instance.RegisterAll();
            CreatureManager.Instance.RegisterAll();
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class CreatureConfig
    {
        public string Name { get; set; }
    }
}

namespace Jotunn.Utils
{
    // Only imported by src (no member named); marks the namespace.
    internal static class UtilsNamespace { }
}
