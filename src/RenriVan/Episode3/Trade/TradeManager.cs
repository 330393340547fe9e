/*
 * Runs a two-player item exchange over routed RPCs. A request from RequestTrade reaches the peer's
 * OnReq, which opens a prompt; accepting creates a Session on both sides (AcceptIncoming locally,
 * OnAccept on the requester) and opens the trade window. AddItem takes staged items out of the
 * local inventory at once and holds them in Session.Mine, and each change to the slots pushes all
 * four slots to the partner and clears both Ready flags. When one side sees both flags set,
 * TryComplete grants it the partner's staged items and sends Complete so the other side grants its
 * own half. Cancelling, moving out of range or destroying the component puts the staged items back
 * into the local inventory. The handlers are registered lazily in Update once the routed RPC
 * system exists.
 */
using System;
using UnityEngine;

namespace RenriVan.Episode3.Trade
{
    /// <summary>
    /// Direct online player-vs-player item exchange. Both players must be within
    /// 10m of each other (client-side check). 4 slots per side; staging or
    /// clearing items resets both Ready flags. When both are ready, each side
    /// receives the other's staged items.
    ///
    /// Staged items are removed from the owner's inventory right away and given
    /// back on cancel. Routed RPCs push slot contents (item prefab name + quantity)
    /// and Ready flags to the partner.
    /// </summary>
    public class TradeManager : MonoBehaviour
    {
        /// <summary>
        /// Both peers register and invoke these same names, so a change on one side has to be made
        /// on the other as well.
        /// </summary>
        private const string RPC_Req        = "Aurora_Trade_Req";
        private const string RPC_Accept     = "Aurora_Trade_Accept";
        private const string RPC_Decline    = "Aurora_Trade_Decline";
        private const string RPC_Slots      = "Aurora_Trade_Slots";
        private const string RPC_Ready      = "Aurora_Trade_Ready";
        private const string RPC_Complete   = "Aurora_Trade_Complete";
        private const string RPC_Cancel     = "Aurora_Trade_Cancel";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this instance.
        /// </summary>
        public static TradeManager Instance { get; private set; }

        // ──────── State ────────

        /// <summary>One staged stack in a trade slot.</summary>
        public class Slot
        {
            /// <summary>
            /// Holds a prefab name, not the shared item name, because ObjectDB.GetItemPrefab
            /// resolves it when items are given back or received.
            /// </summary>
            public string Item;     // item prefab name
            public int    Qty;
        }

        /// <summary>Both parties' negotiation state for the trade in flight.</summary>
        public class Session
        {
            public string OtherName;
            /// <summary>
            /// The routed peer id that every trade RPC targets. OnSlots, OnReady and OnComplete
            /// drop any message whose sender differs from it.
            /// </summary>
            public long   OtherUid;
            public bool   MyReady;
            public bool   TheirReady;
            /// <summary>
            /// The arrays start with null entries. OnAccept and AcceptIncoming fill every index
            /// with an empty Slot, and the readers still skip null slots.
            /// </summary>
            public Slot[] Mine   = new Slot[SlotCount];
            public Slot[] Theirs = new Slot[SlotCount];
        }

        public Session Active;       // null when no trade in flight
        public const int SlotCount = 4;
        public const float MaxRange = 10f;

        /// <summary>
        /// Guards the one-time handler registration in Update.
        /// </summary>
        private bool _registered;
        private GameObject _promptUi;     // accept/decline popup
        private TradeUI    _ui;

        // ──────── Lifecycle ────────

        void Awake() => Instance = this;

        /// <summary>
        /// Cancelling here puts the local player's staged items back and tells the partner, so a
        /// destroyed manager leaves no trade open on either side.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            CancelLocal();
        }

        void Update()
        {
            // Registration waits until ZRoutedRpc.instance exists. The flag is set first, so the
            // block runs only once.
            if (!_registered && ZRoutedRpc.instance != null)
            {
                _registered = true;
                ZRoutedRpc.instance.Register<string>(RPC_Req,      OnReq);
                ZRoutedRpc.instance.Register<string>(RPC_Accept,   OnAccept);
                ZRoutedRpc.instance.Register<string>(RPC_Decline,  OnDecline);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Slots,  OnSlots);
                ZRoutedRpc.instance.Register<bool>(RPC_Ready,      OnReady);
                ZRoutedRpc.instance.Register<string>(RPC_Complete, OnComplete);
                ZRoutedRpc.instance.Register<string>(RPC_Cancel,   OnCancel);
            }

