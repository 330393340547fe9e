using System.Collections.Generic;
using UnityEngine;

namespace RenriVan.Episode3.HelsSpell
{
    /// <summary>
    /// "Hel's Spell" — a run power for one player. After each interval of
    /// active play the timer holds and a pick of perks / curses for this
    /// session is offered. Picks stack on the local player as a Valheim
    /// status effect, so the effect is a normal local stat change (speed,
    /// weight, regen, armor, …).
    ///
    /// One lightweight MonoBehaviour driving a 1 Hz apply tick.
    /// </summary>
    public class HelsSpellManager : MonoBehaviour
    {
        public static HelsSpellManager Instance { get; private set; }

        /// <summary>All spells the player has taken this session.</summary>
        public static readonly List<HelsSpellCards.Spell> Taken = new List<HelsSpellCards.Spell>();

        /// <summary>True while a pick is on screen and the timer is held.</summary>
        public static bool DrawPending { get; private set; }

        float _activeSeconds;
        float _lastInputTime;
        Vector3 _lastPos;
        float _applyTick;
        long _lastPlayerId;

        static SE_Stats _se;

        void Awake() { Instance = this; }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        static bool Enabled
        {
            // When the config entry isn't bound, the spell counts as enabled.
            get { return Episode3Config.HelsSpellEnabled == null || Episode3Config.HelsSpellEnabled.Value; }
        }

        /// <summary>Seconds of activity between picks.</summary>
        public static float IntervalSeconds
        {
            // Config is in minutes with a floor of 0.25 (15 s), and the default is 30 minutes. For
            // example, 10 minutes gives 600 s.
            get { return 60f * (Episode3Config.HelsSpellIntervalMinutes != null ? Mathf.Max(0.25f, Episode3Config.HelsSpellIntervalMinutes.Value) : 30f); }
        }

        /// <summary>Seconds of no reported activity before the timer stops.</summary>
        static float AfkSeconds
        {
            // Floored at 5 s and defaults to 60 s, so a zero or negative setting can't make the
            // player count as idle at once.
            get { return Episode3Config.HelsSpellAfkSeconds != null ? Mathf.Max(5f, Episode3Config.HelsSpellAfkSeconds.Value) : 60f; }
        }

        public static float Progress
        {
            // Fraction of the interval done, clamped to 0..1. For example, 900 s of an 1800 s
            // interval gives 0.5.
            get { return Instance == null ? 0f : Mathf.Clamp01(Instance._activeSeconds / IntervalSeconds); }
        }

        public static float SecondsRemaining
        {
            get { return Instance == null ? 0f : Mathf.Max(0f, IntervalSeconds - Instance._activeSeconds); }
        }

        /// <summary>
        /// True while the player has been inactive. Drives the
        /// "The Hel's Spell is currently on hold since no activity was
        /// reported." state of the panel.
        /// </summary>
        public static bool IsIdle
        {
            get { return Instance != null && (Time.time - Instance._lastInputTime) > AfkSeconds; }
        }

        void Update()
        {
            if (!Enabled) return;

            Player local = Player.m_localPlayer;
            // No local player, as on logout or in the menu, ends the session and drops all picks.
            if (local == null)
            {
                ResetSession();
                return;
            }

            long id = local.GetPlayerID();
            // _lastPlayerId starts at 0, so the first player seen also lands here. Seeding
            // position and input time makes the new session start active instead of idle, and
            // keeps the spawn position from counting as movement.
            if (id != _lastPlayerId)
            {
                _lastPlayerId = id;
                ResetSession();
                _lastPos = local.transform.position;
                _lastInputTime = Time.time;
            }

            TrackActivity(local);

            // Re-asserts the buff every second — cheap, and means the
            // status effect survives anything that strips it.
            _applyTick += Time.deltaTime;
            if (_applyTick >= 1f)
            {
                // Reset to zero rather than reduced, so a long frame still triggers only one
                // apply.
                _applyTick = 0f;
                ApplyLocal(local);
            }

            // Tick the session clock. Pauses while a card is on screen or the
            // player has been away from the keyboard.
            if (DrawPending) return;
            if ((Time.time - _lastInputTime) > AfkSeconds) return;
            _activeSeconds += Time.deltaTime;

            if (_activeSeconds >= IntervalSeconds)
            {
                // Set to zero rather than reduced by the interval, so the last frame's overshoot
                // is dropped. DrawPending then holds the clock, so only one pick is offered per
                // interval.
                _activeSeconds = 0f;
                OfferDraw();
            }
        }

