/*
 * Turns a list of offered trophies into a staged creature fight at the altar position. Summon
 * rolls a conversion chance per trophy, maps each survivor to a creature prefab through the
 * override table or by stripping the Trophy prefix, and sorts it into a regular or a boss list; if
 * nothing survives, it broadcasts a punishment instead. Otherwise AltarWaveRunner spawns the
 * regulars 2.5 s apart, waits until all are dead, then raises bosses one at a time through
 * SpawnOne, which tags each creature's ZDO with EventKey. The drop patch reads that tag through
 * IsEvent to remove trophies, triple the other loot and add Favor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AuroraSacrificialAltar;

namespace RenriVan.Episode3.Altar
{
    /// <summary>Sacrificial altar event: offered trophies become a regular-creature wave, then a boss wave;
    /// the slain drop triple loot + a bonus Favor stack.</summary>
    public static class AltarEvent
    {
        /// <summary>
        /// ZDO key whose value "1" marks an altar-spawned creature; SpawnOne writes it and IsEvent
        /// reads it, so both must use this same key.
        /// </summary>
        internal const string EventKey = "aurora_altar_event";

        // offered trophy -> the actual spawnable creature prefab name.
        private static string CreatureFor(string trophy)
        {
            if (string.IsNullOrEmpty(trophy)) return null;
            // Override entries win over the prefix rule, e.g. TrophyFrostTroll maps to Troll
            // rather than FrostTroll.
            if (Override.TryGetValue(trophy, out var name)) return name;
            // Otherwise the six-letter prefix is stripped, so TrophyBoar becomes Boar; a name
            // without the prefix yields null and the trophy is skipped.
            return trophy.StartsWith("Trophy") ? trophy.Substring("Trophy".Length) : null;
        }

        /// <summary>Rolls each offered trophy into a creature (or loses it) and starts the wave run, or announces the punishment.</summary>
        public static void Summon(Vector3 center, List<string> trophies)
        {
            var zns = ZNetScene.instance;
            // Without a scene or with an empty offering nothing happens at all, not even the
            // lightning.
            if (zns == null || trophies == null || trophies.Count == 0) return;
            int nOffered = trophies.Count;
            // The chance grows with offering size and is clamped to [0, max]; with the fallback
            // values, 5 trophies give 0.15 + 0.03 × 4 = 0.27, while 25 would give 0.87, capped at
            // 0.85.
            float chance = Mathf.Clamp((RenriVan.Episode3.Episode3Config.AltarConvertBaseChance?.Value ?? 0.15f)
                                       + (RenriVan.Episode3.Episode3Config.AltarConvertPerTrophy?.Value ?? 0.03f) * (nOffered - 1),
                                       0f, RenriVan.Episode3.Episode3Config.AltarConvertMaxChance?.Value ?? 0.85f);
            var regulars = new List<string>();
            var bosses = new List<string>();
            foreach (var t in trophies)
            {
                // Random.value lies in [0, 1], so each trophy converts independently with
                // probability about chance and a failed roll raises nothing for it.
                if (UnityEngine.Random.value > chance) continue;   // the gods took this one
                var creature = CreatureFor(t);
                // Names unknown to the scene, and on the next line prefabs without a Character,
                // are dropped silently; duplicates are kept, so two identical trophies can raise
                // two creatures.
                if (string.IsNullOrEmpty(creature) || zns.GetPrefab(creature) == null) continue;
                if (zns.GetPrefab(creature).GetComponent<Character>() == null) continue;
                (BossCreatures.Contains(creature) ? bosses : regulars).Add(creature);
            }

            // The strike plays whether or not anything converted, so a fully rejected offering
            // still shows it.
            Lightning(zns, center);
            if (regulars.Count == 0 && bosses.Count == 0)
            {
                // The punishment goes to every peer, naming the local player, or a generic viking
                // when there is none.
                string who = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "A viking";
                BroadcastGlobal($"<color=#FF6666>{who} was punished by the gods.</color>");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "<color=#FF6666>The gods reject your offering — nothing rises.</color>");
                return;
            }

            // Begin only queues the names; spawning happens over later frames, so Summon returns
            // before any creature exists.
            AltarWaveRunner.Begin(center, regulars, bosses);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                $"<color=#FFC04D>The altar stirs!</color> {regulars.Count} beast(s)"
                + (bosses.Count > 0 ? $" then {bosses.Count} boss(es)" : "")
                + " will rise one by one — slay them for Favor & triple loot.");
        }

        internal static void BroadcastGlobal(string msg)
        {
            // Sends msg to every peer over the routed RPC; it does nothing if the RPC system isn't
            // up yet.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Aurora_Delve_Info", new object[] { msg });
        }

        internal static Character SpawnOne(Vector3 center, string creatureName, bool boss)
        {
            var zns = ZNetScene.instance;
            var prefab = zns != null ? zns.GetPrefab(creatureName) : null;
            // An unknown prefab returns null; the runner skips it for regulars and treats it as a
            // dead boss.
            if (prefab == null) return null!;
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            // A random angle places the creature on a circle of radius 6 for bosses and 4 for
            // regulars; angle 0 puts a boss 6 units along +x from the centre.
            Vector3 pos = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (boss ? 6f : 4f);
            pos.y = center.y;   // spawn on the altar's level, not above/below it
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            var ch = go.GetComponent<Character>();
            // Bosses always spawn at level 1; regulars get 1 to 4 because integer Random.Range
            // excludes its upper bound.
            ch?.SetLevel(boss ? 1 : UnityEngine.Random.Range(1, 5));
            var nv = go.GetComponent<ZNetView>();
            // This tag is what lets the drop patch recognise the creature; without a ZNetView or
            // ZDO it spawns untagged and drops normal loot.
            nv?.GetZDO()?.Set(EventKey, "1");
            return ch!;
        }

        private static void Lightning(ZNetScene zns, Vector3 pos)
        {
            // vanilla lightning effect — the first of these prefabs that exists.
            foreach (var n in new[] { "fx_lightningAOE", "lightningAOE", "fx_Eikthyr_charge_aoe", "vfx_lightning" })
            {
                // Names are tried in order and only the first one found is spawned, 1.5 units
                // above the altar; if none exist, no effect appears.
                var pref = zns.GetPrefab(n);
                if (pref != null)
                {
                    UnityEngine.Object.Instantiate(pref, pos + Vector3.up * 1.5f, Quaternion.identity);
                    break;
                }
            }
        }

        /// <summary>True for a character spawned by the altar event.</summary>
        internal static bool IsEvent(Character? c)
        {
            // A null character, or one without a ZNetView or ZDO, is not an event creature; the
            // empty default makes untagged ZDOs return false.
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            var zdo = nv?.GetZDO();
            return zdo != null && zdo.GetString(EventKey, "") == "1";
        }

        // trophy name -> creature prefab where the strip rule does not hold.
        private static readonly Dictionary<string, string> Override = new Dictionary<string, string>
        {
            { "TrophyTheElder", "gd_king" }, { "TrophyEikthyr", "Eikthyr" }, { "TrophyBonemass", "Bonemass" },
            { "TrophyDragonQueen", "Dragon" }, { "TrophyYagluth", "GoblinKing" }, { "TrophySeekerQueen", "SeekerQueen" },
            { "TrophyDraugrElite", "Draugr_Elite" }, { "TrophyGoblinBrute", "GoblinBrute" }, { "TrophyGoblinShaman", "GoblinShaman" },
            { "TrophyGreydwarfBrute", "Greydwarf_Elite" }, { "TrophyGreydwarfShaman", "Greydwarf_Shaman" },
            { "TrophySkeletonPoison", "Skeleton_Poison" }, { "TrophyHatchling", "Hatchling" }, { "TrophySeekerBrute", "SeekerBrute" },
            { "TrophyFrostTroll", "Troll" }, { "TrophyGrowth", "BlobElite" }, { "TrophySGolem", "StoneGolem" },
            { "TrophyAbomination", "Abomination" }, { "TrophyFenring", "Fenring" }, { "TrophyCharredMelee", "Charred_Melee" },
            { "TrophyMorgen", "Morgen" },
        };

        /// <summary>
        /// Creature names routed to the boss queue; any converted creature not listed here fights
        /// in the regular wave instead.
        /// </summary>
        private static readonly HashSet<string> BossCreatures = new HashSet<string>
        {
            "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen",
            "Fader", "BossAsmodeus_TW", "BossSvalt_TW", "BossVrykolathas_TW",
        };
    }

    /// <summary>Spawns the event's regular wave first; when all are dead, the bosses one by one.</summary>
    internal class AltarWaveRunner : MonoBehaviour
    {
        private Vector3 _center;
        private Queue<string> _regulars;
        private Queue<string> _bosses;
        /// <summary>
        /// Only one boss is tracked at a time; the next one spawns once this one is dead or gone.
        /// </summary>
        private Character _currentBoss;
        /// <summary>
        /// Update does nothing before this Time.time; each step pushes it forward to pace spawns
        /// and checks.
        /// </summary>
        private float _nextAction;
        private int _phase;                  // 0 spawning regulars, 1 waiting for regulars to die, 2 bosses, 3 done
        /// <summary>
        /// Regulars that actually spawned; phase 1 prunes destroyed and dead ones until the list is
        /// empty.
        /// </summary>
        private readonly List<Character> _aliveRegulars = new List<Character>();
        private const float RegularSpawnInterval = 2.5f, CheckInterval = 1.5f;

        public static void Begin(Vector3 center, List<string> regulars, List<string> bosses)
        {
            // Each call makes its own runner object, so separate offerings run independent waves;
            // with _nextAction at 0, the first regular spawns on the first Update.
            var go = new GameObject("AuroraAltarWave");
            var run = go.AddComponent<AltarWaveRunner>();
            run._center = center;
            // The queues copy the lists, so later changes to the caller's lists don't affect the
            // run.
            run._regulars = new Queue<string>(regulars);
            run._bosses = new Queue<string>(bosses);
        }

        private void Update()
        {
            // The state machine pauses without a scene, since SpawnOne needs ZNetScene.
            if (ZNetScene.instance == null) return;
            if (Time.time < _nextAction) return;
            switch (_phase)
            {
                // One regular spawns per 2.5 s; three regulars appear at about 0, 2.5 and 5 s,
                // then the next due step switches to phase 1.
                case 0:
                    if (_regulars.Count > 0)
                    {
                        var c = AltarEvent.SpawnOne(_center, _regulars.Dequeue(), false);
                        if (c != null) _aliveRegulars.Add(c);
                        _nextAction = Time.time + RegularSpawnInterval;
                    }
                    else _phase = 1;
                    break;
                case 1: // wait for the regulars to be cleared
                    // Unity's overloaded null check also catches destroyed characters, so
                    // despawned regulars don't block the boss phase.
                    _aliveRegulars.RemoveAll(c => c == null || c.IsDead());
                    if (_aliveRegulars.Count == 0)
                    {
                        // With no bosses the run goes straight to phase 3, and the next due step
                        // destroys the runner.
                        _phase = _bosses.Count > 0 ? 2 : 3;
                        if (_phase == 2) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            "<color=#FF4D4D>The ground shakes — a boss rises!</color>");
                    }
                    _nextAction = Time.time + CheckInterval;
                    break;
                case 2: // spawn / track the boss
                    // While the current boss lives, it is only re-checked every 1.5 s.
                    if (_currentBoss != null && !_currentBoss.IsDead())
                    {
                        _nextAction = Time.time + CheckInterval;
                    }
                    else
                    {
                        // A boss that fails to spawn leaves _currentBoss null, so the next check
                        // moves on to the following boss.
                        if (_bosses.Count > 0) _currentBoss = AltarEvent.SpawnOne(_center, _bosses.Dequeue(), true);
                        else _phase = 3;
                        _nextAction = Time.time + CheckInterval;
                    }
                    break;
                default:
                    // Phase 3 ends the run by destroying the runner's own GameObject.
                    Destroy(gameObject);
                    break;
            }
        }
    }

    /// <summary>The altar event's slain creatures drop triple loot + Favor tokens, without trophies.</summary>
    [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    public static class AltarEvent_DropPatch
    {
        /// <summary>
        /// Runs after GenerateDropList and edits the returned list in place; creatures without the
        /// event tag keep their normal drops.
        /// </summary>
        private static void Postfix(CharacterDrop __instance, ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<UnityEngine.GameObject, int>> __result)
        {
            if (__result == null || __instance == null) return;
            if (!AltarEvent.IsEvent(__instance.GetComponent<Character>())) return;
            // strip trophies, triple everything else, then add a bonus stack of Favor.
            __result.RemoveAll(kv => kv.Key != null && AuroraSacrificialAltar.TrophyData.IsTrophy(kv.Key.name));
            // Trophies are already removed, so only the remaining stacks are tripled, e.g. 2
            // leather becomes 6.
            for (int i = 0; i < __result.Count; i++)
                __result[i] = new System.Collections.Generic.KeyValuePair<UnityEngine.GameObject, int>(__result[i].Key, __result[i].Value * 3);
            // Favor is added after tripling, so its stack of 2 to 5 (integer range excludes 6)
            // isn't multiplied; if the item isn't registered, nothing is added.
            var favor = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(FavorItem.PrefabName) : null;
            if (favor != null) __result.Add(new System.Collections.Generic.KeyValuePair<UnityEngine.GameObject, int>(favor, UnityEngine.Random.Range(2, 6)));
        }
    }
}
