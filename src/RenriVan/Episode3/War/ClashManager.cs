using System;
using RenriVan.Episode3.Territory;
using RenriVan.Episode3.Unions;
using UnityEngine;

namespace RenriVan.Episode3.War
{
    /// <summary>
    /// Border clashes (server). When a territory grows into another union's cells
    /// (<see cref="UnionInfluence.BorderContact"/>) the two unions become hostile: a clash is
    /// recorded in <see cref="Episode3Data.Wars"/> and PvP opens between them. The first kill
    /// between the two decides it — the winner swallows the loser's zones within
    /// <c>Clash.SwallowRadius</c> of the contact point, and the pair then rests for
    /// <c>Clash.CooldownMinutes</c> (<see cref="Episode3Data.ClashCooldowns"/>). No clash starts
    /// while the Land Rush runs.
    /// <para>It also runs the legacy War Cry when <c>War.Enabled</c> is on: a declared war drains
    /// <c>War.VaultLeechPerMinute</c> units a minute from the defender's vault into the attacker's,
    /// and ends in a truce once one side has dealt <c>War.WarDamageGoal</c> building damage — that
    /// side wins.</para>
    /// </summary>
    public class ClashManager : MonoBehaviour
    {
        public static ClashManager Instance { get; private set; }

        private bool _subscribed;
        private bool _sentInitial;
        private float _leechTimer;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (_subscribed) UnionInfluence.BorderContact -= OnBorderContact;
            if (Instance == this) Instance = null;
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private static bool Enabled => Episode3Config.ClashEnabled == null || Episode3Config.ClashEnabled.Value;

        private void Update()
        {
            if (!_subscribed)
            {
                UnionInfluence.BorderContact += OnBorderContact;
                _subscribed = true;
            }
            // Clashes saved before a restart are sent out once the RPCs are up.
            if (!_sentInitial && IsServer && WarRPC.Instance != null && ZRoutedRpc.instance != null)
            {
                _sentInitial = true;
                WarRPC.Instance.BroadcastState();
            }
            if (!IsServer) return;
            _leechTimer += Time.deltaTime;
            if (_leechTimer < 60f) return;
            _leechTimer = 0f;
            LeechVaults();
        }

        private static bool WarCryOn => Episode3Config.WarEnabled != null && Episode3Config.WarEnabled.Value;

        /// <summary>Server: a full War Bar declares war (legacy War Cry).</summary>
        public void Declare(UnionType attacker, UnionType defender, string player)
        {
            var mgr = Episode3Manager.Instance;
            var data = mgr?.Data;
            if (!IsServer || !WarCryOn || data == null || attacker == UnionType.None || defender == UnionType.None || attacker == defender) return;
            foreach (var w in data.Wars)
                if (w != null && w.Active && (w.Attacker == attacker || w.Defender == attacker || w.Attacker == defender || w.Defender == defender)) return;
            data.Wars.Add(new ActiveWar { Attacker = attacker, Defender = defender, Active = true, StartTicks = DateTime.UtcNow.Ticks });
            mgr.MarkDirty();
            Episode3Core.Log?.LogInfo($"[War] {player} ({attacker}) declared war on {defender}.");
            Announce($"<color=#FF8A5A>WAR!</color> <color=#FFD86A>{player}</color> of the {Name(attacker)} has declared war on the {Name(defender)}!");
            WarRPC.Instance?.BroadcastState();
        }

        /// <summary>Server: building damage one side dealt; the first to WarDamageGoal forces a truce and wins.</summary>
        public void AddWarDamage(UnionType dealer, UnionType target, float amount)
        {
            var mgr = Episode3Manager.Instance;
            var war = WarRPC.WarBetween(dealer, target);
            if (!IsServer || war == null || amount <= 0f) return;
            if (war.Attacker == dealer) war.AttackerDamage += amount; else war.DefenderDamage += amount;
            mgr?.MarkDirty();
            float goal = Episode3Config.WarDamageGoal != null ? Mathf.Max(1f, Episode3Config.WarDamageGoal.Value) : 5000f;
            float dealt = war.Attacker == dealer ? war.AttackerDamage : war.DefenderDamage;
            if (dealt < goal) return;
            war.Active = false;
            war.Winner = dealer;
            Announce($"<color=#8FE38F>Truce!</color> The {Name(dealer)} wins the war against the {Name(target)}.");
            WarRPC.Instance?.BroadcastState();
        }

