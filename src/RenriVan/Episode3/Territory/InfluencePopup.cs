/*
 * Floats blue text above a player, nudged randomly sideways so repeated popups don't overlap
 * exactly; a null player or any display error is silently ignored.
 */
using UnityEngine;

namespace RenriVan.Episode3.Territory
{
    public static class InfluencePopup
    {
        private static readonly Color InfluenceBlue = new Color(0.44f, 0.8f, 1f);

        public static void Show(Player p, string text)
        {
            if (p == null) return;
            try
            {
                // Lands 2.2 units above the player, offset up to 0.25 either way on x and z.
                Vector3 at = p.transform.position + Vector3.up * 2.2f
                           + new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), 0f,
                                         UnityEngine.Random.Range(-0.25f, 0.25f));
                RenriVan.Episode3.Capital.WorldFadeText.Show(at, text, InfluenceBlue);
            }
            catch { }
        }
    }
}
