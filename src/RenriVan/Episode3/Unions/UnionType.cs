/*
 * Lists the union kinds, with None first so it is the zero default.
 */
namespace RenriVan.Episode3.Unions
{
    public enum UnionType
    {
        None,
        Lumber,
        Metal,
        Marine,
        Fortress,
        Runner,
        Boss,
        Thief
    }
}