        /// <summary>Each running war moves VaultLeechPerMinute units from the defender's vault to the attacker's.</summary>
        private static void LeechVaults()
        {
            var mgr = Episode3Manager.Instance;
            var data = mgr?.Data;
            if (!WarCryOn || data == null) return;
            int perMinute = Episode3Config.WarVaultLeechPerMinute != null ? Mathf.Max(0, Mathf.RoundToInt(Episode3Config.WarVaultLeechPerMinute.Value)) : 50;
            foreach (var w in data.Wars)
            {
                if (w == null || !w.Active || w.IsClash || perMinute <= 0) continue;
                var from = mgr.FindVault(w.Defender);
                if (from == null || from.Items.Count == 0) continue;
                var to = mgr.GetVault(w.Attacker);
                int left = perMinute;
                // The biggest stacks are drained first.
                var entries = new System.Collections.Generic.List<VaultEntry>(from.Items);
                entries.Sort((x, y) => y.Quantity.CompareTo(x.Quantity));
                foreach (var e in entries)
                {
                    if (left <= 0) break;
                    int take = (int)Math.Min(left, e.Quantity);
                    if (take <= 0 || !from.Withdraw(e.Item, take)) continue;
                    to.Deposit(e.Item, take);
                    left -= take;
                }
                if (left == perMinute) continue;
                mgr.MarkDirty();
                UnionVaultRPC.Broadcast(from, ZRoutedRpc.Everybody);
                UnionVaultRPC.Broadcast(to, ZRoutedRpc.Everybody);
            }
        }

        private void OnBorderContact(UnionType a, UnionType b, Vector3 contact)
        {
            try
            {
                if (!IsServer || !Enabled || a == UnionType.None || b == UnionType.None || a == b) return;
                if (RenriVan.Episode3.Events.LandRush.Active) return;
                var mgr = Episode3Manager.Instance;
                var data = mgr?.Data;
                if (data == null) return;

                foreach (var w in data.Wars)
                    if (w != null && w.Active && w.Involves(a, b)) return;   // already at odds
                long now = DateTime.UtcNow.Ticks;
                foreach (var c in data.ClashCooldowns)
                    if (c != null && c.Matches(a, b) && c.UntilTicks > now) return;

                data.Wars.Add(new ActiveWar
                {
                    Attacker = a, Defender = b, IsClash = true, Active = true,
                    StartTicks = now, ContactX = contact.x, ContactZ = contact.z
                });
                mgr.MarkDirty();
                Episode3Core.Log?.LogInfo($"[Clash] {a} and {b} meet at ({contact.x:0}, {contact.z:0}).");
                Announce($"<color=#FF8A5A>Border clash!</color> The {Name(a)} and the {Name(b)} meet at the frontier — PvP is on between them. The first kill decides it.");
                WarRPC.Instance?.BroadcastState();
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[Clash] contact: " + e.Message); }
        }

        /// <summary>Server: a player of <paramref name="killerUnion"/> killed one of <paramref name="victimUnion"/>.</summary>
        public void ResolveKill(string killer, UnionType killerUnion, string victim, UnionType victimUnion)
        {
            if (!IsServer) return;
            var mgr = Episode3Manager.Instance;
            var data = mgr?.Data;
            if (data == null) return;
            ActiveWar clash = null;
            foreach (var w in data.Wars)
                if (w != null && w.Active && w.IsClash && w.Involves(killerUnion, victimUnion)) { clash = w; break; }
            if (clash == null) return;

            float radius = Episode3Config.ClashSwallowRadius != null ? Mathf.Max(0f, Episode3Config.ClashSwallowRadius.Value) : 150f;
            int moved = UnionInfluence.TransferZone(new Vector3(clash.ContactX, 0f, clash.ContactZ), radius, victimUnion, killerUnion);
            clash.Active = false;
            clash.Winner = killerUnion;

            int minutes = Episode3Config.ClashCooldownMinutes != null ? Mathf.Max(0, Episode3Config.ClashCooldownMinutes.Value) : 30;
            data.ClashCooldowns.RemoveAll(c => c == null || c.Matches(killerUnion, victimUnion));
            data.ClashCooldowns.Add(new ClashCooldown { A = killerUnion, B = victimUnion, UntilTicks = DateTime.UtcNow.AddMinutes(minutes).Ticks });
            mgr.MarkDirty();

            Episode3Core.Log?.LogInfo($"[Clash] {killer} ({killerUnion}) killed {victim} ({victimUnion}) — {moved} cell(s) change hands.");
            Announce($"<color=#8FE38F>{killer}</color> of the {Name(killerUnion)} struck down <color=#FF8A5A>{victim}</color> — " +
                     (moved > 0 ? $"the {Name(killerUnion)} takes the frontier ({moved} cells)." : "the frontier holds."));
            WarRPC.Instance?.BroadcastState();
        }

        private static string Name(UnionType u) => UnionRegistry.Get(u)?.Name ?? u.ToString();

        private static void Announce(string msg)
        {
            try { ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Aurora_Delve_Info", msg); }
            catch { }
        }
    }
}
