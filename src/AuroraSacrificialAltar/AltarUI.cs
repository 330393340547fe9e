/*
 * Runs the altar window as an IMGUI state machine in three phases. The choosing phase has neither
 * _flicker nor _reward set. The flicker phase starts when _flicker is filled by Sacrifice. The
 * result phase begins once Reveal clears _flicker and _reward is shown. Open resets these phases,
 * DrawWindow draws each phase and calls Sacrifice, Update calls Reveal when the flicker time ends,
 * and Reveal gives the item and summons the offered trophies.
 */
using System.Collections.Generic;
using RenriVan.Episode3.Altar;
using UnityEngine;

namespace AuroraSacrificialAltar
{
    /// <summary>
    /// The altar's window, opened by using the altar piece: the player picks trophies from the
    /// inventory and offers them; the reward flickers, Odin speaks, the reward is given, and the
    /// offered trophies rise as the altar's creature wave.
    /// </summary>
    public class AltarUI : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake; AltarPiece.Interact does nothing while this is null.
        /// </summary>
        public static AltarUI Instance { get; private set; }

        private const float FlickerSeconds = 1.5f;
        private const int FlickerCount = 12;

        private bool _open;
        private Vector3 _altarPos;
        /// <summary>
        /// One entry per trophy laid down, so a trophy offered twice appears twice; the list is
        /// passed to the reward, dialogue and summon.
        /// </summary>
        private readonly List<string> _offering = new List<string>();
        private List<SacrificeReward> _flicker;
        private float _flickerUntil;
        private SacrificeReward _reward;
        private string _dialogue;
        /// <summary>
        /// Centred using the screen size when the component is created, so on a 1920x1080 screen
        /// the window starts at x = 960 - 220 = 740 and y = 540 - 240 = 300.
        /// </summary>
        private Rect _rect = new Rect(Screen.width / 2f - 220f, Screen.height / 2f - 240f, 440f, 480f);

        public static bool IsAltarOpen() => Instance != null && Instance._open;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Clearing every phase field makes a reopened window start in the choosing phase, even
        /// after a previous sacrifice was shown.
        /// </summary>
        public void Open(Vector3 altarPos)
        {
            _altarPos = altarPos;
            _offering.Clear();
            _flicker = null;
            _reward = null;
            _dialogue = null;
            _open = true;
        }

        public void Close()
        {
            _open = false;
        }

        private void Update()
        {
            if (!_open) return;
            // While the reward flickers the offering is already taken, so the window stays open.
            if (_flicker != null)
            {
                // Reveal clears _flicker, so it runs only once per sacrifice.
                if (Time.time >= _flickerUntil) Reveal();
                return;
            }
            // Escape is ignored during the flicker, so the window can close only while choosing or
            // when the result is shown.
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        private void OnGUI()
        {
            if (!_open) return;
            // The returned rect carries any drag made through GUI.DragWindow, and storing it keeps
            // the window where it was moved. The fixed id keeps the window identified across
            // frames.
            _rect = GUILayout.Window(0x41544C52, _rect, DrawWindow, "Sacrificial Altar");
        }

        private void DrawWindow(int id)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Close(); return; }

            if (_flicker != null)
            {
                // Cycles ten options per second: at Time.time 3.47, 34 % 12 = 10 shows option 10.
                var option = _flicker[(int)(Time.time * 10f) % _flicker.Count];
                GUILayout.Label($"{option.Amount} {option.DisplayName}");
            }
            else if (_reward != null)
            {
                GUILayout.Label(_dialogue);
                GUILayout.Label($"Odin grants you {_reward.Amount} {_reward.DisplayName}.");
                if (GUILayout.Button("Close")) Close();
            }
            else
            {
                GUILayout.Label("Lay trophies upon the altar:");
                // Rebuilt from the current inventory on every GUI pass.
                foreach (var pair in TrophiesIn(player.GetInventory()))
                {
                    int offered = _offering.FindAll(t => t == pair.Key).Count;
                    // Remaining count = stack total minus copies already offered, so a stack of 3
                    // with 2 offered shows "(1)", and the button disappears after the third.
                    if (offered < pair.Value && GUILayout.Button($"Offer {pair.Key} ({pair.Value - offered})"))
                        _offering.Add(pair.Key);
                }
                GUILayout.Label($"Offering: {_offering.Count} trophy(ies)");
                if (_offering.Count > 0 && GUILayout.Button("Sacrifice")) Sacrifice(player);
                if (GUILayout.Button("Close")) Close();
            }
            GUI.DragWindow();
        }

        /// <summary>
        /// Sums stacks per drop-prefab name, so two stacks of 2 and 3 of one trophy give 5. Items
        /// without a drop prefab pass a null name to TrophyData.IsTrophy.
        /// </summary>
        private static Dictionary<string, int> TrophiesIn(Inventory inventory)
        {
            var trophies = new Dictionary<string, int>();
            foreach (var item in inventory.GetAllItems())
            {
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (!TrophyData.IsTrophy(prefab)) continue;
                trophies.TryGetValue(prefab, out int n);
                trophies[prefab] = n + item.m_stack;
            }
            return trophies;
        }

        private void Sacrifice(Player player)
        {
            Inventory inventory = player.GetInventory();
            // Each entry removes one item from the first matching stack found. An entry with no
            // matching item removes nothing, but it still counts toward the favor, the reward and
            // the summon below.
            foreach (string trophy in _offering)
            {
                var item = inventory.GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == trophy);
                if (item != null) inventory.RemoveItem(item, 1);
            }

            // favor and hasBoss only shape the flicker options and the dialogue. The reward itself
            // comes from CalculateReward over the whole offering.
            int favor = 0;
            bool hasBoss = false;
            foreach (string trophy in _offering)
            {
                favor += TrophyData.GetFavorValue(trophy);
                hasBoss |= TrophyData.IsBossTrophy(trophy);
            }
            _reward = SacrificeManager.CalculateReward(_offering);
            _dialogue = OdinDialogue.GetDialogue(_offering.Count, hasBoss);
            _flicker = SacrificeManager.GenerateFlickerOptions(FlickerCount, favor, hasBoss);
            _flickerUntil = Time.time + FlickerSeconds;
        }

        private void Reveal()
        {
            // Cleared first, so the window moves on to the result phase. With no player or no
            // reward nothing is given and nothing is summoned.
            _flicker = null;
            Player player = Player.m_localPlayer;
            if (player == null || _reward == null) return;

            GameObject prefab = ObjectDB.instance?.GetItemPrefab(_reward.PrefabName);
            // A missing reward prefab only logs a warning, and the message and summon still
            // follow.
            if (prefab != null) player.GetInventory().AddItem(prefab, _reward.Amount);
            else Plugin.Log.LogWarning($"Reward item '{_reward.PrefabName}' not found.");
            player.Message(MessageHud.MessageType.Center, $"{_dialogue}\nOdin grants you {_reward.Amount} {_reward.DisplayName}.");

            // Passes a copy, so a later Open clearing _offering leaves the summon's list
            // unchanged.
            AltarEvent.Summon(_altarPos, new List<string>(_offering));
        }
    }
}
