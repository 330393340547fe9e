using System;
using System.Collections.Generic;
using RenriVan.Episode3.Sync;
using RenriVan.Episode3.Unions;
using UnityEngine;

namespace RenriVan.Episode3.War
{
    /// <summary>
    /// Client face of union conflict: who holds the ground, who leads a union, and the local
    /// player's side of a war — PvP is forced on while the player's union is in a clash or war
    /// (restored afterwards), and a banner names it when <see cref="ShowHud"/> is set.
    /// With the legacy War Cry on (<c>War.Enabled</c>), Capital earned on a rival union's land
    /// fills the War Bar (<see cref="PlayerRecord.WarBar"/>, <see cref="PlayerRecord.WarTarget"/>);
    /// once it reaches <c>WarBarGoal</c>, <c>DeclareWarKey</c> declares war on that union.
    /// </summary>
    public class WarManager : MonoBehaviour
    {
        public static WarManager Instance { get; private set; }

        /// <summary>Draw the clash banner; off on a dedicated server.</summary>
        public bool ShowHud { get; set; } = true;

        private bool? _pvpBefore;
        private long _lastCapital = -1;
        private GUIStyle _style;
        private float _timer;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Which Trade Union holds the ground at a world position.</summary>
        public static UnionType TerritoryUnionAt(Vector3 pos) => TerritoryUnionMap.ForWorld(pos);

        /// <summary>
        /// True when the player is the union's leader: the member with the highest Capital, from
        /// the local records merged with the realm snapshot (the HUD's roster rule).
        /// </summary>
        public static bool IsLeader(string player, UnionType union)
        {
            if (string.IsNullOrEmpty(player) || union == UnionType.None) return false;
            var capital = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var mgr = Episode3Manager.Instance;
            if (mgr?.Data?.Players != null)
                foreach (var r in mgr.Data.Players)
                    if (r != null && r.Union == union && !string.IsNullOrEmpty(r.PlayerName) && !Episode3Manager.IsHidden(r.PlayerName))
                        capital[r.PlayerName] = r.Capital?.TotalCapital ?? 0;
            var snap = LeaderboardSync.Snapshot;
            if (snap != null)
                foreach (var e in snap)
                    if (e != null && e.Union == (int)union && !string.IsNullOrEmpty(e.Name) && !Episode3Manager.IsHidden(e.Name))
                        capital[e.Name] = e.Capital;
            string leader = null;
            long best = long.MinValue;
            foreach (var kv in capital)
                if (kv.Value > best) { best = kv.Value; leader = kv.Key; }
            return leader != null && string.Equals(leader, player, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The clash or war the union is in, or null.</summary>
        public static ActiveWar WarOf(UnionType union)
        {
            if (union == UnionType.None) return null;
            foreach (var w in WarRPC.CurrentWars())
                if (w != null && w.Active && (w.Attacker == union || w.Defender == union)) return w;
            return null;
        }

        private static bool WarCryOn => Episode3Config.WarEnabled != null && Episode3Config.WarEnabled.Value;

        private static float BarGoal => Episode3Config.WarBarGoal != null ? Mathf.Max(1f, Episode3Config.WarBarGoal.Value) : 3000f;

        private void Update()
        {
            var p = Player.m_localPlayer;
            if (p != null && WarCryOn && Episode3Config.DeclareWarKey != null && Input.GetKeyDown(Episode3Config.DeclareWarKey.Value))
                TryDeclare(p);

            _timer += Time.deltaTime;
            if (_timer < 1f) return;
            _timer = 0f;
            if (p == null) { _pvpBefore = null; _lastCapital = -1; return; }
            if (WarCryOn) TrackWarBar(p);
            bool atWar = WarOf(UnionMembership.GetUnion(p)) != null;
            if (atWar)
            {
                if (_pvpBefore == null) _pvpBefore = p.IsPVPEnabled();
                if (!p.IsPVPEnabled()) p.SetPVP(true);
            }
            else if (_pvpBefore != null)
            {
                if (p.IsPVPEnabled() != _pvpBefore.Value) p.SetPVP(_pvpBefore.Value);
                _pvpBefore = null;
            }
        }

        /// <summary>Capital gained while standing on a rival union's land fills the War Bar against it.</summary>
        private void TrackWarBar(Player p)
        {
            var mgr = Episode3Manager.Instance;
            var rec = mgr?.FindRecord(p.GetPlayerName());
            if (rec?.Capital == null) return;
            long cap = rec.Capital.TotalCapital;
            long gained = _lastCapital >= 0 ? cap - _lastCapital : 0;
            _lastCapital = cap;
            if (gained <= 0) return;
            var mine = UnionMembership.GetUnion(p);
            var owner = TerritoryUnionAt(p.transform.position);
            if (mine == UnionType.None || owner == UnionType.None || owner == mine) return;
            // Farming another rival's land starts that rival's bar afresh.
            if (rec.WarTarget != owner) { rec.WarTarget = owner; rec.WarBar = 0f; }
            bool wasFull = rec.WarBar >= BarGoal;
            rec.WarBar = Mathf.Min(BarGoal, rec.WarBar + gained);
            mgr.MarkDirty();
            if (!wasFull && rec.WarBar >= BarGoal)
                p.Message(MessageHud.MessageType.Center,
                    $"<color=#FF8A5A>War Bar full</color> — press {Episode3Config.DeclareWarKey.Value} to declare war on the {UnionRegistry.Get(owner)?.Name}.");
        }

        private static void TryDeclare(Player p)
        {
            var mgr = Episode3Manager.Instance;
            var rec = mgr?.FindRecord(p.GetPlayerName());
            var mine = UnionMembership.GetUnion(p);
            if (rec == null || mine == UnionType.None || rec.WarTarget == UnionType.None || rec.WarTarget == mine) return;
            if (rec.WarBar < BarGoal)
            {
                p.Message(MessageHud.MessageType.TopLeft, $"War Bar {rec.WarBar:N0} / {BarGoal:N0} — farm more Capital on rival land.");
                return;
            }
            if (WarOf(mine) != null || WarOf(rec.WarTarget) != null)
            {
                p.Message(MessageHud.MessageType.TopLeft, "One of the two unions is already at war.");
                return;
            }
            WarRPC.Instance?.RequestDeclare(mine, rec.WarTarget, p.GetPlayerName());
            rec.WarBar = 0f;
            rec.WarTarget = UnionType.None;
            mgr.MarkDirty();
        }

        private void OnGUI()
        {
            if (!ShowHud) return;
            var mine = UnionMembership.LocalUnion;
            var w = WarOf(mine);
            if (w == null) return;
            var foe = UnionRegistry.Get(w.Opponent(mine));
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, richText = true };
            string foeName = foe != null ? foe.ColoredName : "a rival union";
            GUI.Label(new Rect(0f, 60f, Screen.width, 28f), w.IsClash
                ? $"<color=#FF8A5A>BORDER CLASH</color> with {foeName} — PvP is on. The first kill decides the frontier."
                : $"<color=#FF8A5A>AT WAR</color> with {foeName} — PvP is on.  Damage {w.AttackerDamage:N0} / {w.DefenderDamage:N0}", _style);
        }
    }
}
