using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.Market
{
    /// <summary>
    /// THE MARKET — a Norse trading post you build with the Hammer, and walk up to in
    /// the world to trade at live Dratania Index prices. Registered as a Hammer build
    /// piece, cloned from a vanilla wood chest: the cloned Container comes out, our
    /// Piece/WearNTear go in, the cloned ZNetView is detached from the scene, and the
    /// prefab is registered by stable name hash so PlacePiece can instantiate it.
    /// </summary>
    [HarmonyPatch]
    public static class MarketPiece
    {
        public const string PrefabName = "piece_aurora_market";

        private static GameObject _prefab;
        private static bool _registered;
        // Cached stable hash of our prefab name.
        private static readonly int _hash = StringExtensionMethods.GetStableHashCode(PrefabName);

        // Resolve OUR piece the moment the game asks for it by hash, creating the
        // prefab on demand, so the placement ghost and PlacePiece never get null.
        [HarmonyPatch(typeof(ZNetScene), "GetPrefab", new Type[] { typeof(int) })]
        [HarmonyPostfix]
        public static void ZNetScene_GetPrefab(int hash, ref GameObject __result, ZNetScene __instance)
        {
            // Not ours, or already resolved.
            if (hash != _hash || __result != null) return;
            try
            {
                if (_prefab == null) CreatePrefab(__instance);
                if (_prefab != null) __result = _prefab;
            }
            catch { }
        }

        /// <summary>
        /// Best-effort safety net: make sure OUR prefab is present in the Hammer's
        /// build-piece table whenever both exist. Cheap when already registered.
        /// Never throws; no-ops before anything is ready.
        /// </summary>
        public static void EnsureRegistered()
        {
            if (ObjectDB.instance == null) return;
            if (_prefab == null)
            {
                try { if (ZNetScene.instance != null) CreatePrefab(ZNetScene.instance); } catch { }
            }
            if (_prefab == null) return;
            foreach (GameObject it in ObjectDB.instance.m_items)
            {
                if (it == null || it.name != "Hammer") continue;
                PieceTable table = it.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                var pieces = table?.m_pieces;
                // Contains compares object references, so the same prefab is never added twice.
                if (pieces != null && !pieces.Contains(_prefab))
                {
                    pieces.Add(_prefab);
                    if (!_registered) Episode3Core.Log?.LogInfo("[Market] piece present in Hammer table.");
                    _registered = true;
                }
                // Only the first item named Hammer is examined.
                break;
            }
        }

        /// <summary>Diagnostic: force prefab creation + Hammer-table registration from
        /// an in-world trigger (hotkey/command), reporting the actual state. Game thread.</summary>
        public static string ForceRegister(ZNetScene zns)
        {
            try
            {
                if (_prefab == null) CreatePrefab(zns);
                // Cleared so the report reflects a fresh check of the Hammer table rather than an
                // earlier result.
                _registered = false;
                if (_prefab != null) RegisterInPieceTable();
                return _prefab != null
                    ? $"OK: prefab '{_prefab.name}' present; registered={_registered}"
                    : "FAIL: prefab was not created (see LogOutput.log)";
            }
            catch (Exception e)
            {
                Episode3Core.Log?.LogError($"[Market] ForceRegister threw: {e}");
                return "FAIL: " + e.GetType().Name + ": " + e.Message;
            }
        }

        // When the item database is copied: register our localization strings and,
        // if the prefab exists but is not yet in the Hammer table, register it.
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        public static void ObjectDB_CopyOtherDB(ObjectDB __instance)
        {
            RegisterLocalization();
            if (_prefab != null && !_registered) RegisterInPieceTable();
        }
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        public static void Player_OnSpawned()
        {
            // The Hammer table may have been rebuilt since the last registration,
            // so re-register on every spawn.
            try
            {
                if (_prefab == null && ZNetScene.instance != null) CreatePrefab(ZNetScene.instance);
                // Clearing the flag makes RegisterInPieceTable check the Hammer table again
                // instead of trusting an earlier registration.
                _registered = false; // force re-resolve if the table was rebuilt
                if (_prefab != null) RegisterInPieceTable();
            }
            catch (Exception e) { Episode3Core.Log?.LogError($"[Market] Player.OnSpawned hook failed: {e}"); }
        }

        // Building the market is what lets this player open it with /market (PlayerRecord.MarketBuilt).
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        public static void Player_PlacePiece(Player __instance, Piece piece, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || piece == null || Utils.GetPrefabName(piece.gameObject) != PrefabName) return;
            var rec = Episode3Manager.Instance?.GetOrCreateRecord(__instance.GetPlayerName());
            if (rec == null || rec.MarketBuilt) return;
            rec.MarketBuilt = true;
            Episode3Manager.Instance.MarkDirty();
        }

        // Build the prefab once the scene's prefab registry exists, then register it.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void ZNetScene_Awake(ZNetScene __instance)
        {
            // Once registered, later scene loads keep the DontDestroyOnLoad prefab and need no new
            // clone.
            if (_registered) return;
            try { CreatePrefab(__instance); }
            catch (Exception e) { Episode3Core.Log?.LogError($"[Market] CreatePrefab threw: {e}"); return; }
            if (_prefab != null) RegisterInPieceTable();
        }

        private static void CreatePrefab(ZNetScene zns)
        {
            // The prefab is built at most once per session; every later trigger reuses it.
            if (_prefab != null) { Episode3Core.Log?.LogInfo("[Market] prefab already created — skipping"); return; }
            GameObject template = zns.GetPrefab("piece_chest_wood")
                               ?? zns.GetPrefab("piece_workbench");
            if (template == null) { Episode3Core.Log?.LogError("[Market] no base prefab found"); return; }
            Episode3Core.Log?.LogInfo($"[Market] cloning from template '{template.name}'");

            bool wasActive = template.activeSelf;
            // Deactivating the template before Instantiate makes the clone start inactive, so none
            // of its Awake methods run while it is still a chest; the template's own state is put
            // back right after.
            template.SetActive(false);
            _prefab = UnityEngine.Object.Instantiate(template);
            _prefab.name = PrefabName;
            UnityEngine.Object.DontDestroyOnLoad(_prefab);
            _prefab.hideFlags = HideFlags.HideAndDontSave;
            template.SetActive(wasActive);

            // The chest's Container is stripped. Piece/WearNTear are the real
            // placeables: PlacePiece instantiates the prefab.
            var cont = _prefab.GetComponent<Container>();
            if (cont != null) UnityEngine.Object.DestroyImmediate(cont);
            var piece = _prefab.GetComponent<Piece>() ?? _prefab.AddComponent<Piece>();
            var wnt = _prefab.GetComponent<WearNTear>();
            if (wnt == null)
            {
                wnt = _prefab.AddComponent<WearNTear>();
                // Only a newly added WearNTear gets these values; an inherited one keeps the
                // template's health and wear settings.
                wnt.m_health = 2000f; wnt.m_noRoofWear = true; wnt.m_noSupportWear = true; // sturdy, no roof or support wear
            }

            // Build the piece from read, documented fields.
            piece.m_name = "$piece_aurora_market";
            piece.m_description = "$piece_aurora_market_desc";
            piece.m_category = Piece.PieceCategory.Crafting;
            piece.m_canBeRemoved = true;
            piece.m_enabled = true;

            // Borrow an icon from the coins item (or an Elder trophy as fallback).
            if (piece.m_icon == null)
            {
                // If neither item is in the database yet, the piece keeps whatever icon the
                // template had, possibly none.
                ItemDrop coins = ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()
                              ?? ObjectDB.instance?.GetItemPrefab("TrophyTheElder")?.GetComponent<ItemDrop>();
                var ic = coins?.m_itemData?.m_shared?.m_icons;
                if (ic != null && ic.Length > 0) piece.m_icon = ic[0];
            }

            var reqs = new List<Piece.Requirement>();
            AddReq(reqs, "Wood", 50);
            // When Wood cannot be resolved, the template's own cost stays in place instead of
            // leaving the piece free.
            if (reqs.Count > 0) piece.m_resources = reqs.ToArray();
            // No crafting station needed, so the post can be built anywhere.
            piece.m_craftingStation = null;

            // The post is 1.7 times the template size; the merchant figure undoes this for itself.
            _prefab.transform.localScale = Vector3.one * 1.7f;
            _prefab.AddComponent<MarketInteract>();
            _prefab.AddComponent<MarketVfx>();
            _prefab.AddComponent<MarketNpc>();
            _prefab.SetActive(true);

            // Runs after SetActive(true): activation may register the cloned view with the scene,
            // and this removes that entry again.
            DetachClonedZNetView();
            RegisterPrefabHash();
            Episode3Core.Log?.LogInfo("[Market] Aurora Market prefab created (chest-based)");
        }

        private static void AddReq(List<Piece.Requirement> reqs, string item, int amount)
        {
            ItemDrop id = ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            // m_recover returns the wood when the piece is removed.
            if (id != null) reqs.Add(new Piece.Requirement { m_resItem = id, m_amount = amount, m_recover = true });
        }

        /// <summary>
        /// Turns a cloned character into a static figure: removes every AI, taming,
        /// drop, trading and talking component (MonsterAI is a BaseAI, both are
        /// covered) and gives it a huge health pool.
        /// </summary>
        internal static void StripCharacterAi(GameObject go)
        {
            DestroyAll<MonsterAI>(go);
            DestroyAll<BaseAI>(go);
            DestroyAll<Tameable>(go);
            DestroyAll<CharacterDrop>(go);
            DestroyAll<Trader>(go);
            DestroyAll<NpcTalk>(go);
            DestroyAll<Talker>(go);
            try
            {
                Character character = go.GetComponent<Character>();
                // A very large health pool so the figure is not killed in practice.
                if (character != null) character.m_health = 1e6f;
            }
            catch { }
        }

        private static void DestroyAll<T>(GameObject go) where T : Component
        {
            try
            {
                // Passing true also collects components on inactive children.
                foreach (T comp in go.GetComponentsInChildren<T>(true))
                    if (comp != null) UnityEngine.Object.DestroyImmediate(comp);
            }
            catch { }
        }

        // Remove the cloned ZNetView from the scene's live instance map so the
        // template's network object is not tracked under our prefab.
        private static void DetachClonedZNetView()
        {
            ZNetView view = _prefab.GetComponent<ZNetView>();
            if (view == null || ZNetScene.instance == null) return;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = typeof(ZNetScene).GetField("m_instances", flags);
            var instances = field?.GetValue(ZNetScene.instance) as Dictionary<ZDO, ZNetView>;
            if (instances == null) return;
            ZDO owner = null;
            foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
            {
                if (kv.Value == view)
                {
                    owner = kv.Key;
                    break;
                }
            }
            if (owner != null) instances.Remove(owner);
        }

        // Add our prefab to the scene's hash -> prefab lookup.
        private static void RegisterPrefabHash()
        {
            int hash = StringExtensionMethods.GetStableHashCode(PrefabName);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // The lookup field is tried under two names; only the first one found is written, and
            // if neither exists, lookups by hash rely on the GetPrefab postfix instead.
            foreach (string name in new[] { "m_namedPrefabs", "m_prefabsByHash" })
            {
                FieldInfo field = typeof(ZNetScene).GetField(name, flags);
                var map = field?.GetValue(ZNetScene.instance) as Dictionary<int, GameObject>;
                if (map != null)
                {
                    map[hash] = _prefab;
                    break;
                }
            }
        }

        private static void RegisterInPieceTable()
        {
            // The flag only means the prefab was in the table when last checked; callers clear it
            // to force another look.
            if (_registered || _prefab == null) return;
            if (ObjectDB.instance == null)
            {
                Episode3Core.Log?.LogWarning("[Market] ObjectDB null at register");
                return;
            }
            bool hammerFound = false;
            foreach (GameObject it in ObjectDB.instance.m_items)
            {
                if (it == null || it.name != "Hammer") continue;
                hammerFound = true;
                PieceTable table = it.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table == null)
                {
                    Episode3Core.Log?.LogWarning("[Market] Hammer has no build piece table");
                    break;
                }
                if (!table.m_pieces.Contains(_prefab))
                {
                    table.m_pieces.Add(_prefab);
                    _registered = true;
                    Episode3Core.Log?.LogInfo($"[Market] registered '{_prefab.name}' in Hammer piece table (pieces={table.m_pieces.Count})");
                }
                else
                {
                    _registered = true;
                    Episode3Core.Log?.LogInfo("[Market] already present in Hammer piece table");
                }
                break;
            }
            if (!hammerFound) Episode3Core.Log?.LogWarning("[Market] Hammer not found in ObjectDB.m_items");
        }

        private static void RegisterLocalization()
        {
            Localization loc = Localization.instance;
            if (loc == null) return;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Dictionary<string, string> words = null;
            // Same two-name lookup for the translation table; if neither is found, the piece shows
            // its raw $ keys.
            foreach (string name in new[] { "m_translations", "m_words" })
            {
                FieldInfo field = typeof(Localization).GetField(name, flags);
                words = field?.GetValue(loc) as Dictionary<string, string>;
                if (words != null) break;
            }
            if (words == null) return;
            // The key is stored without the leading $ that m_name uses, matching the
            // $piece_aurora_market token.
            words[PrefabName] = "Aurora Market";
            words["piece_aurora_market_desc"] = "A trading post wired to the Dratania Index. Interact to buy and sell at live, supply-driven prices.";
        }
    }

    public class MarketInteract : MonoBehaviour, Interactable, Hoverable
    {
        public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Open the Market");
        public string GetHoverName() => "Aurora Market";
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and any user other than the local player are ignored, so the screen
            // opens only on the local player's own use.
            if (hold || user != Player.m_localPlayer) return false;
            MarketUI.Instance?.Open();
            return true;
        }
        /// <summary>
        /// Using an item on the post does nothing and is never consumed.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>
    /// Spawns the actual Haldor VISUAL only — no ZNetView/AI/Trader/Talk/Physics —
    /// as a static child of the Market, so the merchant is physically present.
    /// </summary>
    public class MarketNpc : MonoBehaviour
    {
        private bool _done;
        private float _retry;

        void Start() => TrySpawn();

        void Update()
        {
            if (_done) { enabled = false; return; }
            _retry += Time.deltaTime;
            if (_retry > 0.5f) { _retry = 0f; TrySpawn(); }
        }

        private void TrySpawn()
        {
            if (_done) return;
            if (Player.m_localPlayer == null || ZNetScene.instance == null) return;
            ZNetView myView = GetComponent<ZNetView>();
            // Waits until the placed instance has a valid network view; the prefab copy held by
            // MarketPiece is not a live instance, so no figure is spawned for it.
            if (myView == null || !myView.IsValid()) return;
            ZNetScene zns = ZNetScene.instance;
            GameObject haldorTemplate = zns != null ? zns.GetPrefab("Haldor") : null;
            if (haldorTemplate == null) { _done = true; return; }

            // Set before the attempt so that a spawn which throws is never retried every half
            // second; a missing Haldor prefab also ends retries for good.
            _done = true;
            try
            {
                bool wasActive = haldorTemplate.activeSelf;
                haldorTemplate.SetActive(false);
                GameObject go = Instantiate(haldorTemplate);
                haldorTemplate.SetActive(wasActive);

                // Keep NO ZNetView on the local copy: it is a purely visual figure.
                ZNetView cloneView = go.GetComponent<ZNetView>();
                if (cloneView != null) UnityEngine.Object.DestroyImmediate(cloneView);

                // Remove the character behaviour and disable every remaining script,
                // collider and physics body — we keep only the visible figure.
                MarketPiece.StripCharacterAi(go);

                // Disables whatever scripts survived the strip, so nothing on the figure keeps
                // running.
                foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    try { mb.enabled = false; } catch { }
                }
                foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                    if (col != null) col.enabled = false;
                foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
                    if (rb != null) rb.isKinematic = true;

                // Standing facing OUT toward the player (chest front, +Z).
                go.transform.SetParent(transform, false);
                // Dividing by the parent's 1.7 scale cancels it, so the merchant figure keeps its
                // normal size under the enlarged post.
                go.transform.localScale = Vector3.one / 1.7f;
                go.transform.localPosition = new Vector3(0f, 0.55f, 0f);
                // A 180 degree turn makes the figure face out of the front, not into it.
                go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                go.SetActive(true);
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[Market] vendor figure spawn failed: " + e.Message); }
        }
    }

    public class MarketVfx : MonoBehaviour
    {
        /// <summary>
        /// A random start in 0 to 10 seconds spreads the first effect across posts, so posts loaded
        /// together do not fire in step; each then fires every 10 seconds.
        /// </summary>
        private float _t = UnityEngine.Random.Range(0f, 10f);
        // Effect prefab name, resolved from the live ZNetScene at the first tick;
        // "" means none was found on this install.
        private static string _fxName;

        void Update()
        {
            _t += Time.deltaTime;
            if (_t < 10f) return;
            _t = 0f;
            ZNetScene zns = ZNetScene.instance;
            if (zns == null) return;
            if (_fxName == null)
            {
                // Resolve once at the first tick: pick the first vanilla effect that exists.
                foreach (string p in new[] { "vfx_Potion_health_medium", "fx_GP_Player", "vfx_blob_death", "vfx_coins" })
                    if (zns.GetPrefab(p) != null) { _fxName = p; break; }
                // The empty string marks "searched, nothing found", so the lookup runs once per
                // session for all posts rather than every ten seconds.
                if (_fxName == null) _fxName = ""; // suppress retries on this install
            }
            // No effect was found on this install.
            if (_fxName.Length == 0) return;
            GameObject go = zns.GetPrefab(_fxName);
            if (go != null)
            {
                // The effect spawns 1.4 units above the post's origin.
                var fx = UnityEngine.Object.Instantiate(go, transform.position + Vector3.up * 1.4f, Quaternion.identity);
                // Each effect instance is destroyed after 5 seconds, so at most one per post is
                // alive at any time given the 10 second interval.
                if (fx != null) UnityEngine.Object.Destroy(fx, 5f);
            }
        }
    }
}
