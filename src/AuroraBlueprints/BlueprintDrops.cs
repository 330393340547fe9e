/*
 * Rolls a chance to drop a random blueprint item when a non-player creature dies, spawns it with a
 * pulsing gold light and one particle effect, and shows a centered announcement to every client
 * through a routed RPC. The OnDeath postfix chooses the boss or mob chance, credits the nearest
 * player within 100 units, and hands off to SpawnRandomBlueprint, which needs
 * BlueprintManager.Blueprints to be filled first. An ItemDrop.Awake postfix waits one frame and
 * then adds the same glow to blueprint items that appear some other way. The RPC handler is
 * registered again whenever ZRoutedRpc.instance changes. The second class clones a hammer prefab
 * into a gold-tinted item, registers it in ObjectDB and ZNetScene through reflection, keeps a
 * Forge recipe that is rebuilt as more ingredients resolve, and adds English strings.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AuroraBlueprints
{
    // =====================================================================
    // BLUEPRINT DROPS
    //   Mob drops via CharacterDrop.OnDeath; bosses use their own drop chance.
    // =====================================================================
    [HarmonyPatch]
    public static class BlueprintDrops
    {
        /// <summary>
        /// Route name shared by sender and receiver; the handler is registered and invoked under
        /// this exact string, so both ends must use the same value for InvokeRoutedRPC to reach
        /// OnBlueprintAnnounce.
        /// </summary>
        private const string RPC_BlueprintAnnounce = "AuroraBlueprints_Announce";
        /// <summary>
        /// Set only after a registration has been made on a live ZRoutedRpc instance.
        /// </summary>
        private static bool _rpcRegistered = false;
        /// <summary>
        /// Remembers which ZRoutedRpc object received the registration, so a replaced instance can
        /// be told apart from the one already set up.
        /// </summary>
        private static ZRoutedRpc _rpcInstance;

        // =================================================================
        // RPC ANNOUNCEMENT TO ALL PLAYERS
        // =================================================================

        public static void TryRegisterRPC()
        {
            // Skips only when the handler is already registered on the current instance; if
            // ZRoutedRpc.instance is now a different object, the flag alone does not stop it, and
            // the handler is registered on the new object.
            if (_rpcRegistered && _rpcInstance == ZRoutedRpc.instance) return;
            // No routed RPC object exists yet; nothing is recorded, so the SetUID postfix or the
            // next broadcast tries again.
            if (ZRoutedRpc.instance == null) return;
            _rpcRegistered = true;
            _rpcInstance = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<string>(RPC_BlueprintAnnounce, OnBlueprintAnnounce);
        }

        /// <summary>
        /// Runs on each client that receives the route and ignores the sender id; the
        /// null-conditional call makes it do nothing where no MessageHud instance exists.
        /// </summary>
        private static void OnBlueprintAnnounce(long sender, string message)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, message);
        }

        private static void BroadcastAnnouncement(string message)
        {
            // Makes sure the local handler exists before sending, in case SetUID ran before this
            // class could register.
            TryRegisterRPC();
            // Sent to the Everybody target so all peers show the same text; if no routed RPC
            // instance exists, the announcement is dropped without error.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_BlueprintAnnounce, message);
        }

        // =================================================================
        // MOB DROPS — CharacterDrop.OnDeath
        // =================================================================

        // Bosses that get the boss drop chance roll
        private static readonly HashSet<string> BossPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader",
            "EikthyrSpirit_RtD", "TrollKing_RtD", "SwampBoss_RtD", "TheElder", "TheQueen"
        };

        /// <summary>
        /// As a postfix this runs after the game's own OnDeath, so the blueprint roll comes on top
        /// of the normal loot and never replaces it.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        [HarmonyPostfix]
        public static void CharacterDrop_OnDeath(CharacterDrop __instance)
        {
            if (__instance == null) return;
            // No blueprints catalogued yet, so there is nothing to pick from and the random roll
            // is skipped.
            if (BlueprintManager.Blueprints.Count == 0) return;

            Character ch = __instance.GetComponent<Character>();
            // Creatures without a Character component, and players, never roll for a blueprint.
            if (ch == null || ch.IsPlayer()) return;

            // The name is taken without the "(Clone)" suffix so it can match the plain names in
            // BossPrefabs.
            string prefabName = GetPrefabName(__instance.gameObject);
            // A creature counts as a boss if its name is in the case-insensitive list or if its
            // Character reports IsBoss, so listed creatures get the boss chance even without that
            // flag.
            bool isBoss = BossPrefabs.Contains(prefabName) || ch?.IsBoss() == true;

            // Config values are percentages and are turned into probabilities; 10 if the boss
            // entry is unbound and 1 for mobs. Example: BossDropChance 10 gives 0.1, MobDropChance
            // 1 gives 0.01.
            float dropChance = isBoss
                ? (Plugin.BossDropChance?.Value ?? 10f) / 100f
                : (Plugin.MobDropChance?.Value ?? 1f) / 100f;

            // Random.value lies in [0,1]; with a 0.01 chance a roll of 0.005 continues to the
            // spawn and a roll of 0.3 returns with no drop.
            if (UnityEngine.Random.value > dropChance) return;

            // Null when no player is within 100 units, which selects the uncredited wording of the
            // announcement.
            string dropperName = FindNearestPlayerName(__instance.transform.position);
            SpawnRandomBlueprint(__instance.transform.position, prefabName, dropperName);
        }

        /// <summary>Finds the nearest player to credit the drop announcement (gold color).</summary>
        private static string FindNearestPlayerName(Vector3 position)
        {
            // Any exception while scanning players is swallowed and the method falls through to
            // return null, so a failed lookup only removes the credit.
            try
            {
                Player nearest = null;
                float nearestDist = float.MaxValue;
                List<Player> allPlayers = Player.GetAllPlayers();
                foreach (Player p in allPlayers)
                {
                    if (p == null) continue;
                    float dist = Vector3.Distance(p.transform.position, position);
                    // Strict less-than, so when two players are equally close the one listed first
                    // keeps the credit.
                    if (dist < nearestDist) { nearestDist = dist; nearest = p; }
                }
                // Even the nearest player gets no credit if they are 100 units away or more.
                if (nearest != null && nearestDist < 100f)
                    return nearest.GetPlayerName();
            }
            catch { }
            return null;
        }

        // =================================================================
        // SPAWN + ANNOUNCE
        // =================================================================

        public static void SpawnRandomBlueprint(
            Vector3 position,
            string sourceName = "admin",
            string dropperName = null)
        {
            // Checked again here because the console command and other callers reach this method
            // without going through OnDeath.
            if (BlueprintManager.Blueprints.Count == 0) return;

            // Keys are copied into a list so one can be picked by index; Range(int,int) excludes
            // its upper bound, so with 5 blueprints the index is 0 to 4.
            var keys = new List<string>(BlueprintManager.Blueprints.Keys);
            string key = keys[UnityEngine.Random.Range(0, keys.Count)];
            BlueprintInfo info = BlueprintManager.Blueprints[key];

            // The item is spawned from the blueprint prefab, and its identity comes from
            // the blueprint's ItemDrop data.
            if (info?.BlueprintPrefab == null) return;

            // Raised 0.75 units above the death or player position.
            Vector3 dropPos = position + Vector3.up * 0.75f;

            try
            {
                // ── Spawn the blueprint prefab so the network object carries its identity ──
                GameObject hammerPrefab = ObjectDB.instance?.GetItemPrefab("Hammer");
                // Returns without spawning when ObjectDB has no instance or no "Hammer" item
                // prefab.
                if (hammerPrefab == null) return;

                // Instantiated from the blueprint prefab with a random yaw between 0 and 360
                // degrees, so each drop faces a different way.
                GameObject droppedItem = UnityEngine.Object.Instantiate(
                    info.BlueprintPrefab, dropPos, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));

                // Rename to blueprint prefab name
                droppedItem.name = info.BlueprintPrefab.name;

                // Swap ItemDrop's shared data to the blueprint's
                ItemDrop itemDrop = droppedItem.GetComponent<ItemDrop>();
                // Without an ItemDrop the object is still spawned, lit and announced, but its item
                // data is left as the prefab had it.
                if (itemDrop != null)
                {
                    // Shared data is copied over only when the blueprint prefab has a complete
                    // ItemDrop/ItemData/SharedData chain; otherwise the spawned object keeps its
                    // own.
                    ItemDrop bpDrop = info.BlueprintPrefab.GetComponent<ItemDrop>();
                    // Only the item data is swapped: the spawned object keeps the prefab's meshes,
                    // and the blueprint's shared data and drop prefab decide what it becomes once
                    // picked up.
                    if (bpDrop?.m_itemData?.m_shared != null)
                        itemDrop.m_itemData.m_shared = bpDrop.m_itemData.m_shared;
                    // Forced to a stack of exactly one, whatever the prefab's stack size was.
                    itemDrop.m_itemData.m_stack = 1;
                    itemDrop.m_itemData.m_dropPrefab = info.BlueprintPrefab;
                }

                // Glow is attached right away; the delayed Awake check runs a frame later, finds
                // the BlueprintGlowPulse added here and so adds no second light.
                AttachGlow(droppedItem);

                string itemName = info.DisplayName;
                string announcement;
                // Two wordings: with a credited player the name is shown in gold (#ffd700) before
                // the brown text; without one only the generic brown line is sent.
                if (!string.IsNullOrEmpty(dropperName))
                    announcement = $"<color=#ffd700>{dropperName}</color> <color=#b5651d>has dropped a Blueprint: {itemName}!</color>";
                else
                    announcement = $"<color=#b5651d>A Blueprint: {itemName} has dropped!</color>";
                // Broadcast only after the spawn and glow steps, so an exception before this point
                // means no announcement is sent.
                BroadcastAnnouncement(announcement);

                // Logs the source tag ("admin" by default, "admin_command" from the console), the
                // blueprint key and the credited name or "unknown".
                Plugin.Log.LogInfo($"BlueprintDrop: {sourceName} dropped {key} (credit: {dropperName ?? "unknown"})");
            }
            catch (Exception ex)
            {
                // Failures anywhere in spawning or announcing are logged as a warning with the
                // chosen key instead of being thrown back into OnDeath or the console command.
                Plugin.Log.LogWarning($"BlueprintDrop: Failed to drop {key}: {ex.Message}");
            }
        }

        // =================================================================
        // GLOW VFX — applied to any dropped blueprint object
        // =================================================================

        private static void AttachGlow(GameObject target)
        {
            // Guard for a destroyed or missing target; Unity's null check also treats destroyed
            // objects as null.
            if (target == null) return;

            try
            {
                // Child light source
                GameObject glowChild = new GameObject("BlueprintGlow");
                // worldPositionStays false makes the child take its transform relative to the
                // item, so the next line places the light 0.5 units above the item's origin.
                glowChild.transform.SetParent(target.transform, false);
                glowChild.transform.localPosition = new Vector3(0, 0.5f, 0);

                Light bpLight = glowChild.AddComponent<Light>();
                bpLight.type = LightType.Point;
                // Warm gold light (RGB 1.0, 0.78, 0.20) that reaches 8 units at base intensity
                // 3.5.
                bpLight.color = new Color(1.0f, 0.78f, 0.20f, 1.0f);
                bpLight.intensity = 3.5f;
                bpLight.range = 8f;
                // No shadows and forced per-pixel lighting, so the light is always drawn per pixel
                // on lit surfaces.
                bpLight.shadows = LightShadows.None;
                bpLight.renderMode = LightRenderMode.ForcePixel;

                // The pulse component reads the light's intensity and range in its Start, so the
                // values set above become its baseline (3.5 and 8).
                glowChild.AddComponent<BlueprintGlowPulse>();
                // Inside the same try, so if creating the light throws, the particle effect is not
                // attached either.
                TryAttachVfx(target);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"AttachGlow failed: {ex.Message}");
            }
        }

        private static void TryAttachVfx(GameObject target)
        {
            // Candidates in priority order; the first name that ZNetScene knows is used and the
            // rest are ignored.
            string[] vfxList = {
        "vfx_coin_pile", "vfx_haldor_appear",
        "vfx_blob_attack_trail", "vfx_potion_eitr_minor", "vfx_spirit_attack"
    };
            try
            {
                // Without a ZNetScene no effect prefab can be looked up, so the item keeps only
                // its light.
                if (ZNetScene.instance == null) return;
                foreach (string vfxName in vfxList)
                {
                    GameObject vfxPrefab = ZNetScene.instance.GetPrefab(vfxName);
                    if (vfxPrefab == null) continue;
                    // Spawned 0.3 units above the item, then parented with its world position
                    // kept, so it follows and spins with the item.
                    GameObject vfxInstance = UnityEngine.Object.Instantiate(
                        vfxPrefab, target.transform.position + Vector3.up * 0.3f, Quaternion.identity);
                    vfxInstance.transform.SetParent(target.transform, true);
                    // Returns after the first effect found, so at most one effect is ever attached
                    // per item.
                    return;
                }
            }
            catch { }
        }

        // =================================================================
        // ITEM DROP AWAKE — catches blueprints spawned by other means
        // =================================================================

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        [HarmonyPostfix]
        public static void ItemDrop_Awake_Glow(ItemDrop __instance)
        {
            // Runs for every ItemDrop that wakes, not only blueprints; the blueprint test is
            // deferred to the coroutine.
            if (__instance == null) return;
            // Skips items whose hierarchy already carries a BlueprintGlowPulse, so no second
            // coroutine is started for them.
            if (__instance.GetComponentInChildren<BlueprintGlowPulse>() != null) return;
            // Coroutine runs on the item itself, so Unity stops it if the item is destroyed or
            // deactivated.
            __instance.StartCoroutine(CheckAndAttachGlowDelayed(__instance));
        }

        private static IEnumerator CheckAndAttachGlowDelayed(ItemDrop drop)
        {
            yield return null; // wait one frame for drop data to initialize

            // The item may have been destroyed or picked up during the waited frame; Unity's null
            // check catches that.
            if (drop == null) yield break;

            try
            {
                bool isBlueprint = false;

                // Three tests in order: drop prefab name, shared name token with a "$ABP_" prefix,
                // then the object's own name. Any match counts; e.g. an object named
                // "ABP_x(Clone)" passes the third test.
                if (drop.m_itemData?.m_dropPrefab != null &&
                    drop.m_itemData.m_dropPrefab.name.StartsWith("ABP_"))
                    isBlueprint = true;

                else if (drop.m_itemData?.m_shared?.m_name != null &&
                         drop.m_itemData.m_shared.m_name.StartsWith("$ABP_"))
                    isBlueprint = true;

                else if (drop.gameObject.name.StartsWith("ABP_"))
                    isBlueprint = true;

                // Checked again because SpawnRandomBlueprint attaches its glow right after
                // Instantiate, inside the frame this coroutine waited, which would otherwise give
                // two lights.
                if (isBlueprint && drop.GetComponentInChildren<BlueprintGlowPulse>() == null)
                    AttachGlow(drop.gameObject);
            }
            catch { }
        }

        // =================================================================
        // LATE RPC REGISTRATION — retry when ZRoutedRpc is available
        // =================================================================

        [HarmonyPatch(typeof(ZRoutedRpc), "SetUID")]
        [HarmonyPostfix]
        public static void ZRoutedRpc_SetUID()
        {
            // SetUID is hooked as a point where ZRoutedRpc exists, giving registration another
            // chance before any drop happens.
            TryRegisterRPC();
        }

        // =================================================================
        // CONSOLE COMMANDS — must be inside Terminal.InitTerminal postfix
        // =================================================================

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        public static void AddCommands()
        {
            // Flagged as a cheat, spawns at the local player's position with no credited name, so
            // the uncredited announcement is used.
            new Terminal.ConsoleCommand("droprandomabp", "Drop a random blueprint at your position", (args) =>
            {
                Player localPlayer = Player.m_localPlayer;
                // Without a local player, for example on a headless instance, the command only
                // prints a message.
                if (localPlayer == null) { args.Context.AddString("No local player."); return; }
                // Checked before spawning so the console reports why nothing appeared instead of
                // silently returning.
                if (BlueprintManager.Blueprints.Count == 0) { args.Context.AddString("No blueprints available. Has the scan run?"); return; }
                SpawnRandomBlueprint(localPlayer.transform.position, "admin_command", null);
                args.Context.AddString("Random blueprint dropped.");
            }, isCheat: true);
        }

        // =================================================================
        // HELPERS
        // =================================================================

        private static string GetPrefabName(GameObject obj)
        {
            // Empty string for a missing object, which never matches a BossPrefabs entry.
            if (obj == null) return "";
            string name = obj.name;
            // Cuts from "(Clone)" onward and trims, so "Troll(Clone)" and "Troll (Clone)" both
            // become "Troll"; a name that starts with "(Clone)" (index 0) is left uncut.
            int cloneIdx = name.IndexOf("(Clone)");
            if (cloneIdx > 0) name = name.Substring(0, cloneIdx);
            return name.Trim();
        }

        // =================================================================
        // GLOW PULSE — attached to dropped blueprint child GameObject
        // =================================================================
        public class BlueprintGlowPulse : MonoBehaviour
        {
            /// <summary>
            /// Light on the same GameObject; the pulse does nothing when none exists.
            /// </summary>
            private Light _light;
            /// <summary>
            /// Baselines captured once in Start, so later changes from outside are overwritten each
            /// frame by values scaled from them.
            /// </summary>
            private float _baseIntensity;
            private float _baseRange;

            private void Start()
            {
                // The component is added after its Light in AttachGlow, so the light is found
                // here.
                _light = GetComponent<Light>();
                if (_light != null)
                {
                    _baseIntensity = _light.intensity;
                    _baseRange     = _light.range;
                }
            }

            private void Update()
            {
                // Without a Light there is neither pulse nor spin, since the spin sits below this
                // return.
                if (_light == null) return;

                // Sine mapped into 0..1 with a period of about 2.5 seconds (2π / 2.5).
                float pulse = Mathf.Sin(Time.time * 2.5f) * 0.5f + 0.5f;
                // Intensity swings between 0.7 and 1.3 times base; with 3.5 that is 2.45 to 4.55.
                // Range swings 0.85 to 1.15 times base, 6.8 to 9.2 for 8.
                _light.intensity = _baseIntensity * (0.7f + 0.6f * pulse);
                _light.range     = _baseRange     * (0.85f + 0.3f  * pulse);

                // Slow spin on the parent object
                if (transform.parent != null)
                    transform.parent.Rotate(0f, 30f * Time.deltaTime, 0f, Space.World);
            }
        }
    }
}

namespace AuroraBlueprints
{
    /// <summary>
    /// The Blueprint Hammer — a gold-tinted hammer clone crafted at the Forge.
    /// </summary>
    public static class BlueprintHammerItem
    {
        // ── Public constants ──
        public const string PrefabName = "BlueprintHammer";
        /// <summary>
        /// Localization token used as the item name; IsLocalWielding matches on it, and
        /// RegisterLocalization fills its text under the same key without the "$".
        /// </summary>
        public const string SharedName = "$item_blueprint_hammer";
        /// <summary>
        /// Description token, translated by RegisterLocalization.
        /// </summary>
        public const string DescKey = "$item_blueprint_hammer_desc";

        // ── Item prefab holder ──
        private static GameObject _prefabRoot;
        /// <summary>
        /// Becomes true only after a clone is fully configured; until then every CreateItemPrefab
        /// call tries again.
        /// </summary>
        private static bool _created;
        /// <summary>
        /// Used only so the registration message is logged once.
        /// </summary>
        private static bool _registeredInObjectDB;

        // ── Built item templates ──
        public static GameObject Prefab { get; private set; }

        public static bool SuppressDrops = false;

        // ── Recipe management ──
        private static bool _recipeAdded = false;
        /// <summary>
        /// The recipe injected or adopted for the hammer; _recipeAdded is true only when that
        /// recipe has at least RequiredResourceCount ingredients, which ends retries.
        /// </summary>
        private static Recipe _addedRecipe = null;
        /// <summary>
        /// Threshold for a recipe to count as final; partial recipes with fewer ingredients stay
        /// registered but are replaced when more ingredients resolve.
        /// </summary>
        private const int RequiredResourceCount = 3; // GoldIngot, Veridium, Thunderstone

        // =================================================================
        // HOLDER CHECK
        // =================================================================

        /// <summary>
        /// True when the local player is currently wielding a Blueprint Hammer
        /// in their right hand (Humanoid.m_rightItem).
        /// </summary>
        public static bool IsLocalWielding()
        {
            // No local player means nobody can be wielding, so false.
            Player player = Player.m_localPlayer;
            if (player == null) return false;

            try
            {
                // Reads Humanoid.m_rightItem through an AccessTools field reference, which reaches
                // the field whatever its access level; any reflection error falls to the catch and
                // gives false.
                ItemDrop.ItemData right = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem").Invoke(player);
                if (right == null) return false;
                // Matches either by the shared name token or by the drop prefab's name, so a
                // hammer whose shared data was swapped is still recognised through its drop
                // prefab.
                if (right.m_shared?.m_name == SharedName) return true;
                if (right.m_dropPrefab != null && right.m_dropPrefab.name == PrefabName) return true;
                return false;
            }
            catch { return false; }
        }

        // =================================================================
        // PREFAB CREATION — clone MarketplaceHammer (or Hammer) + golden tint
        // =================================================================

        /// <summary>
        /// Clone the hammer template prefab, rename, apply golden tint.
        /// </summary>
        public static void CreateItemPrefab(ObjectDB objectDB)
        {
            // Only one clone is ever made after success.
            if (_created) return;
            // Too-early-call guard
            if (objectDB == null || objectDB.m_items == null || objectDB.m_items.Count < 50) return;

            // Template preference: MarketplaceHammer from ObjectDB, then from ZNetScene, then the
            // plain Hammer. Creation only proceeds once ObjectDB holds at least 50 items.
            GameObject template =
                objectDB.GetItemPrefab("MarketplaceHammer")
                ?? ZNetScene.instance?.GetPrefab("MarketplaceHammer")
                ?? objectDB.GetItemPrefab("Hammer");

            // Returns with _created still false, so a later ObjectDB call can try again once a
            // template is loaded.
            if (template == null)
            {
                Plugin.Log.LogWarning("BlueprintHammer: No Hammer template found — retry later.");
                return;
            }

            // The holder is inactive and kept across scene loads, so clones under it stay inactive
            // in the hierarchy (their Awake does not run) and act only as templates.
            if (_prefabRoot == null)
            {
                _prefabRoot = new GameObject("AuroraBlueprintHammerRoot");
                _prefabRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_prefabRoot);
            }

            try
            {
                // Cloned under the inactive holder so it never appears in the world as a live
                // object.
                GameObject hammer = UnityEngine.Object.Instantiate(template, _prefabRoot.transform);
                hammer.name = PrefabName;

                ItemDrop itemDrop = hammer.GetComponent<ItemDrop>();
                // Leaves _created false so a later call clones again.
                if (itemDrop?.m_itemData?.m_shared == null)
                {
                    Plugin.Log.LogError("BlueprintHammer: template has no ItemDrop/shared.");
                    return;
                }

                ItemDrop.ItemData.SharedData sd = itemDrop.m_itemData.m_shared;
                sd.m_name = SharedName;
                sd.m_description = DescKey;
                // One per stack and one quality level, with the shared flags below making it a
                // normal item that may pass portals.
                sd.m_maxStackSize = 1;
                sd.m_maxQuality = 1;
                sd.m_questItem = false;
                sd.m_teleportable = true;

                // Tint is applied before the prefab is published, so every later spawn from it
                // shows the gold colour.
                ApplyGoldenTint(hammer);

                // Self-refer dropprefab so the item stays the Blueprint Hammer
                itemDrop.m_itemData.m_dropPrefab = hammer;

                // Published only after all edits; RegisterInObjectDB and RegisterInZNetScene read
                // this property.
                Prefab = hammer;
                _created = true;
                Plugin.Log.LogInfo($"BlueprintHammer: created from template '{template.name}'.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"BlueprintHammer: create failed: {ex}");
            }
        }

        /// <summary>
        /// Best-effort golden tint on the cloned hammer prefab.
        /// </summary>
        private static void ApplyGoldenTint(GameObject root)
        {
            if (root == null) return;

            Color gold = new Color(1.0f, 0.82f, 0.18f, 1f);

            try
            {
                // true includes inactive children, which matters because the whole clone sits
                // under an inactive holder.
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in renderers)
                {
                    if (r == null || r.sharedMaterials == null) continue;
                    // Renderer.materials returns instanced copies, so the tint changes only this
                    // clone's materials and not the template's shared ones.
                    Material[] mats = r.materials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        if (mats[i].HasProperty("_Color"))
                            mats[i].color = Color.Lerp(mats[i].color, gold, 0.7f);
                        if (mats[i].HasProperty("_EmissionColor"))
                            mats[i].SetColor("_EmissionColor", gold * 0.4f);
                    }
                    // The getter returns a new array, so the edited array must be assigned back
                    // for the changes to stick.
                    r.materials = mats;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"BlueprintHammer: tint failed: {ex.Message}"); }
        }

        // =================================================================
        // OBJECTDB + ZNETSCENE REGISTRATION
        // =================================================================

        /// <summary>
        /// Register in ObjectDB items and hash dict, and add the recipe.
        /// </summary>
        public static void RegisterInObjectDB(ObjectDB objectDB)
        {
            // Same readiness threshold as CreateItemPrefab (at least 50 items), so early calls do
            // nothing and a later call does the work.
            if (objectDB == null || objectDB.m_items == null || objectDB.m_items.Count < 50) return;
            if (!_created) CreateItemPrefab(objectDB);
            // Stops when creation failed, for example with no template available yet.
            if (!_created || Prefab == null) return;

            // ObjectDB.m_items
            if (!objectDB.m_items.Exists(x => x != null && x.name == PrefabName))
                objectDB.m_items.Add(Prefab);

            // ObjectDB.m_itemByHash
            UpdateHash(objectDB);

            // Recipe
            if (_addedRecipe != null && objectDB.m_recipes != null && !objectDB.m_recipes.Contains(_addedRecipe))
            {
                // If the tracked recipe is no longer in m_recipes, the reference is forgotten so
                // AddRecipe injects a fresh one.
                _addedRecipe = null;
                _recipeAdded = false;
            }
            // Once a full three-ingredient recipe is in place, later calls skip AddRecipe.
            if (!_recipeAdded)
                AddRecipe(objectDB);

            if (!_registeredInObjectDB)
            {
                _registeredInObjectDB = true;
                Plugin.Log.LogInfo("BlueprintHammer: registered in ObjectDB.");
            }
        }

        /// <summary>
        /// Update ObjectDB.m_itemByHash so GetItemPrefab("BlueprintHammer") resolves.
        /// </summary>
        private static void UpdateHash(ObjectDB objectDB)
        {
            // Tries two candidate field names and writes into the first one that holds a
            // Dictionary<int, GameObject>; nothing happens if neither matches.
            BindingFlags bf = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            foreach (string n in new[] { "m_itemByHash", "m_itemsByHash" })
            {
                FieldInfo fi = typeof(ObjectDB).GetField(n, bf);
                if (fi == null) continue;
                object v = fi.GetValue(objectDB);
                if (!(v is Dictionary<int, GameObject> d)) continue;
                // Key is the game's stable hash of "BlueprintHammer"; an existing entry under that
                // hash is overwritten.
                d[StringExtensionMethods.GetStableHashCode(Prefab.name)] = Prefab;
                break;
            }
        }

        /// <summary>
        /// Register the hammer prefab directly in ZNetScene's name→prefab hash
        /// so GetPrefab can resolve it by name.
        /// </summary>
        public static void RegisterInZNetScene(ZNetScene zns)
        {
            // Needs Prefab to exist, so CreateItemPrefab or RegisterInObjectDB must have succeeded
            // first.
            if (zns == null || Prefab == null) return;

            BindingFlags bf = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            Dictionary<int, GameObject> dict = null;

            // Takes the first candidate field whose value is a Dictionary<int, GameObject>.
            foreach (string n in new[] { "m_namedPrefabs", "m_prefabsByHash" })
            {
                FieldInfo fi = typeof(ZNetScene).GetField(n, bf);
                if (fi == null) continue;
                dict = fi.GetValue(zns) as Dictionary<int, GameObject>;
                if (dict != null) break;
            }

            if (dict == null) return;

            int hash = StringExtensionMethods.GetStableHashCode(Prefab.name);
            // Unlike UpdateHash this never overwrites, so an entry already stored under the same
            // hash is kept.
            if (!dict.ContainsKey(hash))
            {
                dict[hash] = Prefab;
                Plugin.Log.LogInfo("BlueprintHammer: registered in ZNetScene.");
            }
        }

        // =================================================================
        // RECIPE — at Forge level 2
        // =================================================================

        /// <summary>
        /// Exact-name lookup first, then a case-insensitive partial name scan
        /// over ObjectDB items as fallback.
        /// </summary>
        private static GameObject FindItemPrefab(ObjectDB db, params string[] names)
        {
            // Every exact name is tried before any partial match, so an exact hit on a later name
            // beats a substring hit on an earlier one.
            foreach (string n in names)
            {
                GameObject p = db.GetItemPrefab(n);
                if (p != null) return p;
            }
            // Substring scan in m_items order; the first item whose name contains the text wins.
            // For gold, "GoldIngot" is tried exactly, then by substring, then "Gold" takes the
            // first item containing "gold".
            foreach (string n in names)
            {
                foreach (GameObject go in db.m_items)
                {
                    if (go != null && go.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                        return go;
                }
            }
            return null;
        }

        /// <summary>
        /// Build and inject the Forge recipe at crafting level 2.
        /// Requires 3 ingredients (retries until all are available):
        ///   1. GoldIngot
        ///   2. Veridium
        ///   3. Thunderstone
        /// </summary>
        private static void AddRecipe(ObjectDB objectDB)
        {
            if (Prefab == null) { Plugin.Log.LogWarning("BlueprintHammer: recipe skipped — Prefab is null."); return; }
            if (objectDB.m_recipes == null) { Plugin.Log.LogWarning("BlueprintHammer: recipe skipped — m_recipes null."); return; }

            // Recipes point at the ItemDrop component, which the loop below also compares against.
            ItemDrop hammerComp = Prefab.GetComponent<ItemDrop>();

            // ── Resolve vanilla ingredients ──
            GameObject goldPrefab = FindItemPrefab(objectDB, "GoldIngot", "Gold");

            // ── Resolve modded ingredients ──
            GameObject veridiumPrefab = FindItemPrefab(objectDB, "Veridium", "veridium");
            // Several spellings are tried; the substring pass is case-insensitive anyway, so these
            // mainly matter for the exact lookup.
            GameObject thunderstonePrefab = FindItemPrefab(objectDB, "Thunderstone", "ThunderStone", "thunderstone");

            // Log what we found for debugging
            if (goldPrefab == null) Plugin.Log.LogInfo("BlueprintHammer: ingredient 'GoldIngot' not yet available.");
            if (veridiumPrefab == null) Plugin.Log.LogInfo("BlueprintHammer: ingredient 'Veridium' not yet available (waiting for WackysDatabase).");
            if (thunderstonePrefab == null) Plugin.Log.LogInfo("BlueprintHammer: ingredient 'Thunderstone' not yet available.");

            // ── Build resources from what we have ──
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // Only resolved ingredients are added: one gold, one veridium and five thunderstone,
            // in that order.
            if (goldPrefab != null) reqs.Add(MakeReq(goldPrefab, 1));
            if (veridiumPrefab != null) reqs.Add(MakeReq(veridiumPrefab, 1));
            if (thunderstonePrefab != null) reqs.Add(MakeReq(thunderstonePrefab, 5));

            // If recipe already exists with MORE or EQUAL resources, don't redo it.
            // If it was registered with FEWER resources, remove it and add the complete one.
            if (_recipeAdded && _addedRecipe != null)
            {
                // A tracked recipe with null resources counts as having zero.
                int existingCount = _addedRecipe.m_resources?.Length ?? 0;
                // Rebuilt only when strictly more ingredients are available now; equal counts keep
                // the existing recipe.
                if (reqs.Count <= existingCount)
                    return; // recipe is already complete
                // Remove inferior recipe and re-add with more resources
                objectDB.m_recipes.Remove(_addedRecipe);
                _addedRecipe = null;
                _recipeAdded = false;
                Plugin.Log.LogInfo($"BlueprintHammer: removing old incomplete recipe ({existingCount} resources) — re-adding with {reqs.Count}.");
            }
            else
            {
                // Check if a recipe with at least as many resources already exists
                foreach (var r in objectDB.m_recipes)
                {
                    if (r == null) continue;
                    // A recipe belongs to the hammer if it points at this ItemDrop or at any item
                    // whose GameObject is named "BlueprintHammer".
                    if (r.m_item != hammerComp && !(r.m_item?.gameObject?.name == PrefabName)) continue;
                    int existingCount = r.m_resources?.Length ?? 0;
                    if (reqs.Count <= existingCount)
                    {
                        // Adopts an equal or richer existing recipe instead of adding another; it
                        // is final only if it has three or more ingredients.
                        _addedRecipe = r;
                        _recipeAdded = existingCount >= RequiredResourceCount;
                        return;
                    }
                    // Inferior recipe — remove it so our manual one can take over
                    objectDB.m_recipes.Remove(r);
                    // The loop ends at the first hammer recipe found, so only that one is adopted
                    // or removed.
                    Plugin.Log.LogInfo($"BlueprintHammer: removing existing inferior recipe ({existingCount} resources) — re-adding with {reqs.Count}.");
                    break;
                }
            }

            // Reached with zero ingredients only when no hammer recipe exists, since any existing
            // one would have been kept by the checks above.
            if (reqs.Count == 0)
            {
                Plugin.Log.LogWarning("BlueprintHammer: no recipe resources resolved — recipe skipped (will retry).");
                return;
            }

            // ── Forge station ──
            CraftingStation forgeStation = null;
            // The forge is looked up in ObjectDB first, then among ZNetScene prefabs.
            GameObject forgePrefab = objectDB.GetItemPrefab("forge") ??
                                     ZNetScene.instance?.GetPrefab("forge");
            if (forgePrefab != null)
                forgeStation = forgePrefab.GetComponent<CraftingStation>();

            // Returns before creating a recipe; _recipeAdded stays false, so the retry routine
            // calls again.
            if (forgeStation == null)
            {
                Plugin.Log.LogWarning("BlueprintHammer: Forge station not found — recipe will retry later.");
                return;
            }

            // ── Create + inject recipe ──
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_BlueprintHammer";
            recipe.m_item = hammerComp;
            recipe.m_craftingStation = forgeStation;
            // Requires a level 2 Forge, i.e. the forge with at least one extension counted.
            recipe.m_minStationLevel = 2;
            recipe.m_amount = 1;
            recipe.m_resources = reqs.ToArray();
            recipe.m_enabled = true;

            objectDB.m_recipes.Add(recipe);
            _addedRecipe = recipe;
            // A partial recipe is usable now but leaves _recipeAdded false, so later calls may
            // replace it with a fuller one.
            _recipeAdded = reqs.Count >= RequiredResourceCount;

            try
            {
                // Calls ObjectDB.UpdateItemHashes through reflection when it exists; any failure
                // is ignored and the recipe stays added.
                MethodInfo ui = typeof(ObjectDB).GetMethod("UpdateItemHashes",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                ui?.Invoke(objectDB, null);
            }
            catch { }

            string status = _recipeAdded ? "FINAL" : "PARTIAL — will retry for missing ingredients";
            Plugin.Log.LogInfo($"BlueprintHammer: recipe added ({reqs.Count}/{RequiredResourceCount} resources) at Forge level 2 [{status}].");
        }

        /// <summary>
        /// Keeps retrying recipe injection until all ingredients appear,
        /// or 2 minutes pass.
        /// </summary>
        public static System.Collections.IEnumerator RecipeRetryRoutine()
        {
            // ~24 attempts over 120s (5s interval).
            for (int attempt = 0; attempt < 24; attempt++)
            {
                // Waits before each attempt, so the first retry comes 5 seconds after start and
                // the last about 120 seconds after.
                yield return new WaitForSeconds(5.0f);
                // Stops as soon as another caller has completed the recipe.
                if (_recipeAdded)
                {
                    // Recipe already final — stop retrying
                    yield break;
                }
                // An attempt without ObjectDB is spent without calling AddRecipe.
                if (ObjectDB.instance == null) continue;
                AddRecipe(ObjectDB.instance);
                if (_recipeAdded)
                {
                    Plugin.Log.LogInfo("BlueprintHammer: recipe finalized after retry.");
                    yield break;
                }
            }
        }

        private static Piece.Requirement MakeReq(GameObject prefab, int amount)
        {
            // The requirement references the ingredient's ItemDrop component, with no extra amount
            // per quality level.
            ItemDrop comp = prefab.GetComponent<ItemDrop>();
            return new Piece.Requirement
            {
                m_resItem = comp,
                m_amount = amount,
                m_amountPerLevel = 0,
                m_recover = true
            };
        }

        // =================================================================
        // LOCALIZATION
        // =================================================================

        /// <summary>
        /// Register English translation via reflection on Localization.
        /// Without this, the hammer shows as raw key text like "$item_blueprint_hammer".
        /// </summary>
        public static void RegisterLocalization()
        {
            Localization loc = Localization.instance;
            // Without a Localization instance no strings are added; the hammer keeps showing its
            // raw tokens until a later call.
            if (loc == null) return;

            BindingFlags bf = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;

            Dictionary<string, string> map = null;
            // Reads the first candidate field holding a Dictionary<string, string>; if none
            // matches, the method returns without adding text.
            foreach (string n in new[] { "m_translations", "m_words", "m_strings" })
            {
                FieldInfo fi = typeof(Localization).GetField(n, bf);
                if (fi == null) continue;
                object v = fi.GetValue(loc);
                if (v is Dictionary<string, string> d) { map = d; break; }
            }
            if (map == null) return;

            // Keys without $ prefix
            map["item_blueprint_hammer"] = "Blueprint Hammer";
            // Keys are stored without the "$" because the token's leading "$" is not part of the
            // lookup key.
            map["item_blueprint_hammer_desc"] = "A gold-plated builder's hammer. Repairs pieces " +
                                                "without a crafting station, and recovers blueprints from " +
                                                "blueprinted builds instead of destroying them.";
        }
    }
}
