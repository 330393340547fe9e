// Stand-in for the game (Valheim): the stand-in world harness — not part of the game; what the host and tests call to set up and drive the world.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class StandInWorld
{
    public static bool Started { get; private set; }
    public static GameObject GameMain { get; private set; }
    public static string PlayerName = "StandInViking";
    private static long s_nextPeerUid = 2000L;
    private static GameObject s_menu;

    // client: this process joins, not as an admin, a stand-in server that is the peer named "Server".
    public static void Setup(string configDir, bool dedicated, bool client = false)
    {
        BepInEx.Paths.ConfigPath = configDir;
        UnityEngine.SystemInfo.graphicsDeviceType = dedicated ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;
        ZNet.s_dedicated = dedicated;
        ZNet.s_client = client;
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator();
    }

    // The main menu: FejdStartup runs until StartGame.
    public static void StartMenu()
    {
        if (Started || s_menu != null) return;
        GameObject audio = new GameObject("_AudioMan");
        UnityEngine.Object.DontDestroyOnLoad(audio);
        audio.AddComponent<MusicMan>();
        audio.AddComponent<AudioMan>();
        GameObject console = new GameObject("Console");
        UnityEngine.Object.DontDestroyOnLoad(console);
        console.AddComponent<Console>();

        s_menu = new GameObject("FejdStartup");
        s_menu.AddComponent<FejdStartup>();
        Jotunn.StandInHooks.VanillaPrefabsAvailable();
        StandInLoop.Run(1f);
    }

    public static void StartGame()
    {
        // Started is set before the menu is destroyed, so a second call returns at once; StartMenu
        // runs first so the audio, console and prefab hook exist even when the menu was skipped.
        if (Started) return;
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator();
        StartMenu();
        Started = true;
        bool dedicated = ZNet.s_dedicated;
        UnityEngine.Object.DestroyImmediate(s_menu);

        GameMain = new GameObject("_GameMain");
        GameMain.AddComponent<ZNet>();
        if (ZNet.s_client) ZNet.instance.StandInAddPeer(new ZNetPeer(new StandInSocket("127.0.0.1")) { m_uid = s_nextPeerUid++, m_playerName = "Server" });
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
        else GameMain.AddComponent<Chat>(); // a dedicated server takes chat too: the cores' server-side chat patches hear it there
        StandInLoop.Step();

        if (!dedicated)
        {
            Player player = Game.instance.StandInSpawnPlayer();
            // The id is the name's stable hash with the sign bit cleared, so it is never negative;
            // AddPeer, PeerSay and BecomePlayer derive ids the same way, so a peer and a local
            // player of one name share an id.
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
        // The host name adds the uid read before the increment, so it and m_uid carry the same
        // counter value.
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
        Debug.Log("Player joined: " + name + (remote != null ? " (player id " + remote.GetPlayerID() + ")" : ""));
        return peer;
    }

    public static ZNetPeer FindPeer(string name) => ZNet.instance != null ? ZNet.instance.GetPeers().FirstOrDefault(p => p.m_playerName == name) : null;

    // A player's chat line as a client sends it (a "/s " text shouts): to everybody, from that peer, with its position and name.
    // On a client it arrives through the server, from a player of that name whether or not that player joined as a peer.
    public static bool PeerSay(string name, string text)
    {
        ZNetPeer peer = FindPeer(name);
        // On a server the speaker must be a joined peer; on a client an unknown name still speaks,
        // with a uid hashed from its name and a zero position.
        if (peer == null && ZNet.instance.IsServer()) return false;
        Talker.Type type = Talker.Type.Normal;
        if (text.StartsWith("/s ")) { type = Talker.Type.Shout; text = text.Substring(3).Trim(); }
        UserInfo user = new UserInfo { Name = name, UserId = new Splatform.PlatformUserID(name) };
        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            if (info.m_name == name) user.UserId = info.m_userInfo.m_id;
        long uid = peer != null ? peer.m_uid : name.GetStableHashCode() & 0x7fffffffL;
        ZRoutedRpc.instance.HandleFromPeer(uid, ZRoutedRpc.Everybody, "ChatMessage", new object[] { peer != null ? peer.m_refPos : Vector3.zero, (int)type, user, text });
        return true;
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

    // The player lies down in the bed it looks at (a fresh one beside it when none) and sleep begins; Wake ends it.
    public static bool Sleep()
    {
        Player player = Player.m_localPlayer;
        if (Game.instance == null || player == null) return false;
        GameObject hover = player.GetHoverObject();
        Bed bed = hover != null ? hover.GetComponentInParent<Bed>() : null;
        // A new bed is spawned in front only when the player looks at none.
        if (bed == null) bed = Spawn("piece_bed02", Beside())?.GetComponent<Bed>();
        if (bed == null) return false;
        Game.instance.StandInSleep(true);
        StandInLoop.Step();
        return true;
    }

    public static void Wake()
    {
        if (Game.instance == null) return;
        Game.instance.StandInSleep(false);
        StandInLoop.Step();
    }

    // The local player becomes another player: a character of that name spawns where the last one stood, with its own
    // player id, and this process takes a session id (uid) of its own, keeping what it owned.
    public static bool BecomePlayer(string name)
    {
        Player old = Player.m_localPlayer;
        if (old == null || Game.instance == null || string.IsNullOrEmpty(name)) return false;
        Vector3 position = old.transform.position;
        ZNetScene.instance.Destroy(old.gameObject);
        StandInLoop.Step();
        long uid = s_nextPeerUid++;
        ZNet.s_uid = uid;
        ZDOMan.instance.StandInSetSessionID(uid);
        ZRoutedRpc.instance.SetUID(uid);
        PlayerName = name;
        Player player = Game.instance.StandInSpawnPlayer();
        player.transform.position = position;
        player.SetPlayerID(name.GetStableHashCode() & 0x7fffffffL, name);
        player.SetLocalPlayer();
        player.OnSpawned();
        ZNet.instance.StandInRefreshPlayerList();
        StandInLoop.Step();
        return true;
    }

    // Game time passes in one-second frames.
    public static void Skip(float seconds)
    {
        // Seconds round up: 2.5 gives three one-second steps, and zero or a negative value gives
        // none.
        for (int i = 0; i < Mathf.CeilToInt(seconds); i++) StandInLoop.Step(1f);
    }

    public static float GroundHeight(float x, float z) =>
        ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float height) ? height : 0f;

    public static bool Goto(float x, float z)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        player.transform.position = new Vector3(x, GroundHeight(x, z), z);
        ZNet.instance.StandInRefreshPlayerList();
        StandInLoop.Step();
        return true;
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
    // Where the host places things: in front of the player, where it looks.
    private static Vector3 Beside() => Player.m_localPlayer != null ? LocalPosition() + Player.m_localPlayer.transform.forward * 3f : new Vector3(3f, 0f, 0f);

    // Spawns the prefab there; a creature prints its level once it has started.
    public static bool SpawnAt(string prefab, Vector3 position)
    {
        GameObject go = Spawn(prefab, position);
        if (go == null) return false;
        StandInLoop.Step();
        Character c = go != null ? go.GetComponent<Character>() : null;
        if (c != null) System.Console.WriteLine(prefab + " level " + c.GetLevel());
        return true;
    }

    // A creature (a Boar unless named) beside the player hits it; prints the damage taken after every modifier.
    public static bool Hurt(float damage, string prefab)
    {
        Player player = Player.m_localPlayer;
        GameObject go = player != null ? Spawn(prefab, Beside()) : null;
        Character c = go != null ? go.GetComponent<Character>() : null;
        if (c == null) { if (go != null) ZNetScene.instance.Destroy(go); return false; }
        StandInLoop.Step();
        float before = player.GetHealth();
        HitData hit = new HitData();
        hit.m_damage.m_blunt = damage;
        hit.m_point = player.GetCenterPoint();
        hit.m_dir = (player.transform.position - c.transform.position).normalized;
        hit.SetAttacker(c);
        player.Damage(hit);
        StandInLoop.Step();
        // Invariant culture keeps the decimal point a dot whatever the machine's locale.
        System.Console.WriteLine("took " + (before - player.GetHealth()).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " damage");
        if (c != null) ZNetScene.instance.Destroy(c.gameObject);
        StandInLoop.Step();
        return true;
    }

    // The object the player looks at, or what it holds of type T.
    private static T LookedAt<T>() where T : class
    {
        GameObject hover = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
        return hover != null ? hover.GetComponentInParent<T>() ?? hover.GetComponentInChildren<T>() : null;
    }

    // The use key on what the player looks at (alt: with Shift held).
    public static bool Interact(bool alt)
    {
        Interactable target = LookedAt<Interactable>();
        if (target == null) return false;
        if (alt) { Input.StandInHold(KeyCode.LeftShift, true); StandInLoop.Step(); }
        bool ok = target.Interact(Player.m_localPlayer, false, alt);
        if (alt) Input.StandInHold(KeyCode.LeftShift, false);
        StandInLoop.Step();
        return ok;
    }

    public static bool Hover()
    {
        Hoverable target = LookedAt<Hoverable>();
        if (target == null) return false;
        System.Console.WriteLine(Localization.instance.Localize(target.GetHoverText()));
        return true;
    }

    // The hammer's remove on the piece the player looks at.
    public static bool Remove()
    {
        Player player = Player.m_localPlayer;
        bool ok = player != null && player.StandInRemovePiece();
        StandInLoop.Step();
        return ok;
    }

    // The inventory item used as the hotbar does: on what the player looks at if that takes it, else on the player.
    public static bool UseItem(string prefab)
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = player?.GetInventory().GetAllItems().FirstOrDefault(i => (i.m_dropPrefab != null && i.m_dropPrefab.name == prefab) || i.m_shared.m_name == prefab);
        if (item == null) return false;
        player.UseItem(player.GetInventory(), item, false);
        StandInLoop.Step();
        return true;
    }

    // The player's fishing float catches a fish of that prefab.
    public static bool CatchFish(string prefab)
    {
        Player player = Player.m_localPlayer;
        GameObject go = player != null ? Spawn(prefab, Beside()) : null;
        Fish fish = go != null ? go.GetComponent<Fish>() : null;
        if (fish == null) { if (go != null) ZNetScene.instance.Destroy(go); return false; }
        GameObject floatGo = new GameObject("FishingFloat");
        floatGo.transform.position = go.transform.position;
        floatGo.AddComponent<FishingFloat>().Catch(fish, player);
        UnityEngine.Object.Destroy(floatGo);
        StandInLoop.Step();
        return true;
    }

    public static void Stat()
    {
        Player p = Player.m_localPlayer;
        if (p == null) { System.Console.WriteLine("no local player"); return; }
        System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;
        Vector3 pos = p.transform.position;
        Inventory inv = p.GetInventory();
        float weight = inv.GetAllItems().Sum(i => i.m_shared.m_weight * i.m_stack);
        System.Console.WriteLine(string.Format(c, "{0} at ({1:0.##}, {2:0.##}, {3:0.##}) in {4}", p.GetPlayerName(), pos.x, pos.y, pos.z, Heightmap.FindBiome(pos)));
        System.Console.WriteLine(string.Format(c, "health {0:0.##}/{1:0.##}, stamina {2:0.##}/{3:0.##}, carry weight {4:0.##}/{5:0.##}, speed factor {6:0.##}, swim speed {7:0.###}",
            p.GetHealth(), p.GetMaxHealth(), p.GetStamina(), p.GetMaxStamina(), weight, p.GetMaxCarryWeight(), p.GetRunSpeedFactor(), p.GetSwimSpeed()));
        foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            System.Console.WriteLine(string.Format(c, "effect {0}: {1}", se.name, se.m_ttl > 0f ? se.GetRemaningTime().ToString("0", c) + " s left" : "no time limit"));
        foreach (ItemDrop.ItemData i in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            System.Console.WriteLine(string.Format(c, "slot {0},{1}: {2} x{3}{4}{5}", i.m_gridPos.x, i.m_gridPos.y,
                i.m_dropPrefab != null ? i.m_dropPrefab.name : Localization.instance.Localize(i.m_shared.m_name), i.m_stack, i.m_equipped ? " (equipped)" : "",
                i.m_shared.m_useDurability ? string.Format(c, ", durability {0:0.##}", i.m_durability) : ""));
    }

    public static bool Kill(string prefab)
    {
        Player player = Player.m_localPlayer;
        GameObject go = Spawn(prefab, Beside());
        Character c = go != null ? go.GetComponent<Character>() : null;
        if (c == null) { Debug.LogWarning(prefab + " is not a creature"); return false; }
        StandInLoop.Step();
        System.Console.WriteLine(prefab + " took " + HitUntilDead(player, c) + " hits");
        StandInLoop.Step();
        // The creature may already be destroyed when it dies; Unity's null check then makes this
        // true.
        return c == null || c.IsDead();
    }

    // The player hits the creature until it dies; returns the hits it took.
    private static int HitUntilDead(Player player, Character c)
    {
        int hits = 0;
        // Capped at 1000 hits; each hit is a quarter of max health, at least 10, so a 200-health
        // creature falls in four hits unless it resists slash.
        for (; hits < 1000 && c != null && !c.IsDead(); hits++)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = Mathf.Max(10f, c.GetMaxHealth() / 4f);
            hit.m_point = c.transform.position;
            hit.m_dir = (c.transform.position - LocalPosition()).normalized;
            hit.SetAttacker(player);
            c.Damage(hit);
        }
        return hits;
    }

    // The player kills every such creature already standing within 30 m; their drops fall where they die.
    public static bool Slay(string prefab)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        List<Character> targets = Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && !c.IsDead()
            && Utils.GetPrefabName(c.gameObject) == prefab && Vector3.Distance(c.transform.position, LocalPosition()) <= 30f).ToList();
        foreach (Character c in targets) HitUntilDead(player, c);
        StandInLoop.Step();
        Debug.Log("Slew " + targets.Count + " " + prefab);
        return targets.Count > 0;
    }

    // Sets the uGUI Slider or Toggle of that object name, which fires its change event.
    public static bool Set(string name, string value)
    {
        Slider slider = UnityEngine.Object.FindObjectsOfType<Slider>().FirstOrDefault(s => s.name == name);
        if (slider != null) { slider.value = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture); return true; }
        Toggle toggle = UnityEngine.Object.FindObjectsOfType<Toggle>().FirstOrDefault(t => t.name == name);
        // Only "1", "true" or "on", in any case, switch it on; every other value switches it off.
        if (toggle != null) { toggle.isOn = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("on", StringComparison.OrdinalIgnoreCase); return true; }
        return false;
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
        // The tool is the first ObjectDB item whose build table lists the piece; it is added if
        // missing and equipped before placing, and with no such tool the piece is placed without
        // one.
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
