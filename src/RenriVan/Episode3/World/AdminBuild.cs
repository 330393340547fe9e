using HarmonyLib;

namespace RenriVan.Episode3.World
{
    /// <summary>
    /// Admin build mode, toggled with the cheat command <c>admbuild</c>. While it is on, every piece
    /// the local player places is an admin landmark: its ZDO carries <see cref="LandmarkKey"/>, so the
    /// <see cref="SpawnJanitor"/> spares it, and the blueprint check never records it as a rogue free
    /// placement (AuroraBlueprints reads <see cref="Active"/>).
    /// </summary>
    public static class AdminBuild
    {
        public const string LandmarkKey = "aurora_admbuild";

        public static bool Active;

        private static bool _registered;

        public static void RegisterCommand()
        {
            // Terminal.ConsoleCommand registers itself when constructed, so it is created only once.
            if (_registered) return;
            _registered = true;
            new Terminal.ConsoleCommand("admbuild", "Toggle admin build mode: pieces you place become landmarks the spawn janitor keeps", (args) =>
            {
                Active = !Active;
                args.Context.AddString(Active
                    ? "Admin build ON — pieces you place now are landmarks (kept by the spawn janitor, never judged as blueprint exploits)."
                    : "Admin build OFF.");
            }, true);
        }
    }

    /// <summary>Stamps the landmark flag on pieces the local player places while admin build is on.</summary>
    [HarmonyPatch(typeof(Piece), "SetCreator")]
    public static class AdminBuild_StampLandmark
    {
        private static void Postfix(Piece __instance)
        {
            try
            {
                if (!AdminBuild.Active || __instance == null) return;
                var p = Player.m_localPlayer;
                if (p == null || __instance.GetCreator() != p.GetPlayerID()) return;
                __instance.GetComponent<ZNetView>()?.GetZDO()?.Set(AdminBuild.LandmarkKey, true);
            }
            catch { }
        }
    }
}