        /// <summary>Movement, any key press or mouse movement counts as activity.</summary>
        void TrackActivity(Player p)
        {
            Vector3 pos = p.transform.position;
            // A squared distance of 0.25 means 0.5 m. _lastPos only moves when this is crossed, so
            // slow drift adds up until it passes the threshold.
            if ((pos - _lastPos).sqrMagnitude > 0.25f)
            {
                _lastPos = pos;
                _lastInputTime = Time.time;
            }
            else if (Input.anyKey || Input.GetAxisRaw("Mouse X") != 0f || Input.GetAxisRaw("Mouse Y") != 0f)
            {
                _lastInputTime = Time.time;
            }
        }

        void OfferDraw()
        {
            // The clock stays held until Choose or ResetSession clears this flag.
            DrawPending = true;
            HelsSpellUI.Instance?.ShowDraw();
        }

        /// <summary>Called by the panel when the player commits a pick (or "none").</summary>
        public void Choose(HelsSpellCards.Spell spell)
        {
            // A null pick adds no spell; it only grants the Rested bonus below.
            DrawPending = false;

            if (spell == null)
            {
                GrantComfort();
                return;
            }

            Taken.Add(spell);
            // Applied right away so the pick takes effect without waiting for the next 1 s tick.
            ApplyLocal(Player.m_localPlayer);
            SpawnPickVfx(Player.m_localPlayer, spell.Rarity);

            string rarityHex = HelsSpellCards.ColorOf(spell.Rarity);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                $"<color={rarityHex}>{spell.Name}</color>\n" +
                $"<color=#9FE0A0>{spell.Boon}</color>   <color=#FF8A5A>{spell.Bane}</color>");

            // Announce the pick in chat.
            // Legendary and epic picks get a louder line.
            try
            {
                Player me = Player.m_localPlayer;
                if (me != null)
                {
                    // Only legendary and epic picks get the extra wording; other rarities get
                    // none.
                    string epicLine = spell.Rarity == HelsSpellCards.Rarity.Legendary ? " a <b>LEGENDARY</b> pact:"
                                    : spell.Rarity == HelsSpellCards.Rarity.Epic ? " an epic pact:"
                                    : "";
                    Chat.instance?.AddString($"<color=#B07FD0>[Hel's Spell]</color> {me.GetPlayerName()} took{epicLine} <color={rarityHex}><b>{spell.Name}</b></color> — {spell.Boon} / {spell.Bane}");
                }
            }
            catch { /* chat line is cosmetic */ }
        }

        /// <summary>
        /// One-shot VFX burst on pick, styled by rarity. Spawns the first
        /// vanilla prefab that exists — defensive so a renamed vanilla
        /// prefab can't throw, and silently does nothing if none resolve.
        /// </summary>
        static void SpawnPickVfx(Player p, HelsSpellCards.Rarity rarity)
        {
            if (p == null || ZNetScene.instance == null) return;
            try
            {
                Vector3 at = p.transform.position + Vector3.up * 1f;

                // Every pick: the spirit-burst / soul-fizzle.
                TrySpawnFirst(at, "vfx_ghost_death", "vfx_wraith_death", "vfx_odin_despawn");
                TrySpawnFirst(at, "sfx_ghost_death", "sfx_wraith_death");

                // Legendary adds a firework burst on top.
                if (rarity == HelsSpellCards.Rarity.Legendary)
                {
                    TrySpawnFirst(at, "vfx_Firework_Rocket_Purple", "vfx_Firework_Rocket_Red");
                    TrySpawnFirst(at, "sfx_firework_explode");
                }
            }
            catch { /* cosmetic only */ }
        }

        static void TrySpawnFirst(Vector3 pos, params string[] prefabNames)
        {
            foreach (string n in prefabNames)
            {
                GameObject p = ZNetScene.instance.GetPrefab(n);
                if (p == null) continue;
                // Only the first prefab found is spawned; later names are fallbacks.
                Object.Instantiate(p, pos, Quaternion.identity);
                return;
            }
        }

