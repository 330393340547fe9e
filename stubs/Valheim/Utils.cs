// Stand-in for the game (Valheim): small shared helpers.
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject != null ? gameObject.name : "");

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;
}
