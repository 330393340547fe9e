using HarmonyLib;

namespace RenriVan.Episode3.HelsSpell
{
    // Pacts last until logout: the session resets, so every login is a fresh run.
    [HarmonyPatch(typeof(Game), "Logout")]
    public static class HelsSpell_Logout
    {
        /// <summary>
        /// Runs before the game's own logout, so the session is cleared even if logout throws; a
        /// null Instance means there is nothing to clear.
        /// </summary>
        static void Prefix() => HelsSpellManager.Instance?.ResetSession();
    }
}
