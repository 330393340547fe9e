using System;

namespace BriraVio.Data
{
    /// <summary>
    /// Represents one stack of items held in a vault.
    /// </summary>
    [Serializable]
    public class VaultItem
    {
        /// <summary>
        /// Item prefab name (used to look the item up in ObjectDB).
        /// </summary>
        public string PrefabName { get; set; }

        /// <summary>
        /// Item name (for display).
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Number of items in the stack.
        /// </summary>
        public int Amount { get; set; }

        /// <summary>
        /// Create an empty vault item.
        /// </summary>
        public VaultItem()
        {
        }

        /// <summary>
        /// Create a vault item with values.
        /// </summary>
        /// <param name="prefabName">Item prefab name.</param>
        /// <param name="displayName">Item name for display.</param>
        /// <param name="amount">Number of items.</param>
        public VaultItem(string prefabName, string displayName, int amount)
        {
            PrefabName = prefabName;
            DisplayName = displayName;
            Amount = amount;
        }
    }
}
