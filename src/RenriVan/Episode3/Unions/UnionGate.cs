using UnityEngine;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// Prompts a player who has no union once per character.
    /// <para>It waits five seconds after the player appears so the world and player are
    /// settled, and defers while another menu is open rather than dismissing the prompt.</para>
    /// </summary>
    public class UnionGate : MonoBehaviour
    {
        private float _timer;
        private bool  _prompted;

        private void Update()
        {
            var lp = Player.m_localPlayer;
            if (lp == null)
            {
                // Resetting both lets the next character that spawns get its own prompt and delay.
                _timer = 0f;   // re-arm on the next character
                _prompted = false;
                return;
            }
            if (_prompted) return;

            // A player already in a union is marked prompted so no prompt appears later for that
            // character.
            if (UnionMembership.GetUnion(lp) != UnionType.None) { _prompted = true; return; }

            _timer += Time.deltaTime;
            if (_timer < 5f) return;   // world + player settled — see class doc
            if (UnionSelectionUI.IsOpen) { _prompted = true; return; }   // opened elsewhere; nothing to add

            // Another menu owns the screen — ask when it's closed.
            if (Menu.IsVisible() || (InventoryGui.instance != null && InventoryGui.IsVisible())) return;

            _prompted = true;
            UnionSelectionUI.Show();
        }
    }
}
