/*
 * Carries union vault changes between clients and the server over routed RPCs. Clients send tax
 * reports and withdrawal requests to the server. There, the handlers change the vaults held by
 * Episode3Manager, mark it dirty and send the changed vault's full item list to everyone through
 * Broadcast. A withdrawal also gets a reply to its sender alone, which either adds the items to
 * the local inventory or shows a refusal. Update has to register the handlers before any message
 * can be handled, and after that a non-server client asks once for every vault.
 */
using UnityEngine;
using RenriVan.Episode3.UI;
using RenriVan.Episode3.War;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// Routed RPCs of the union vaults. The server's <see cref="Episode3Manager"/> holds the
    /// authoritative vaults: haul tax is deposited there, leader withdrawals are checked and taken
    /// there, and every change is pushed to all clients so their vault views stay current.
    /// </summary>
    public class UnionVaultRPC : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        public static UnionVaultRPC Instance { get; private set; }

        /// <summary>
        /// Each name is registered in Update and has to match on sender and receiver.
        /// </summary>
        private const string RPC_Tax      = "Aurora_Vault_Tax";
        private const string RPC_Withdraw = "Aurora_Vault_Withdraw";
        private const string RPC_Granted  = "Aurora_Vault_Granted";
        private const string RPC_Sync     = "Aurora_Vault_Sync";
        private const string RPC_SyncReq  = "Aurora_Vault_SyncReq";

        private bool _registered;
        private bool _requested;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            // Registration waits until the routed RPC system exists and happens only once.
            if (!_registered && ZRoutedRpc.instance != null)
            {
                _registered = true;
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Tax, OnTax);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Withdraw, OnWithdraw);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Granted, OnGranted);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Sync, OnSync);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_SyncReq, OnSyncReq);
            }
            // A remote client asks once for the vaults as they stand on the server.
            if (_registered && !_requested && Player.m_localPlayer != null && ZNet.instance != null)
            {
                _requested = true;
                // The server sends no request because its own manager already holds the vaults;
                // _requested is still set so that this branch never runs again.
                if (!ZNet.instance.IsServer()) ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_SyncReq, new ZPackage());
            }
        }

        // ──────── Client API ────────

        /// <summary>Reports haul tax already removed from the local inventory; the server banks it.</summary>
        public void ReportTax(UnionType owner, string prefab, int qty)
        {
            if (owner == UnionType.None || string.IsNullOrEmpty(prefab) || qty <= 0 || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write((int)owner);
            pkg.Write(prefab);
            pkg.Write(qty);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Tax, pkg);
        }

        /// <summary>Asks the server to hand qty of prefab from the union vault to the local leader.</summary>
        public void RequestWithdraw(UnionType union, string prefab, int qty)
        {
            var p = Player.m_localPlayer;
            if (p == null || union == UnionType.None || string.IsNullOrEmpty(prefab) || qty <= 0 || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write((int)union);
            pkg.Write(prefab);
            pkg.Write(qty);
            // The player name goes last, and the server checks leadership against it.
            pkg.Write(p.GetPlayerName());
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Withdraw, pkg);
        }

        // ──────── Server side ────────

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private void OnTax(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            // Fields are read in the order ReportTax writes them: union, prefab, quantity.
            var union  = (UnionType)pkg.ReadInt();
            string item = pkg.ReadString();
            int qty    = pkg.ReadInt();
            var mgr = Episode3Manager.Instance;
            var vault = mgr?.GetVault(union);
            if (vault == null || string.IsNullOrEmpty(item) || qty <= 0) return;
            vault.Deposit(item, qty);
            mgr.MarkDirty();
            Broadcast(vault, ZRoutedRpc.Everybody);
        }

        private void OnWithdraw(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            var union   = (UnionType)pkg.ReadInt();
            string item = pkg.ReadString();
            int qty     = pkg.ReadInt();
            string name = pkg.ReadString();
            var mgr = Episode3Manager.Instance;
            var vault = mgr?.FindVault(union);

            // Only the union's leader withdraws, and never more than the vault holds.
            bool ok = vault != null && qty > 0 && WarManager.IsLeader(name, union) && vault.Withdraw(item, qty);
            var reply = new ZPackage();
            reply.Write(item ?? "");
            // The reply carries the granted quantity or 0, and OnGranted treats any non-positive
            // value as a refusal.
            reply.Write(ok ? qty : 0);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_Granted, reply);
            if (!ok) return;
            // Saving and broadcasting happen only after a successful withdrawal; a refusal leaves
            // every client's copy as it was.
            mgr.MarkDirty();
            Episode3Core.Log?.LogInfo($"[UnionVault] {name} withdrew {qty}x {item} from the {union} vault.");
            Broadcast(vault, ZRoutedRpc.Everybody);
        }

        private void OnSyncReq(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            var mgr = Episode3Manager.Instance;
            if (mgr?.Data?.Vaults == null) return;
            // Each vault goes out as a separate Sync message, addressed only to the requesting
            // peer.
            foreach (var v in mgr.Data.Vaults)
                if (v != null) Broadcast(v, sender);
        }

        internal static void Broadcast(UnionVault vault, long target)
        {
            var pkg = new ZPackage();
            pkg.Write((int)vault.Union);
            // The count is written before the entries so OnSync knows how many name and quantity
            // pairs to read. A null entry is still written, as an empty name and 0, so the count
            // stays right.
            pkg.Write(vault.Items.Count);
            foreach (var e in vault.Items)
            {
                pkg.Write(e?.Item ?? "");
                pkg.Write(e?.Quantity ?? 0L);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RPC_Sync, pkg);
        }

        // ──────── Client side ────────

        private void OnGranted(long sender, ZPackage pkg)
        {
            string item = pkg.ReadString();
            int qty     = pkg.ReadInt();
            if (qty <= 0)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "The vault refused the withdrawal.", 0, null, false);
                return;
            }
            // Items are added only when the prefab exists and there is a local player, but the
            // vault UI is told of the grant in either case.
            var prefab = ObjectDB.instance?.GetItemPrefab(item);
            var inv = Player.m_localPlayer?.GetInventory();
            if (prefab != null && inv != null) inv.AddItem(prefab, qty);
            UnionVaultUI.OnWithdrawGranted(item, qty);
        }

        private void OnSync(long sender, ZPackage pkg)
        {
            // The server's own manager is the source of these values.
            if (IsServer) return;
            var union = (UnionType)pkg.ReadInt();
            int n = pkg.ReadInt();
            var vault = Episode3Manager.Instance?.GetVault(union);
            if (vault == null) return;
            // The incoming list replaces the local contents outright. Entries with an empty name
            // or a non-positive quantity are dropped, which also skips the placeholders Broadcast
            // writes for null entries.
            vault.Items.Clear();
            for (int i = 0; i < n; i++)
            {
                string item = pkg.ReadString();
                long qty = pkg.ReadLong();
                if (!string.IsNullOrEmpty(item) && qty > 0) vault.Items.Add(new VaultEntry { Item = item, Quantity = qty });
            }
            UnionVaultUI.RefreshIfOpen();
        }

        private static long ServerId()
        {
            if (ZNet.instance == null) return 0;
            // On the server, its own UID is the target. On a client it is the server peer's uid,
            // or 0 when there is no peer.
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var peer = ZNet.instance.GetServerPeer();
            return peer?.m_uid ?? 0;
        }
    }
}