            // Range check while session is active — auto-cancel if partner walks away
            if (Active != null)
                MaybeRangeCancel();
        }

        // ──────── Public API ────────

        /// <summary>Sends a trade request to the named peer; the name must match
        /// Player.GetPlayerName() (case-insensitive).</summary>
        public void RequestTrade(string targetName, out string error)
        {
            // Success leaves error null. Each failure sets a message and returns before any RPC is
            // sent.
            error = null;
            if (Player.m_localPlayer == null) { error = "No player."; return; }
            if (Active != null)              { error = "You're already in a trade. /trade cancel"; return; }

            // A returned id of 0 means no connected player matched the name, or ZNet is not up
            // yet.
            long peerId = FindPeerByName(targetName, out var peerName, out var peerPos);
            if (peerId == 0) { error = $"Player '{targetName}' not connected."; return; }
            // Uses the position from the network player list. A peer listed at 12m fails this
            // check against the 10m limit.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, peerPos) > MaxRange)
            { error = $"Too far — must be within {MaxRange:F0}m."; return; }

            // Sends our display name. The receiver takes the peer id from the RPC sender, not from
            // this string.
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RPC_Req,
                Player.m_localPlayer.GetPlayerName());
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                $"Trade request sent to <color=#FFD86A>{peerName}</color>.",
                0, null, false);
        }

        // ──────── Prompt UI ────────

        public bool   PromptOpen     { get; private set; }
        public string PromptFromName { get; private set; }
        public long   PromptFromUid  { get; private set; }

        void OnReq(long sender, string fromName)
        {
            // A request that arrives while a trade or another prompt is open is dropped, and no
            // reply goes back to the requester.
            if (Active != null || PromptOpen) return;
            // PromptFromName and PromptFromUid hold the requester until AcceptIncoming or
            // DeclineIncoming reads them.
            PromptOpen = true;
            PromptFromName = fromName;
            PromptFromUid  = sender;
            ShowPrompt(fromName);
        }

        void OnAccept(long sender, string fromName)
        {
            if (Active != null) return;
            // Runs on the requester once the partner accepts, so the requester's session is keyed
            // by the accepting peer's id.
            Active = new Session
            {
                OtherName = fromName,
                OtherUid  = sender
            };
            for (int i = 0; i < SlotCount; i++)
            {
                Active.Mine[i]   = new Slot();
                Active.Theirs[i] = new Slot();
            }
            OpenUi();
        }

        void OnDecline(long sender, string fromName)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                $"<color=#C77E6A>{fromName}</color> declined the trade.",
                0, null, false);
        }

        public void AcceptIncoming()
        {
            if (!PromptOpen) return;
            // Copied before ClosePrompt, because ClosePrompt resets PromptFromName to null and
            // PromptFromUid to 0.
            var name = PromptFromName;
            var uid  = PromptFromUid;
            ClosePrompt();

            Active = new Session { OtherName = name, OtherUid = uid };
            for (int i = 0; i < SlotCount; i++)
            {
                Active.Mine[i]   = new Slot();
                Active.Theirs[i] = new Slot();
            }
            // Tells the requester to build its own matching session in OnAccept.
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RPC_Accept,
                Player.m_localPlayer.GetPlayerName());
            OpenUi();
        }

        public void DeclineIncoming()
        {
            if (!PromptOpen) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(PromptFromUid, RPC_Decline,
                Player.m_localPlayer.GetPlayerName());
            ClosePrompt();
        }

        // ──────── Player actions ────────

        /// <summary>
        /// Adds <c>qty</c> of a stack to one of our 4 slots. Removes it from inventory
        /// immediately so items can't be double-spent, and resets both Ready flags.
        /// </summary>
        public void AddItem(int slotIdx, string prefab, int qty)
        {
            // Ignored when no trade is open or the slot index is outside 0 to 3.
            if (Active == null || slotIdx < 0 || slotIdx >= SlotCount) return;
            if (string.IsNullOrEmpty(prefab) || qty <= 0) return;

            var p = Player.m_localPlayer;
            // Prefab names are turned into the shared item name, because counting and RemoveItem
            // work on the shared name.
            var prefabObj = ObjectDB.instance?.GetItemPrefab(prefab);
            string shared = prefabObj?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (prefabObj == null || shared == null)
                return;

            int have = CountByShared(p, shared);
            // Clamps to what the player owns. Asking for 50 while holding 30 stages 30; holding
            // none returns with nothing staged.
            qty = Mathf.Min(qty, have);
            if (qty <= 0) return;

            p.GetInventory().RemoveItem(shared, qty, -1, true);

            var slot = Active.Mine[slotIdx];
            // The same prefab tops up the slot: 10 staged plus 5 more gives 15.
            if (slot != null && slot.Item == prefab) slot.Qty += qty;
            else
            {
                // A different item replaces the slot, so the old staged quantity goes back to the
                // inventory before the new Slot overwrites it.
                if (slot != null && !string.IsNullOrEmpty(slot.Item) && slot.Qty > 0)
                {
                    var oldPrefab = ObjectDB.instance?.GetItemPrefab(slot.Item);
                    if (oldPrefab != null)
                        p.GetInventory().AddItem(oldPrefab, slot.Qty);
                }
                Active.Mine[slotIdx] = new Slot { Item = prefab, Qty = qty };
            }

            // Any change to the offer clears both Ready flags, so neither side can complete on
            // contents the other has not seen.
            Active.MyReady = Active.TheirReady = false;
            SendSlots();
        }

        public void ClearMySlots()
        {
            if (Active == null) return;
            // Staged items go back to the inventory before the slots are emptied, and the empty
            // slots are then pushed to the partner.
            ReturnMyEscrow();
            for (int i = 0; i < SlotCount; i++) Active.Mine[i] = new Slot();
            Active.MyReady = Active.TheirReady = false;
            SendSlots();
        }

        public void ToggleReady()
        {
            if (Active == null) return;
            // The toggle is sent before TryComplete. Whichever side sets the second flag completes
            // first and then sends Complete to the other.
            Active.MyReady = !Active.MyReady;
            ZRoutedRpc.instance.InvokeRoutedRPC(Active.OtherUid, RPC_Ready, Active.MyReady);
            TryComplete();
        }

        public void CancelLocal()
        {
            if (Active == null) return;
            ReturnMyEscrow();
            // Written to also run from OnDestroy, when the RPC system or the local player may
            // already be gone.
            if (Active.OtherUid != 0 && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Active.OtherUid, RPC_Cancel,
                    Player.m_localPlayer?.GetPlayerName() ?? "");
            CloseUi();
            Active = null;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                "Trade cancelled.", 0, null, false);
        }

        // ──────── Internal mechanics ────────

        /// <summary>Returns everything I have ESCROWed back to my inventory (on cancel).</summary>
        private void ReturnMyEscrow()
        {
            if (Active == null) return;
            // Adds each non-empty staged stack back by prefab name. Empty or null slots are
            // skipped.
            var inv = Player.m_localPlayer?.GetInventory();
            if (inv == null) return;
            foreach (var s in Active.Mine)
            {
                if (s == null || string.IsNullOrEmpty(s.Item) || s.Qty <= 0) continue;
                var prefab = ObjectDB.instance?.GetItemPrefab(s.Item);
                if (prefab != null)
                    inv.AddItem(prefab, s.Qty);
            }
        }

        /// <summary>Finishes the trade once both sides are ready.</summary>
        private void TryComplete()
        {
            if (Active == null) return;
            // Both flags must be true. TheirReady changes only through OnReady, and OnSlots resets
            // it.
            if (!Active.MyReady || !Active.TheirReady) return;

            // Both ready — add their staged items; ours were already removed when staged.
            ReceiveTheirs();

            // Notify other side to finalize their half
            ZRoutedRpc.instance.InvokeRoutedRPC(Active.OtherUid, RPC_Complete,
                Player.m_localPlayer.GetPlayerName());

            // Uses Active.OtherName, so it must run before Active is cleared below.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                $"<color=#9FE0A0>Trade complete</color> with {Active.OtherName}",
                0, null, false);
            CloseUi();
            Active = null;
        }

        /// <summary>Adds the partner's staged items to the local inventory.</summary>
        private void ReceiveTheirs()
        {
            var inv = Player.m_localPlayer?.GetInventory();
            // Theirs holds the last slot contents received through OnSlots.
            foreach (var s in Active.Theirs)
            {
                if (s == null || string.IsNullOrEmpty(s.Item) || s.Qty <= 0) continue;
                var prefab = ObjectDB.instance?.GetItemPrefab(s.Item);
                if (prefab != null)
                    inv?.AddItem(prefab, s.Qty);
            }
        }

        void OnSlots(long sender, ZPackage pkg)
        {
            // Reads exactly SlotCount string/int pairs in the order SendSlots writes them.
            if (Active == null || sender != Active.OtherUid) return;
            for (int i = 0; i < SlotCount; i++)
            {
                Active.Theirs[i] = new Slot
                {
                    Item = pkg.ReadString(),
                    Qty  = pkg.ReadInt()
                };
            }
            // New contents from the partner clear both flags, the same way a local change does in
            // AddItem.
            Active.MyReady = Active.TheirReady = false;
            _ui?.Rebuild();
        }

        void OnReady(long sender, bool ready)
        {
            if (Active == null || sender != Active.OtherUid) return;
            Active.TheirReady = ready;
            _ui?.Rebuild();
            TryComplete();
        }

        /// <summary>
        /// The completing side has already taken its items. Here the other side takes the partner's
        /// staged items, and its own staged items stay removed, which finishes the handover.
        /// </summary>
        void OnComplete(long sender, string fromName)
        {
            if (Active == null || sender != Active.OtherUid) return;
            ReceiveTheirs();
            Active = null;
            CloseUi();
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                $"<color=#9FE0A0>Trade complete</color> with {fromName}",
                0, null, false);
        }

        /// <summary>
        /// Only the local player's own staged items are returned. The partner returns theirs on
        /// their side.
        /// </summary>
        void OnCancel(long sender, string fromName)
        {
            if (Active == null) return;
            ReturnMyEscrow();
            Active = null;
            CloseUi();
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                $"<color=#C77E6A>{fromName}</color> cancelled the trade.",
                0, null, false);
        }

        /// <summary>
        /// Sends all four slots every time. A null slot is written as an empty string and 0, which
        /// the receiving side skips as empty.
        /// </summary>
        private void SendSlots()
        {
            if (Active == null) return;
            var pkg = new ZPackage();
            for (int i = 0; i < SlotCount; i++)
            {
                var s = Active.Mine[i];
                pkg.Write(s?.Item ?? "");
                pkg.Write(s?.Qty ?? 0);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(Active.OtherUid, RPC_Slots, pkg);
            _ui?.Rebuild();
        }

        /// <summary>
        /// Called every frame while a trade is open.
        /// </summary>
        private void MaybeRangeCancel()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (ZNet.instance == null) return;

            // Look for our partner via the network player list
            ZNet.PlayerInfo partner = default;
            bool found = false;
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                // The partner matches by id or by name. If neither is in the player list, the
                // trade is left open.
                if (info.m_characterID.UserID == Active.OtherUid ||
                    info.m_name == Active.OtherName)
                { partner = info; found = true; break; }
            }
            if (!found) return;
            // Cancels only beyond MaxRange plus 5, which is 15m, five metres past the 10m distance
            // needed to start a trade.
            if (Vector3.Distance(p.transform.position, partner.m_position) > MaxRange + 5f)
                CancelLocal();
        }

        // ──────── helpers ────────

        private static long FindPeerByName(string name, out string peerName, out Vector3 pos)
        {
            // The first case-insensitive match wins. peerName falls back to the typed name and pos
            // to zero when no one matches.
            peerName = name;
            pos = Vector3.zero;
            if (ZNet.instance == null) return 0;
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                if (string.Equals(info.m_name, name, StringComparison.OrdinalIgnoreCase))
                {
                    peerName = info.m_name;
                    pos = info.m_position;
                    return info.m_characterID.UserID;
                }
            }
            return 0;
        }

        /// <summary>
        /// Sums stack sizes over every stack with the same shared name: stacks of 20 and 15 give
        /// 35.
        /// </summary>
        private static int CountByShared(Player p, string shared)
        {
            var inv = p?.GetInventory();
            if (inv == null) return 0;
            int total = 0;
            foreach (var d in inv.GetAllItems())
                if (d?.m_shared != null && d.m_shared.m_name == shared)
                    total += d.m_stack;
            return total;
        }

        /// <summary>
        /// Any exception from TradeUI is swallowed. PromptOpen stays true even if no popup was
        /// built.
        /// </summary>
        private void ShowPrompt(string fromName)
        {
            // Lightweight accept/decline popup built by TradeUI.
            try
            {
                _promptUi = TradeUI.BuildPrompt(fromName,
                    onAccept: AcceptIncoming,
                    onDecline: DeclineIncoming);
            }
            catch { }
        }

        /// <summary>
        /// Resets every prompt field, so a new request can be shown afterwards.
        /// </summary>
        private void ClosePrompt()
        {
            PromptOpen = false;
            PromptFromName = null;
            PromptFromUid = 0;
            if (_promptUi != null) Destroy(_promptUi);
            _promptUi = null;
        }

        /// <summary>
        /// Adds a single TradeUI component to this GameObject; a second call while one exists does
        /// nothing.
        /// </summary>
        private void OpenUi()
        {
            if (_ui != null) return;
            _ui = gameObject.AddComponent<TradeUI>();
            _ui.Open();
        }

        private void CloseUi()
        {
            // Also closes any open prompt, so ending a trade leaves no popup behind.
            if (_ui != null) { _ui.Close(); Destroy(_ui); _ui = null; }
            ClosePrompt();
        }
    }
}
