// Stand-in for the game (Valheim): a player — identity, custom data, known recipes and pieces, building, god mode, teleport, messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    [System.NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_autoPickupRange = 2f;
    public float m_runStaminaDrain = 10f;
    public float m_staminaRegen = 5f;
    public PieceTable m_buildPieces;

    private float m_maxCarryWeight = 300f;
    private float m_maxStamina = 100f;
    private long m_playerID;
    private string m_playerName = "";
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownPieces = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private Vector2Int m_lastSelectedPiece;
    private readonly Skills m_skills = new Skills();
    private bool m_godMode;
    private bool m_teleporting;
    private float m_teleportEnd;
    private bool m_sleeping;
    private bool m_pvp;
    private float m_stamina = -1f;
    private float m_eitr;
    private string m_emote = "";
    private readonly Dictionary<string, float> m_foods = new Dictionary<string, float>();   // eaten food -> time left

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        base.Update();
        if (m_teleporting && Time.time >= m_teleportEnd) m_teleporting = false;
        foreach (string food in new List<string>(m_foods.Keys)) if ((m_foods[food] -= Time.deltaTime) <= 0f) m_foods.Remove(food);
        var table = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (table != m_buildPieces) SetPlaceMode(table);
        if (this == m_localPlayer) { TakeInput(); AutoPickup(Time.deltaTime); UpdateStamina(Time.deltaTime); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    public void SetLocalPlayer() { m_localPlayer = this; }
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override bool IsPlayer() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        UpdateKnownRecipesList();
    }

    // What the local player reads: the centre or top-left message, through the message HUD when it exists.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || string.IsNullOrEmpty(msg)) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else System.Console.WriteLine("[MessageHud:" + type + "] " + msg + (amount > 0 ? " x" + amount : ""));
    }

    // ---- status and stats ----
    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    public bool IsSleeping() => m_sleeping;
    public void SetSleeping(bool sleep) { m_sleeping = sleep; }
    public bool IsPVPEnabled() => m_pvp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled) { m_pvp = enabled; }

    public float GetMaxStamina() => m_maxStamina;
    public float GetStamina() { if (m_stamina < 0f) m_stamina = m_maxStamina; return m_stamina; }
    public void UseStamina(float v) { if (!m_godMode) m_stamina = Mathf.Max(0f, GetStamina() - v); }
    public void AddStamina(float v) { m_stamina = Mathf.Min(GetMaxStamina(), GetStamina() + v); }
    public float GetEitr() => m_eitr;
    public void UseEitr(float v) { if (!m_godMode) m_eitr = Mathf.Max(0f, m_eitr - v); }

    // Running (the run key held) costs its drain in stamina each second; otherwise stamina regenerates.
    // Status effects change both.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStamina(float dt)
    {
        float drain = GetRunStaminaDrain(), regen = GetStaminaRegen();
        m_seman.ModifyRunStaminaDrain(drain, ref drain);
        m_seman.ModifyStaminaRegen(ref regen);
        // The game drains only while really running and regenerates after a delay; here holding
        // LeftShift drains stamina and anything else regenerates it.
        if (Input.GetKey(KeyCode.LeftShift)) UseStamina(Mathf.Max(0f, drain) * dt);
        else AddStamina(regen * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunStaminaDrain() => m_runStaminaDrain;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStaminaRegen() => m_staminaRegen;

    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor()
    {
        float speed = 1f;
        m_seman?.ModifySpeed(1f, ref speed);
        return speed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor() => GetRunSpeedFactor();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman?.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit) { }

    /// <summary>
    /// The game also leaves a tombstone holding the inventory and clears the foods; this stub only
    /// runs the base death.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        base.OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartEmote(string emote, bool oneshot = true)
    {
        m_emote = emote ?? "";
        return true;
    }

    // ---- teleport ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        // The game moves the player only once the target area has loaded; here the move is
        // immediate and m_teleporting just lasts 2 or 0.5 seconds.
        m_teleportEnd = Time.time + (distantTeleport ? 2f : 0.5f);
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public override bool IsTeleporting() => m_teleporting;

    // ---- items ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoPickup(float dt)
    {
        // The game draws in only items flagged for auto pickup; here every ItemDrop in range is
        // picked up each frame, scanning the whole scene.
        foreach (var drop in FindObjectsOfType<ItemDrop>())
        {
            if (drop == null) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) <= m_autoPickupRange) Pickup(drop.gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop != null) m_knownMaterial.Add(drop.m_itemData.m_shared.m_name);
        return base.Pickup(go, autoequip, autoPickupDelay);
    }

    // The game's rule: not the same food twice, three foods at most.
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        if (item == null || item.m_shared.m_food <= 0f) return false;
        // The game lets a food be eaten again once it is nearly spent; this stub refuses any food
        // still in m_foods.
        string why = m_foods.ContainsKey(item.m_shared.m_name) ? "You can't eat that right now" : m_foods.Count >= 3 ? "You are full" : null;
        if (why != null && showMessages) Message(MessageHud.MessageType.Center, why);
        return why == null;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        m_foods[item.m_shared.m_name] = item.m_shared.m_foodBurnTime;
        // The game raises max health, stamina and eitr for the food's burn time; this stub heals
        // and adds stamina once.
        Heal(item.m_shared.m_food);
        AddStamina(item.m_shared.m_foodStamina);
        m_eitr += item.m_shared.m_foodEitr;
        return true;
    }

    // Eats food or takes a potion's status effect; one of the stack is used up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || inventory == null || !inventory.ContainsItem(item)) return false;
        var se = item.m_shared.m_consumeStatusEffect;
        bool food = item.m_shared.m_food > 0f;
        if ((se == null && !food) || (food && !CanEat(item, true))) return false;
        if (se != null) GetSEMan().AddStatusEffect(se, true);
        if (food) EatFood(item);
        inventory.RemoveItem(item, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // This order is the stub's own and Load reads it back the same way; the game's player save
        // holds much more, behind a version number.
        pkg.Write(GetHealth());
        pkg.Write(m_knownRecipes.Count);
        foreach (var r in m_knownRecipes) pkg.Write(r);
        pkg.Write(m_knownPieces.Count);
        foreach (var r in m_knownPieces) pkg.Write(r);
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        m_inventory.Save(pkg);
        pkg.Write(m_foods.Count);
        foreach (var kv in m_foods) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        m_skills.Save(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        SetHealth(pkg.ReadSingle());
        m_knownRecipes.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_knownRecipes.Add(pkg.ReadString());
        m_knownPieces.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_knownPieces.Add(pkg.ReadString());
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
        // Items saved as equipped are equipped again, so the hands and slots match their flags.
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            if (item.m_equipped) { item.m_equipped = false; EquipItem(item, false); }
        m_foods.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_foods[pkg.ReadString()] = pkg.ReadSingle();
        m_skills.Load(pkg);
    }

    // ---- known recipes and pieces ----
    private void AddKnownRecipe(Recipe recipe) { if (recipe != null && recipe.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownPiece(Piece piece) { if (piece != null) m_knownPieces.Add(piece.m_name); }

    // A recipe becomes known once every material it needs has been held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList()
    {
        foreach (var it in m_inventory.GetAllItems()) m_knownMaterial.Add(it.m_shared.m_name);
        if (ObjectDB.instance != null)
            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
                bool known = true;
                if (recipe.m_resources != null)
                    foreach (var req in recipe.m_resources)
                        if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) known = false;
                if (known) AddKnownRecipe(recipe);
            }
        if (m_buildPieces != null)
            foreach (var go in m_buildPieces.m_pieces)
            {
                var piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && !m_knownPieces.Contains(piece.m_name)) AddKnownPiece(piece);
            }
    }

    // ---- building ----
    public void SetSelectedPiece(Vector2Int p) { m_lastSelectedPiece = p; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        if (buildPieces != null) UpdateKnownRecipesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // In build mode the game also wants the piece's crafting station nearby; this stub checks
        // item counts only.
        if (piece == null) return false;
        if (piece.m_resources == null) return true;
        foreach (var req in piece.m_resources)
            if (req.m_resItem != null && req.m_amount > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    // Places a copy of the piece prefab, paid from the inventory, owned by this player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        if (piece == null) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "Missing requirements"); return false; }
        if (piece.m_resources != null)
            foreach (var req in piece.m_resources)
                if (req.m_resItem != null && req.m_amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        if (m_rightItem != null) DrainItemDurability(m_rightItem, m_rightItem.m_shared.m_useDurabilityDrain);
        return true;
    }

    // No ray hits anything in the stand-in, so the aimed piece is the nearest one within reach in front of the player.
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero; piece = null; heightmap = null; waterSurface = null;
        float best = 8f;
        foreach (var p in FindObjectsOfType<Piece>())
            if (InReach(p.transform.position, ref best)) piece = p;
        if (piece == null) return false;
        point = piece.transform.position;
        normal = Vector3.up;
        return true;
    }

    /// <summary>
    /// The game also refuses when the piece's crafting station is out of range; here only null is
    /// refused.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckCanRemovePiece(Piece piece) => piece != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        if (!PieceRayTest(out _, out _, out Piece piece, out _, out _, false) || !CheckCanRemovePiece(piece)) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position)) return false;
        piece.DropResources();
        var wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) { wnt.Remove(); return true; }
        var nview = piece.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(piece.gameObject);
        return true;
    }

    internal bool StandInRemovePiece() => RemovePiece();

    /// <summary>
    /// Reads no input here; the game's handles keys for use, building, hotbar and more.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;

    // What the player looks at: the nearest piece, or thing with a hover text or a use, within reach in front of the player;
    // the look ray hits a collider, so when that thing has one (a piece's sits on a child object) it is the collider's object.
    public GameObject GetHoverObject()
    {
        GameObject hover = null;
        float best = 8f;
        foreach (var b in FindObjectsOfType<MonoBehaviour>())
            if ((b is Piece || b is Hoverable || b is Interactable) && InReach(b.transform.position, ref best)) hover = b.gameObject;
        Collider hit = hover != null ? Array.Find(hover.GetComponentsInChildren<Collider>(), c => c.enabled) : null;
        return hit != null ? hit.gameObject : hover;
    }

    // In front of the player (or beside it) and no farther than the nearest found so far.
    private bool InReach(Vector3 point, ref float best)
    {
        Vector3 to = point - transform.position;
        if (to.magnitude > best || Vector3.Dot(transform.forward, to) < 0f) return false;
        best = to.magnitude;
        return true;
    }
}
