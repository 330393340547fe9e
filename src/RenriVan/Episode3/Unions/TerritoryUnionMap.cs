using RenriVan.Episode3.Territory;
using UnityEngine;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// Maps world positions and grid cells to the Trade Union that holds the ground there,
    /// as reported by <c>UnionInfluence.OwnerAt</c>.
    /// </summary>
    public static class TerritoryUnionMap
    {
        /// <summary>Which Trade Union owns the ground at a world position, if any.</summary>
        public static UnionType ForWorld(Vector3 pos) => UnionInfluence.OwnerAt(pos);

        /// <summary>Which Trade Union owns a tile, if any. <c>UnionType.None</c> = not a union holding.</summary>
        public static UnionType ForCell(int x, int y) => ForCell(new Vector2i(x, y));

        public static UnionType ForCell(Vector2i cell)
        {
            try
            {
                // Resolves a tile by its centre point, so ownership is whatever UnionInfluence
                // reports there.
                var world = BriraVio.Utils.GridUtils.GridToWorldCenter(cell);
                return UnionInfluence.OwnerAt(world);
            }
            catch { return UnionType.None; }
        }

        /// <summary>The union definition for whoever holds <paramref name="cell"/>, or <c>null</c>.</summary>
        public static UnionDef DefFor(Vector2i cell) => UnionRegistry.Get(ForCell(cell));

        /// <summary>Colour of whoever holds <paramref name="cell"/>.</summary>
        public static Color ColorFor(Vector2i cell)
        {
            var u = DefFor(cell);
            return u != null ? u.Color : Color.gray;   // unclaimed ground stays neutral grey
        }
    }
}