        /// <summary>"None" pick — a small consolation so the choice isn't punishing.</summary>
        void GrantComfort()
        {
            try
            {
                Player p = Player.m_localPlayer;
                SEMan sem = p != null ? p.GetSEMan() : null;
                if (sem == null) return;

                int hash = "Rested".GetStableHashCode();
                // Extends an existing Rested effect, or adds one first. 600 s is the 10 minutes
                // shown in the message.
                StatusEffect st = sem.GetStatusEffect(hash) ?? sem.AddStatusEffect(hash, true, 0, 0f);
                if (st != null) st.m_ttl += 600f;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "<color=#9FE0A0>Fine. Have a sit down.</color>\n+10 minutes Rested");
            }
            catch { /* comfort is optional */ }
        }

        /// <summary>World transition / reset — drop the picks and the local buff.</summary>
        public void ResetSession()
        {
            // Update calls this every frame while there is no local player, so it returns early
            // once nothing is left to clear and skips the UI close and effect removal.
            if (Taken.Count == 0 && !DrawPending && _activeSeconds == 0f) return;

            Taken.Clear();
            DrawPending = false;
            _activeSeconds = 0f;
            HelsSpellUI.Instance?.CloseDraw();
            RemoveLocal();
        }

        // ----------------------------------------------------------------
        //  Stacking into one local status effect
        // ----------------------------------------------------------------

        /// <summary>
        /// Sums every taken spell into a single SE_Stats on the local
        /// player and writes it. Unused channels sit at 0 (neutral).
        /// </summary>
        public static void ApplyLocal(Player p)
        {
            try
            {
                if (p == null) return;
                SEMan sem = p.GetSEMan();
                if (sem == null) return;

                // A single static template, built once and reused across sessions. Its name
                // supplies the hash used to find and remove the effect, and a ttl of 0 keeps it
                // from timing out.
                if (_se == null)
                {
                    _se = ScriptableObject.CreateInstance<SE_Stats>();
                    _se.name = "AuroraHelsSpell";
                    _se.m_name = "Hel's Spell";
                    _se.m_ttl = 0f;
                }
                int hash = _se.NameHash();

                // With no picks the stacked effect is taken off rather than left at neutral
                // values.
                if (Taken.Count == 0)
                {
                    if (sem.HaveStatusEffect(hash)) sem.RemoveStatusEffect(hash, false);
                    return;
                }

                float speed = 0f, weight = 0f, hpRegen = 0f, stamRegen = 0f, eitrRegen = 0f;
                float armor = 0f, noise = 0f, stealth = 0f, runStam = 0f, raise = 0f, fall = 0f;

                foreach (var s in Taken)
                {
                    if (s == null) continue;
                    speed += s.Speed; weight += s.CarryWeight;
                    hpRegen += s.HpRegen; stamRegen += s.StamRegen; eitrRegen += s.EitrRegen;
                    armor += s.Armor; noise += s.Noise; stealth += s.Stealth;
                    runStam += s.RunStamDrain; raise += s.RaiseSkill; fall += s.FallDamage;
                }

                // Values are written to the instance the SEMan holds, found by hash, not to the
                // _se template. The effect is only added when it is missing.
                var st = sem.GetStatusEffect(hash) as SE_Stats
                         ?? sem.AddStatusEffect(_se, true, 0, 0f) as SE_Stats;
                if (st == null) return;

                st.m_speedModifier = speed;
                st.m_addMaxCarryWeight = weight;
                // Regen channels are multipliers of 1 plus the summed offsets, floored at 0.05.
                // For example, a sum of -1.2 gives 0.05 instead of a negative rate. The other
                // channels are additive, with 0 as neutral.
                st.m_healthRegenMultiplier = Mathf.Max(0.05f, 1f + hpRegen);
                st.m_staminaRegenMultiplier = Mathf.Max(0.05f, 1f + stamRegen);
                st.m_eitrRegenMultiplier = Mathf.Max(0.05f, 1f + eitrRegen);
                st.m_addArmor = armor;
                st.m_noiseModifier = noise;
                st.m_stealthModifier = stealth;
                st.m_runStaminaDrainModifier = runStam;
                st.m_raiseSkillModifier = raise;
                st.m_fallDamageModifier = fall;
            }
            catch { /* swallowed — a sync hiccup must not spam or crash */ }
        }

        static void RemoveLocal()
        {
            try
            {
                SEMan sem = Player.m_localPlayer?.GetSEMan();
                if (sem == null || _se == null) return;
                int hash = _se.NameHash();
                if (sem.HaveStatusEffect(hash)) sem.RemoveStatusEffect(hash, false);
            }
            catch { /* cosmetic */ }
        }

        /// <summary>Damage dealt multiplier from the session's cards.</summary>
        public static float DamageDealtMult()
        {
            float sum = 0f;
            foreach (var s in Taken) if (s != null) sum += s.DamageDealt;
            // Floored at 0.1, so cards summing to -0.95 give 0.1 and the result never reaches zero
            // or goes negative.
            return Mathf.Max(0.1f, 1f + sum);
        }

        /// <summary>Damage taken multiplier from the session's cards.</summary>
        public static float DamageTakenMult()
        {
            float sum = 0f;
            foreach (var s in Taken) if (s != null) sum += s.DamageTaken;
            return Mathf.Max(0.1f, 1f + sum);
        }
    }
}
