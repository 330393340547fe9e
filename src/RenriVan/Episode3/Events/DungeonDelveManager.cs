using System.Collections.Generic;
using UnityEngine;

namespace RenriVan.Episode3.Events
{
    /// <summary>
    /// Dungeon Delve co-op event. The server keeps the registry of discovered dungeons
    /// (<see cref="DungeonRegistry"/>, fed by the "Aurora_Delve_CaveFound" reports of
    /// <see cref="DelveCaveDetect"/>). <c>/delve</c> joins the party that is forming, or starts
    /// forming one; when the forming window closes the server picks a random discovered dungeon and
    /// sends every member there. While a delve runs (<see cref="DelveClient.Active"/>) death is
    /// denied and loot runs rich; leaving the dungeon ends the delve and returns the player to
    /// where they stood when it began.
    /// </summary>
    public class DungeonDelveManager : MonoBehaviour
    {
        public static DungeonDelveManager Instance { get; private set; }

        private const string RPC_CaveFound = "Aurora_Delve_CaveFound";
        private const string RPC_Join      = "Aurora_Delve_Join";
        private const string RPC_Start     = "Aurora_Delve_Start";
        private const string RPC_Info      = "Aurora_Delve_Info";

        /// <summary>Seconds a party stays open for others to join after the first /delve.</summary>
        private const float FormSeconds = 60f;

        private bool _registered;
        private bool _loaded;

        // server: the party being formed (peer ids) and when it sets off
        private readonly List<long> _party = new List<long>();
        private float _departAt = -1f;

        // client: whether the player has been inside the dungeon during this delve
        private bool _wasInside;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private void Update()
        {
            if (!_registered && ZRoutedRpc.instance != null)
            {
                _registered = true;
                ZRoutedRpc.instance.Register<ZPackage>(RPC_CaveFound, OnCaveFound);
                ZRoutedRpc.instance.Register<string>(RPC_Join, OnJoin);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Start, OnStart);
            }
            if (!_registered) return;

            if (IsServer)
            {
                // The registry is read once the server is up, before anything is added to it.
                if (!_loaded) { _loaded = true; DungeonRegistry.Load(); }
                if (_departAt >= 0f && Time.time >= _departAt) Depart();
            }
            TrackLocalDelve();
        }

        // ──────── Client API ────────

        /// <summary>/delve: joins the forming party, or starts forming one.</summary>
        public static void CommandJoin(Player p)
        {
            if (p == null) return;
            if (Instance == null || ZRoutedRpc.instance == null) { p.Message(MessageHud.MessageType.Center, "Dungeon Delve not ready."); return; }
            if (DelveClient.Active) { p.Message(MessageHud.MessageType.Center, "You are already on a delve — leave the dungeon to end it."); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Join, p.GetPlayerName());
        }

        // ──────── Server ────────

        private void OnCaveFound(long sender, ZPackage pkg)
        {
            if (!IsServer || pkg == null) return;
            // Read in the order DelveCaveDetect writes: x, y, z, then the name.
            var pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            string name = pkg.ReadString();
            if (!_loaded) { _loaded = true; DungeonRegistry.Load(); }
            DungeonRegistry.Add(pos, name);
        }

        private void OnJoin(long sender, string playerName)
        {
            if (!IsServer) return;
            if (!_loaded) { _loaded = true; DungeonRegistry.Load(); }
            if (DungeonRegistry.Count == 0)
            {
                Info(sender, "No dungeon has been discovered yet — enter a cave or crypt to chart one for the delves.");
                return;
            }
            if (_party.Contains(sender)) { Info(sender, "You are already in the delve party."); return; }
            _party.Add(sender);
            if (_departAt < 0f)
            {
                _departAt = Time.time + FormSeconds;
                Info(ZRoutedRpc.Everybody, $"<color=#7CFC7C>{playerName}</color> is forming a <b>Dungeon Delve</b> — type /delve within {FormSeconds:0} s to join.");
            }
            else Info(sender, $"You joined the delve party ({_party.Count} delver(s)). It sets off in {Mathf.Max(0f, _departAt - Time.time):0} s.");
        }

        private void Depart()
        {
            _departAt = -1f;
            var members = new List<long>(_party);
            _party.Clear();
            var target = DungeonRegistry.Random();
            if (target == null) { foreach (var m in members) Info(m, "The delve could not find a dungeon."); return; }
            foreach (var m in members)
            {
                var pkg = new ZPackage();
                pkg.Write(target.X); pkg.Write(target.Y); pkg.Write(target.Z); pkg.Write(target.Name ?? "Dungeon");
                ZRoutedRpc.instance.InvokeRoutedRPC(m, RPC_Start, pkg);
            }
            Episode3Core.Log?.LogInfo($"[Delve] {members.Count} delver(s) sent to '{target.Name}' at {target.Pos}.");
        }

        private static void Info(long target, string msg)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(target, RPC_Info, msg);
        }

        // ──────── Client ────────

        private void OnStart(long sender, ZPackage pkg)
        {
            var p = Player.m_localPlayer;
            if (p == null || pkg == null) return;
            var pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            string name = pkg.ReadString();
            DelveClient.ReturnPos = p.transform.position;
            DelveClient.DungeonPos = pos;
            DelveClient.Active = true;
            _wasInside = false;
            p.TeleportTo(pos, p.transform.rotation, true);
            p.Message(MessageHud.MessageType.Center, $"<color=#7CFC7C>The delve begins:</color> {name}. Death is denied and loot runs rich — leave the dungeon to return.");
        }

        // Leaving the dungeon after having been inside it ends the delve and brings the player back.
        private void TrackLocalDelve()
        {
            if (!DelveClient.Active) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsTeleporting()) return;
            if (p.InInterior()) { _wasInside = true; return; }
            if (!_wasInside) return;
            DelveClient.Active = false;
            _wasInside = false;
            p.TeleportTo(DelveClient.ReturnPos, p.transform.rotation, true);
            p.Message(MessageHud.MessageType.Center, "<color=#7CFC7C>The delve is over.</color> You return to where you set out.");
        }

        private static long ServerId()
        {
            if (ZNet.instance == null) return 0;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var peer = ZNet.instance.GetServerPeer();
            return peer?.m_uid ?? 0;
        }
    }
}
