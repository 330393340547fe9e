using System.Collections.Generic;
using HarmonyLib;
using RenriVan.Episode3.Unions;
using UnityEngine;

namespace RenriVan.Episode3.War
{
    /// <summary>
    /// Routed RPCs of union conflict. The server sends the list of wars and clashes to every
    /// client whenever it changes; a player killed by a player of another union reports the kill
    /// to the server, where <see cref="ClashManager"/> decides the clash between the two unions.
    /// For the legacy War Cry, declarations and the building damage dealt to an enemy union go to
    /// the server the same way, and hits on the enemy's players and buildings are scaled by
    /// <c>War.ExtraDamageMult</c>.
    /// </summary>
    public class WarRPC : MonoBehaviour
    {
        public static WarRPC Instance { get; private set; }

        private const string RPC_State = "Aurora_War_State";
        private const string RPC_Kill  = "Aurora_War_Kill";
        private const string RPC_Declare = "Aurora_War_Declare";
        private const string RPC_Damage  = "Aurora_War_Damage";

        /// <summary>Wars as last received from the server (clients only; the server reads its own data).</summary>
        private static readonly List<ActiveWar> _clientWars = new List<ActiveWar>();

        private bool _registered;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>The wars in force as this machine knows them.</summary>
        public static List<ActiveWar> CurrentWars()
        {
            if (IsServer) return Episode3Manager.Instance?.Data?.Wars ?? _clientWars;
            return _clientWars;
        }

        private void Update()
        {
            if (!_registered && ZRoutedRpc.instance != null)
            {
                _registered = true;
                ZRoutedRpc.instance.Register<ZPackage>(RPC_State, OnState);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Kill, OnKill);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Declare, OnDeclare);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Damage, OnDamage);
            }
        }

        /// <summary>Server: sends the wars still in force to a peer, or to everybody.</summary>
        public void BroadcastState(long target = 0)
        {
            var wars = Episode3Manager.Instance?.Data?.Wars;
            if (!IsServer || wars == null || ZRoutedRpc.instance == null) return;
            var active = wars.FindAll(w => w != null && w.Active);
            var pkg = new ZPackage();
            pkg.Write(active.Count);
            foreach (var w in active)
            {
                pkg.Write((int)w.Attacker);
                pkg.Write((int)w.Defender);
                pkg.Write(w.IsClash);
                pkg.Write(w.ContactX);
                pkg.Write(w.ContactZ);
                pkg.Write(w.StartTicks);
                pkg.Write(w.AttackerDamage);
                pkg.Write(w.DefenderDamage);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target != 0 ? target : ZRoutedRpc.Everybody, RPC_State, pkg);
        }

        private void OnState(long sender, ZPackage pkg)
        {
            if (IsServer) return;
            _clientWars.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                _clientWars.Add(new ActiveWar
                {
                    Attacker = (UnionType)pkg.ReadInt(), Defender = (UnionType)pkg.ReadInt(), IsClash = pkg.ReadBool(),
                    ContactX = pkg.ReadSingle(), ContactZ = pkg.ReadSingle(), StartTicks = pkg.ReadLong(),
                    AttackerDamage = pkg.ReadSingle(), DefenderDamage = pkg.ReadSingle(), Active = true
                });
        }

        /// <summary>Victim side: the local player fell to a player of another union.</summary>
        internal void ReportKill(Player victim, Player killer)
        {
            var vu = UnionMembership.GetUnion(victim);
            var ku = UnionMembership.GetUnion(killer);
            if (vu == UnionType.None || ku == UnionType.None || vu == ku || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(killer.GetPlayerName());
            pkg.Write((int)ku);
            pkg.Write(victim.GetPlayerName());
            pkg.Write((int)vu);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Kill, pkg);
        }

        private void OnKill(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            string killer = pkg.ReadString();
            var ku = (UnionType)pkg.ReadInt();
            string victim = pkg.ReadString();
            var vu = (UnionType)pkg.ReadInt();
            ClashManager.Instance?.ResolveKill(killer, ku, victim, vu);
        }

        /// <summary>Legacy War Cry: the local player's full War Bar declares war on the target union.</summary>
        internal void RequestDeclare(UnionType attacker, UnionType defender, string player)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write((int)attacker);
            pkg.Write((int)defender);
            pkg.Write(player ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Declare, pkg);
        }

        private void OnDeclare(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            var a = (UnionType)pkg.ReadInt();
            var d = (UnionType)pkg.ReadInt();
            ClashManager.Instance?.Declare(a, d, pkg.ReadString());
        }

        /// <summary>Building damage one union dealt to another's land during a war.</summary>
        internal void ReportDamage(UnionType dealer, UnionType target, float amount)
        {
            if (ZRoutedRpc.instance == null || amount <= 0f) return;
            var pkg = new ZPackage();
            pkg.Write((int)dealer);
            pkg.Write((int)target);
            pkg.Write(amount);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Damage, pkg);
        }

        private void OnDamage(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            var dealer = (UnionType)pkg.ReadInt();
            var target = (UnionType)pkg.ReadInt();
            ClashManager.Instance?.AddWarDamage(dealer, target, pkg.ReadSingle());
        }

        /// <summary>The legacy war (not a clash) between the two unions, or null.</summary>
        internal static ActiveWar WarBetween(UnionType a, UnionType b)
        {
            if (a == UnionType.None || b == UnionType.None || a == b) return null;
            foreach (var w in CurrentWars())
                if (w != null && w.Active && !w.IsClash && w.Involves(a, b)) return w;
            return null;
        }

        internal static float ExtraDamageMult => Episode3Config.WarExtraDamageMult != null ? Mathf.Max(0f, Episode3Config.WarExtraDamageMult.Value) : 1.25f;

        private static long ServerId()
        {
            if (ZNet.instance == null) return 0;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var peer = ZNet.instance.GetServerPeer();
            return peer?.m_uid ?? 0;
        }
    }

    /// <summary>At war, a player's hits on the enemy union's players are scaled by War.ExtraDamageMult.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class WarRPC_PlayerDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                var victim = __instance as Player;
                var attacker = hit?.GetAttacker() as Player;
                if (victim == null || attacker == null || attacker == victim) return;
                if (WarRPC.WarBetween(UnionMembership.GetUnion(attacker), UnionMembership.GetUnion(victim)) == null) return;
                hit.m_damage.Modify(WarRPC.ExtraDamageMult);
            }
            catch { }
        }
    }

    /// <summary>
    /// At war, a player's hits on buildings standing on the enemy union's land are scaled by
    /// War.ExtraDamageMult and counted toward War.WarDamageGoal.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class WarRPC_BuildingDamagePatch
    {
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            try
            {
                var attacker = hit?.GetAttacker() as Player;
                if (__instance == null || attacker == null) return;
                var dealer = UnionMembership.GetUnion(attacker);
                var target = WarManager.TerritoryUnionAt(__instance.transform.position);
                if (WarRPC.WarBetween(dealer, target) == null) return;
                hit.m_damage.Modify(WarRPC.ExtraDamageMult);
                WarRPC.Instance?.ReportDamage(dealer, target, hit.GetTotalDamage());
            }
            catch { }
        }
    }

    /// <summary>A hit that leaves the local player dead, dealt by another player, is a union kill.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class WarRPC_KillPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                var victim = __instance as Player;
                if (victim == null || victim != Player.m_localPlayer || hit == null) return;
                if (victim.GetHealth() > 0f) return;
                var killer = hit.GetAttacker() as Player;
                if (killer == null || killer == victim) return;
                WarRPC.Instance?.ReportKill(victim, killer);
            }
            catch { }
        }
    }
}
