// Stand-in for the game (Valheim): the stand-in world harness — not part of the game; what the host and tests call to set up and drive the world.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StandInWorld
{
    public static bool Started { get; private set; }
    public static GameObject GameMain { get; private set; }
    public static string PlayerName = "StandInViking";
    private static long s_nextPeerUid = 2000L;

    public static void Setup(string configDir, bool dedicated)
    {
        BepInEx.Paths.ConfigPath = configDir;
        UnityEngine.SystemInfo.graphicsDeviceType = dedicated ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;
        ZNet.s_dedicated = dedicated;
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator();
    }

    public static void StartGame()
    {
        if (Started) return;
        Started = true;
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator();
        bool dedicated = ZNet.s_dedicated;

        GameObject audio = new GameObject("_AudioMan");
        UnityEngine.Object.DontDestroyOnLoad(audio);
        audio.AddComponent<MusicMan>();
        audio.AddComponent<AudioMan>();
        GameObject console = new GameObject("Console");
        UnityEngine.Object.DontDestroyOnLoad(console);
        console.AddComponent<Console>();

        GameObject menu = new GameObject("FejdStartup");
        menu.AddComponent<FejdStartup>();
        Jotunn.StandInHooks.VanillaPrefabsAvailable();
        StandInLoop.Run(1f);
        UnityEngine.Object.DestroyImmediate(menu);

        GameMain = new GameObject("_GameMain");
        GameMain.AddComponent<ZNet>();
        GameMain.AddComponent<ObjectDB>();
        GameMain.AddComponent<ZNetScene>();
        GameMain.AddComponent<ZoneSystem>();
        GameMain.AddComponent<EnvMan>();
        GameMain.AddComponent<RandEventSystem>();
        GameMain.AddComponent<Game>();
        Terminal.InitTerminal();
        if (!dedicated)
        {
            GameObject gui = new GameObject("_GameMainGui");
            gui.transform.SetParent(GameMain.transform, false);
            gui.AddComponent<Hud>();
            gui.AddComponent<MessageHud>();
            gui.AddComponent<Chat>();
            gui.AddComponent<Minimap>();
            gui.AddComponent<InventoryGui>();
            gui.AddComponent<StoreGui>();
            gui.AddComponent<TextViewer>();
            gui.AddComponent<TextInput>();
            gui.AddComponent<Menu>();
            gui.AddComponent<ConnectPanel>();
            GameObject cam = new GameObject("GameCamera");
            cam.tag = "MainCamera";
            cam.transform.SetParent(GameMain.transform, false);
            cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>();
        }
        StandInLoop.Step();

        if (!dedicated)
        {
            Player player = Game.instance.StandInSpawnPlayer();
            player.SetPlayerID(PlayerName.GetStableHashCode() & 0x7fffffffL, PlayerName);
            player.SetLocalPlayer();
            player.OnSpawned();
            ZNet.instance.StandInRefreshPlayerList();
        }
        StandInLoop.Step();
    }

    // The character is saved, logs out (its player object goes) and spawns again from what was saved.
    public static bool Relog()
    {
        Player old = Player.m_localPlayer;
        if (old == null || Game.instance == null) return false;
        long id = old.GetPlayerID();
        string name = old.GetPlayerName();
        Game.instance.SavePlayerProfile(true);
        ZNetScene.instance.Destroy(old.gameObject);
        StandInLoop.Step();
        Player player = Game.instance.StandInSpawnPlayer();
        player.SetPlayerID(id, name);
        player.SetLocalPlayer();
        player.OnSpawned();
        ZNet.instance.StandInRefreshPlayerList();
        StandInLoop.Step();
        return true;
    }

    public static void Quit()
    {
        if (Game.instance != null) Game.instance.Logout();
        else if (ZNet.instance != null) ZNet.instance.Shutdown();
        StandInLoop.Quit();
    }

    public static ZNetPeer AddPeer(string name)
    {
        ZNetPeer peer = new ZNetPeer(new StandInSocket("Steam_" + (76561190000000000L + s_nextPeerUid)))
        {
            m_uid = s_nextPeerUid++,
            m_playerName = name,
            m_refPos = LocalPosition() + new Vector3(10f, 0f, 0f)
        };
        ZDO zdo = ZDOMan.instance.StandInCreate(peer.m_refPos, "Player".GetStableHashCode(), peer.m_uid);
        GameObject go = ZNetScene.instance.StandInCreate(zdo);
        Player remote = go != null ? go.GetComponent<Player>() : null;
        if (remote != null) remote.SetPlayerID(name.GetStableHashCode() & 0x7fffffffL, name);
        peer.m_characterID = zdo.m_uid;
        ZNet.instance.StandInAddPeer(peer);
        Debug.Log("Player joined: " + name);
        return peer;
    }

    public static void RemovePeer(string name)
    {
        ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_playerName == name);
        if (peer != null) ZNet.instance.Disconnect(peer);
    }

    public static void MovePeer(string name, Vector3 position)
    {
        ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_playerName == name);
        if (peer == null) return;
        peer.m_refPos = position;
        ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (zdo != null) zdo.SetPosition(position);
        GameObject go = ZNetScene.instance.FindInstance(peer.m_characterID);
        if (go != null) go.transform.position = position;
        // The server's player list carries positions, so it goes out again with the peer's new one.
        ZNet.instance.StandInRefreshPlayerList();
    }

    public static void RpcFromPeer(string name, string method, params object[] args)
    {
        ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_playerName == name);
        ZRoutedRpc.instance.HandleLocal(peer != null ? peer.m_uid : 0L, method, args);
    }

    public static List<KeyValuePair<long, string>> SentToPeers => ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_sentToPeers : new List<KeyValuePair<long, string>>();

    public static void Say(string text)
    {
        Chat chat = Chat.instance;
        if (chat == null) { Debug.LogWarning("No chat in this world"); return; }
        chat.m_input.text = text;
        chat.SendInput();
    }

    public static void Command(string line)
    {
        Terminal t = (Terminal)Console.instance ?? Chat.instance;
        if (t != null) t.TryRunCommand(line);
    }

    public static void Sleep()
    {
        if (Game.instance == null) return;
        Game.instance.StandInSleep(true);
        StandInLoop.Step();
        Game.instance.StandInSleep(false);
        StandInLoop.Step();
    }

    public static void SetBiome(Vector3 pos, float radius, Heightmap.Biome biome)
    {
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator();
        WorldGenerator.instance.m_areas.Add(new KeyValuePair<Vector4, Heightmap.Biome>(new Vector4(pos.x, pos.y, pos.z, radius), biome));
    }

    public static void AddLocation(string prefabName, Vector3 position)
    {
        if (ZoneSystem.instance != null) ZoneSystem.instance.StandInAddLocation(prefabName, position);
    }

    public static GameObject Spawn(string prefab, Vector3 position)
    {
        GameObject template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (template == null) { Debug.LogWarning("No prefab named " + prefab); return null; }
        if (template.GetComponent<ZNetView>() == null) return UnityEngine.Object.Instantiate(template, position, Quaternion.identity);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
        return ZNetScene.instance.StandInCreate(zdo);
    }

    private static Vector3 LocalPosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    private static Vector3 Beside() => LocalPosition() + new Vector3(3f, 0f, 0f);

    public static bool Kill(string prefab)
    {
        Player player = Player.m_localPlayer;
        GameObject go = Spawn(prefab, Beside());
        Character c = go != null ? go.GetComponent<Character>() : null;
        if (c == null) { Debug.LogWarning(prefab + " is not a creature"); return false; }
        StandInLoop.Step();
        for (int i = 0; i < 1000 && c != null && !c.IsDead(); i++)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = Mathf.Max(10f, c.GetMaxHealth() / 4f);
            hit.m_point = c.transform.position;
            hit.m_dir = (c.transform.position - LocalPosition()).normalized;
            hit.SetAttacker(player);
            c.Damage(hit);
        }
        StandInLoop.Step();
        return c == null || c.IsDead();
    }

    public static bool Pickup(string prefab, int amount)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        GameObject go = Spawn(prefab, Beside());
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) { Debug.LogWarning(prefab + " is not an item"); return false; }
        drop.m_itemData.m_stack = Mathf.Max(1, amount);
        bool ok = player.Pickup(go);
        StandInLoop.Step();
        return ok;
    }

    public static bool Use(string prefab)
    {
        Player player = Player.m_localPlayer;
        GameObject go = Spawn(prefab, Beside());
        if (go == null || player == null) return false;
        StandInLoop.Step();
        Interactable target = go.GetComponentInChildren<Interactable>(true);
        if (target == null) { Debug.LogWarning(prefab + " has nothing to interact with"); return false; }
        return target.Interact(player, false, false);
    }

    public static bool Build(string piece)
    {
        Player player = Player.m_localPlayer;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(piece) : null;
        Piece p = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (p == null || player == null) { Debug.LogWarning(piece + " is not a piece"); return false; }
        GameObject tool = ObjectDB.instance.m_items.FirstOrDefault(i =>
        {
            PieceTable t = i != null ? i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            return t != null && t.m_pieces.Contains(prefab);
        });
        if (tool != null)
        {
            string toolName = tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            Inventory inv = player.GetInventory();
            ItemDrop.ItemData item = inv.GetAllItems().FirstOrDefault(x => x.m_shared.m_name == toolName);
            if (item == null)
            {
                ItemDrop.ItemData data = tool.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = tool;
                inv.AddItem(data);
                item = data;
            }
            if (!item.m_equipped) player.EquipItem(item);
            StandInLoop.Step();
        }
        bool ok = player.PlacePiece(p, Beside(), Quaternion.identity, true);
        StandInLoop.Step();
        return ok;
    }
}
