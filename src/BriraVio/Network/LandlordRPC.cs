/*
 * Carries territory, auction, debt, income, vault, tribute, toll, tracking and haul actions
 * between game clients and the server over the platform's routed RPC layer. Request methods pack a
 * ZPackage, usually starting with the local player's id, and send it to the server peer. Server
 * handlers that act for a player compare that id with the sending peer's character, change the
 * shared data held by TerritoryManager, mark it dirty and usually resync every peer. When this
 * instance is the server, several request methods apply the change directly. Every handler must
 * read fields in the exact order its sender wrote them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using BriraVio.Core;
using BriraVio.Data;
using BriraVio.Utils;

namespace BriraVio.Network
{
    /// <summary>
    /// Client-server RPC system for BriraVio
    /// </summary>
    public class LandlordRPC : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Other code reaches the RPC layer through it, so
        /// it is null until this component has awoken and again after it is destroyed.
        /// </summary>
        public static LandlordRPC Instance { get; private set; }
        
        // RPC Method Names
        private const string RPC_RequestData = "BriraVio_RequestData";
        /// <summary>
        /// Handlers are matched by these strings. A sender and its receiver must use the same
        /// constant, and the name must appear in RegisterRPCs for its handler to run on this peer
        /// at all.
        /// </summary>
        private const string RPC_SyncData = "BriraVio_SyncData";
        private const string RPC_TerritoryUpdate = "BriraVio_TerritoryUpdate";
        private const string RPC_ClaimTerritory = "BriraVio_ClaimTerritory";
        private const string RPC_ClaimResult = "BriraVio_ClaimResult";
        private const string RPC_AbandonTerritory = "BriraVio_AbandonTerritory";
        private const string RPC_PlaceBid = "BriraVio_PlaceBid";
        private const string RPC_BidUpdate = "BriraVio_BidUpdate";
        private const string RPC_PayDebt = "BriraVio_PayDebt";
        private const string RPC_ForgivDebt = "BriraVio_ForgiveDebt";
        private const string RPC_CollectDebt = "BriraVio_CollectDebt";
        private const string RPC_Notification = "BriraVio_Notification";
        private const string RPC_WithdrawIncome = "BriraVio_WithdrawIncome";
        private const string RPC_AddGuardian = "BriraVio_AddGuardian";
        private const string RPC_RemoveGuardian = "BriraVio_RemoveGuardian";
        private const string RPC_PlayerPosition = "BriraVio_PlayerPosition";
        private const string RPC_DebtorWards = "BriraVio_DebtorWards";
        private const string RPC_DebtorPosition = "BriraVio_DebtorPosition";
        private const string RPC_PayGlobalDebt = "BriraVio_PayGlobalDebt";
        private const string RPC_UpdateTerritorySetting = "BriraVio_UpdateTerrSetting";
        private const string RPC_ReportLootTax = "BriraVio_ReportLootTax";
        private const string RPC_ReportBossKill = "BriraVio_ReportBossKill";
        private const string RPC_ContributeTribute = "BriraVio_ContributeTribute";
        private const string RPC_ReportTollIncome = "BriraVio_ReportTollIncome";
        private const string RPC_ObjectiveProgress = "BriraVio_ObjectiveProgress";
        private const string RPC_GiveCoins = "BriraVio_GiveCoins";
        private const string RPC_WithdrawVault = "BriraVio_WithdrawVault";
        private const string RPC_GiveVaultKey = "BriraVio_GiveVaultKey";
        private const string RPC_ReportRaidResult = "BriraVio_ReportRaidResult";
        private const string RPC_ReportTaxEvent = "BriraVio_ReportTaxEvent";
        private const string RPC_RenameTerritory = "BriraVio_RenameTerritory";
        private const string RPC_ApplyContributorBuff = "BriraVio_ApplyContributorBuff";
        private const string RPC_HaulAdd = "BriraVio_HaulAdd";
        private const string RPC_HaulPush = "BriraVio_HaulPush";
        private const string RPC_HaulRequest = "BriraVio_HaulRequest";
        private const string RPC_HaulSnapshot = "BriraVio_HaulSnapshot";

        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on. Update compares it with
        /// the current instance so a new instance gets its own registrations. RegisterRPCs uses it
        /// to skip a second pass on the same instance.
        /// </summary>
        private ZRoutedRpc _registeredOn;

        // Events
        public event Action<string> OnNotificationReceived;
        /// <summary>
        /// Raised on the requesting client when RPC_OnClaimResult arrives. It is raised only for
        /// claims that passed the server's identity check, because rejected ones get no reply.
        /// </summary>
        public event Action<ClaimResult> OnClaimResultReceived;

        private void Awake()
        {
            // A second copy destroys its own GameObject and leaves the existing Instance
            // untouched, so only the first component sends and handles these RPCs.
            if (Instance != null && Instance != this)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // If ZRoutedRpc.instance does not exist yet, RegisterRPCs returns at its null check
            // and Update keeps retrying each frame until it appears.
            RegisterRPCs();
        }

        private void Update()
        {
            // A plain reference comparison runs every frame. On joining, the instance changes from
            // null to a new object, which differs from _registeredOn, so registration runs. After
            // leaving, the instance is null: the comparison differs again, but RegisterRPCs
            // returns at its null check and _registeredOn keeps the old object until a new
            // instance appears.
            if (_registeredOn != ZRoutedRpc.instance)
                RegisterRPCs();
        }

        /// <summary>
        /// Gets the server's peer ID.
        /// </summary>
        private long GetServerPeerID()
        {
            // With no network object there is no server to address, and 0 is returned in place of
            // a peer id.
            if (ZNet.instance == null)
                return 0;
            // On the host the server is this instance, so its own uid is returned. Requests then
            // route back to this same component, with sender equal to this uid.
            if (ZNet.instance.IsServer())
                return ZNet.GetUID();
            // Client: server peer is in the peers list
            var peer = ZNet.instance.GetServerPeer();
            // A client with no server peer in its list, for example before the connection is up,
            // gets 0.
            return peer?.m_uid ?? 0;
        }

        /// <summary>
        /// Gets the player ID of the character controlled by the sending peer.
        /// </summary>
        private static long GetSenderPlayerId(long sender)
        {
            // Callers compare this result with the id carried in the package. A result of 0
            // therefore matches only a package that also carried 0.
            if (ZNet.instance == null)
                return 0;
            // A host's own requests arrive with the host's uid as sender, and the host has no peer
            // entry for itself, so the id comes from the local Player.
            if (sender == ZNet.GetUID())
                return Player.m_localPlayer?.GetPlayerID() ?? 0L;
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
                return 0;
            // For a remote peer, the id is read from the ZDO of that peer's character, so it
            // reflects the character the peer actually controls rather than anything in the
            // package. A missing peer or an unloaded ZDO yields 0.
            var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
            return zdo?.GetLong(ZDOVars.s_playerID) ?? 0L;
        }

        #region Registration

        /// <summary>
        /// Registers every handler on the current instance in one pass. _registeredOn is set at the
        /// end even if some registrations threw. Failed names are therefore not retried on that
        /// instance; they get another attempt only after the instance changes.
        /// </summary>
        private void RegisterRPCs()
        {
            var rpc = ZRoutedRpc.instance;
            // A null instance leaves nothing to register on. Repeat calls for an instance that
            // already has its handlers do nothing.
            if (rpc == null || _registeredOn == rpc)
                return;

            // Register data request
            try
            {
                // Each registration has its own try, so an exception from one name is logged as a
                // warning and the remaining handlers still register.
                rpc.Register<ZPackage>(RPC_RequestData, RPC_OnRequestData);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_RequestData}': {ex.Message}");
            }

            // Register data sync
            try
            {
                rpc.Register<ZPackage>(RPC_SyncData, RPC_OnSyncData);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_SyncData}': {ex.Message}");
            }

            // Register territory update
            try
            {
                rpc.Register<ZPackage>(RPC_TerritoryUpdate, RPC_OnTerritoryUpdate);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_TerritoryUpdate}': {ex.Message}");
            }

            // Register claim request
            try
            {
                rpc.Register<ZPackage>(RPC_ClaimTerritory, RPC_OnClaimTerritory);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ClaimTerritory}': {ex.Message}");
            }

            // Register claim result
            try
            {
                rpc.Register<ZPackage>(RPC_ClaimResult, RPC_OnClaimResult);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ClaimResult}': {ex.Message}");
            }

            // Register abandon request
            try
            {
                rpc.Register<ZPackage>(RPC_AbandonTerritory, RPC_OnAbandonTerritory);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_AbandonTerritory}': {ex.Message}");
            }

            // Register placing bid
            try
            {
                rpc.Register<ZPackage>(RPC_PlaceBid, RPC_OnPlaceBid);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_PlaceBid}': {ex.Message}");
            }

            // Register bid updates
            try
            {
                rpc.Register<ZPackage>(RPC_BidUpdate, RPC_OnBidUpdate);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_BidUpdate}': {ex.Message}");
            }

            // Register pay debt
            try
            {
                rpc.Register<ZPackage>(RPC_PayDebt, RPC_OnPayDebt);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_PayDebt}': {ex.Message}");
            }

            // Register forgive debt
            try
            {
                rpc.Register<ZPackage>(RPC_ForgivDebt, RPC_OnForgiveDebt);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ForgivDebt}': {ex.Message}");
            }

            // Register collect debt
            try
            {
                rpc.Register<ZPackage>(RPC_CollectDebt, RPC_OnCollectDebt);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_CollectDebt}': {ex.Message}");
            }

            // Register notification
            try
            {
                // This is the only registration with a plain string payload. SendNotification and
                // BroadcastGlobalMessage pass the message text itself rather than a ZPackage.
                rpc.Register<string>(RPC_Notification, RPC_OnNotification);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_Notification}': {ex.Message}");
            }

            // Register withdraw income
            try
            {
                rpc.Register<ZPackage>(RPC_WithdrawIncome, RPC_OnWithdrawIncome);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_WithdrawIncome}': {ex.Message}");
            }

            // Register add guardian
            try
            {
                rpc.Register<ZPackage>(RPC_AddGuardian, RPC_OnAddGuardian);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_AddGuardian}': {ex.Message}");
            }

            // Register remove guardian
            try
            {
                rpc.Register<ZPackage>(RPC_RemoveGuardian, RPC_OnRemoveGuardian);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_RemoveGuardian}': {ex.Message}");
            }

            // Register player position (for toll tracking)
            try
            {
                rpc.Register<ZPackage>(RPC_PlayerPosition, RPC_OnPlayerPosition);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_PlayerPosition}': {ex.Message}");
            }

            // Register debtor ward locations (server → landlord)
            try
            {
                rpc.Register<ZPackage>(RPC_DebtorWards, RPC_OnDebtorWards);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_DebtorWards}': {ex.Message}");
            }

            // Register debtor position update (server → landlord)
            try
            {
                rpc.Register<ZPackage>(RPC_DebtorPosition, RPC_OnDebtorPosition);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_DebtorPosition}': {ex.Message}");
            }

            try
            {
                rpc.Register<ZPackage>(RPC_PayGlobalDebt, RPC_OnPayGlobalDebt);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_PayGlobalDebt}': {ex.Message}");
            }

            try
            {
                rpc.Register<ZPackage>(RPC_UpdateTerritorySetting, RPC_OnUpdateTerritorySetting);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_UpdateTerritorySetting}': {ex.Message}");
            }

            try
            {
                rpc.Register<ZPackage>(RPC_ReportLootTax, RPC_OnReportLootTax);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ReportLootTax}': {ex.Message}");
            }

            try
            {
                rpc.Register<ZPackage>(RPC_ReportBossKill, RPC_OnReportBossKill);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ReportBossKill}': {ex.Message}");
            }

            try
            {
                rpc.Register<ZPackage>(RPC_ContributeTribute, RPC_OnContributeTribute);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ContributeTribute}': {ex.Message}");
            }

            // Register toll income
            try
            {
                rpc.Register<ZPackage>(RPC_ReportTollIncome, RPC_OnReportTollIncome);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ReportTollIncome}': {ex.Message}");
            }

            // Register objective progress
            try
            {
                rpc.Register<ZPackage>(RPC_ObjectiveProgress, RPC_OnObjectiveProgress);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ObjectiveProgress}': {ex.Message}");
            }

            // Register give coins
            try
            {
                rpc.Register<ZPackage>(RPC_GiveCoins, RPC_OnGiveCoins);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_GiveCoins}': {ex.Message}");
            }

            // Register vault withdraw
            try
            {
                rpc.Register<ZPackage>(RPC_WithdrawVault, RPC_OnWithdrawVault);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_WithdrawVault}': {ex.Message}");
            }

            // Register give vault key (server → client)
            try
            {
                rpc.Register<ZPackage>(RPC_GiveVaultKey, RPC_OnGiveVaultKey);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_GiveVaultKey}': {ex.Message}");
            }

            // Register raid result (server → landlord)
            try
            {
                rpc.Register<ZPackage>(RPC_ReportRaidResult, RPC_OnReportRaidResult);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ReportRaidResult}': {ex.Message}");
            }

            // Register tax/ward event (server → all clients)
            try
            {
                rpc.Register<ZPackage>(RPC_ReportTaxEvent, RPC_OnReportTaxEvent);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ReportTaxEvent}': {ex.Message}");
            }

            // Register territory rename (client → server)
            try
            {
                rpc.Register<ZPackage>(RPC_RenameTerritory, RPC_OnRenameTerritory);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_RenameTerritory}': {ex.Message}");
            }

            // Register contributor buff (server → specific client)
            try
            {
                rpc.Register<ZPackage>(RPC_ApplyContributorBuff, RPC_OnApplyContributorBuff);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_ApplyContributorBuff}': {ex.Message}");
            }

            // Register haul add (client → server)
            try
            {
                rpc.Register<ZPackage>(RPC_HaulAdd, RPC_OnHaulAdd);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_HaulAdd}': {ex.Message}");
            }

            // Register haul push (server → all clients)
            try
            {
                rpc.Register<ZPackage>(RPC_HaulPush, RPC_OnHaulPush);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_HaulPush}': {ex.Message}");
            }

            // Register haul request (client → server)
            try
            {
                rpc.Register<ZPackage>(RPC_HaulRequest, RPC_OnHaulRequest);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_HaulRequest}': {ex.Message}");
            }

            // Register haul snapshot (server → requesting client)
            try
            {
                rpc.Register<ZPackage>(RPC_HaulSnapshot, RPC_OnHaulSnapshot);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RPC '{RPC_HaulSnapshot}': {ex.Message}");
            }

            // Recorded only after every attempt, so Update stops calling this method for this
            // instance.
            _registeredOn = rpc;
            Plugin.Log.LogInfo("Landlord RPCs registered");
        }

        #endregion

        #region Data Synchronization

        /// <summary>
        /// Client requests data from server.
        /// </summary>
        public void RequestDataFromServer()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Player.m_localPlayer?.GetPlayerID() ?? 0L);

            // The reply does not come back through this call. It arrives later as RPC_SyncData,
            // which RPC_OnSyncData handles.
            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_RequestData, new object[] { pkg });
        }

        /// <summary>
        /// Server receives data request and sends all data.
        /// </summary>
        private void RPC_OnRequestData(long sender, ZPackage pkg)
        {
            // Only the server holds the data that others copy. A client receiving this request
            // ignores it.
            if (!ZNet.instance.IsServer())
                return;
            
            // The reply goes to the asking peer's uid only, not to every peer.
            SyncAllDataToClient(sender);
        }

        /// <summary>
        /// Server sends all data to all clients.
        /// </summary>
        public void SyncAllDataToClients()
        {
            // Guarded so clients never broadcast their local copy over the server's data.
            if (!ZNet.instance.IsServer())
                return;

            // With no loaded data, nothing is sent and the caller gets no indication of that.
            var data = TerritoryManager.Instance?.Data;
            if (data == null)
                return;

            // The whole data set is serialized on each call. Every change that ends in this method
            // resends all territories to every peer.
            byte[] dataBytes = data.Serialize();

            // The layout is shared with SyncAllDataToClient and read by RPC_OnSyncData:
            // WorldRadius as a float, TerritoryCount as an int, SpawnCenterX, SpawnCenterZ and
            // SpawnProtectionRadius as floats, then an int length and the serialized bytes. Any
            // change here needs the same change in the other writer and in the reader.
            ZPackage pkg = new ZPackage();
            // Include server's grid and spawn configuration
            pkg.Write(LandlordConfig.WorldRadius.Value);
            pkg.Write(LandlordConfig.TerritoryCount.Value);
            pkg.Write(LandlordConfig.SpawnCenterX.Value);
            pkg.Write(LandlordConfig.SpawnCenterZ.Value);
            pkg.Write(LandlordConfig.SpawnProtectionRadius.Value);
            pkg.Write(dataBytes.Length);
            pkg.Write(dataBytes);

            // Send to all connected clients
            foreach (var peer in ZNet.instance.GetPeers())
            {
                // The same package object is handed to each peer in turn. The loop covers the
                // connected remote peers; the server's own data is the source and is not sent to
                // itself.
                ZRoutedRpc.instance?.InvokeRoutedRPC(peer.m_uid, RPC_SyncData, new object[] { pkg });
            }
        }

        /// <summary>
        /// Server sends all data to specific client.
        /// </summary>
        public void SyncAllDataToClient(long clientId)
        {
            // Shares the server-only guard and the payload layout of the broadcast, but addresses
            // a single peer uid. RPC_OnRequestData uses it to answer one client.
            if (!ZNet.instance.IsServer())
                return;

            var data = TerritoryManager.Instance?.Data;
            if (data == null)
                return;

            byte[] dataBytes = data.Serialize();

            ZPackage pkg = new ZPackage();
            // Include server's grid and spawn configuration
            pkg.Write(LandlordConfig.WorldRadius.Value);
            pkg.Write(LandlordConfig.TerritoryCount.Value);
            pkg.Write(LandlordConfig.SpawnCenterX.Value);
            pkg.Write(LandlordConfig.SpawnCenterZ.Value);
            pkg.Write(LandlordConfig.SpawnProtectionRadius.Value);
            pkg.Write(dataBytes.Length);
            pkg.Write(dataBytes);

            ZRoutedRpc.instance?.InvokeRoutedRPC(clientId, RPC_SyncData, new object[] { pkg });
        }

        /// <summary>
        /// Client receives all data from server.
        /// </summary>
        private void RPC_OnSyncData(long sender, ZPackage pkg)
        {
            // Read and apply server's grid / spawn configuration FIRST so that
            // the subsequent data deserialization (boat zones, claim validation)
            // uses the correct values rather than the client's local defaults.
            float serverWorldRadius = pkg.ReadSingle();
            int serverTerritoryCount = pkg.ReadInt();
            float serverSpawnCenterX = pkg.ReadSingle();
            float serverSpawnCenterZ = pkg.ReadSingle();
            float serverSpawnProtectionRadius = pkg.ReadSingle();

            // Dedicated servers are the authority on grid/spawn — don't overwrite
            // their config with their own (potentially stale) file.
            if (!ZNet.instance.IsServer())
            {
                // On the server the five values are still read above, so the read position reaches
                // the data bytes, but none of them are applied.
                bool gridChanged = false;

                // Floats are compared with a tolerance so small rounding does not rebuild the
                // grid. The radius must differ by more than 1, and the spawn values by more than
                // 0.5. For example, a local radius of 10000 against a server value of 10000.6
                // keeps the local value, while 10002 replaces it and sets gridChanged.
                if (Math.Abs(LandlordConfig.WorldRadius.Value - serverWorldRadius) > 1f)
                {
                    LandlordConfig.WorldRadius.Value = serverWorldRadius;
                    gridChanged = true;
                }
                // The territory count is an int and is compared exactly.
                if (LandlordConfig.TerritoryCount.Value != serverTerritoryCount)
                {
                    LandlordConfig.TerritoryCount.Value = serverTerritoryCount;
                    gridChanged = true;
                }
                if (Math.Abs(LandlordConfig.SpawnCenterX.Value - serverSpawnCenterX) > 0.5f)
                {
                    LandlordConfig.SpawnCenterX.Value = serverSpawnCenterX;
                    gridChanged = true;
                }
                if (Math.Abs(LandlordConfig.SpawnCenterZ.Value - serverSpawnCenterZ) > 0.5f)
                {
                    LandlordConfig.SpawnCenterZ.Value = serverSpawnCenterZ;
                    gridChanged = true;
                }
                if (Math.Abs(LandlordConfig.SpawnProtectionRadius.Value - serverSpawnProtectionRadius) > 0.5f)
                {
                    LandlordConfig.SpawnProtectionRadius.Value = serverSpawnProtectionRadius;
                    gridChanged = true;
                }

                // When nothing differs, the existing grid is kept and only the data below is
                // replaced.
                if (gridChanged)
                {
                    Plugin.Log.LogWarning(
                        $"Server grid config received: WorldRadius={serverWorldRadius}, " +
                        $"TerritoryCount={serverTerritoryCount}, SpawnCenter=({serverSpawnCenterX},{serverSpawnCenterZ}), " +
                        $"SpawnProt={serverSpawnProtectionRadius}. Regenerating grid...");

                    // The grid is reset and then re-initialized from the updated config values.
                    // Cached visual centers are cleared afterwards so they are recomputed from the
                    // new cells rather than the old ones.
                    VoronoiGrid.Reset();
                    VoronoiGrid.Instance.EnsureInitialized();
                    GridUtils.ClearVisualCenterCache();
                }
            }

            // This int must be consumed so that ReadByteArray starts exactly where the server
            // wrote the array.
            int dataLength = pkg.ReadInt();
            byte[] dataBytes = pkg.ReadByteArray();

            // ApplyServerData receives a new LandlordData built from the bytes, not a merge into
            // the existing object.
            var data = LandlordData.Deserialize(dataBytes);
            TerritoryManager.Instance?.ApplyServerData(data);

            Plugin.Log.LogInfo($"Received landlord data sync: {data.Territories.Count} territories");
        }

        /// <summary>
        /// Server broadcasts single territory update.
        /// </summary>
        public void BroadcastTerritoryUpdate(Territory territory)
        {
            // Only the server broadcasts, so clients never push their own territory copies.
            if (!ZNet.instance.IsServer())
                return;

            ZPackage pkg = new ZPackage();
            // Sends one territory in WriteTerritory's layout, which is far smaller than a full
            // sync.
            WriteTerritory(pkg, territory);

            foreach (var peer in ZNet.instance.GetPeers())
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(peer.m_uid, RPC_TerritoryUpdate, new object[] { pkg });
            }
        }

        /// <summary>
        /// Client receives territory update.
        /// </summary>
        private void RPC_OnTerritoryUpdate(long sender, ZPackage pkg)
        {
            // ReadTerritory builds a fresh Territory in WriteTerritory's order, and
            // ApplyTerritoryUpdate then decides how to merge it.
            var territory = ReadTerritory(pkg);
            TerritoryManager.Instance?.ApplyTerritoryUpdate(territory);
        }

        #endregion

        #region Claim Territory

        /// <summary>
        /// Client requests to claim a territory.
        /// </summary>
        public void RequestClaimTerritory(Vector2i gridPos)
        {
            Player localPlayer = Player.m_localPlayer;
            // Without a spawned local player there is no id to send, so the request is dropped
            // with no message.
            if (localPlayer == null)
                return;

            ZPackage pkg = new ZPackage();
            // The claim package holds the player id, name, grid x and grid y, and
            // RPC_OnClaimTerritory reads them in that order.
            pkg.Write(localPlayer.GetPlayerID());
            pkg.Write(localPlayer.GetPlayerName());
            pkg.Write(gridPos.x);
            pkg.Write(gridPos.y);

            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_ClaimTerritory, new object[] { pkg });
        }

        /// <summary>
        /// Server receives claim request.
        /// </summary>
        private void RPC_OnClaimTerritory(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            string playerName = pkg.ReadString();
            int gridX = pkg.ReadInt();
            int gridY = pkg.ReadInt();

            // A request whose id does not belong to the sending peer's character is dropped. No
            // ClaimResult is sent back, so the client's event never fires for it.
            if (playerId != GetSenderPlayerId(sender))
                return;

            Plugin.Log.LogInfo($"Claim request: {playerName} ({playerId}) cell ({gridX},{gridY})");

            bool success;
            string message;

            // Any exception from TryClaimTerritory becomes a failure reply, so a verified
            // requester always gets an answer. The full exception text stays in the server log
            // only.
            try
            {
                var result = TerritoryManager.Instance?.TryClaimTerritory(playerId, playerName, new Vector2i(gridX, gridY));
                // A missing TerritoryManager gives a null result, which is reported as a failure
                // with the message "Unknown error".
                success = result?.Success ?? false;
                message = result?.Message ?? "Unknown error";
            }
            catch (Exception ex)
            {
                success = false;
                message = "Claim failed on the server — tell an admin (see server log).";
                Plugin.Log.LogError($"Claim by {playerName} at ({gridX},{gridY}) threw: {ex}");
            }

            // The log line shows "OK" on success and the failure message otherwise.
            Plugin.Log.LogInfo($"Claim result for {playerName} at ({gridX},{gridY}): {(success ? "OK" : message)}");

            // Send result
            ZPackage resultPkg = new ZPackage();
            resultPkg.Write(success);
            resultPkg.Write(message);

            // Route RPC to the requesting peer by their peer ID.
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RPC_ClaimResult, new object[] { resultPkg });
        }

        /// <summary>
        /// Client receives claim result.
        /// </summary>
        private void RPC_OnClaimResult(long sender, ZPackage pkg)
        {
            bool success = pkg.ReadBool();
            string message = pkg.ReadString();

            // Only success and message travel in the package, so the third ClaimResult argument is
            // null.
            OnClaimResultReceived?.Invoke(new ClaimResult(success, message, null));
        }

        #endregion

        #region Abandon Territory

        /// <summary>
        /// Client requests to abandon a territory.
        /// </summary>
        public void RequestAbandonTerritory(Vector2i gridPos)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            long playerId = localPlayer.GetPlayerID();

            // On the host, no RPC is sent. AbandonTerritory runs here and the result is shown on
            // this screen directly, because SendNotification would only route back to this same
            // instance.
            if (ZNet.instance?.IsServer() == true)
            {
                // Server handles it directly
                bool success = TerritoryManager.Instance?.AbandonTerritory(playerId, gridPos) ?? false;
                
                // Send result immediately
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, 
                    success ? "<color=green>Territory abandoned.</color>" : "<color=red>Failed to abandon territory.</color>");

                // Only a successful abandon resyncs the other peers.
                if (success)
                    SyncAllDataToClients();
            }
            else
            {
                // The client package holds the player id, grid x and grid y, matching
                // RPC_OnAbandonTerritory's reads.
                ZPackage pkg = new ZPackage();
                pkg.Write(playerId);
                pkg.Write(gridPos.x);
                pkg.Write(gridPos.y);

                ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_AbandonTerritory, new object[] { pkg });
            }
        }

        /// <summary>
        /// Server receives abandon request.
        /// </summary>
        private void RPC_OnAbandonTerritory(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            int gridX = pkg.ReadInt();
            int gridY = pkg.ReadInt();

            // As with claims, a mismatched id is dropped without any notification to the
            // requester.
            if (playerId != GetSenderPlayerId(sender))
                return;

            bool success = TerritoryManager.Instance?.AbandonTerritory(playerId, new Vector2i(gridX, gridY)) ?? false;

            // Success notifies the requester and resyncs every peer. Failure only notifies the
            // requester.
            if (success)
            {
                SendNotification(sender, "<color=green>Territory abandoned.</color>");
                SyncAllDataToClients();
            }
            else
            {
                SendNotification(sender, "<color=red>Failed to abandon territory.</color>");
            }
        }

        #endregion

        #region Auction

        /// <summary>
        /// Client places a bid on an auctioned territory.
        /// </summary>
        public void RequestPlaceBid(Vector2i gridPos, int amount)
        {
            Player localPlayer = Player.m_localPlayer;
            // Both the player and the inventory must exist before coins can be counted or taken.
            if (localPlayer == null)
                return;

            Inventory inv = localPlayer.GetInventory();
            if (inv == null)
                return;

            // Pre-check: verify player has enough coins BEFORE consuming them.
            // If the player doesn't have enough, bail out before touching their coins.
            int playerCoins = 0;
            // Coins are counted by adding up every stack whose shared name is the coin token. For
            // example, stacks of 50 and 30 give 80, and a bid of 100 stops at the check below with
            // "(80/100)", removing nothing and sending nothing.
            foreach (var item in inv.GetAllItems())
                if (item.m_shared.m_name == "$item_coins")
                    playerCoins += item.m_stack;

            // Only a shortfall blocks the bid here. Whether the amount beats the current bid is
            // left to the server's AuctionManager.
            if (playerCoins < amount)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    $"<color=red>Not enough coins! ({playerCoins}/{amount})</color>");
                return;
            }

            // Remove coins immediately for responsive UX.
            // If the server rejects the bid, we refund via RPC_GiveCoins.
            inv.RemoveItem("$item_coins", amount);

            // When this package is built, the coins are already gone from the inventory. The
            // server's rejection path returns them with RPC_GiveCoins.
            ZPackage pkg = new ZPackage();
            pkg.Write(localPlayer.GetPlayerID());
            pkg.Write(localPlayer.GetPlayerName());
            pkg.Write(gridPos.x);
            pkg.Write(gridPos.y);
            pkg.Write(amount);

            // On the host this routes to itself, and GetSenderPlayerId then resolves the host's
            // own local player.
            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_PlaceBid, new object[] { pkg });
        }

        /// <summary>
        /// Server receives bid request.
        /// </summary>
        private void RPC_OnPlaceBid(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            string playerName = pkg.ReadString();
            int gridX = pkg.ReadInt();
            int gridY = pkg.ReadInt();
            int amount = pkg.ReadInt();

            // A mismatched id returns before the refund branch below, so no RPC_GiveCoins is sent
            // for it.
            if (playerId != GetSenderPlayerId(sender))
                return;

            // AuctionManager applies the auction rules. Its Message is shown to the bidder whether
            // the bid succeeds or fails.
            var result = AuctionManager.Instance?.PlaceBid(playerId, playerName, new Vector2i(gridX, gridY), amount);

            // A null result, which happens when there is no AuctionManager, shows "Bid failed" in
            // red.
            SendNotification(sender, result?.Success == true ? $"<color=green>{result.Message}</color>" : $"<color=red>{result?.Message ?? "Bid failed"}</color>");

            if (result?.Success == true)
            {
                // Get territory name for broadcast
                Territory terr = TerritoryManager.Instance?.Data?.GetTerritory(new Vector2i(gridX, gridY));
                // If the territory is not found, or has no display name, the grid coordinates are
                // used, for example "(3,-2)".
                string territoryName = terr?.DisplayName ?? $"({gridX},{gridY})";
                
                // Broadcast to all players
                BroadcastGlobalMessage(
                    $"<color=#ffd700>{playerName} bid {amount} coins on {territoryName}!</color>");
                
                // Every peer is resynced after an accepted bid so they all see the new high bid.
                SyncAllDataToClients();
            }
            else
            {
                // Bid was rejected — refund the coins that were already deducted client-side
                ZPackage refundPkg = new ZPackage();
                // The refund carries only the bid amount. RPC_OnGiveCoins on the bidder adds it
                // back through GiveCoinsToLocalPlayer.
                refundPkg.Write(amount);
                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RPC_GiveCoins, new object[] { refundPkg });
            }
        }

        /// <summary>
        /// Server broadcasts auction bid update.
        /// </summary>
        public void BroadcastAuctionBid(Auction auction, AuctionBid bid)
        {
            if (!ZNet.instance.IsServer())
                return;

            // The layout is grid x, grid y, bidder id, bidder name and amount. RPC_OnBidUpdate
            // reads them in that order.
            ZPackage pkg = new ZPackage();
            pkg.Write(auction.TerritoryGrid.x);
            pkg.Write(auction.TerritoryGrid.y);
            pkg.Write(bid.PlayerId);
            pkg.Write(bid.PlayerName);
            pkg.Write(bid.Amount);

            foreach (var peer in ZNet.instance.GetPeers())
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(peer.m_uid, RPC_BidUpdate, new object[] { pkg });
            }
        }

        /// <summary>
        /// Client receives bid update.
        /// </summary>
        private void RPC_OnBidUpdate(long sender, ZPackage pkg)
        {
            // Each field is read in BroadcastAuctionBid's order.
            int gridX = pkg.ReadInt();
            int gridY = pkg.ReadInt();
            long playerId = pkg.ReadLong();
            string playerName = pkg.ReadString();
            int amount = pkg.ReadInt();
        }

        #endregion

        #region Debt Management

        /// <summary>
        /// Client requests to pay debt.
        /// </summary>
        public void RequestPayDebt()
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            long playerId = localPlayer.GetPlayerID();
            var data = TerritoryManager.Instance?.Data;
            
            // The debt is looked up in this peer's copy of the data. On a client, that copy is
            // whatever the last sync delivered.
            if (data == null || !data.Debts.TryGetValue(playerId, out Debt? debt))
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=yellow>No debt to pay</color>");
                return;
            }

            // Check player has coins and get amount
            Inventory? inv = localPlayer.GetInventory();
            int totalCoins = 0;
            if (inv != null)
            {
                foreach (var item in inv.GetAllItems())
                    if (item.m_shared.m_name == "$item_coins")
                        totalCoins += item.m_stack;
            }

            // The payment is capped at the smaller of coins held and debt owed. A debt of 120 with
            // 80 coins pays 80. A debt of 40 with 80 coins pays 40. Zero coins gives 0 and stops
            // with the red message.
            int coinsToRemove = Math.Min(totalCoins, debt.Amount);
            if (coinsToRemove <= 0)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=red>Not enough coins to pay debt!</color>");
                return;
            }

            // Remove coins LOCALLY first for responsive UX, then request from server
            inv!.RemoveItem("$item_coins", coinsToRemove);

            // The coins have already been removed at this point. The host applies the payment
            // directly, while a client sends its id and the amount.
            if (ZNet.instance?.IsServer() == true)
            {
                // SERVER handles payment directly
                ApplyDebtPayment(playerId, coinsToRemove);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    $"<color=green>Paid {coinsToRemove} coins toward your debt!</color>");
            }
            else
            {
                // CLIENT sends request to server
                ZPackage pkg = new ZPackage();
                pkg.Write(playerId);
                pkg.Write(coinsToRemove);

                ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_PayDebt, new object[] { pkg });
                // On a client this message appears right after sending, before the server has
                // applied anything.
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    $"<color=green>Paid {coinsToRemove} coins toward your debt!</color>");
            }
        }

        /// <summary>
        /// Server receives debt payment request.
        /// </summary>
        private void RPC_OnPayDebt(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            int payAmount = pkg.ReadInt();

            // The handler drops packages whose id is not the sender's character, and any amount of
            // zero or less.
            if (playerId != GetSenderPlayerId(sender) || payAmount <= 0)
                return;

            ApplyDebtPayment(playerId, payAmount);
        }

        /// <summary>
        /// Used by both the host path and RPC_OnPayDebt. The payment goes into the
        /// AccumulatedIncome of the territory recorded on the debt, so the creditor withdraws it
        /// like any other income.
        /// </summary>
        private void ApplyDebtPayment(long playerId, int payAmount)
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null)
                return;

            // If this player has no debt entry, nothing changes and no resync is sent.
            if (!data.Debts.TryGetValue(playerId, out Debt? debt))
                return;

            // If the debt's territory is gone, only the income credit is skipped; the stats, the
            // log entry and the debt reduction still happen.
            Territory? territory = data.GetTerritory(debt.TerritoryGrid);
            if (territory != null)
            {
                territory.AccumulatedIncome += payAmount;
            }

            // Credit the pay to the creditor's income stats and log
            if (!data.PlayerStats.ContainsKey(debt.CreditorPlayerId))
                data.PlayerStats[debt.CreditorPlayerId] = new LandlordStats(debt.CreditorPlayerId, debt.CreditorName);
            // The creditor's stats entry is created on first payment, using the name stored on the
            // debt.
            data.PlayerStats[debt.CreditorPlayerId].TotalIncomeEarned += payAmount;
            data.AddTaxEvent(debt.CreditorPlayerId, new TaxEvent(
                TaxEventType.TollReceived,
                $"Received <color=#88ff88>{payAmount}</color> coins debt payment from <color=#ff8844>{debt.DebtorName}</color>"));

            // For example, a debt of 120 with a payment of 80 leaves 40. A later payment of 50
            // brings it to -10, which is at or below zero, so the entry is removed.
            debt.Amount -= payAmount;
            if (debt.Amount <= 0)
            {
                data.Debts.Remove(playerId);
                Plugin.Log.LogInfo($"{debt.DebtorName} paid off debt to {debt.CreditorName}");
            }

            // The data is marked dirty and every peer is resynced even when the debt was not
            // cleared.
            TerritoryManager.Instance?.MarkDirty();
            SyncAllDataToClients();
        }

        /// <summary>
        /// Client requests to pay global debt.
        /// </summary>
        public void RequestPayGlobalDebt(int amount)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            long playerId = localPlayer.GetPlayerID();

            // The host calls PayGlobalDebt directly with the local player's id. Clients send the
            // id and amount to RPC_OnPayGlobalDebt instead.
            if (ZNet.instance?.IsServer() == true)
            {
                // Server applies debt payment directly
                var data = TerritoryManager.Instance?.Data;
                if (data != null)
                {
                    data.PayGlobalDebt(amount, playerId);
                    TerritoryManager.Instance?.MarkDirty();
                    SyncAllDataToClients();
                }
            }
            else
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(playerId);
                pkg.Write(amount);

                ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_PayGlobalDebt, new object[] { pkg });
            }
        }

        /// <summary>
        /// Server receives global debt payment request.
        /// </summary>
        private void RPC_OnPayGlobalDebt(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            int amount = pkg.ReadInt();

            // The handler drops packages whose id is not the sender's character, and any amount of
            // zero or less.
            if (playerId != GetSenderPlayerId(sender) || amount <= 0)
                return;

            var data = TerritoryManager.Instance?.Data;
            if (data != null)
            {
                // PayGlobalDebt decides how the payment is applied. This handler only saves the
                // result and resyncs.
                data.PayGlobalDebt(amount, playerId);
                TerritoryManager.Instance?.MarkDirty();
                SyncAllDataToClients();
            }
        }

        /// <summary>
        /// Client requests to forgive debt.
        /// </summary>
        public void RequestForgiveDebt(long debtorId)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            long playerId = localPlayer.GetPlayerID();

            // On the host, ForgiveDeb runs with the local player as the creditor, and its result
            // is shown on this screen.
            if (ZNet.instance?.IsServer() == true)
            {
                // SERVER handles forgiveness directly
                bool success = TollManager.Instance?.ForgiveDeb(playerId, debtorId) ?? false;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    success ? "<color=green>Debt forgiven!</color>" : "<color=red>Failed to forgive debt</color>");

                if (success)
                    SyncAllDataToClients();
            }
            else
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(playerId);
                pkg.Write(debtorId);

                ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_ForgivDebt, new object[] { pkg });
            }
        }

        /// <summary>
        /// Server receives forgive debt request.
        /// </summary>
        private void RPC_OnForgiveDebt(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            long debtorId = pkg.ReadLong();

            // The requester must be the creditor named in the package. The debtor id is passed on
            // as it was sent.
            if (playerId != GetSenderPlayerId(sender))
                return;

            // TollManager decides whether this player may forgive this debtor. The handler only
            // verifies the requester's identity.
            bool success = TollManager.Instance?.ForgiveDeb(playerId, debtorId) ?? false;

            if (success)
                SyncAllDataToClients();

            SendNotification(sender, success ? "<color=green>Debt forgiven!</color>" : "<color=red>Failed to forgive debt</color>");
        }

        /// <summary>
        /// Client requests to collect debt (keep wards active).
        /// </summary>
        public void RequestCollectDebt(long debtorId)
        {
            // This method has no host shortcut. On the host, the RPC routes to itself.
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            ZPackage pkg = new ZPackage();
            pkg.Write(localPlayer.GetPlayerID());
            pkg.Write(debtorId);

            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_CollectDebt, new object[] { pkg });
        }

        /// <summary>
        /// Server receives collect debt request.
        /// </summary>
        private void RPC_OnCollectDebt(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            long debtorId = pkg.ReadLong();

            if (playerId != GetSenderPlayerId(sender))
                return;

            // TollManager decides whether the collection succeeds. This handler triggers no
            // resync.
            bool success = TollManager.Instance?.CollectDebt(playerId, debtorId) ?? false;
            SendNotification(sender, success ? "<color=green>Debt collected</color>" : "<color=red>Failed to collect debt</color>");
        }

        #endregion

        #region Income

        /// <summary>
        /// Client requests to withdraw income.
        /// </summary>
        public void RequestWithdrawIncome(bool all = true, Vector2i? gridPos = null)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            long playerId = localPlayer.GetPlayerID();

            if (ZNet.instance?.IsServer() == true)
            {
                // SERVER handles withdrawal directly - no RPC round-trip needed
                int amount;
                // There are three cases. With all set, every territory is withdrawn. With a
                // specific grid, only that territory is withdrawn. With all false and no grid, the
                // amount is 0 and the "No income" message is shown.
                if (all)
                    amount = TerritoryManager.Instance?.WithdrawAllIncome(playerId) ?? 0;
                else if (gridPos.HasValue)
                    amount = TerritoryManager.Instance?.WithdrawIncome(playerId, gridPos.Value) ?? 0;
                else
                    amount = 0;

                if (amount > 0)
                {
                    // Try to give coins to local player
                    bool giveSuccess = GiveCoinsToLocalPlayer(localPlayer, amount);
                    
                    // Other peers are resynced only after the coins actually reach the inventory.
                    if (giveSuccess)
                    {
                        SyncAllDataToClients();
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            $"<color=green>Withdrew {amount} coins</color>");
                    }
                    else
                    {
                        // Failed to give coins - refund the income (put it back)
                        var territories = TerritoryManager.Instance?.Data?.GetPlayerTerritories(playerId);
                        if (territories != null && territories.Count > 0)
                        {
                            // On failure, the amount goes back to the first territory in
                            // GetPlayerTerritories' list, which need not be the one it came from.
                            // Only MarkDirty follows; no resync is sent.
                            territories[0].AccumulatedIncome += amount;
                        }
                        TerritoryManager.Instance?.MarkDirty();
                        
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            $"<color=red>Failed to give coins — income refunded</color>");
                    }
                }
                else
                {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        $"<color=yellow>No income to withdraw</color>");
                }
            }
            else
            {
                // CLIENT sends RPC to server
                ZPackage pkg = new ZPackage();
                pkg.Write(playerId);
                pkg.Write(all);
                
                // Grid coordinates are added only when all is false and a grid was given.
                // RPC_OnWithdrawIncome reads them whenever all is false.
                if (!all && gridPos.HasValue)
                {
                    pkg.Write(gridPos.Value.x);
                    pkg.Write(gridPos.Value.y);
                }

                ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_WithdrawIncome, new object[] { pkg });
            }
        }

        /// <summary>
        /// Server receives withdrawal request.
        /// </summary>
        private void RPC_OnWithdrawIncome(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            bool all = pkg.ReadBool();

            // A mismatched id returns before any income is withdrawn.
            if (playerId != GetSenderPlayerId(sender))
                return;

            int amount;
            if (all)
            {
                // The returned amount is what gets paid out below. Zero or less leads to the "No
                // income" notice.
                amount = TerritoryManager.Instance?.WithdrawAllIncome(playerId) ?? 0;
            }
            else
            {
                int gridX = pkg.ReadInt();
                int gridY = pkg.ReadInt();
                amount = TerritoryManager.Instance?.WithdrawIncome(playerId, new Vector2i(gridX, gridY)) ?? 0;
            }

            if (amount > 0)
            {
                // Give coins to player's inventory
                ZPackage coinPkg = new ZPackage();
                // The coins reach the requester through RPC_GiveCoins. By this point the income
                // has already been deducted from the territory data.
                coinPkg.Write(amount);
                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RPC_GiveCoins, new object[] { coinPkg });
                
                // Sync data and notify
                TerritoryManager.Instance?.MarkDirty();
                SyncAllDataToClients();
                SendNotification(sender, $"<color=green>Withdrew {amount} coins</color>");
            }
            else
            {
                SendNotification(sender, "<color=yellow>No income to withdraw</color>");
            }
        }

        /// <summary>
        /// Helper to give coins directly to local player.
        /// </summary>
        private bool GiveCoinsToLocalPlayer(Player player, int amount)
        {
            // Returns false for a null player, a non-positive amount, a missing inventory, a
            // missing Coins prefab or a prefab without an ItemDrop. All but the first two are
            // logged.
            if (player == null || amount <= 0)
                return false;
                
            var inv = player.GetInventory();
            if (inv == null)
            {
                Plugin.Log.LogWarning($"GiveCoins: Player inventory is null!");
                return false;
            }
                
            // The coin item comes from the ObjectDB prefab named "Coins", which matches the token
            // the bid and debt paths count.
            var coinsPrefab = ObjectDB.instance?.GetItemPrefab("Coins");
            if (coinsPrefab == null)
            {
                Plugin.Log.LogWarning($"GiveCoins: Coins prefab not found!");
                return false;
            }

            try
            {
                var itemDrop = coinsPrefab.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    Plugin.Log.LogWarning($"GiveCoins: Coins prefab has no ItemDrop!");
                    return false;
                }
                    
                // A clone of the prefab's item data is used, so setting the stack size does not
                // change the prefab's own item.
                var itemData = itemDrop.m_itemData.Clone();
                itemData.m_stack = amount;
                // AddItem's result decides success. When it returns false, for example because the
                // inventory is full, the coins are not placed anywhere else.
                bool success = inv.AddItem(itemData);
                
                if (success)
                {
                    Plugin.Log.LogInfo($"GiveCoins: Added {amount} coins to {player.GetPlayerName()}'s inventory");
                }
                else
                {
                    Plugin.Log.LogWarning($"GiveCoins: Inventory full for {player.GetPlayerName()}, could not add {amount} coins");
                }
                
                return success;
            }
            catch (Exception ex) 
            { 
                Plugin.Log.LogError($"GiveCoins: Failed: {ex.Message}"); 
                return false; 
            }
        }

        /// <summary>
        /// Client receives coins from server.
        /// </summary>
        private void RPC_OnGiveCoins(long sender, ZPackage pkg)
        {
            // The amount is read before the checks. With no local player, or an amount of zero or
            // less, the coins are dropped.
            int amount = pkg.ReadInt();
            
            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null || amount <= 0)
                return;

            GiveCoinsToLocalPlayer(localPlayer, amount);
        }

        #endregion

        #region Objectives & Vaults

        /// <summary>
        /// Client requests objective progress from the server.
        /// </summary>
        public void RequestObjectiveProgress(long playerId, Vector2i gridPos, string prefab, int amount)
        {
            // The host reports progress directly and resyncs. A client sends the player id, grid
            // x, grid y, prefab and amount.
            if (ZNet.instance?.IsServer() == true)
            {
                TerritoryManager.Instance?.ReportObjectiveProgress(playerId, gridPos, prefab, amount);
                SyncAllDataToClients();
            }
            else
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(playerId);
                pkg.Write(gridPos.x);
                pkg.Write(gridPos.y);
                pkg.Write(prefab);
                pkg.Write(amount);
                ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_ObjectiveProgress, new object[] { pkg });
            }
        }

        private void RPC_OnObjectiveProgress(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer()) return;

            long playerId = pkg.ReadLong();
            int gridX = pkg.ReadInt();
            int gridY = pkg.ReadInt();
            string prefab = pkg.ReadString();
            int amount = pkg.ReadInt();

            // Progress is credited to the player id in the package, and then every peer is
            // resynced.
            TerritoryManager.Instance?.ReportObjectiveProgress(playerId, new Vector2i(gridX, gridY), prefab, amount);
            SyncAllDataToClients();
        }

        /// <summary>
        /// Returns the remaining cooldown ticks for a player's vault withdrawal.
        /// Non-zero means the player is still on cooldown (48 hours).
        /// </summary>
        public static long GetVaultWithdrawCooldownRemaining(long playerId)
        {
            // The result is in DateTime ticks, each 100 nanoseconds. Missing data or a missing
            // dictionary means no cooldown.
            var data = TerritoryManager.Instance?.Data;
            if (data == null || data.PlayerLastVaultWithdraw == null)
                return 0;
            // A player who never withdrew, or whose stored time is 0, has no cooldown.
            if (!data.PlayerLastVaultWithdraw.TryGetValue(playerId, out long lastTicks) || lastTicks == 0)
                return 0;
            // The elapsed time is measured against UTC now. For example, a withdrawal 10 hours ago
            // leaves 38 hours of ticks. After 50 hours the difference is negative and 0 is
            // returned.
            long elapsed = DateTime.UtcNow.Ticks - lastTicks;
            // 48 hours equals 1,728,000,000,000 ticks.
            long cooldownTicks = TimeSpan.FromHours(48).Ticks;
            long remaining = cooldownTicks - elapsed;
            return remaining > 0 ? remaining : 0;
        }

        /// <summary>
        /// Client requests vault withdrawal. Server clears vault and sets cooldown.
        /// </summary>
        public void RequestWithdrawVault(long playerId)
        {
            if (ZNet.instance?.IsServer() == true)
            {
                // SERVER processes directly — no RPC round-trip
                var data = TerritoryManager.Instance?.Data;
                if (data != null)
                {
                    // A nonzero remainder blocks the withdrawal and is shown in hours to one
                    // decimal, for example "38.0 hours remaining".
                    long remaining = GetVaultWithdrawCooldownRemaining(playerId);
                    if (remaining > 0)
                    {
                        double hoursLeft = TimeSpan.FromTicks(remaining).TotalHours;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            $"<color=#ff8844>Vault withdrawal is on cooldown. {hoursLeft:F1} hours remaining.</color>");
                        return;
                    }
                    // The vault is cleared first, and then the current time is stored as the start
                    // of the next 48-hour wait.
                    data.ClearPlayerVault(playerId);
                    // The dictionary can be null in loaded data, so it is created the first time
                    // it is needed.
                    if (data.PlayerLastVaultWithdraw == null)
                        data.PlayerLastVaultWithdraw = new Dictionary<long, long>();
                    data.PlayerLastVaultWithdraw[playerId] = DateTime.UtcNow.Ticks;
                    TerritoryManager.Instance?.MarkDirty();
                    SyncAllDataToClients();
                }
            }
            else
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(playerId);
                ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_WithdrawVault, new object[] { pkg });
            }
        }

        private void RPC_OnWithdrawVault(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer()) return;

            long playerId = pkg.ReadLong();
            // A mismatched id returns silently.
            if (playerId != GetSenderPlayerId(sender)) return;
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return;

            // Check 48-hour cooldown
            long remaining = GetVaultWithdrawCooldownRemaining(playerId);
            // A rejection on the server is only logged. The requesting client receives no message.
            if (remaining > 0)
            {
                double hoursLeft = TimeSpan.FromTicks(remaining).TotalHours;
                Plugin.Log.LogInfo($"Vault withdrawal rejected for {playerId}: {hoursLeft:F1}h remaining");
                return;
            }

            data.ClearPlayerVault(playerId);
            if (data.PlayerLastVaultWithdraw == null)
                data.PlayerLastVaultWithdraw = new Dictionary<long, long>();
            data.PlayerLastVaultWithdraw[playerId] = DateTime.UtcNow.Ticks;
            TerritoryManager.Instance?.MarkDirty();
            SyncAllDataToClients();

            Plugin.Log.LogInfo($"Vault cleared for player {playerId} (withdrawal RPC)");
        }

        /// <summary>
        /// Server → Client RPC: deliver a vault key to the player's inventory.
        /// </summary>
        private void RPC_OnGiveVaultKey(long sender, ZPackage pkg)
        {
            int keyIndex = pkg.ReadInt();
            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            // Only indices 0 to 2 are accepted. Any other index is ignored with no message.
            if (keyIndex < 0 || keyIndex > 2) return;

            var keyNames = new[] { "Bronze", "Silver", "Gold" };
            string keyName = keyNames[keyIndex];
            var inv = localPlayer.GetInventory();

            // AddKeyToInventory is tried first. When it returns false, the key prefab is spawned
            // half a unit above the player's position instead.
            if (VaultKeySetup.AddKeyToInventory(inv, keyIndex))
            {
                MessageHud.instance?.ShowMessage(
                    MessageHud.MessageType.TopLeft,
                    $"<color=#ffd700>You found a {keyName} Vault Key!</color>");
                Plugin.Log.LogInfo($"Client: received {keyName} Key via RPC");
            }
            else
            {
                // Drop in front as last resort
                var keyPrefab = ObjectDB.instance?.GetItemPrefab(VaultKeySetup.PrefabNames[keyIndex]);
                // If the key prefab is not found either, the key is neither added nor dropped.
                if (keyPrefab != null)
                {
                    var dropped = UnityEngine.Object.Instantiate(
                        keyPrefab,
                        localPlayer.transform.position + Vector3.up * 0.5f,
                        Quaternion.identity);
                    dropped.SetActive(true);
                    MessageHud.instance?.ShowMessage(
                        MessageHud.MessageType.TopLeft,
                        $"<color=#ffd700>A {keyName} Vault Key dropped on the ground!</color>");
                    Plugin.Log.LogInfo($"Client: received {keyName} Key via RPC (dropped on ground - inventory full)");
                }
            }
        }

        #endregion

        #region Guardians

        /// <summary>
        /// Client requests to add a guardian.
        /// </summary>
        public void RequestAddGuardian(Vector2i gridPos, long guardianId, string guardianName)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            // The package holds the requester id, grid x, grid y, guardian id and guardian name.
            ZPackage pkg = new ZPackage();
            pkg.Write(localPlayer.GetPlayerID());
            pkg.Write(gridPos.x);
            pkg.Write(gridPos.y);
            pkg.Write(guardianId);
            pkg.Write(guardianName);

            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_AddGuardian, new object[] { pkg });
        }

        /// <summary>
        /// Server receives add guardian request.
        /// </summary>
        private void RPC_OnAddGuardian(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            int gridX = pkg.ReadInt();
            int gridY = pkg.ReadInt();
            long guardianId = pkg.ReadLong();
            string guardianName = pkg.ReadString();

            if (playerId != GetSenderPlayerId(sender))
                return;

            // Ownership and limits are checked inside TerritoryManager.AddGuardian. This handler
            // sends only a notification, not a resync.
            bool success = TerritoryManager.Instance?.AddGuardian(playerId, new Vector2i(gridX, gridY), guardianId, guardianName) ?? false;

            SendNotification(sender, success ? $"<color=green>{guardianName} added as guardian</color>" : "<color=red>Failed to add guardian</color>");
        }

        /// <summary>
        /// Client requests to remove a guardian.
        /// </summary>
        public void RequestRemoveGuardian(Vector2i gridPos, long guardianId)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            ZPackage pkg = new ZPackage();
            pkg.Write(localPlayer.GetPlayerID());
            pkg.Write(gridPos.x);
            pkg.Write(gridPos.y);
            pkg.Write(guardianId);

            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_RemoveGuardian, new object[] { pkg });
        }

        /// <summary>
        /// Server receives remove guardian request.
        /// </summary>
        private void RPC_OnRemoveGuardian(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            int gridX = pkg.ReadInt();
            int gridY = pkg.ReadInt();
            long guardianId = pkg.ReadLong();

            if (playerId != GetSenderPlayerId(sender))
                return;

            // As with adding, TerritoryManager decides whether the guardian is removed. Only the
            // requester is notified.
            bool success = TerritoryManager.Instance?.RemoveGuardian(playerId, new Vector2i(gridX, gridY), guardianId) ?? false;

            SendNotification(sender, success ? "<color=green>Guardian removed</color>" : "<color=red>Failed to remove guardian</color>");
        }

        #endregion

        #region Territory Settings

        /// <summary>
        /// Client requests to update a territory setting (PvP toggle, rename, or loot tax).
        /// settingType: 0=LootTax(int), 1=PvP(bool as int), 2=Rename(string)
        /// </summary>
        public void RequestUpdateTerritorySetting(int gridX, int gridY, int settingType, int intValue, string stringValue = "")
        {
            // The package holds the requester id, which is 0 without a local player, then grid x,
            // grid y, setting type, int value and string value.
            ZPackage pkg = new ZPackage();
            pkg.Write(Player.m_localPlayer?.GetPlayerID() ?? 0L);
            pkg.Write(gridX);
            pkg.Write(gridY);
            pkg.Write(settingType);
            pkg.Write(intValue);
            // A null string is written as empty because the handler always reads a string field.
            pkg.Write(stringValue ?? "");

            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_UpdateTerritorySetting, new object[] { pkg });
        }

        /// <summary>
        /// Server processes territory setting change.
        /// </summary>
        private void RPC_OnUpdateTerritorySetting(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            int gridX = pkg.ReadInt();
            int gridY = pkg.ReadInt();
            int settingType = pkg.ReadInt();
            int intValue = pkg.ReadInt();
            string stringValue = pkg.ReadString();

            var data = TerritoryManager.Instance?.Data;
            if (data == null)
                return;

            var territory = data.GetTerritory(new Vector2i(gridX, gridY));
            // Three conditions must hold: the cell exists, its owner matches the id in the
            // package, and that id matches the sender's character.
            if (territory == null || territory.OwnerPlayerId != playerId || playerId != GetSenderPlayerId(sender))
                return;

            switch (settingType)
            {
                case 0: // Loot Tax
                    // The loot tax is a percentage from 0 to 100 inclusive. For example, 25 is
                    // stored, while -1 or 101 returns without saving.
                    if (intValue < 0 || intValue > 100)
                        return;
                    territory.LootTaxPercent = intValue;
                    territory.LastLootTaxChangeTime = DateTime.UtcNow;
                    break;
                case 1: // PvP Toggle
                    // Any nonzero value enables PvP. The toggle time is recorded only when it is
                    // switched on.
                    territory.IsPvPEnabled = intValue != 0;
                    if (territory.IsPvPEnabled)
                        territory.LastPvPToggleTime = DateTime.UtcNow;
                    break;
                case 2: // Rename
                    // Names longer than 32 characters are rejected. An empty name passes here,
                    // unlike in RPC_OnRenameTerritory.
                    if (stringValue.Length > 32)
                        return;
                    territory.CustomName = stringValue;
                    territory.LastRenameTime = DateTime.UtcNow;
                    break;
            }

            // An unknown setting type skips the switch, yet the data is still marked dirty and
            // resynced.
            TerritoryManager.Instance?.MarkDirty();
            SyncAllDataToClients();
        }

        #endregion

        #region Loot Tax

        /// <summary>
        /// Client reports a resource harvest for loot tax collection.
        /// </summary>
        public void ReportLootTax(long vaultRecipientId, string prefabName, string displayName, int stackAmount, long debtorId)
        {
            ZPackage pkg = new ZPackage();
            // The package holds the vault recipient, prefab, display name, stack size and debtor
            // id, which is 0 when there is no debt to credit.
            pkg.Write(vaultRecipientId);
            pkg.Write(prefabName ?? "");
            pkg.Write(displayName ?? "");
            pkg.Write(stackAmount);
            pkg.Write(debtorId);

            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_ReportLootTax, new object[] { pkg });
        }

        /// <summary>
        /// Server receives loot tax report.
        /// </summary>
        private void RPC_OnReportLootTax(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long vaultRecipientId = pkg.ReadLong();
            string prefabName = pkg.ReadString();
            string displayName = pkg.ReadString();
            int stackAmount = pkg.ReadInt();
            long debtorId = pkg.ReadLong();

            var data = TerritoryManager.Instance?.Data;
            if (data == null)
                return;

            // Add to vault of the recipient (objective owner on debtor's territory)
            data.AddToPlayerVault(vaultRecipientId, prefabName, displayName, stackAmount);

            // Track lifetime resource income (for Income tab)
            if (!data.PlayerStats.ContainsKey(vaultRecipientId))
                data.PlayerStats[vaultRecipientId] = new LandlordStats(vaultRecipientId, "");
            // A missing stats entry is created with an empty name. The stack size is added to
            // TotalIncomeEarned, so this counts items rather than coins.
            data.PlayerStats[vaultRecipientId].TotalIncomeEarned += stackAmount;

            // Apply 10-coin debt credit
            if (debtorId != 0 && data.Debts.TryGetValue(debtorId, out Debt? debt))
            {
                // Each report takes a flat 10 off the debt, whatever the stack size. For example,
                // a debt of 25 becomes 15, then 5, then Max(0, -5) = 0, and at 0 the entry is
                // removed.
                debt.Amount = Math.Max(0, debt.Amount - 10);
                if (debt.Amount <= 0)
                {
                    data.Debts.Remove(debtorId);
                    Plugin.Log.LogInfo($"LootTax: Debt cleared for {debt.DebtorName}");
                }
            }

            TerritoryManager.Instance?.MarkDirty();
            SyncAllDataToClients();
        }

        #endregion

        #region Boss Kills

        public void ReportBossKill(string bossPrefab)
        {
            ZPackage pkg = new ZPackage();
            // Without a local player, the id and name fall back to 0 and an empty string.
            pkg.Write(Player.m_localPlayer?.GetPlayerID() ?? 0L);
            pkg.Write(Player.m_localPlayer?.GetPlayerName() ?? "");
            pkg.Write(bossPrefab ?? "");

            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_ReportBossKill, new object[] { pkg });
        }

        private void RPC_OnReportBossKill(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long killerId = pkg.ReadLong();
            string killerName = pkg.ReadString();
            string bossPrefab = pkg.ReadString();

            var data = TerritoryManager.Instance?.Data;
            if (data == null)
                return;

            // Instance cannot be null here, because Data was read from it just above.
            TerritoryManager.Instance.RecordBossKill(killerId, bossPrefab);
            SyncAllDataToClients();

            // The announcement uses the boss prefab name exactly as sent.
            string msg = $"<color=#ffd700>{killerName} has defeated {bossPrefab}!</color>";
            BroadcastGlobalMessage(msg);
        }

        #endregion

        #region Global Tribute

        /// <summary>
        /// Client contributes to the global tribute.
        /// </summary>
        public void RequestContributeTribute(int amount)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            ZPackage pkg = new ZPackage();
            pkg.Write(localPlayer.GetPlayerID());
            pkg.Write(localPlayer.GetPlayerName() ?? "");
            pkg.Write(amount);

            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_ContributeTribute, new object[] { pkg });
        }

        /// <summary>
        /// Server receives tribute contribution.
        /// </summary>
        private void RPC_OnContributeTribute(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long contributorId = pkg.ReadLong();
            string contributorName = pkg.ReadString();
            int amount = pkg.ReadInt();

            // The handler drops packages whose id is not the sender's character, and any amount of
            // zero or less.
            if (contributorId != GetSenderPlayerId(sender) || amount <= 0)
                return;

            var data = TerritoryManager.Instance?.Data;
            // When no tribute is active, the contribution is dropped.
            if (data?.CurrentTribute == null)
                return;

            var tribute = data.CurrentTribute;
            int currentTerritories = data.Territories?.Count ?? 0;
            // The required total is adjusted by the current territory count through
            // GetAdjustedRequired. The remaining amount is taken from that figure.
            int baseRequired = tribute.GetAdjustedRequired(currentTerritories);
            int remaining = baseRequired - tribute.CurrentAmount;
            if (remaining <= 0)
                return;

            // Contributions are capped at what remains. For example, with 500 required, 480
            // collected and 50 offered, only 20 count and the total becomes 500. A tribute already
            // at or over its target returns before anything changes.
            int actualContribution = Math.Min(amount, remaining);
            tribute.CurrentAmount += actualContribution;

            if (!data.TributeContributions.ContainsKey(contributorId))
                data.TributeContributions[contributorId] = 0;
            data.TributeContributions[contributorId] += actualContribution;
            // The name is overwritten on every contribution, so the latest name sent for an id is
            // kept.
            data.TributeContributorNames[contributorId] = contributorName;

            // Completion is checked after adding. Prestige is awarded before GenerateNewTribute,
            // because the award reads and then clears the contribution dictionaries.
            bool isComplete = tribute.IsComplete(currentTerritories);
            if (isComplete)
            {
                AwardPrestigeToContributors(data);
                data.GenerateNewTribute();
                Plugin.Log.LogInfo("Tribute fulfilled! Prestige awarded and new tribute generated.");
            }

            TerritoryManager.Instance?.MarkDirty();
            SyncAllDataToClients();

            // The message uses the tribute reference captured before GenerateNewTribute ran, so it
            // reports the tribute this contribution went to.
            string verb = tribute.Type == ObjectiveType.KillMonsters ? "slew" : "offered";
            string msg = $"<color=#ffd700>{contributorName} {verb} {actualContribution}x {tribute.TargetDisplayName} for the gods! ({tribute.CurrentAmount}/{tribute.GetAdjustedRequired(currentTerritories)})</color>";
            // Gather contributions are announced every time. Kill contributions are announced only
            // when they complete the tribute; otherwise they are only logged.
            if (tribute.Type == ObjectiveType.GatherResources || isComplete)
                BroadcastGlobalMessage(msg);
            if (isComplete)
            {
                BroadcastGlobalMessage("<color=#00ff00>The gods are pleased! Tribute fulfilled! All contributors gain +1 Prestige!</color>");
            }

            Plugin.Log.LogInfo($"Tribute: {contributorName} contributed {actualContribution}x {tribute.TargetDisplayName} ({tribute.CurrentAmount}/{tribute.GetAdjustedRequired(currentTerritories)})");
        }

        private void AwardPrestigeToContributors(BriraVio.Data.LandlordData data)
        {
            // A missing or empty dictionary means no prestige and no buffs for anyone.
            int uniqueCount = data.TributeContributions?.Count ?? 0;
            Plugin.Log.LogInfo($"AwardPrestigeToContributors: {uniqueCount} contributors to award");

            if (uniqueCount == 0)
            {
                Plugin.Log.LogWarning("AwardPrestigeToContributors: no contributors recorded — nobody gets prestige!");
                return;
            }

            foreach (var kvp in data.TributeContributions)
            {
                long playerId = kvp.Key;
                // Each contributor gets +1 prestige on every territory they own. A contributor
                // with no territories gets no prestige.
                var playerTerritories = data.GetPlayerTerritories(playerId);
                int before = playerTerritories?.Count ?? 0;

                string pName = data.TributeContributorNames != null &&
                               data.TributeContributorNames.TryGetValue(playerId, out string? n) ? n! : "?";

                Plugin.Log.LogInfo($"AwardPrestigeToContributors: contributor {pName} ({playerId}) owns {before} territories");

                // A null territory list skips prestige for that contributor, but they can still
                // get a buff below.
                if (playerTerritories == null)
                    continue;

                foreach (var territory in playerTerritories)
                {
                    int oldPrestige = territory.Prestige;
                    territory.Prestige += 1;
                    Plugin.Log.LogInfo($"Prestige for territory {territory.GridPosition} (owner {pName}): {oldPrestige} -> {territory.Prestige}");
                }
            }

            // --- Contributor rewards: top 3 by contribution count ---
            try
            {
                // Sort contributors by amount descending
                var sorted = new System.Collections.Generic.List<KeyValuePair<long, int>>(data.TributeContributions);
                // Contributors are sorted by amount, highest first. For example, A 40, B 100, C 25
                // and D 60 give B first, D second and A third, and C gets no buff. List.Sort is
                // not stable, so equal amounts can come out in either order.
                sorted.Sort((a, b) => b.Value.CompareTo(a.Value));

                // With fewer than three contributors, only that many buffs are sent.
                int buffRecipients = Math.Min(3, sorted.Count);
                var rng = new System.Random();
                for (int i = 0; i < buffRecipients; i++)
                {
                    long playerId = sorted[i].Key;
                    int place = i + 1; // 1=first, 2=second, 3=third
                    // Next(0, 100) returns 0 to 99, and the ten values 0 to 9 pass, so each buffed
                    // contributor has a one-in-ten chance.
                    bool withSpeed = rng.Next(0, 100) < 10; // 10% chance for run speed
                    // Send buff to the specific player via RPC
                    SendContributorBuff(playerId, place, withSpeed);
                    string pName = data.TributeContributorNames != null && data.TributeContributorNames.TryGetValue(playerId, out string? n) ? n! : playerId.ToString();
                    Plugin.Log.LogInfo($"Contributor buff sent: place={place} speed={withSpeed} player={pName}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Contributor buff error: {ex.Message}");
            }

            // Clear contributions so they don't re-trigger on next tribute
            data.TributeContributions.Clear();
            // Both dictionaries are cleared after the try block, so an error while sending buffs
            // still leaves the next tribute starting empty.
            data.TributeContributorNames.Clear();
        }

        /// <summary>
        /// Sends the buff for one player id to every remote peer and lets each client filter by its
        /// own player id.
        /// </summary>
        private void SendContributorBuff(long playerId, int place, bool withSpeed)
        {
            if (ZNet.instance == null) return;
            var pkg = new ZPackage();
            // The package holds the target player id, the place and the speed flag, matching
            // RPC_OnApplyContributorBuff's reads.
            pkg.Write(playerId);
            pkg.Write(place);  // 1=first, 2=second, 3=third
            pkg.Write(withSpeed);
            foreach (var peer in ZNet.instance.GetPeers())
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(peer.m_uid, RPC_ApplyContributorBuff, new object[] { pkg });
            }
            // Host is also a client — apply directly if they are a recipient
            if (ZNet.instance.IsServer() && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
            {
                // The host's own player is not among its remote peers, so the host applies its own
                // buff directly.
                ApplyContributorBuffLocal(place, withSpeed);
            }
        }

        private void RPC_OnApplyContributorBuff(long sender, ZPackage pkg)
        {
            long playerId = pkg.ReadLong();
            int place = pkg.ReadInt();
            bool withSpeed = pkg.ReadBool();
            // Every client gets the broadcast, but only the one whose local player id matches
            // applies it.
            if (Player.m_localPlayer == null) return;
            if (Player.m_localPlayer.GetPlayerID() != playerId) return;
            ApplyContributorBuffLocal(place, withSpeed);
        }

        private static void ApplyContributorBuffLocal(int place, bool withSpeed)
        {
            try
            {
                var p = Player.m_localPlayer;
                var sem = p?.GetSEMan();
                if (sem == null) return;

                // Each place has a unique status effect name so they don't stomp each other.
                // 1st: -50% stamina drain — Bronze medal, BronzeNails icon
                // 2nd: -30% stamina drain — Tin medal, TinOre icon
                // 3rd: -10% stamina drain — Copper medal, CopperOre icon
                float drainMod;
                string medalName, medalColor, iconName;
                // Places 1 to 3 map to -0.50, -0.30 and -0.10 run stamina drain. Any other place
                // returns without adding an effect.
                switch (place)
                {
                    case 1:
                        drainMod = -0.50f; medalName = "Bronze Medal of Tribute"; medalColor = "#cd7f32"; iconName = "BronzeNails";
                        break;
                    case 2:
                        drainMod = -0.30f; medalName = "Tin Medal of Tribute";    medalColor = "#c8c8c8"; iconName = "TinOre";
                        break;
                    case 3:
                        drainMod = -0.10f; medalName = "Copper Medal of Tribute"; medalColor = "#b87333"; iconName = "CopperOre";
                        break;
                    default:
                        return;
                }

                // --- Stamina status effect ---
                string drainSeName = $"BriraVio_TributeMedal_{place}";
                // Each place has its own effect name. An existing effect with the same hash is
                // removed first, so the player ends up with a single new copy for that place.
                int drainSeHash = drainSeName.GetStableHashCode();
                if (sem.HaveStatusEffect(drainSeHash))
                    sem.RemoveStatusEffect(drainSeHash, true);

                var drainSe = ScriptableObject.CreateInstance<SE_Stats>();
                drainSe.name = drainSeName;
                drainSe.m_name = $"<color={medalColor}>{medalName}</color>";
                // The tooltip percentage is (int)(-drainMod * 100), so -0.30 shows as 30.
                drainSe.m_tooltip = $"<color=#ffd700>The gods smile upon you.</color>\n{(int)(-drainMod*100)}% stamina drain while running\nLasts 1 hour.";
                drainSe.m_runStaminaDrainModifier = drainMod;
                // The time to live is in seconds, so 3600 is one hour.
                drainSe.m_ttl = 3600f;

                // Set icon: prefer the respective resource item, fall back to Rested
                try
                {
                    var itemPrefab = ObjectDB.instance?.GetItemPrefab(iconName);
                    if (itemPrefab != null)
                    {
                        var itemDrop = itemPrefab.GetComponent<ItemDrop>();
                        if (itemDrop != null && itemDrop.m_itemData?.m_shared?.m_icons != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
                            drainSe.m_icon = itemDrop.m_itemData.m_shared.m_icons[0];
                    }
                    // If the item icon was not found, the Rested icon is used. The empty catch
                    // only covers the icon lookup, so the effect is still added.
                    if (drainSe.m_icon == null)
                        drainSe.m_icon = global::ObjectDB.instance?.GetStatusEffect("Rested".GetStableHashCode())?.m_icon;
                }
                catch { }

                sem.AddStatusEffect(drainSe, true);

                // --- Speed status effect (10% chance for each buffed contributor) ---
                if (withSpeed)
                {
                    string speedSeName = "BriraVio_TributeSwift";
                    int speedSeHash = speedSeName.GetStableHashCode();
                    if (sem.HaveStatusEffect(speedSeHash))
                        sem.RemoveStatusEffect(speedSeHash, true);

                    var speedSe = ScriptableObject.CreateInstance<SE_Stats>();
                    speedSe.name = speedSeName;
                    speedSe.m_name = "<color=#88ffff>Dratania's Swiftness</color>";
                    speedSe.m_tooltip = "<color=#ffd700>Dratania hastens your step.</color>\n+25% run speed\nLasts 1 hour.";
                    // The speed modifier is 0.25, shown as +25%. All places share one speed effect
                    // name, so a later speed award replaces an earlier one whatever its place.
                    speedSe.m_speedModifier = 0.25f;
                    speedSe.m_ttl = 3600f;
                    speedSe.m_icon = global::ObjectDB.instance?.GetStatusEffect("Rested".GetStableHashCode())?.m_icon;
                    sem.AddStatusEffect(speedSe, true);
                }

                // The center message repeats the medal, its percentage and, when granted, the
                // speed bonus.
                string speedMsg = withSpeed ? $"\n<color=#88ffff>+25% speed (1h)</color>" : "";
                MessageHud.instance?.ShowMessage(
                    MessageHud.MessageType.Center,
                    $"<color={medalColor}>{medalName}</color>\n<color=#aaaaaa>{(int)(-drainMod*100)}% stamina drain (1h){speedMsg}</color>");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"ApplyContributorBuffLocal error: {ex.Message}");
            }
        }

        #endregion

        #region Toll Income

        /// <summary>
        /// Reports toll income for a violation; the server applies only its own reports.
        /// </summary>
        public void ReportTollIncome(int gridX, int gridY, int amount, long ownerPlayerId)
        {
            // The host applies the toll directly. A client sends grid x, grid y, amount and owner
            // id, but the handler applies only packages whose sender is the server's own uid.
            if (ZNet.instance?.IsServer() == true)
            {
                ApplyTollIncome(gridX, gridY, amount, ownerPlayerId);
            }
            else
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(gridX);
                pkg.Write(gridY);
                pkg.Write(amount);
                pkg.Write(ownerPlayerId);

                ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_ReportTollIncome, new object[] { pkg });
            }
        }

        /// <summary>
        /// Server receives toll income report. Tolls are charged on the server, so a report is
        /// taken only from the server itself, never a client's amount.
        /// </summary>
        private void RPC_OnReportTollIncome(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer() || sender != ZNet.GetUID())
                return;

            int gridX = pkg.ReadInt();
            int gridY = pkg.ReadInt();
            int amount = pkg.ReadInt();
            long ownerPlayerId = pkg.ReadLong();

            ApplyTollIncome(gridX, gridY, amount, ownerPlayerId);
        }

        /// <summary>
        /// Applies toll income to territory.
        /// </summary>
        private void ApplyTollIncome(int gridX, int gridY, int amount, long ownerPlayerId)
        {
            var data = TerritoryManager.Instance?.Data;
            var territory = data?.GetTerritory(new Vector2i(gridX, gridY));

            // Income is added only if the cell exists and its owner still matches. A cell that
            // changed hands since the toll was charged gets nothing.
            if (territory == null || territory.OwnerPlayerId != ownerPlayerId)
                return;

            // The toll goes into the territory's withdrawable income, the same pool that
            // RequestWithdrawIncome draws from.
            territory.AccumulatedIncome += amount;
            // Stats are updated only when an entry already exists. Unlike ApplyDebtPayment, no new
            // entry is created here.
            if (data!.PlayerStats != null && data.PlayerStats.TryGetValue(ownerPlayerId, out LandlordStats stats))
                stats.TotalIncomeEarned += amount;
            TerritoryManager.Instance?.MarkDirty();
        }

        #endregion

        #region Ward & Tracking

        /// <summary>
        /// Client reports player position for ward checking.
        /// </summary>
        public void ReportPlayerPosition(Vector3 position)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            long playerId = localPlayer.GetPlayerID();
            string playerName = localPlayer.GetPlayerName();

            // The host checks the position directly. A client sends its id, name and x, y, z for
            // the server to check.
            if (ZNet.instance?.IsServer() == true)
            {
                // On server, check directly
                TollManager.Instance?.CheckPlayerPosition(playerId, playerName, position);
            }
            else
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(playerId);
                pkg.Write(playerName);
                pkg.Write(position.x);
                pkg.Write(position.y);
                pkg.Write(position.z);

                ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_PlayerPosition, new object[] { pkg });
            }
        }

        /// <summary>
        /// Server receives player position update.
        /// </summary>
        private void RPC_OnPlayerPosition(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            long playerId = pkg.ReadLong();
            string playerName = pkg.ReadString();
            float x = pkg.ReadSingle();
            float y = pkg.ReadSingle();
            float z = pkg.ReadSingle();

            // TollManager.CheckPlayerPosition decides whether this position triggers a toll. This
            // handler only unpacks the position.
            TollManager.Instance?.CheckPlayerPosition(playerId, playerName, new Vector3(x, y, z));
        }

        /// <summary>
        /// Server sends debtor ward locations to landlord.
        /// </summary>
        public void SendDebtorWardLocations(long landlordId, long debtorId, string debtorName, List<WardLocation> wards)
        {
            if (!ZNet.instance.IsServer())
                return;

            ZPackage pkg = new ZPackage();
            pkg.Write(debtorId);
            pkg.Write(debtorName);
            // A count is written first, then five fields for each ward: x, y, z, enabled and name.
            pkg.Write(wards.Count);

            foreach (var ward in wards)
            {
                pkg.Write(ward.Position.x);
                pkg.Write(ward.Position.y);
                pkg.Write(ward.Position.z);
                pkg.Write(ward.IsEnabled);
                // A null ward name is written as "Ward", so the reader always gets a string.
                pkg.Write(ward.WardName ?? "Ward");
            }

            // The landlord must be loaded on this instance. When they are not, PeerOfPlayer
            // returns 0 and nothing is sent.
            long peerId = PeerOfPlayer(landlordId);
            if (peerId != 0L) ZRoutedRpc.instance?.InvokeRoutedRPC(peerId, RPC_DebtorWards, new object[] { pkg });
        }

        /// <summary>
        /// Client receives debtor ward locations.
        /// </summary>
        private void RPC_OnDebtorWards(long sender, ZPackage pkg)
        {
            long debtorId = pkg.ReadLong();
            string debtorName = pkg.ReadString();
            int count = pkg.ReadInt();

            var wards = new List<WardLocation>();
            for (int i = 0; i < count; i++)
            {
                // C# evaluates object initializers and constructor arguments from left to right,
                // so the reads follow the write order: x, y, z, enabled, name.
                var ward = new WardLocation
                {
                    Position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()),
                    IsEnabled = pkg.ReadBool(),
                    WardName = pkg.ReadString()
                };
                wards.Add(ward);
            }

            // The wards are passed to DebtorTracker, replacing whatever it does with earlier
            // lists.
            DebtorTracker.Instance?.ReceiveDebtorWards(debtorId, debtorName, wards);
        }

        /// <summary>
        /// Server sends debtor position update to landlord.
        /// </summary>
        public void SendDebtorPosition(long landlordId, DebtorPosition position)
        {
            if (!ZNet.instance.IsServer())
                return;

            ZPackage pkg = new ZPackage();
            pkg.Write(position.PlayerId);
            pkg.Write(position.PlayerName);
            pkg.Write(position.Position.x);
            pkg.Write(position.Position.y);
            pkg.Write(position.Position.z);
            // ToBinary keeps the DateTime's Kind, so FromBinary on the receiver restores the same
            // value.
            pkg.Write(position.LastUpdate.ToBinary());

            long peerId = PeerOfPlayer(landlordId);
            if (peerId != 0L) ZRoutedRpc.instance?.InvokeRoutedRPC(peerId, RPC_DebtorPosition, new object[] { pkg });
        }

        /// <summary>
        /// Client receives debtor position update.
        /// </summary>
        private void RPC_OnDebtorPosition(long sender, ZPackage pkg)
        {
            // The initializer reads the fields left to right, in the order SendDebtorPosition
            // wrote them: id, name, x, y, z, time.
            var position = new DebtorPosition
            {
                PlayerId = pkg.ReadLong(),
                PlayerName = pkg.ReadString(),
                Position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()),
                LastUpdate = DateTime.FromBinary(pkg.ReadLong())
            };

            DebtorTracker.Instance?.ReceiveDebtorPosition(position);
        }

        #endregion

        #region Notifications

        public void SendNotification(long targetPlayerId, string message)
        {
            // Despite the parameter name, the target is a peer uid. Callers pass a handler's
            // sender uid or a result from PeerOfPlayer.
            ZRoutedRpc.instance?.InvokeRoutedRPC(targetPlayerId, RPC_Notification, new object[] { message });
        }

        /// <summary>
        /// Sends a notification to the player with this player id, through the peer that owns the
        /// player's character (the local uid for the local player). Nothing is sent when the
        /// player is not loaded.
        /// </summary>
        public void SendNotificationToPlayer(long playerId, string message)
        {
            // Turning the player id into a peer uid first means the message reaches the machine
            // that player is on.
            long peerId = PeerOfPlayer(playerId);
            if (peerId != 0L) SendNotification(peerId, message);
        }

        // Routed RPCs go to a peer uid; a player id is resolved to the peer whose player it is (0 when
        // that player is not online).
        private static long PeerOfPlayer(long playerId)
        {
            // Only players present in Player.GetAllPlayers on this instance are searched, so a
            // player who is online but far away or not loaded here yields 0.
            foreach (var player in Player.GetAllPlayers())
            {
                // The local player's own uid is returned directly; for any other player, GetOwner
                // gives the peer that owns that character.
                if (player.GetPlayerID() == playerId)
                    return player == Player.m_localPlayer ? ZNet.GetUID() : player.GetOwner();
            }
            return 0L;
        }

        public void BroadcastGlobalMessage(string message)
        {
            // The message is addressed to every peer through ZRoutedRpc.Everybody.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_Notification, new object[] { message });
        }

        private void RPC_OnNotification(long sender, string message)
        {
            // Subscribers are notified before the message is shown on the HUD.
            OnNotificationReceived?.Invoke(message);
            
            // Show on screen
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, message);
        }

        #endregion

        #region Territory Rename

        /// <summary>Client requests rename of a territory it owns.</summary>
        public void RequestRenameTerritory(Vector2i grid, string newName)
        {
            // The rename package holds grid x, grid y, name and caller id. The id comes last here,
            // unlike in most other requests, and the handler reads it in the same order.
            ZPackage pkg = new ZPackage();
            pkg.Write(grid.x);
            pkg.Write(grid.y);
            pkg.Write(newName ?? "");
            pkg.Write(Player.m_localPlayer?.GetPlayerID() ?? 0L);
            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_RenameTerritory, new object[] { pkg });
        }

        /// <summary>Server receives rename request, verifies ownership, and applies.</summary>
        private void RPC_OnRenameTerritory(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer()) return;
            int gridX = pkg.ReadInt();
            int gridY = pkg.ReadInt();
            string newName = pkg.ReadString();
            long callerId = pkg.ReadLong();

            // Basic validation — server trusts the client on the actual name,
            // but must verify ownership before mutating territory data.
            if (string.IsNullOrEmpty(newName) || newName.Length > 32) return;

            var data = TerritoryManager.Instance?.Data;
            var territory = data?.GetTerritory(new Vector2i(gridX, gridY));
            if (territory == null) return;

            // The caller must own the territory and must be the sender's character. Failures are
            // logged with both ids.
            if (territory.OwnerPlayerId != callerId || callerId != GetSenderPlayerId(sender))
            {
                Plugin.Log.LogWarning($"RenameTerritory: caller {callerId} does not own territory at {gridX},{gridY} (owner {territory.OwnerPlayerId})");
                return;
            }

            // Empty names and names over 32 characters were already rejected above.
            territory.CustomName = newName;
            // The rename time is stored as ToBinary ticks in LastRenameTicks. The settings path
            // writes LastRenameTime instead.
            territory.LastRenameTicks = DateTime.UtcNow.ToBinary();
            TerritoryManager.Instance?.MarkDirty();
            SyncAllDataToClients();
        }

        #endregion

        #region Raid History

        /// <summary>Client reports a raid outcome to the server.</summary>
        public void ReportRaidResult(string raiderName, string ownerName, string territoryName,
            bool success, string keyType, string items)
        {
            ZPackage pkg = new ZPackage();
            // Null strings are written as empty, because the handler reads six fields in a fixed
            // order.
            pkg.Write(raiderName ?? "");
            pkg.Write(ownerName ?? "");
            pkg.Write(territoryName ?? "");
            pkg.Write(success);
            pkg.Write(keyType ?? "");
            pkg.Write(items ?? "");
            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_ReportRaidResult, new object[] { pkg });
        }

        /// <summary>Server receives a raid result and logs it.</summary>
        private void RPC_OnReportRaidResult(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer()) return;
            string raiderName    = pkg.ReadString();
            string ownerName     = pkg.ReadString();
            string territoryName = pkg.ReadString();
            bool success         = pkg.ReadBool();
            string keyType       = pkg.ReadString();
            string items         = pkg.ReadString();
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return;
            // New entries are added at the end and the front is trimmed, so at most the 100 newest
            // remain. For example, the 101st entry removes the oldest one at index 0.
            data.RaidLog.Add(new RaidLogEntry(raiderName, ownerName, territoryName, success, keyType, items));
            while (data.RaidLog.Count > 100) data.RaidLog.RemoveAt(0);
            TerritoryManager.Instance?.MarkDirty();
            SyncAllDataToClients();
        }

        #endregion

        #region Tax Events

        /// <summary>Client reports a tax/ward event to the server.</summary>
        public void ReportTaxEvent(TaxEvent evt)
        {
            // A null event is ignored. The host applies the event directly, while a client sends
            // its fields to the server.
            if (evt == null) return;
            if (ZNet.instance?.IsServer() == true)
            {
                ApplyTaxEvent(evt);
            }
            else
            {
                ZPackage pkg = new ZPackage();
                // Type is written as an int and Timestamp as a long, matching the handler's
                // ReadInt and ReadLong.
                pkg.Write(evt.Type);
                pkg.Write(evt.Message ?? "");
                pkg.Write(evt.Timestamp);
                pkg.Write(evt.PrefabName ?? "");
                pkg.Write(evt.Amount);
                pkg.Write(evt.OtherParty ?? "");
                ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_ReportTaxEvent, new object[] { pkg });
            }
        }

        /// <summary>Server receives a tax event report and broadcasts it to all clients.</summary>
        private void RPC_OnReportTaxEvent(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer()) return;
            // The first three fields must always be present.
            var evt = new TaxEvent
            {
                Type = pkg.ReadInt(),
                Message = pkg.ReadString(),
                Timestamp = pkg.ReadLong()
            };
            // Read optional extended fields
            try
            {
                // The extended fields are read only while bytes remain. A package with just the
                // first three fields still yields an event, with defaults for the rest. Any read
                // error in this block is swallowed.
                if (pkg.GetPos() < pkg.Size()) evt.PrefabName = pkg.ReadString();
                if (pkg.GetPos() < pkg.Size()) evt.Amount = pkg.ReadInt();
                if (pkg.GetPos() < pkg.Size()) evt.OtherParty = pkg.ReadString();
            }
            catch { /* Legacy packages without extended fields */ }

            ApplyTaxEvent(evt);
        }

        private void ApplyTaxEvent(TaxEvent evt)
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return;
            // The history is capped at 200 entries, and the oldest entries are dropped first.
            data.GlobalTaxHistory.Add(evt);
            while (data.GlobalTaxHistory.Count > 200) data.GlobalTaxHistory.RemoveAt(0);
            TerritoryManager.Instance?.MarkDirty();
            // Every tax event triggers a full resync to all peers.
            SyncAllDataToClients();
        }

        #endregion

        #region Serialization Helpers

        /// <summary>
        /// This layout must match ReadTerritory field for field. Adding a field means writing and
        /// reading it at the same position on both sides.
        /// </summary>
        private void WriteTerritory(ZPackage pkg, Territory territory)
        {
            pkg.Write(territory.GridPosition.x);
            pkg.Write(territory.GridPosition.y);
            pkg.Write(territory.OwnerPlayerId);
            pkg.Write(territory.OwnerName);
            pkg.Write(territory.ClaimTime.ToBinary());
            pkg.Write(territory.LastUpkeepTime.ToBinary());
            pkg.Write(territory.IsUnlocked);
            pkg.Write(territory.AccumulatedIncome);
            pkg.Write(territory.HasPOI);
            pkg.Write(territory.IsAbandoned);
            pkg.Write(territory.IsInAuction);
            pkg.Write(territory.RentPaidForCycle);
            pkg.Write(territory.IsPvPEnabled);
            pkg.Write(territory.LootTaxPercent);
            pkg.Write(territory.LastPassiveIncomeTicks);
            pkg.Write(territory.IsEmperorTerritory);
            pkg.Write(territory.Prestige);
            // Collections are written with their count first, then their entries. The reader loops
            // that many times.
            pkg.Write(territory.BiomeComposition.Count);
            foreach (var kvp in territory.BiomeComposition)
            {
                pkg.Write(kvp.Key);
                pkg.Write(kvp.Value);
            }
            // Guardians are written as player ids.
            pkg.Write(territory.Guardians.Count);
            foreach (var guardian in territory.Guardians)
            {
                pkg.Write(guardian);
            }
            // Vault data
            pkg.Write(territory.Vault?.Count ?? 0);
            // A null vault is written with a count of 0, so the reader builds an empty list rather
            // than null.
            if (territory.Vault != null)
            {
                foreach (var vaultItem in territory.Vault)
                {
                    pkg.Write(vaultItem.PrefabName ?? "");
                    pkg.Write(vaultItem.DisplayName ?? "");
                    pkg.Write(vaultItem.Amount);
                }
            }
        }

        /// <summary>
        /// Builds a fresh Territory. Biome and guardian entries are added to the collections the
        /// Territory constructor sets up.
        /// </summary>
        private Territory ReadTerritory(ZPackage pkg)
        {
            Territory territory = new Territory();
            // Constructor arguments are evaluated left to right, so x is read before y, as they
            // were written.
            territory.GridPosition = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            territory.OwnerPlayerId = pkg.ReadLong();
            territory.OwnerName = pkg.ReadString();
            territory.ClaimTime = DateTime.FromBinary(pkg.ReadLong());
            territory.LastUpkeepTime = DateTime.FromBinary(pkg.ReadLong());
            territory.IsUnlocked = pkg.ReadBool();
            territory.AccumulatedIncome = pkg.ReadInt();
            territory.HasPOI = pkg.ReadBool();
            territory.IsAbandoned = pkg.ReadBool();
            territory.IsInAuction = pkg.ReadBool();
            territory.RentPaidForCycle = pkg.ReadBool();
            territory.IsPvPEnabled = pkg.ReadBool();
            territory.LootTaxPercent = pkg.ReadInt();
            territory.LastPassiveIncomeTicks = pkg.ReadLong();
            territory.IsEmperorTerritory = pkg.ReadBool();
            territory.Prestige = pkg.ReadInt();

            // Biome keys are read as ints and percentages as floats, matching the types of
            // BiomeComposition's entries.
            int biomeCount = pkg.ReadInt();
            for (int i = 0; i < biomeCount; i++)
            {
                int biome = pkg.ReadInt();
                float percent = pkg.ReadSingle();
                territory.BiomeComposition[biome] = percent;
            }

            int guardianCount = pkg.ReadInt();
            for (int i = 0; i < guardianCount; i++)
            {
                territory.Guardians.Add(pkg.ReadLong());
            }

            // Vault data
            territory.Vault = new List<VaultItem>();
            // The vault is always assigned a new list, even when the count is 0.
            int vaultCount = pkg.ReadInt();
            for (int i = 0; i < vaultCount; i++)
            {
                // The VaultItem arguments are read in the order prefab, display name, amount,
                // matching WriteTerritory.
                territory.Vault.Add(new VaultItem(pkg.ReadString(), pkg.ReadString(), pkg.ReadInt()));
            }

            return territory;
        }

        #endregion

        #region Haul Log

        /// <summary>
        /// Client reports resources hauled from a territory cell.
        /// </summary>
        public void SendHaulAdd(int cellX, int cellY, string prefab, int qty)
        {
            // Empty prefabs and quantities of zero or less are never sent.
            if (string.IsNullOrEmpty(prefab) || qty <= 0)
                return;

            ZPackage pkg = new ZPackage();
            pkg.Write(cellX);
            pkg.Write(cellY);
            pkg.Write(prefab);
            pkg.Write(qty);

            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_HaulAdd, new object[] { pkg });
        }

        /// <summary>
        /// Server records the haul, saves it, and pushes it to all clients.
        /// </summary>
        private void RPC_OnHaulAdd(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            int cellX = pkg.ReadInt();
            int cellY = pkg.ReadInt();
            string prefab = pkg.ReadString();
            int qty = pkg.ReadInt();

            // The same filter runs again on the server for packages that arrive from other peers.
            if (string.IsNullOrEmpty(prefab) || qty <= 0)
                return;

            string key = TerritoryHaulLog.CellKey(cellX, cellY);
            TerritoryHaulLog.Apply(key, prefab, qty);
            // The log is saved on every add, before the entry is pushed to clients.
            TerritoryHaulLog.Save();

            ZPackage pushPkg = new ZPackage();
            pushPkg.Write(cellX);
            pushPkg.Write(cellY);
            pushPkg.Write(prefab);
            pushPkg.Write(qty);

            // Only remote peers are pushed the entry. The server's own log already has it from
            // Apply above.
            foreach (var peer in ZNet.instance.GetPeers())
                ZRoutedRpc.instance?.InvokeRoutedRPC(peer.m_uid, RPC_HaulPush, new object[] { pushPkg });
        }

        /// <summary>
        /// Client receives a haul entry pushed by the server.
        /// </summary>
        private void RPC_OnHaulPush(long sender, ZPackage pkg)
        {
            int cellX = pkg.ReadInt();
            int cellY = pkg.ReadInt();
            string prefab = pkg.ReadString();
            int qty = pkg.ReadInt();

            TerritoryHaulLog.Apply(TerritoryHaulLog.CellKey(cellX, cellY), prefab, qty);
        }

        /// <summary>
        /// Client requests the haul totals of a territory cell.
        /// </summary>
        public void RequestHaulSlice(int cellX, int cellY)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(cellX);
            pkg.Write(cellY);

            ZRoutedRpc.instance?.InvokeRoutedRPC(GetServerPeerID(), RPC_HaulRequest, new object[] { pkg });
        }

        /// <summary>
        /// Server sends the haul totals of a cell back to the requesting client.
        /// </summary>
        private void RPC_OnHaulRequest(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;

            int cellX = pkg.ReadInt();
            int cellY = pkg.ReadInt();

            string key = TerritoryHaulLog.CellKey(cellX, cellY);
            // The totals are read for the cell key built the same way as in RPC_OnHaulAdd.
            IReadOnlyDictionary<string, long> totals = TerritoryHaulLog.Get(key);

            ZPackage snapshotPkg = new ZPackage();
            snapshotPkg.Write(cellX);
            snapshotPkg.Write(cellY);
            // The snapshot holds a count, then prefab and long quantity pairs.
            snapshotPkg.Write(totals.Count);
            foreach (var kvp in totals)
            {
                snapshotPkg.Write(kvp.Key);
                snapshotPkg.Write(kvp.Value);
            }

            // The snapshot goes only to the peer that asked for it.
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RPC_HaulSnapshot, new object[] { snapshotPkg });
        }

        /// <summary>
        /// Client receives the haul totals of a cell and replaces its local copy.
        /// </summary>
        private void RPC_OnHaulSnapshot(long sender, ZPackage pkg)
        {
            int cellX = pkg.ReadInt();
            int cellY = pkg.ReadInt();
            int count = pkg.ReadInt();

            // The dictionary is sized from the incoming count.
            var totals = new Dictionary<string, long>(count);
            for (int i = 0; i < count; i++)
            {
                string prefab = pkg.ReadString();
                long qty = pkg.ReadLong();
                // Entries with an empty prefab or a quantity of zero or less are skipped.
                if (!string.IsNullOrEmpty(prefab) && qty > 0)
                    totals[prefab] = qty;
            }

            // Set replaces the local totals for the cell rather than adding to them.
            TerritoryHaulLog.Set(TerritoryHaulLog.CellKey(cellX, cellY), totals);
        }

        #endregion

        private void OnDestroy()
        {
            // Instance is cleared only if it points to this object, so a duplicate destroyed in
            // Awake does not clear the live instance.
            if (Instance == this)
                Instance = null;
        }
    }
}
