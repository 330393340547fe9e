/*
 * Every three seconds, makes the local player's union passive effect match their current union.
 * Refresh removes the effect when there is no union. It rebuilds the effect when the union differs
 * from `_applied` or the effect is missing. A rebuilt effect takes its name, tooltip and icon from
 * the union's data, and UnionPerks.Configure sets its stats.
 */
using UnityEngine;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// Keeps the local player's union passive SE in sync with their membership.
    /// Checked idempotently every few seconds — covers joining, leaving,
    /// reconnect, and ownership transitions without event wiring on each.
    /// </summary>
    public class UnionBuffManager : MonoBehaviour
    {
        private float _timer;
        private const string BuffName = "SE_AuroraUnion";
        private UnionType _applied = UnionType.None;

        private void Update()
        {
            _timer += Time.deltaTime;
            if (_timer < 3f) return;
            _timer = 0f;
            Refresh();
        }

        private void Refresh()
        {
            var lp = Player.m_localPlayer;
            // With no player, forgetting the applied union makes the next character get a fresh
            // effect.
            if (lp == null) { _applied = UnionType.None; return; }

            var se = lp.GetSEMan();
            if (se == null) return;

            // Lookup uses the hash of BuffName, the same name given to every created effect at
            // 201.
            int hash = BuffName.GetStableHashCode();
            var existing = se.GetStatusEffect(hash);
            var union = UnionMembership.GetUnion(lp);

            if (union == UnionType.None)
            {
                if (existing != null) se.RemoveStatusEffect(existing, false);
                _applied = UnionType.None;
                return;
            }

            // Already correct for this union → nothing to do.
            if (_applied == union && existing != null) return;

            // Drops the previous union's effect before adding the new one.
            if (existing != null) se.RemoveStatusEffect(existing, false);

            var stats = ScriptableObject.CreateInstance<SE_Stats>();
            stats.name = BuffName;

            var def = UnionRegistry.Get(union);
            stats.m_name    = def != null ? def.Name : "Trade Union";
            stats.m_tooltip =
                def != null ? def.Tagline + "\n\n" + UnionPerks.BuffSummary(union)
                            : UnionPerks.BuffSummary(union);
            stats.m_ttl  = 0;
            stats.m_icon = TryGetIcon(UnionPerks.IconItem(union));

            UnionPerks.Configure(stats, union);
            se.AddStatusEffect(stats);
            _applied = union;
            Episode3Core.Log?.LogInfo($"[UnionBuff] Applied {union} passive buff.");
        }

        /// <summary>
        /// Returns the first icon of the named item prefab, or null if ObjectDB, the prefab, its
        /// item data or icons are missing or the lookup throws.
        /// </summary>
        private static Sprite TryGetIcon(string itemName)
        {
            try
            {
                var go   = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                var icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                    ? item.m_itemData.m_shared.m_icons : null;
                if (icons != null && icons.Length > 0) return icons[0];
            }
            catch { }
            return null;
        }
    }
}
