/*
 * Reworks the main menu scene once the game's startup routine has run: a Harmony postfix on
 * FejdStartup.Start resets shared state, swaps in a logo image from the config folder and starts
 * two coroutines on the menu object. One coroutine waits fifteen frames, then runs a fixed list of
 * scene edits through RunStep, so a throwing edit is logged and the next one still runs. The first
 * edit fills _prefabs, which later edits read by name. Props are cloned through SafeSpawn, which
 * strips behaviours, colliders and physics before activation. The other coroutine plays an MP3 on
 * a persistent AudioSource and mutes vanilla music until StopCustomMusic restores it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace AuroraMainMenu
{
    /// <summary>
    /// With no target of its own, this attribute lets Harmony's attribute-based patching find the
    /// class. The patched method and its postfix role are declared on Start_Postfix.
    /// </summary>
    [HarmonyPatch]
    public static class MountainAtmospherePatches
    {
        /// <summary>
        /// Every Start_Postfix resets this to false, and the first ApplyMountainScene coroutine to
        /// get past its frame wait sets it. When two menu starts overlap within those frames, the
        /// scene edits therefore run once, not twice.
        /// </summary>
        private static bool _applied = false;
        /// <summary>
        /// Template objects keyed by exact, case-sensitive GameObject name. FindMountainPrefabs
        /// fills it, and each menu start clears it so objects found in an earlier scene are not
        /// reused. Every reader checks ContainsKey and skips or falls back when a name is absent.
        /// </summary>
        private static Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Created on the first successful load in LoadAndPlayCustomMusic and kept after that, on a
        /// host object that survives scene loads. It is null before then; the accessors below check
        /// for null before use, except GetCustomMusicSource, which hands it back as is.
        /// </summary>
        private static AudioSource _customMusicSource = null;

        // Accessors so other patches can check + control the music
        internal static bool IsCustomMusicPlaying()
        {
            // Unity's overloaded equality treats a destroyed component as null. This is therefore
            // false before the first load, after the host is destroyed, and while the source is
            // stopped or paused.
            return _customMusicSource != null && _customMusicSource.isPlaying;
        }

        /// <summary>
        /// Hands out the live source, which may be null. Volume or mute changes made through it are
        /// overwritten the next time ApplyMenuMusicVolume or LoadAndPlayCustomMusic writes those
        /// values.
        /// </summary>
        internal static AudioSource GetCustomMusicSource()
        {
            return _customMusicSource;
        }

        // Re-apply the configured music volume/mute settings to the current AudioSource,
        // so any change is heard on the spot without waiting for the coroutine.
        internal static void ApplyMenuMusicVolume()
        {
            // There is nothing to update until the music coroutine has created the source. Config
            // changes made before then still take effect, because that coroutine reads the same
            // entries when it creates the source.
            if (_customMusicSource == null) return;
            // Any exception from reading config or writing the source is swallowed, so a
            // settings-change caller is not interrupted by this method.
            try
            {
                // An unbound LoginVolume entry falls back to 0.5. The clamp two lines down keeps
                // the value in the 0 to 1 range: a configured 1.4 becomes 1.0, and -0.2 becomes 0.
                float vol = AuroraMenuPlugin.LoginVolume != null ? AuroraMenuPlugin.LoginVolume.Value : 0.5f;
                // A missing mute entry counts as not muted.
                bool mute = AuroraMenuPlugin.MuteLoginSoundtrack != null && AuroraMenuPlugin.MuteLoginSoundtrack.Value;
                _customMusicSource.volume = Mathf.Clamp01(vol);
                _customMusicSource.mute = mute;
            }
            catch {}
        }

        /// <summary>
        /// Stops the custom track but keeps the AudioSource and its clip, so a later
        /// LoadAndPlayCustomMusic takes its reuse path and replays without reloading the file. It
        /// then reverses MuteExistingMusic's muting; vanilla sources are unmuted but not restarted,
        /// since nothing here calls Play on them.
        /// </summary>
        internal static void StopCustomMusic()
        {
            if (_customMusicSource != null)
            {
                // Stop rather than Pause, so a later Play starts the clip from the beginning.
                _customMusicSource.Stop();
                UnityEngine.Debug.Log("[AuroraMenu] Custom music stopped.");
            }
            // Unmute + restore vanilla music sources
            try
            {
                // The singleton may not exist; the check skips the block instead of handing
                // Traverse a null target.
                if (MusicMan.instance != null)
                {
                    // Reads the private m_musicSource field by reflection. A lookup that yields
                    // nothing is skipped by the guard below, and one that throws is skipped by the
                    // surrounding catch.
                    var src = Traverse.Create(MusicMan.instance).Field("m_musicSource").GetValue<AudioSource>();
                    // Volume is set to a flat 1 rather than to an earlier value. MuteExistingMusic
                    // never changes volume, so no previous value is recorded to restore.
                    if (src != null) { src.mute = false; src.volume = 1f; }
                }
            }
            catch {}
            try
            {
                if (AudioMan.instance != null)
                {
                    // These are the same three field names as in MuteExistingMusic. Keep the two
                    // lists matching, or a source muted there stays muted after this call.
                    string[] names = new string[] { "m_musicSource", "m_oceanAmbientSource", "m_windLoopSource" };
                    foreach (string fld in names)
                    {
                        // A per-field try, so one failing lookup does not skip the remaining
                        // names.
                        try
                        {
                            var src = Traverse.Create(AudioMan.instance).Field(fld).GetValue<AudioSource>();
                            // Only unmuted. MuteExistingMusic also stopped these sources, and this
                            // call does not restart them.
                            if (src != null) { src.mute = false; }
                        }
                        catch {}
                    }
                }
            }
            catch {}
            // Logged whether or not any source was found, so this message alone does not show that
            // anything was restored.
            UnityEngine.Debug.Log("[AuroraMenu] Vanilla music system restored.");
        }

        /// <summary>
        /// Harmony runs this after the original FejdStartup.Start each time that method runs,
        /// passing in the menu component as __instance.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "Start")]
        [HarmonyPostfix]
        public static void Start_Postfix(FejdStartup __instance)
        {
            // Both resets happen before the coroutines start, so the scene coroutine and
            // FindMountainPrefabs begin with a clean guard and an empty cache.
            _applied = false;
            _prefabs.Clear();
            var plugin = AuroraMenuPlugin.Instance;
            // Clears the plugin's IsConnecting flag on each menu start; this is skipped when the
            // plugin instance is not yet set.
            if (plugin != null) plugin.IsConnecting = false;
            // Runs synchronously inside the postfix and catches its own errors, so a bad logo file
            // cannot stop the two coroutines below from starting.
            ApplyCustomLogo(__instance);
            // The menu component hosts both coroutines, so Unity stops them if that component's
            // object is destroyed or deactivated before they finish.
            __instance.StartCoroutine(ApplyMountainScene());
            // Runs alongside the scene coroutine and neither waits for the other. Depending on
            // file load time, music may start before or after the scene edits.
            __instance.StartCoroutine(LoadAndPlayCustomMusic());
        }

        /// <summary>
        /// Edits the loaded menu scene in place after a short delay. The steps run in the listed
        /// order within one frame, each through RunStep, so later steps see what earlier ones hid
        /// or spawned.
        /// </summary>
        private static IEnumerator ApplyMountainScene()
        {
            // Give the scene ~15 frames to finish loading everything.
            for (int i = 0; i < 15; i++) yield return null;
            // A coroutine that arrives after another has set the flag stops here without touching
            // the scene.
            if (_applied) yield break;
            // Set before any step runs, so a step that throws still counts as applied and is not
            // retried by an overlapping coroutine.
            _applied = true;

            // FindMountainPrefabs first (others depend on _prefabs).
            RunStep("FindMountainPrefabs",      FindMountainPrefabs);
            RunStep("DisableGlobalSnow",        DisableGlobalSnow);
            RunStep("HideGreenMeadowGrass",     HideGreenMeadowGrass);
            RunStep("HideMeadowRocks",          HideMeadowRocks);
            // Hides Backgroundscene's children but keeps those whose names contain Light. The
            // directional light that ApplyPlainsLighting retunes a few steps later therefore stays
            // shown.
            RunStep("HideBackgroundscene",      HideBackgroundscene);
            // HideClouds tests activeInHierarchy, so objects already hidden by the steps above are
            // neither touched nor counted again.
            RunStep("HideClouds",               HideClouds);
            // Recolours terrain materials before any props are spawned. Spawned clones sit at the
            // scene root, not under Static/Terrain, so they keep their own colours.
            RunStep("TintTerrainGolden",        TintTerrainGolden);
            RunStep("ReplacePinesWithBeech",    ReplacePinesWithBeech);
            RunStep("ApplyPlainsLighting",      ApplyPlainsLighting);
            RunStep("SpawnBloodMoon",           SpawnBloodMoon);
            // The figures spawned from here on have their colliders disabled by SafeSpawn, so they
            // do not intercept the ground raycasts that ScatterPlainsDecor makes afterwards.
            RunStep("PlaceHaldorNearFire",      PlaceHaldorNearFire);
            RunStep("PlaceBogWitchBehindLogo",  PlaceBogWitchBehindLogo);
            RunStep("PlaceHildirAndGolem",      PlaceHildirAndGolem);
            // Runs after all figures are placed; its raycasts only meet colliders that SafeSpawn
            // has not switched off.
            RunStep("ScatterPlainsDecor",       ScatterPlainsDecor);
            // Runs fifteen frames after Start rather than inside the postfix, so it searches the
            // GUI as it stands at that point.
            RunStep("HideMenuUIElements",       HideMenuUIElements);
            // The last step. It searches text components and attaches the hover watcher, and does
            // not depend on the scene edits above.
            RunStep("HookPlayAuroraHover",      HookPlayAuroraHover);
            // RunStep logs each failure on its own, so this message appears even when some steps
            // threw.
            UnityEngine.Debug.Log("[AuroraMenu] Plains scene applied (all steps attempted).");
        }

        /// <summary>
        /// Scans every loaded GameObject once and caches, for each wanted name, the first object
        /// that has a renderer somewhere beneath it. Later steps only spawn what ends up in
        /// _prefabs, so a name missing from this list or from the loaded assets drops that
        /// decoration, in some steps with a warning.
        /// </summary>
        private static void FindMountainPrefabs()
        {
            string[] names = new string[]
            {
                // Goblins + Haldor's cast
                "Goblin", "GoblinShaman", "GoblinBrute",
                "goblin_totempole",  // nice fel totem decoration
                "goblin_banner",     // banner for flair
                "goblin_stake",      // fuling stakes ring
                "goblin_stake_wood", // wood variant
                "goblin_fence",      // goblin fence pieces
                // Bone piles
                "bonepile", "bonepile_2pcs", "bonepile_3pcs", "BoneFragments",
                // Stone features: pillars on the horizon
                "stone_pile", "stonechest",
                "RockFinger", "RockFingerBroken",
                "Rock_3", "Rock_4", "rock_4", "rock4_forest",
                "StoneTowerRuins03", "StoneTowerRuins07",
                // Stone Golem by the fire, or its obsidian rock fallback
                "StoneGolem", "MineRock_Obsidian"
            };
            // The HashSet turns each name test into a constant-time lookup across what can be a
            // very large object list.
            var nameSet = new HashSet<string>(names);

            // Find ALL loaded copies, pick one with actual renderers
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Resources.FindObjectsOfTypeAll returns loaded assets as well as scene objects,
                // active or not. Templates are therefore found even when nothing in the menu uses
                // them.
                if (go == null) continue;
                // An exact, case-sensitive match, so "Rock_4" and "rock_4" are cached separately.
                // Once a name is cached, later copies with that name are ignored.
                if (nameSet.Contains(go.name) && !_prefabs.ContainsKey(go.name))
                {
                    // Includes inactive children. A match with no renderer at all is passed over,
                    // so a later copy that has one can still be taken.
                    var r = go.GetComponentInChildren<Renderer>(true);
                    if (r != null)
                    {
                        _prefabs[go.name] = go;
                        UnityEngine.Debug.Log("[AuroraMenu] Found prefab: " + go.name);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps the meadow rocks under Static/props_al/Rocks2 for random picks from cached rock
        /// templates. Each pick goes at an old rock's world position and rotation, inside a new
        /// MountainRocks container. The old group is hidden first and shown again when the pool is
        /// empty, so an empty pool leaves the original rocks visible.
        /// </summary>
        private static void ReplaceRocksWithMountainAssets()
        {
            // GameObject.Find matches active objects only, so an inactive Static root ends the
            // method here.
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj == null) return;
            Transform propsAl = staticObj.transform.Find("props_al");
            if (propsAl == null) return;
            Transform rocks2 = propsAl.Find("Rocks2");
            if (rocks2 == null) return;

            // Collect positions and scales
            List<Vector3> positions = new List<Vector3>();
            List<Vector3> scales = new List<Vector3>();
            List<Quaternion> rotations = new List<Quaternion>();
            // Enumerating a Transform yields only its direct children, so nested rocks are not
            // recorded separately.
            foreach (Transform rock in rocks2)
            {
                positions.Add(rock.position);
                scales.Add(rock.localScale);
                rotations.Add(rock.rotation);
            }
            // Hidden before the pool is built; the empty-pool branch below turns it back on.
            rocks2.gameObject.SetActive(false);

            // Mountain assets to scatter
            GameObject silverVein = _prefabs.ContainsKey("silvervein") ? _prefabs["silvervein"] : null;
            GameObject mountainRock1 = _prefabs.ContainsKey("rock1_mountain") ? _prefabs["rock1_mountain"] : null;
            GameObject mountainRock2 = _prefabs.ContainsKey("rock2_mountain") ? _prefabs["rock2_mountain"] : null;
            GameObject mountainRock3 = _prefabs.ContainsKey("rock3_mountain") ? _prefabs["rock3_mountain"] : null;
            GameObject iceRock = _prefabs.ContainsKey("ice_rock1") ? _prefabs["ice_rock1"] : null;
            GameObject obsidianRock = _prefabs.ContainsKey("MineRock_Obsidian") ? _prefabs["MineRock_Obsidian"] : null;

            // Build a pool of assets (weighted for variety)
            List<GameObject> assetPool = new List<GameObject>();
            // Duplicate entries act as weights. With all six templates cached, the pool holds
            // 3+2+2+1+1+1 = 10 entries: a silver vein is drawn 3 times in 10, rocks 1 and 2 each 2
            // in 10, and the rest 1 in 10.
            if (silverVein != null) { assetPool.Add(silverVein); assetPool.Add(silverVein); assetPool.Add(silverVein); } // 30%
            if (mountainRock1 != null) { assetPool.Add(mountainRock1); assetPool.Add(mountainRock1); }
            if (mountainRock2 != null) { assetPool.Add(mountainRock2); assetPool.Add(mountainRock2); }
            if (mountainRock3 != null) { assetPool.Add(mountainRock3); }
            if (iceRock != null) { assetPool.Add(iceRock); }
            if (obsidianRock != null) { assetPool.Add(obsidianRock); }

            if (assetPool.Count == 0)
            {
                UnityEngine.Debug.LogWarning("[AuroraMenu] No mountain rock prefabs found!");
                rocks2.gameObject.SetActive(true);
                return;
            }

            // Create container
            GameObject container = new GameObject("MountainRocks");
            // worldPositionStays false places the container at props_al's origin with an identity
            // local transform.
            container.transform.SetParent(propsAl, false);

            // Spawn new rocks at original positions
            System.Random rng = new System.Random(42); // deterministic seed
            int spawned = 0;

            // Forbidden zones: purple stones and fire pit
            Vector3 purpleStonesPos = new Vector3(-165.5f, 54.42f, 231.21f);
            Vector3 firePitPos = new Vector3(-165.35f, 54.46f, 229.09f);

            for (int i = 0; i < positions.Count; i++)
            {
                // Skip spots too close to the ritual site + fire pit (5m / 4m safety radius)
                if (Vector3.Distance(positions[i], purpleStonesPos) < 5f) continue;
                if (Vector3.Distance(positions[i], firePitPos) < 4f) continue;

                // Skip spots in the eastern area (X > -158 and Z < 226)
                if (positions[i].x > -158f && positions[i].z < 226f) continue;

                // Next(n) returns 0 to n-1, so any pool entry can be picked.
                GameObject prefab = assetPool[rng.Next(assetPool.Count)];
                // Smaller scale with plenty variance (0.12x - 0.27x)
                float customScale = 0.12f + (float)rng.NextDouble() * 0.15f;
                // The scale passed is an absolute local scale, not a multiple of the old rock's
                // size. Reparenting below with worldPositionStays true keeps the resulting world
                // size.
                GameObject rock = SafeSpawn(prefab, positions[i], Vector3.one * customScale);
                if (rock != null)
                {
                    rock.transform.SetParent(container.transform, true);
                    // Keeps the original rock's tilt; Rotate then adds a random spin about the
                    // clone's own up axis.
                    rock.transform.rotation = rotations[i];
                    rock.transform.Rotate(0f, (float)rng.NextDouble() * 360f, 0f);
                    spawned++;
                }
            }

            UnityEngine.Debug.Log($"[AuroraMenu] Replaced rocks with {spawned} mountain assets (silver veins, mountain rocks, ice).");
        }

        /// <summary>
        /// Places small copies of the cached ice_rock1 template around MenuFire: six on an evenly
        /// spaced outer ring and four at random angles closer in. A fixed seed makes the layout
        /// repeat. The clones are left at the scene root, not parented to the fire.
        /// </summary>
        private static void PlaceIceAndSnow()
        {
            GameObject iceRock = _prefabs.ContainsKey("ice_rock1") ? _prefabs["ice_rock1"] : null;
            if (iceRock == null) return;

            GameObject staticObj = GameObject.Find("Static");
            if (staticObj == null) return;
            Transform fire = staticObj.transform.Find("MenuFire");
            if (fire == null) return;
            Vector3 firePos = fire.position;

            int count = 0;
            System.Random rng = new System.Random(99);

            // Ring of ice pieces around the fire
            int ringCount = 6;
            for (int i = 0; i < ringCount; i++)
            {
                // The ring angles are evenly spaced. For i = 2 the angle is 2/6 × 360 = 120°. With
                // a radius of 10, the offset is x = cos 120° × 10 = -5 and z = sin 120° × 10 ≈
                // 8.66.
                float angle = ((float)i / ringCount) * 360f;
                float radius = 8f + (float)rng.NextDouble() * 8f; // 8-16 units from fire
                float x = Mathf.Cos(angle * Mathf.Deg2Rad) * radius;
                float z = Mathf.Sin(angle * Mathf.Deg2Rad) * radius;

                // The height comes from the fire's y, not from the ground, so on sloped ground
                // these pieces can float or sink.
                Vector3 pos = firePos + new Vector3(x, 0f, z);
                float scale = 0.06f + (float)rng.NextDouble() * 0.08f; // small, subtle
                GameObject ice = SafeSpawn(iceRock, pos, Vector3.one * scale);
                if (ice != null)
                {
                    ice.transform.Rotate(0f, (float)rng.NextDouble() * 360f, 0f);
                    count++;
                }
            }

            // A few closer ones
            for (int i = 0; i < 4; i++)
            {
                float angle = (float)rng.NextDouble() * 360f;
                // The inner pieces sit 3 to 8 units out. The -0.2 in their offset below sinks them
                // slightly under the fire's height.
                float radius = 3f + (float)rng.NextDouble() * 5f;
                float x = Mathf.Cos(angle * Mathf.Deg2Rad) * radius;
                float z = Mathf.Sin(angle * Mathf.Deg2Rad) * radius;

                Vector3 pos = firePos + new Vector3(x, -0.2f, z);
                float scale = 0.04f + (float)rng.NextDouble() * 0.06f;
                GameObject ice = SafeSpawn(iceRock, pos, Vector3.one * scale);
                if (ice != null)
                {
                    ice.transform.Rotate(0f, (float)rng.NextDouble() * 360f, 0f);
                    count++;
                }
            }

            UnityEngine.Debug.Log($"[AuroraMenu] Placed {count} ice decorations + snow patches.");
        }

        /// <summary>
        /// Replaces every material on the selected Static/Terrain renderers with one new grey-white
        /// material, built from the first shader it can find. Unlike TintTerrainGolden, which only
        /// recolours existing materials, this drops their textures.
        /// </summary>
        private static void SnowifyTerrainOnly()
        {
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj == null) return;

            Transform terrainParent = staticObj.transform.Find("Terrain");
            if (terrainParent == null) return;

            // Try to find a basic shader to tint with
            Shader targetShader = null;
            // Tried in order. Shader.Find returns null for shaders not included in the build, and
            // the loop then moves to the next name.
            string[] shaderNames = new string[] { "Standard", "Legacy Shaders/Diffuse", "Diffuse" };
            foreach (string name in shaderNames)
            {
                targetShader = Shader.Find(name);
                if (targetShader != null) break;
            }

            // Fallback: grab shader from existing terrain material
            if (targetShader == null)
            {
                // The fallback takes the first Static mesh renderer whose shader name contains
                // neither "Water" nor "Particle".
                foreach (MeshRenderer r in staticObj.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r?.sharedMaterial?.shader != null && !r.sharedMaterial.shader.name.Contains("Water") && !r.sharedMaterial.shader.name.Contains("Particle"))
                    {
                        targetShader = r.sharedMaterial.shader;
                        break;
                    }
                }
            }

            // With no shader there is nothing to build, and the terrain is left as it was.
            if (targetShader == null) return;

            // Create a white-tinted material
            Material snowMat = new Material(targetShader);
            snowMat.color = new Color(0.75f, 0.78f, 0.85f, 1f); // gray-white
            if (snowMat.HasProperty("_Glossiness")) snowMat.SetFloat("_Glossiness", 0.3f);
            if (snowMat.HasProperty("_Metallic")) snowMat.SetFloat("_Metallic", 0f);

            int tinted = 0;
            foreach (Transform child in terrainParent)
            {
                // Only direct children of Terrain whose names start with MenuZone or contain
                // Terrain are processed.
                if (!child.name.StartsWith("MenuZone") && !child.name.Contains("Terrain")) continue;
                foreach (MeshRenderer r in child.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r == null) continue;
                    Material[] mats = r.materials;
                    // Every slot gets the same material. The array has to be assigned back because
                    // the getter returns a copy.
                    for (int i = 0; i < mats.Length; i++) mats[i] = snowMat;
                    r.materials = mats;
                    tinted++;
                }
            }

            // Also tint the distant terrain
            Transform distant = terrainParent.Find("MenuTerrain_DISTANT");
            if (distant != null)
            {
                foreach (MeshRenderer r in distant.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r == null) continue;
                    Material[] mats = r.materials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = snowMat;
                    r.materials = mats;
                    tinted++;
                }
            }

            // tinted counts renderers, not material slots.
            UnityEngine.Debug.Log($"[AuroraMenu] Snowified {tinted} terrain renderers (MenuZone only).");
        }

        /// <summary>
        /// Turns snow on through global shader state: a keyword plus global floats, a direction and
        /// a colour that any shader reading those names picks up. These globals persist beyond this
        /// scene until something overwrites them; DisableGlobalSnow, for example, sets the same
        /// floats and the colour back.
        /// </summary>
        private static void EnableGlobalSnow()
        {
            // For mountain biome: force snow ON globally
            Shader.EnableKeyword("_ADDSNOW_ON");
            Shader.SetGlobalFloat("_AddSnow", 1f);
            Shader.SetGlobalFloat("_SnowAmount", 1f);
            Shader.SetGlobalFloat("_Snow", 1f);
            // Points the snow direction straight up, for shaders that read this vector.
            Shader.SetGlobalVector("_SnowDir", new Vector4(0f, 1f, 0f, 0f));
            Shader.SetGlobalColor("_SnowColor", new Color(0.9f, 0.92f, 0.96f, 1f));

            // Tint static fog planes (blue/grey) for frozen air feel
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj != null)
            {
                Transform fogPlanes = staticObj.transform.Find("fogplanes");
                if (fogPlanes != null)
                {
                    foreach (MeshRenderer r in fogPlanes.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        // Reading material gives each renderer its own copy, so the tint does not
                        // reach the shared fog material asset.
                        if (r == null || r.material == null) continue;
                        try
                        {
                            if (r.material.HasProperty("_Color"))
                                r.material.SetColor("_Color", new Color(0.04f, 0.05f, 0.10f, 0.80f));
                            if (r.material.HasProperty("_TintColor"))
                                r.material.SetColor("_TintColor", new Color(0.04f, 0.05f, 0.10f, 0.80f));
                        }
                        catch {}
                    }
                }
            }

            UnityEngine.Debug.Log("[AuroraMenu] Global snow enabled + fogplanes tinted.");
        }

        // Hide green meadow props from this mountain scene
        private static void HideMeadowStuff()
        {
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj == null) return;
            Transform propsAl = staticObj.transform.Find("props_al");
            if (propsAl != null)
            {
                foreach (Transform child in propsAl)
                {
                    // Lower-casing makes the match case-insensitive. A child whose name contains
                    // any of the four words is hidden together with its whole subtree.
                    string n = child.name.ToLower();
                    if (n.Contains("bush") || n.Contains("flower") || n.Contains("meadow") || n.Contains("monster"))
                        child.gameObject.SetActive(false);
                }

                // Thin out the pines near the fire pit, adding blue torch markers
                Transform pines = propsAl.Find("Pines");
                Vector3 fireCenter = new Vector3(-165.35f, 54.46f, 229.09f);
                if (pines != null)
                {
                    // A fixed seed, so the same trees are hidden on every run as long as the Pines
                    // child order is unchanged.
                    System.Random rng = new System.Random(77);
                    int hidden = 0;
                    int torches = 0;
                    foreach (Transform child in pines)
                    {
                        // Trees south of the fire more likely to hide (55% south, 30% north, 40% level)
                        float dist = child.position.z - fireCenter.z;
                        // dist is the tree's z minus the fire's z. A tree at z = 225 gives about
                        // -4.1, below -2, so its chance is 0.55. At z = 232 it is about 2.9, so
                        // 0.30. Within 2 units either way it is 0.40.
                        float hideChance = dist < -2f ? 0.55f : (dist > 2f ? 0.30f : 0.40f);
                        if (rng.NextDouble() < hideChance)
                        {
                            child.gameObject.SetActive(false);
                            hidden++;

                            // Every 4th hidden tree, place a blue torch marker
                            if (hidden % 4 == 0)
                            {
                                // The torch is not parented to the hidden tree, so it stays lit
                                // even though the tree is inactive.
                                GameObject torch = new GameObject("BlueTorch");
                                torch.transform.position = child.position + Vector3.up * 4f; // High post
                                Light lightComp = torch.AddComponent<Light>();
                                lightComp.type = LightType.Point;
                                lightComp.color = new Color(0.15f, 0.45f, 1f, 1f); // Bright blue
                                lightComp.intensity = 1.0f;
                                lightComp.range = 6f;
                                torches++;
                            }
                        }
                    }
                    UnityEngine.Debug.Log($"[AuroraMenu] Thinned trees: {hidden} hidden, {torches} blue torches added.");
                }
            }

            // Raise the distant water
            Transform terrainParent = staticObj.transform.Find("Terrain");
            if (terrainParent != null)
            {
                Transform dw = terrainParent.Find("DistantWater");
                if (dw != null)
                {
                    // Sets an absolute world height of 30, not an offset.
                    Vector3 pos = dw.position; pos.y = 30f; dw.position = pos;
                }
            }

            // Hide green field grass from background scene
            GameObject bgScene = GameObject.Find("Backgroundscene");
            if (bgScene != null)
            {
                Transform grassRoot = bgScene.transform.Find("grassroot");
                if (grassRoot != null) grassRoot.gameObject.SetActive(false);
            }

            UnityEngine.Debug.Log("[AuroraMenu] Meadow elements hidden.");
        }

        // Mountain = cold blue night
        private static void ApplyMountainNightLighting()
        {
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = new Color(0.02f, 0.03f, 0.06f, 1f);
            RenderSettings.fogDensity = 0.03f;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.015f, 0.02f, 0.04f, 1f);
            RenderSettings.ambientIntensity = 0.15f;

            GameObject bg = GameObject.Find("Backgroundscene");
            if (bg != null)
            {
                var dirLight = bg.transform.Find("Directional Light");
                if (dirLight != null)
                {
                    var l = dirLight.GetComponent<Light>();
                    if (l != null)
                    {
                        l.color = new Color(0.08f, 0.10f, 0.20f, 1f);
                        l.intensity = 0.06f;
                        // Euler(60, -30, 0) tilts the light 60° below horizontal.
                        l.transform.rotation = Quaternion.Euler(60f, -30f, 0f);
                    }
                }
            }

            // Dim and cool down the spot lights in the static scene
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj != null)
            {
                foreach (Light light in staticObj.GetComponentsInChildren<Light>(true))
                {
                    if (light == null) continue;
                    if (light.type == LightType.Spot)
                    {
                        // Multiplies rather than sets, so each call cuts the current intensity to
                        // a tenth; two calls leave 1%.
                        light.intensity *= 0.1f;
                        light.color = new Color(0.10f, 0.12f, 0.25f, 1f);
                    }
                }
            }

            // This is the shared skybox material, not a copy, so these values stay on it for the
            // rest of the session.
            var skyMat = RenderSettings.skybox;
            if (skyMat != null)
            {
                if (skyMat.HasProperty("_Exposure")) skyMat.SetFloat("_Exposure", 0.05f);
                if (skyMat.HasProperty("_Tint")) skyMat.SetColor("_Tint", new Color(0.04f, 0.06f, 0.12f, 1f));
                if (skyMat.HasProperty("_SkyTint")) skyMat.SetColor("_SkyTint", new Color(0.04f, 0.06f, 0.12f, 1f));
            }

            // Tint the static fog planes dark blue
            if (staticObj != null)
            {
                Transform fogPlanes = staticObj.transform.Find("fogplanes");
                if (fogPlanes != null)
                {
                    foreach (MeshRenderer r in fogPlanes.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (r == null || r.material == null) continue;
                        try
                        {
                            if (r.material.HasProperty("_Color"))
                                r.material.SetColor("_Color", new Color(0.04f, 0.06f, 0.10f, 0.80f));
                            if (r.material.HasProperty("_TintColor"))
                                r.material.SetColor("_TintColor", new Color(0.04f, 0.06f, 0.10f, 0.80f));
                        }
                        catch {}
                    }
                }
            }

            UnityEngine.Debug.Log("[AuroraMenu] Mountain night lighting applied.");
        }

        // Mountain biome: recolor the menu fire blue
        private static void ConvertFireToFrostFire()
        {
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj == null) return;
            Transform fire = staticObj.transform.Find("MenuFire");
            if (fire == null) return;

            // Turn the fire's lights into dim blue lights
            foreach (var light in fire.GetComponentsInChildren<Light>(true))
            {
                if (light == null) continue;
                light.color = new Color(0.2f, 0.45f, 1.0f, 1.0f); // Brighter blue
                light.intensity = 0.5f;
                light.range = 4f;
            }

            // Tint the fire's particle materials blue and fainter
            foreach (var r in fire.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r == null || r.material == null) continue;
                try
                {
                    var m = r.material;
                    // Prefers _TintColor. Only when that is absent is _Color set, keeping 40% of
                    // its old alpha, so an alpha of 0.5 becomes 0.2.
                    if (m.HasProperty("_TintColor"))
                        m.SetColor("_TintColor", new Color(0.15f, 0.25f, 0.6f, 0.25f));
                    else if (m.HasProperty("_Color"))
                        m.SetColor("_Color", new Color(0.2f, 0.3f, 0.6f, m.GetColor("_Color").a * 0.4f));
                }
                catch {}
            }

            // Recolor existing particle systems too
            foreach (var ps in fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                try
                {
                    // main is a handle onto the particle system, so writing startColor through it
                    // changes the live system without reassigning anything.
                    var main = ps.main;
                    // Reads the constant colour of the start setting and keeps 40% of its alpha,
                    // so an alpha of 1 becomes 0.4.
                    main.startColor = new Color(0.2f, 0.35f, 0.7f, main.startColor.color.a * 0.4f);
                }
                catch {}
            }

            UnityEngine.Debug.Log("[AuroraMenu] Frost fire applied.");
        }

        // Haldor (Goblin prefab) near the fire, with a lantern light
        private static void PlaceHaldorNearFire()
        {
            GameObject haldorPrefab = null;
            if (_prefabs.ContainsKey("Goblin")) haldorPrefab = _prefabs["Goblin"];
            if (haldorPrefab == null) return;

            GameObject staticObj = GameObject.Find("Static");
            if (staticObj == null) return;
            Transform fire = staticObj.transform.Find("MenuFire");
            if (fire == null) return;

            Vector3 firePos = fire.position;
            Vector3 haldorPos = firePos + new Vector3(0f, 0f, 3f);

            GameObject haldor = SafeSpawn(haldorPrefab, haldorPos, Vector3.one * 0.9f);
            if (haldor != null)
            {
                // From this position the direction is (0, 0, -1). Clearing y keeps the figure
                // upright when the fire sits higher or lower than it.
                Vector3 toFire = (firePos - haldorPos).normalized;
                toFire.y = 0;
                haldor.transform.rotation = Quaternion.LookRotation(toFire);

                GameObject lantern = new GameObject("HaldorLantern");
                lantern.transform.SetParent(haldor.transform, false);
                // The local position is scaled by the parent, so 3 local units end up about 2.7
                // world units above the figure's origin.
                lantern.transform.localPosition = new Vector3(0, 3f, 0);
                Light light = lantern.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.75f, 0.30f, 1f);
                light.intensity = 1.0f;
                light.range = 5f;

                UnityEngine.Debug.Log($"[AuroraMenu] Placed Haldor at {haldorPos} near fire at {firePos}.");
            }
        }

        // Bog Witch (GoblinShaman) west of the fire, lit by orange lights.
        private static void PlaceBogWitchBehindLogo()
        {
            // Spawns the cached GoblinShaman template at a fixed world spot at 1.5 scale and turns
            // it toward a fixed point. Three orange lights are added as children so they move with
            // the figure. Logs a warning and stops if the template is missing.
            GameObject witchPrefab = _prefabs.ContainsKey("GoblinShaman") ? _prefabs["GoblinShaman"] : null;
            if (witchPrefab == null)
            {
                UnityEngine.Debug.LogWarning("[AuroraMenu] GoblinShaman prefab not found.");
                return;
            }

            Vector3 pos = new Vector3(-171f, 54.5f, 229f);
            GameObject witch = SafeSpawn(witchPrefab, pos, Vector3.one * 1.5f); // 1.5x bigger
            if (witch == null) return;

            // Face toward the camera side
            Vector3 faceDir = new Vector3(-142.53f, 59f, 227.72f) - pos;
            faceDir.y = 0f;
            witch.transform.rotation = Quaternion.LookRotation(faceDir.normalized);

            // --- Orange lights around her ---
            // 1) Main orange light at her head
            GameObject fl1 = new GameObject("BogWitchLight");
            fl1.transform.SetParent(witch.transform, false);
            // Child offsets scale with the 1.5 parent: the head light sits 6 world units up, and
            // the fill light 3 up and 3 in front.
            fl1.transform.localPosition = new Vector3(0f, 4f, 0f);
            Light l1 = fl1.AddComponent<Light>();
            l1.type = LightType.Point;
            l1.color = new Color(0.95f, 0.28f, 0.10f, 1f);
            l1.intensity = 1.2f;
            l1.range = 5f;

            // 2) Warm orange fill in front
            GameObject fl2 = new GameObject("BogWitchFill");
            fl2.transform.SetParent(witch.transform, false);
            fl2.transform.localPosition = new Vector3(0f, 2f, 2f);
            Light l2 = fl2.AddComponent<Light>();
            l2.type = LightType.Point;
            l2.color = new Color(0.85f, 0.20f, 0.08f, 1f);
            l2.intensity = 0.8f;
            l2.range = 4f;

            // 3) Spot light shining down on her from above
            GameObject fl3 = new GameObject("BogWitchRim");
            fl3.transform.SetParent(witch.transform, false);
            fl3.transform.localPosition = new Vector3(0f, 7f, -1f);
            Light l3 = fl3.AddComponent<Light>();
            l3.type = LightType.Spot;
            l3.color = new Color(0.95f, 0.30f, 0.12f, 1f);
            l3.intensity = 0.8f;
            l3.range = 5f;
            l3.spotAngle = 60f;
            // Set in world space after parenting, so the spot points straight down whichever way
            // the figure faces.
            fl3.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            UnityEngine.Debug.Log($"[AuroraMenu] Placed BogWitch at {pos} (scale 1.5x).");
        }

        // Hildir and Stone Golem positioned around the fire, facing it
        private static void PlaceHildirAndGolem()
        {
            // Campfire barrel area
            Vector3 fireCenter = new Vector3(-165.35f, 54.46f, 229.09f);

            // Hildir: directly behind the fire
            GameObject hildirPrefab = _prefabs.ContainsKey("GoblinBrute") ? _prefabs["GoblinBrute"] : null;
            // The GoblinBrute half and the golem half below run independently, so a missing
            // template in one does not stop the other.
            if (hildirPrefab != null)
            {
                // Behind the fire (3m back on Z)
                Vector3 hildirPos = fireCenter + new Vector3(0f, 0f, -3f);
                GameObject hildir = SafeSpawn(hildirPrefab, hildirPos, Vector3.one * 1.0f);
                if (hildir != null)
                {
                    Vector3 toFire = (fireCenter - hildirPos).normalized;
                    toFire.y = 0;
                    hildir.transform.rotation = Quaternion.LookRotation(toFire);
                    UnityEngine.Debug.Log($"[AuroraMenu] Placed Hildir at {hildirPos}.");
                }
            }
            else
            {
                UnityEngine.Debug.LogWarning("[AuroraMenu] Hildir prefab not found.");
            }

            // Stone Golem (or an obsidian rock as fallback)
            GameObject golemPrefab = _prefabs.ContainsKey("StoneGolem") ? _prefabs["StoneGolem"] : null;
            GameObject mineRockFallback = _prefabs.ContainsKey("MineRock_Obsidian") ? _prefabs["MineRock_Obsidian"] : null;
            // Falls back to the obsidian rock when no golem prefab exists.
            GameObject golemToUse = golemPrefab ?? mineRockFallback;
            if (golemToUse != null)
            {
                Vector3 golemPos = new Vector3(-156f, 54f, 221f);
                // When golemPrefab is null, the ?? above has picked the rock and this selects
                // 0.15; with the golem the scale is 0.8.
                float scale = (golemToUse == golemPrefab) ? 0.8f : 0.15f; // StoneGolem needs scaling to not block fire | MineRock is rock-sized
                GameObject golem = SafeSpawn(golemToUse, golemPos, Vector3.one * scale);
                if (golem != null)
                {
                    // From (-156, 54, 221) toward the fire, the offset is about (-9.35, 0.46,
                    // 8.09). After y is cleared the vector is no longer unit length, which
                    // LookRotation accepts.
                    Vector3 toFire = (fireCenter - golemPos).normalized;
                    toFire.y = 0;
                    golem.transform.rotation = Quaternion.LookRotation(toFire);
                    UnityEngine.Debug.Log($"[AuroraMenu] Placed {golemToUse.name} at {golemPos}.");
                }
            }
        }

        // Snow particles - map-wide
        private static void SpawnSnowParticles()
        {
            // Use the fire position as the emitter center, but spread particles widely
            GameObject staticObj = GameObject.Find("Static");
            // Adds a looping world-space snow emitter 20 units above MenuFire, or above a fixed
            // fallback point, spawning over an 80 by 80 box. It copies a material from the fire's
            // particles when one is found; otherwise the new renderer keeps its default material.
            Transform fire = staticObj?.transform.Find("MenuFire");
            Vector3 firePos = fire != null ? fire.position : new Vector3(-165f, 54f, 229f);

            // Create the emitter: spawn point above the fire, spreading across the whole map
            GameObject snowEmitter = new GameObject("MountainSnow");
            snowEmitter.transform.position = firePos + Vector3.up * 20f; // High above fire

            ParticleSystem ps = snowEmitter.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 10f; // Longer lifetime so particles travel far
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.18f);
            main.startColor = new Color(0.85f, 0.9f, 1f, 0.9f);
            main.maxParticles = 5000; // More particles so the whole map is covered
            // World simulation space keeps fallen flakes where they are if the emitter moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.08f); // Gentle fall

            var emission = ps.emission;
            // At steady state, 400 particles per second living 10 seconds gives about 4,000 alive,
            // under the 5,000 cap.
            emission.rateOverTime = 400f; // Heavier emission to cover all of the menu scene

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(80f, 2f, 80f); // Very wide area around the fire

            // Borrow a particle material from the fire
            ParticleSystemRenderer renderer = snowEmitter.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                if (fire != null)
                {
                    foreach (var existingPs in fire.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        if (existingPs != null && existingPs.material != null)
                        {
                            // The material is copied, so the white tint does not change the fire
                            // itself. Only the first fire renderer that has a material is used.
                            Material snowMat = new Material(existingPs.material);
                            if (snowMat.HasProperty("_TintColor"))
                                snowMat.SetColor("_TintColor", new Color(1f, 1f, 1f, 0.85f));
                            if (snowMat.HasProperty("_Color"))
                                snowMat.SetColor("_Color", new Color(1f, 1f, 1f, 0.85f));
                            renderer.material = snowMat;
                            break;
                        }
                    }
                }
            }

            // Add wind/noise
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.6f;
            noise.frequency = 0.2f;
            noise.damping = true;

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            // Each particle draws an x velocity between -0.3 and 0.5, so the drift leans toward
            // +x.
            velocity.x = new ParticleSystem.MinMaxCurve(-0.3f, 0.5f); // Slight horizontal drift

            ps.Play();
            UnityEngine.Debug.Log("[AuroraMenu] Snow particles spawned.");
        }

        // ----------------------------------------------------------------
        // Play the menu soundtrack with volume and mute control.
        // ----------------------------------------------------------------
        private static IEnumerator LoadAndPlayCustomMusic()
        {
            // Reuse an existing AudioSource if the coroutine runs again (e.g. menu reopen).
            if (_customMusicSource != null && _customMusicSource.clip != null)
            {
                // On the reuse path, vanilla sources are stopped and muted again on each menu
                // start before the existing track resumes.
                MuteExistingMusic();
                _customMusicSource.volume = AuroraMenuPlugin.LoginVolume != null ? AuroraMenuPlugin.LoginVolume.Value : 0.5f;
                _customMusicSource.mute = AuroraMenuPlugin.MuteLoginSoundtrack != null && AuroraMenuPlugin.MuteLoginSoundtrack.Value;
                // Plays only when stopped, so a track that is still running is not restarted from
                // the beginning.
                if (!_customMusicSource.isPlaying) _customMusicSource.Play();
                yield break;
            }

            // Paths.ConfigPath is the BepInEx config folder; the sounds subfolder and the file
            // name are fixed.
            string musicPath = System.IO.Path.Combine(Paths.ConfigPath, "sounds", "menu_theme.mp3");
            if (!System.IO.File.Exists(musicPath))
            {
                UnityEngine.Debug.LogWarning("[AuroraMenu] Music not found: " + musicPath);
                yield break;
            }

            string fileUri = "file:///" + musicPath.Replace("\\", "/");
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(fileUri, AudioType.MPEG))
            {
                // Suspends the coroutine until the file is read and decoded; the menu keeps
                // running meanwhile.
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    UnityEngine.Debug.LogError("[AuroraMenu] Music load error: " + www.error);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                // A null clip ends the coroutine without touching any audio.
                if (clip == null) yield break;
                clip.name = "AuroraMenuTheme";

                // Vanilla music is muted only now, once a clip is in hand, so a missing file or
                // failed load leaves the stock soundtrack playing.
                MuteExistingMusic();

                if (_customMusicSource == null)
                {
                    GameObject audioHost = new GameObject("AuroraMenuMusic");
                    // DontDestroyOnLoad keeps the host and its source across scene changes, so
                    // StopCustomMusic and the accessors can reach it later.
                    UnityEngine.Object.DontDestroyOnLoad(audioHost);
                    _customMusicSource = audioHost.AddComponent<AudioSource>();
                }
                _customMusicSource.clip = clip;
                _customMusicSource.loop = true;
                _customMusicSource.volume = AuroraMenuPlugin.LoginVolume != null ? AuroraMenuPlugin.LoginVolume.Value : 0.5f;
                _customMusicSource.mute = AuroraMenuPlugin.MuteLoginSoundtrack != null && AuroraMenuPlugin.MuteLoginSoundtrack.Value;
                _customMusicSource.spatialBlend = 0f; // fully 2D - no 3D attenuation
                // 0 is Unity's highest priority, so this source is the last to be dropped when
                // voices run out.
                _customMusicSource.priority = 0;
                _customMusicSource.Play();

                UnityEngine.Debug.Log($"[AuroraMenu] Music playing ({clip.length:F0}s).");
            }
        }

        /// <summary>
        /// Stops and mutes the vanilla MusicMan source, three AudioMan sources and the Amb_MainMenu
        /// ambience. Each lookup is guarded, so missing managers or fields are skipped.
        /// </summary>
        private static void MuteExistingMusic()
        {
            // Mute vanilla MusicMan/AudioMan music and ambient sources, plus the menu ambience
            try
            {
                // Any exception from the reflective read is caught, and the remaining sources are
                // still handled.
                var src = Traverse.Create(MusicMan.instance).Field("m_musicSource").GetValue<AudioSource>();
                if (src != null) { src.Stop(); src.mute = true; }
            }
            catch {}
            try
            {
                if (AudioMan.instance != null)
                {
                    string[] names = new string[] { "m_musicSource", "m_oceanAmbientSource", "m_windLoopSource" };
                    foreach (string fld in names)
                    {
                        try
                        {
                            var src = Traverse.Create(AudioMan.instance).Field(fld).GetValue<AudioSource>();
                            if (src != null) { src.Stop(); src.mute = true; }
                        }
                        catch {}
                    }
                }
            }
            catch {}

            // GameObject.Find sees active objects only, so an inactive ambience object is left as
            // it is.
            var ambGo = GameObject.Find("Amb_MainMenu");
            if (ambGo != null)
            {
                var src = ambGo.GetComponent<AudioSource>();
                if (src != null) { src.Stop(); src.mute = true; }
            }
        }

        /// <summary>Hide vanilla UI elements (changelog, merch, and version/modded info texts).</summary>
        private static void HideMenuUIElements()
        {
            // The whole method is wrapped in a try, so a failure partway through leaves the UI as
            // far as it got.
            try
            {
                FejdStartup instance = FejdStartup.instance;
                // Without FejdStartup.instance nothing is hidden at all, not even by the name
                // search.
                if (instance == null) return;
                GameObject guiObj = GameObject.Find("GuiRoot");
                if (guiObj == null) return;

                // Name fragments of vanilla UI objects to hide
                string[] keywords = new string[] {
                    "changelog", "change_log", "merch", "store", "patch", "news", 
                    "moddedstuff", "modded", "version", "beta", "bepinex", "valheimversion", 
                    "buildid", "networkversion", "versioninfo", "modding"
                };

                // Go through all objects in GuiRoot and hide ones containing keywords
                Transform[] allObjs = guiObj.GetComponentsInChildren<Transform>(true);
                // Includes inactive children. A matching object is hidden with its whole subtree,
                // so a broad word hides any container whose name holds it; "VersionText"
                // lower-cased, for example, contains "version".
                foreach (var t in allObjs)
                {
                    string name = t.name.ToLower();
                    foreach (var k in keywords)
                    {
                        if (name.Contains(k))
                        {
                            t.gameObject.SetActive(false);
                            // One match is enough; the break moves on to the next object.
                            break;
                        }
                    }
                }

                // Also try to find them as direct fields using Traverse
                try
                {
                    // A second pass reads FejdStartup fields by reflection. Names the class lacks
                    // produce nothing, and each field sits in its own try.
                    Traverse tv = Traverse.Create(instance);
                    string[] fields = new string[] { "m_changeLog", "m_changelog", "m_newsPanel", "m_patchNotes", "m_merchPanel", "m_versionLabel", "m_moddedStuff", "m_betaText" };
                    foreach (var field in fields)
                    {
                        try 
                        {
                            var obj = tv.Field(field).GetValue();
                            // Handles both a GameObject field and a component field, in each case
                            // switching off the GameObject.
                            if (obj is GameObject go) go.SetActive(false);
                            else if (obj is Component comp) comp.gameObject.SetActive(false);
                        }
                        catch {}
                    }
                }
                catch {}
            }
            catch {}
        }

        /// <summary>
        /// Clones a template into the scene as an inert decoration at a world position and an
        /// absolute local scale. If anything throws, it logs a warning and returns null; every
        /// caller that uses the result checks it for null.
        /// </summary>
        private static GameObject SafeSpawn(GameObject prefab, Vector3 position, Vector3 scale)
        {
            try
            {
                bool prefabWasActive = prefab.activeSelf;
                // Deactivating the template first makes Instantiate produce an inactive clone.
                // None of the clone's scripts wake before DisableGameplayComponents removes them.
                prefab.SetActive(false);
                // The clone has no parent and carries the template's transform until position and
                // scale are set below.
                GameObject obj = UnityEngine.Object.Instantiate(prefab);
                // The template's own active state is restored straight after cloning.
                prefab.SetActive(prefabWasActive);
                if (obj == null) return null;
                DisableGameplayComponents(obj);
                obj.transform.position = position;
                // Sets localScale outright; with no parent this is also the world scale.
                obj.transform.localScale = scale;
                // Activated only after scripts are removed, colliders off and rigidbodies
                // kinematic, so the copy wakes up inert.
                obj.SetActive(true);
                return obj;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[AuroraMenu] SafeSpawn failed: {ex.Message}");
                return null;
            }
        }

        // Names of classes we destroy outright (never used in menus).
        private static readonly HashSet<string> _destroyOnSpawn = new HashSet<string>
        {
            "StaticPhysics", "Heightmap", "TerrainModifier", "TerrainComp"
        };

        // Destroy all scripts and disable colliders and physics on a spawned
        // decoration so it stays inert in the main menu
        private static void DisableGameplayComponents(GameObject obj)
        {
            // Queues every MonoBehaviour under the clone for removal, switching each off first
            // unless its type name is in _destroyOnSpawn. It then disables all colliders and makes
            // rigidbodies kinematic. If a removal throws, the catch logs it and the collider and
            // rigidbody passes are skipped.
            try
            {
                var toDestroy = new List<MonoBehaviour>();
                foreach (var mb in obj.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    // The short type name without namespace, matched against _destroyOnSpawn.
                    string typeName = mb.GetType().Name;
                    // Both branches queue the behaviour; the set only decides whether it is
                    // disabled before removal.
                    if (_destroyOnSpawn.Contains(typeName))
                        toDestroy.Add(mb);
                    else
                    {
                        try { mb.enabled = false; } catch {}
                        // Awake still runs on disabled behaviours when the object activates, so
                        // these are removed as well.
                        toDestroy.Add(mb);
                    }
                }
                // Destruction is deferred to a second pass so the component list being iterated is
                // not changed under the loop.
                // Reverse order removes dependent behaviours before the ones they require.
                for (int i = toDestroy.Count - 1; i >= 0; i--)
                    if (toDestroy[i] != null) UnityEngine.Object.DestroyImmediate(toDestroy[i]);
                // Disabled colliders take no part in raycasts, which keeps spawned props out of
                // GroundYAt.
                foreach (var c in obj.GetComponentsInChildren<Collider>(true)) if (c != null) c.enabled = false;
                // Kinematic bodies are not moved by gravity or collisions.
                foreach (var r in obj.GetComponentsInChildren<Rigidbody>(true)) if (r != null) r.isKinematic = true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[AuroraMenu] DisableGameplayComponents: {ex.Message}");
            }
        }

        // Disable the global snow shader
        private static void DisableGlobalSnow()
        {
            // Undoes the global snow state by zeroing the same floats EnableGlobalSnow raises and
            // clearing the snow colour's alpha. It then tints the Static fog planes a warm yellow.
            // In the scene sequence it runs straight after FindMountainPrefabs.
            Shader.SetGlobalFloat("_AddSnow", 0f);
            Shader.SetGlobalFloat("_SnowAmount", 0f);
            Shader.SetGlobalFloat("_Snow", 0f);
            Shader.SetGlobalColor("_SnowColor", new Color(1f, 1f, 1f, 0f));

            // Tint the static fog planes warm
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj == null) return;
            Transform fogPlanes = staticObj.transform.Find("fogplanes");
            if (fogPlanes == null) return;

            foreach (MeshRenderer r in fogPlanes.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Reading material gives each renderer its own copy and leaves the shared fog
                // material unchanged.
                if (r == null || r.material == null) continue;
                try
                {
                    if (r.material.HasProperty("_Color"))
                        r.material.SetColor("_Color", new Color(0.95f, 0.82f, 0.55f, 0.6f)); // warm golden haze
                    if (r.material.HasProperty("_TintColor"))
                        r.material.SetColor("_TintColor", new Color(0.95f, 0.82f, 0.55f, 0.6f));
                }
                catch {}
            }
            UnityEngine.Debug.Log("[AuroraMenu] Global snow disabled, fogplanes warmed.");
        }

        // Hide green bushes, flowers, meadow plants from this scene
        private static void HideGreenMeadowGrass()
        {
            // Hides direct children of props_al by a lower-cased name match, using a broader word
            // list than HideMeadowStuff, and also hides the grass root under Backgroundscene. Each
            // half skips when its parent object is not found.
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj != null)
            {
                Transform propsAl = staticObj.transform.Find("props_al");
                if (propsAl != null)
                {
                    foreach (Transform child in propsAl)
                    {
                        string n = child.name.ToLower();
                        // "stub" already covers names containing "stump". Any match hides the
                        // child and everything under it.
                        if (n.Contains("bush") || n.Contains("flower") || n.Contains("meadow") || n.Contains("stub") || n.Contains("stump") || n.Contains("grass") || n.Contains("plant"))
                            child.gameObject.SetActive(false);
                    }
                }
            }

            GameObject bgScene = GameObject.Find("Backgroundscene");
            if (bgScene != null)
            {
                Transform grassRoot = bgScene.transform.Find("grassroot");
                // HideBackgroundscene, which runs later, would hide this child as well, since its
                // name contains none of the words that step keeps.
                if (grassRoot != null) grassRoot.gameObject.SetActive(false);
            }
            UnityEngine.Debug.Log("[AuroraMenu] Green meadow bushes/flowers/grass hidden.");
        }

        /// <summary>
        /// Recolours the existing materials on Static/Terrain renderers to a rust colour through
        /// whichever of _Color, _BaseColor and _TintColor each material has, so textures stay.
        /// Renderers are chosen as in SnowifyTerrainOnly: direct children of Terrain that start
        /// with MenuZone or contain Terrain.
        /// </summary>
        private static void TintTerrainGolden()
        {
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj == null) return;
            Transform terrainParent = staticObj.transform.Find("Terrain");
            if (terrainParent == null) return;

            Color golden = new Color(0.75f, 0.28f, 0.15f, 1f); // rust tint
            int count = 0;
            foreach (Transform child in terrainParent)
            {
                if (!child.name.StartsWith("MenuZone") && !child.name.Contains("Terrain")) continue;
                foreach (MeshRenderer r in child.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r == null) continue;
                    // Grab current materials (per-renderer instances), tint each
                    Material[] mats = r.materials;
                    foreach (Material mat in mats)
                    {
                        if (mat == null) continue;
                        try
                        {
                            if (mat.HasProperty("_Color")) mat.SetColor("_Color", golden);
                            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", golden);
                            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", golden);
                        }
                        catch {}
                    }
                    // Counts renderers, including ones whose materials had none of the three
                    // properties.
                    count++;
                }
            }
            UnityEngine.Debug.Log($"[AuroraMenu] Tinted {count} terrain renderer(s) golden (textures preserved).");
        }

        /// <summary>
        /// Attach a hover watcher to the PLAY AURORA button's text.
        /// </summary>
        private static void HookPlayAuroraHover()
        {
            try
            {
                // Finds the first TextMeshProUGUI, active or not, whose trimmed, upper-cased text
                // contains PLAY AURORA. It attaches a fresh PlayAuroraHoverWatcher holding the
                // text, colour and clickable area. The method returns after the first hit, so only
                // one label is hooked.
                var tmpTexts = Resources.FindObjectsOfTypeAll<TMPro.TextMeshProUGUI>();
                foreach (var t in tmpTexts)
                {
                    if (t == null) continue;
                    // Null text becomes empty, and the case fold means "Play Aurora" or "play
                    // aurora " also match.
                    string txt = (t.text ?? "").Trim().ToUpper();
                    if (!txt.Contains("PLAY AURORA")) continue;

                    var existing = t.gameObject.GetComponent<PlayAuroraHoverWatcher>();
                    // Destroy is deferred to the end of the frame, so the old and new watcher
                    // briefly coexist on the object.
                    if (existing != null) UnityEngine.Object.Destroy(existing);
                    var watcher = t.gameObject.AddComponent<PlayAuroraHoverWatcher>();
                    watcher.Tmp = t;
                    // Captured from the label as it stands at hook time.
                    watcher.OriginalText = t.text;
                    watcher.OriginalColor = t.color;
                    // GetComponentInParent also checks the text's own object. If no Selectable is
                    // found, HitRect stays unset.
                    var selectable = t.GetComponentInParent<UnityEngine.UI.Selectable>();
                    if (selectable != null)
                        watcher.HitRect = selectable.transform as RectTransform;

                    UnityEngine.Debug.Log("[AuroraMenu] Play Aurora hover watcher attached.");
                    return;
                }
                UnityEngine.Debug.Log("[AuroraMenu] Play Aurora button not found — hover skip.");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[AuroraMenu] HookPlayAuroraHover failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Casts a ray down from y = 200 for 400 units, covering heights from 200 to -200, and
        /// returns the height of the first hit. An enabled collider above the ground in that column
        /// is returned instead of the ground. With no hit, the fallback comes back.
        /// </summary>
        private static float GroundYAt(float x, float z, float fallback)
        {
            if (Physics.Raycast(new Vector3(x, 200f, z), Vector3.down, out RaycastHit hit, 400f))
                return hit.point.y;
            return fallback;
        }

        /// <summary>
        /// Only the offset's x and z matter; y is replaced by the ground height, or by the fire's
        /// height when nothing is hit. For a fire at (-165.35, 54.46, 229.09), an offset of (-4, 0,
        /// 5) gives (-169.35, ground, 234.09).
        /// </summary>
        private static Vector3 OnGround(Vector3 firePos, Vector3 offset)
        {
            Vector3 p = firePos + offset;
            p.y = GroundYAt(p.x, p.z, firePos.y);
            return p;
        }

        // Totem poles, goblin banners, stake ring, bone piles, rock pillars around fire
        private static void ScatterPlainsDecor()
        {
            // Places decorations around MenuFire, or a fixed fallback point, each on the ground
            // below its spot: a totem and a banner at set offsets, a ring of eight stakes, two
            // bone piles and four distant rock pillars. For stakes, bones and pillars, the first
            // cached name in each list wins. One seeded Random feeds the stake angles, radii and
            // spins and then the pillar spins, so whether stakes were placed changes the pillar
            // rotations.
            GameObject staticObj = GameObject.Find("Static");
            Transform fire = staticObj != null ? staticObj.transform.Find("MenuFire") : null;
            Vector3 firePos = fire != null ? fire.position : new Vector3(-165f, 54f, 229f);
            System.Random rng = new System.Random(123);

            // Totem pole near the fire, planted in the ground
            GameObject totem = _prefabs.ContainsKey("goblin_totempole") ? _prefabs["goblin_totempole"] : null;
            if (totem != null)
            {
                Vector3 pos = OnGround(firePos, new Vector3(-4f, 0f, 5f));
                var go = SafeSpawn(totem, pos, Vector3.one * 1.0f);
                if (go != null) UnityEngine.Debug.Log("[AuroraMenu] Totem pole placed.");
            }

            // Banner
            GameObject banner = _prefabs.ContainsKey("goblin_banner") ? _prefabs["goblin_banner"] : null;
            if (banner != null)
            {
                Vector3 pos = OnGround(firePos, new Vector3(-2.5f, 0f, -5f));
                var go = SafeSpawn(banner, pos, Vector3.one * 1.0f);
                if (go != null) UnityEngine.Debug.Log("[AuroraMenu] Banner placed.");
            }

            // Fuling stakes in a ring
            GameObject stake = null;
            string[] stakeNames = { "goblin_stake_wood", "goblin_stake", "goblin_fence" };
            // The first name present in _prefabs, in this preference order, is used for all eight
            // stakes.
            foreach (var sn in stakeNames) if (_prefabs.ContainsKey(sn)) { stake = _prefabs[sn]; break; }
            if (stake != null)
            {
                int cnt = 0;
                for (int i = 0; i < 8; i++)
                {
                    // Each stake gets a 45° slot plus up to 15° of jitter, so i = 3 lands between
                    // 135° and 150°, 7 to 12 units out.
                    float angle = i * 45f + (float)rng.NextDouble() * 15f;
                    float radius = 7f + (float)rng.NextDouble() * 5f;
                    float x = Mathf.Cos(angle * Mathf.Deg2Rad) * radius;
                    float z = Mathf.Sin(angle * Mathf.Deg2Rad) * radius;
                    Vector3 pos = OnGround(firePos, new Vector3(x, 0f, z));
                    var go = SafeSpawn(stake, pos, Vector3.one * 1.0f);
                    if (go != null) { go.transform.Rotate(0f, (float)rng.NextDouble() * 360f, 0f); cnt++; }
                }
                UnityEngine.Debug.Log($"[AuroraMenu] Placed {cnt} Fuling stakes.");
            }

            // Bone piles, two near the fire
            GameObject bonePile = null;
            string[] boneNames = { "bonepile_3pcs", "bonepile_2pcs", "bonepile", "BoneFragments" };
            foreach (var bn in boneNames) if (_prefabs.ContainsKey(bn)) { bonePile = _prefabs[bn]; break; }
            if (bonePile != null)
            {
                var p1 = OnGround(firePos, new Vector3(-1f, 0f, 4f));
                var p2 = OnGround(firePos, new Vector3(2f, 0f, -4.5f));
                // The results are not checked. A failed spawn means a missing pile, which
                // SafeSpawn has already logged.
                SafeSpawn(bonePile, p1, Vector3.one); SafeSpawn(bonePile, p2, Vector3.one);
                UnityEngine.Debug.Log("[AuroraMenu] Bone piles placed.");
            }

            // Stone pillars scattered by the horizon (far from camera)
            GameObject pillar = null;
            string[] pillarNames = { "RockFinger", "RockFingerBroken", "StoneTowerRuins03", "StoneTowerRuins07", "Rock_3", "Rock_4", "rock_4", "rock4_forest" };
            foreach (var pn in pillarNames) if (_prefabs.ContainsKey(pn)) { pillar = _prefabs[pn]; break; }
            if (pillar != null)
            {
                // All four offsets lie 40 to 65 units along -x from the fire. Their heights come
                // from raycasts taken before any pillar exists.
                Vector3[] spots = {
                    OnGround(firePos, new Vector3(-45f, 0f, 35f)),
                    OnGround(firePos, new Vector3(-55f, 0f, -32f)),
                    OnGround(firePos, new Vector3(-65f, 0f, 8f)),
                    OnGround(firePos, new Vector3(-40f, 0f, 42f))
                };
                int n = 0;
                foreach (var s in spots)
                {
                    var go = SafeSpawn(pillar, s, Vector3.one * 0.6f);
                    // The spin draws continue the same random sequence that the stake ring used.
                    if (go != null) { go.transform.Rotate(0f, (float)rng.NextDouble() * 360f, 0f); n++; }
                }
                UnityEngine.Debug.Log($"[AuroraMenu] Placed {n} stone pillars on the horizon.");
            }
        }

        private static void HideBackgroundscene()
        {
            // Hides each direct child of Backgroundscene except those whose names contain Light,
            // Camera, Sun, Audio or Listener, matched case-sensitively. It then switches off scene
            // roots whose lower-cased names contain cloud, weather or similar words. Every root
            // name is logged with its active state.
            GameObject bg = GameObject.Find("Backgroundscene");
            if (bg != null)
            {
                int hidden = 0;
                foreach (Transform child in bg.transform)
                {
                    if (child == null) continue;
                    string n = child.name;
                    if (n.Contains("Light") || n.Contains("Camera") || n.Contains("Sun") || n.Contains("Audio") || n.Contains("Listener"))
                        continue;
                    // Counts only children that were active before, so already hidden ones do not
                    // inflate the total.
                    if (child.gameObject.activeSelf) { child.gameObject.SetActive(false); hidden++; }
                }
                UnityEngine.Debug.Log($"[AuroraMenu] Hid {hidden} Backgroundscene children.");
            }

            // Sweep scene root GameObjects whose names look like environment/weather.
            try
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                var roots = scene.GetRootGameObjects();
                int killed = 0;
                foreach (var r in roots)
                {
                    if (r == null) continue;
                    UnityEngine.Debug.Log($"[AuroraMenu] Scene root: '{r.name}' (active={r.activeSelf})");
                    string n = r.name.ToLower();
                    // Roots are matched by substring, so any root whose name contains one of these
                    // words, such as "particles" or "vfx_", is switched off along with everything
                    // under it.
                    if (n.Contains("cloud") || n.Contains("scenery") || n.Contains("environment")
                        || n.Contains("envir") || n.Contains("weather") || n.Contains("sky_")
                        || n.Contains("vfx_") || n.Contains("particles"))
                    {
                        r.SetActive(false);
                        killed++;
                        UnityEngine.Debug.Log($"[AuroraMenu]   -> killed root: {r.name}");
                    }
                }
                UnityEngine.Debug.Log($"[AuroraMenu] Killed {killed} extra scene root(s).");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[AuroraMenu] HideBackgroundscene roots scan failed: {ex.Message}");
            }
        }

        /// <summary>Sky moon - blotchy blood moon, no halo, warm ground glow.</summary>
        private static void SpawnBloodMoon()
        {
            // Builds the moon from a sphere primitive 36 units across, at a fixed sky position
            // about 52 units along -x from the fire. It gets a generated texture and a dim warm
            // point light at its centre.
            GameObject moon = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            moon.name = "AuroraBloodMoon";
            moon.transform.position = new Vector3(-217f, 86f, 235f);
            moon.transform.localScale = Vector3.one * 36f;
            // No collider needed for a purely decorative sky body.
            var col = moon.GetComponent<Collider>();
            // Removed at once; the sphere has no other reason to keep a collider, and it would
            // otherwise catch ground raycasts made later in this frame.
            if (col != null) UnityEngine.Object.DestroyImmediate(col);

            var mr = moon.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                // Tried in order, and the first shader found in the build is used. With none
                // found, the sphere keeps its default material.
                Shader shader = Shader.Find("Unlit/Texture");
                if (shader == null) shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Unlit/Color");
                if (shader == null) shader = Shader.Find("Standard");
                if (shader != null)
                {
                    Material mat = new Material(shader);
                    mat.mainTexture = MakeBloodMoonTexture(512);
                    if (mat.HasProperty("_Color")) mat.color = new Color(1f, 0.65f, 0.40f, 1f);
                    // Scaling by 2 gives (2, 1.1, 0.6), brighter than 1, for shaders that read
                    // emission; materials without the property skip this.
                    if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", new Color(1f, 0.55f, 0.30f) * 2f);
                    mr.material = mat;
                    // Shadows are off so the large sphere does not darken the terrain below.
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                }
            }

            var glow = new GameObject("AuroraBloodMoonGlow");
            glow.transform.SetParent(moon.transform, false);
            var l = glow.AddComponent<Light>();
            l.type = LightType.Point; // soft warm falloff around the moon
            l.color = new Color(0.9f, 0.28f, 0.16f, 1f);
            l.intensity = 0.14f;      // dim ember wash on the terrain below
            // The light sits at the sphere's centre. A range of 90 from a height of 86 reaches
            // terrain around y 54 while the intensity stays low.
            l.range = 90f;

            UnityEngine.Debug.Log("[AuroraMenu] Blood moon placed.");
        }

        /// <summary>
        /// Blood-moon texture: blotchy red-to-bright noise body with
        /// scattered dark maroon hollows.
        /// </summary>
        private static Texture2D MakeBloodMoonTexture(int size)
        {
            // No mipmaps, matching the Apply(false) at the end. The texture is built in memory and
            // not saved.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = "AuroraBloodMoonTex";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color bright = new Color(1.00f, 0.55f, 0.32f); // light/white-ish red
            Color mid    = new Color(0.55f, 0.18f, 0.10f); // strong red
            Color dark   = new Color(0.25f, 0.06f, 0.03f); // deep maroon

            // A row-major buffer: pixel (x, y) is at index y * size + x.
            var pixels = new Color[size * size];
            float inv = 1f / size;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x * inv;
                    float v = y * inv;
                    // Layered blobby noise -> soft, uneven rings/blotches.
                    float n = Mathf.PerlinNoise(u * 3f, v * 3f) * 1.0f
                            + Mathf.PerlinNoise(u * 8f, v * 8f) * 0.5f
                            + Mathf.PerlinNoise(u * 22f, v * 22f) * 0.25f;
                    // The three octave weights sum to 1 + 0.5 + 0.25 = 1.75, so dividing brings n
                    // back to roughly 0 to 1 for the lerp from mid to bright.
                    n /= 1.75f;
                    Color c = Color.Lerp(mid, bright, n);
                    pixels[y * size + x] = c;
                }
            }

            // Deterministic scatter of dark hollows.
            var rng = new System.Random(666);
            // The fixed seed puts the hollows in the same places on every run.
            int embers = 42;
            for (int e = 0; e < embers; e++)
            {
                int cx = rng.Next(size);
                int cy = rng.Next(size);
                // The radius runs from 6 to 27 pixels, since Next(0, 22) gives 0 to 21.
                int r = 6 + rng.Next(0, 22);
                float strength = 0.45f + (float)rng.NextDouble() * 0.40f;
                for (int dy = -r; dy <= r; dy++)
                {
                    int py = cy + dy;
                    // Hollows near an edge are clipped there, not wrapped to the other side.
                    if (py < 0 || py >= size) continue;
                    for (int dx = -r; dx <= r; dx++)
                    {
                        int px = cx + dx;
                        if (px < 0 || px >= size) continue;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        if (d > r) continue;
                        // Linear falloff so the hollow fades at its edge, not abruptly.
                        float t = (1f - d / r) * strength;
                        int idx = py * size + px;
                        pixels[idx] = Color.Lerp(pixels[idx], dark, t);
                    }
                }
            }

            tex.SetPixels(pixels);
            // Uploads the pixel buffer to the GPU; without Apply, the SetPixels changes would not
            // show.
            tex.Apply(false);
            return tex;
        }

        private static void HideClouds()
        {
            // Scans every loaded Transform, whether in a scene or an asset. It hides active scene
            // objects whose lower-cased names suggest clouds or weather, logging the full path of
            // each.
            int hidden = 0;
            foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (t == null) continue;
                // Assets that are not in a loaded scene report a scene with no roots and are
                // skipped, so templates stay as they are.
                if (t.gameObject.scene.rootCount == 0) continue; // prefab asset
                // Children of an object hidden earlier in this scan are no longer active in the
                // hierarchy and are skipped.
                if (!t.gameObject.activeInHierarchy) continue;
                string n = t.name.ToLower();
                if (n.Contains("cloud") || n.Contains("weather") || n.StartsWith("envir_") || n.Contains("clouds_"))
                {
                    string path = t.name;
                    // Walks up the parents to build a slash-separated path, used only for the log.
                    for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
                    UnityEngine.Debug.Log("[AuroraMenu] Cloud-ish hit: " + path);
                    t.gameObject.SetActive(false);
                    hidden++;
                }
            }
            UnityEngine.Debug.Log($"[AuroraMenu] HideClouds killed {hidden}.");
        }

        // Hide OLD rocks2 from Static/props_al meadow
        private static void HideMeadowRocks()
        {
            // Hides Static/props_al/Rocks2 as one group, and does nothing if any part of that path
            // is missing.
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj == null) return;
            Transform propsAl = staticObj.transform.Find("props_al");
            if (propsAl == null) return;
            Transform rocks2 = propsAl.Find("Rocks2");
            if (rocks2 != null)
            {
                rocks2.gameObject.SetActive(false);
                UnityEngine.Debug.Log("[AuroraMenu] Meadow rocks (Rocks2) hidden.");
            }
        }

        // Strip pines from the plains - no tree replacements. Just hides
        // the meadow pines so the scenery is bare grass.
        private static void ReplacePinesWithBeech()
        {
            GameObject staticObj = GameObject.Find("Static");
            if (staticObj == null) return;
            Transform propsAl = staticObj.transform.Find("props_al");
            if (propsAl == null) return;
            Transform pines = propsAl.Find("Pines");
            if (pines == null) return;

            // Children are gathered first and hidden afterwards. The reported count covers every
            // direct child of Pines, including ones that were already inactive.
            List<Transform> allTrees = new List<Transform>();
            foreach (Transform p in pines) allTrees.Add(p);

            foreach (var t in allTrees)
                t.gameObject.SetActive(false);

            UnityEngine.Debug.Log($"[AuroraMenu] Plains: hid {allTrees.Count} pines, no tree replacements.");
        }

        // Plains = dark maroon night, just enough to read the scenery
        private static void ApplyPlainsLighting()
        {
            // Sets a very dark red night on the fog, the ambient light, the Backgroundscene
            // directional light and the skybox, and hides the skybox sun. Unlike
            // ApplyMountainNightLighting, it leaves the Static spot lights and fog planes alone.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = new Color(0.015f, 0.006f, 0.003f, 1f);
            RenderSettings.fogDensity = 0.028f;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.010f, 0.004f, 0.003f, 1f);
            RenderSettings.ambientIntensity = 0.010f;

            GameObject bg = GameObject.Find("Backgroundscene");
            if (bg != null)
            {
                var dirLight = bg.transform.Find("Directional Light");
                if (dirLight != null)
                {
                    var l = dirLight.GetComponent<Light>();
                    if (l != null)
                    {
                        l.color = new Color(0.55f, 0.15f, 0.06f, 1f);
                        l.intensity = 0.025f;
                        // Euler(5, 25, 0) keeps the light just 5° below horizontal, a low raking
                        // angle.
                        l.transform.rotation = Quaternion.Euler(5f, 25f, 0f);
                    }
                }
            }

            // The skybox material is edited in place, not copied, so these values stay on it for
            // the rest of the session.
            var skyMat = RenderSettings.skybox;
            if (skyMat != null)
            {
                if (skyMat.HasProperty("_Exposure")) skyMat.SetFloat("_Exposure", 0.005f);
                if (skyMat.HasProperty("_Tint")) skyMat.SetColor("_Tint", new Color(0.02f, 0.008f, 0.005f, 1f));
                if (skyMat.HasProperty("_SkyTint")) skyMat.SetColor("_SkyTint", new Color(0.02f, 0.008f, 0.005f, 1f));
                // Hide the skybox sun disc.
                if (skyMat.HasProperty("_SunDisk")) skyMat.SetFloat("_SunDisk", 0f);
                // Only the properties the current skybox shader defines are written.
                if (skyMat.HasProperty("_SunSize")) skyMat.SetFloat("_SunSize", 0f);
            }

            UnityEngine.Debug.Log("[AuroraMenu] Plains lighting applied (night).");
        }

        // Warm pollen particles instead of snow
        private static void SpawnPollenParticles()
        {
            // Adds a slow golden particle emitter 8 units above MenuFire, or above a fixed
            // fallback point, over a 60 by 60 box.
            GameObject staticObj = GameObject.Find("Static");
            Transform fire = staticObj != null ? staticObj.transform.Find("MenuFire") : null;
            Vector3 firePos = fire != null ? fire.position : new Vector3(-165f, 54f, 229f);

            GameObject emitter = new GameObject("PlainsPollen");
            emitter.transform.position = firePos + Vector3.up * 8f;

            ParticleSystem ps = emitter.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 12f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.10f);
            main.startColor = new Color(1f, 0.92f, 0.55f, 0.45f); // warm golden
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A negative gravity modifier pushes the particles slightly upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f); // slight upward drift

            var emission = ps.emission;
            // At steady state, 25 particles per second for 12 seconds gives about 300 alive, half
            // the 600 cap.
            emission.rateOverTime = 25f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(60f, 4f, 60f);

            var renderer = emitter.GetComponent<ParticleSystemRenderer>();
            // The render mode and material are set only when the fire exists; otherwise the
            // renderer keeps its defaults.
            if (renderer != null && fire != null)
            {
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                foreach (var existing in fire.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (existing == null || existing.material == null) continue;
                    Material m = new Material(existing.material);
                    if (m.HasProperty("_TintColor"))
                        m.SetColor("_TintColor", new Color(1f, 0.92f, 0.55f, 0.45f));
                    if (m.HasProperty("_Color"))
                        m.SetColor("_Color", new Color(1f, 0.92f, 0.55f, 0.45f));
                    renderer.material = m;
                    break;
                }
            }

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 0.15f;
            noise.damping = true;

            ps.Play();
            UnityEngine.Debug.Log("[AuroraMenu] Pollen particles spawned.");
        }

        // Calls an init method under a per-step try/catch so a single failure can't
        // abort the rest of the Start coroutine.
        internal static void RunStep(string name, Action a)
        {
            // The step name is logged before the step runs, so the last such line in a log names
            // the step that was in progress.
            UnityEngine.Debug.Log($"[AuroraMenu] >>> step: {name}");
            // The exception's full text, stack trace included, is logged, and the coroutine then
            // moves on to the next step.
            try { a(); }
            catch (Exception ex) { UnityEngine.Debug.LogError($"[AuroraMenu] step '{name}' threw: {ex}"); }
        }

        // Custom logo on the main menu
        private static void ApplyCustomLogo(FejdStartup instance)
        {
            // Loads logo.png from the plugin's config directory and keys out near-black pixels
            // when the image has no transparency. The result goes on menu Images found by object
            // name or sprite name. Any exception is logged and ends the method.
            try
            {
                // Uses RenriVan.AuroraPaths.ConfigDir, not the BepInEx Paths.ConfigPath used for
                // the music.
                string logoPath = System.IO.Path.Combine(RenriVan.AuroraPaths.ConfigDir, "logo.png");
                if (!System.IO.File.Exists(logoPath))
                {
                    UnityEngine.Debug.Log("[AuroraMenu] No custom logo at " + logoPath + " — keeping default.");
                    return;
                }
                byte[] bytes = System.IO.File.ReadAllBytes(logoPath);
                // The 2 by 2 size is a placeholder; LoadImage resizes the texture to the image's
                // dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Use reflection to avoid compile-time dep on UnityEngine.ImageConversionModule
                var loadImg = HarmonyLib.AccessTools.Method("UnityEngine.ImageConversion:LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
                // The method is looked up by name at run time. If it cannot be found, loaded stays
                // false and the warning below fires.
                bool loaded = loadImg != null && (bool)loadImg.Invoke(null, new object[] { tex, bytes });
                if (!loaded)
                {
                    UnityEngine.Debug.LogWarning("[AuroraMenu] logo.png failed to decode.");
                    return;
                }
                tex.name = "AuroraCustomLogo";
                tex.filterMode = FilterMode.Bilinear;
                // Black-is-transparent: if the PNG has no alpha channel (RGB only), key
                // out black pixels (and dark antialias fringe) so the logo blends with
                // the background instead of showing as a black square.
                try
                {
                    Color32[] px = tex.GetPixels32();
                    bool hasAlpha = false;
                    // Samples about 2,000 pixels rather than all of them. A 512 by 256 image has
                    // 131,072 pixels, so step is 65 and about 2,017 are checked. Any sampled alpha
                    // under 240 counts as existing transparency.
                    int step = Mathf.Max(1, px.Length / 2000);
                    for (int i = 0; i < px.Length; i += step) if (px[i].a < 240) { hasAlpha = true; break; }
                    if (!hasAlpha)
                    {
                        for (int i = 0; i < px.Length; i++)
                        {
                            Color32 c = px[i];
                            // Weighted luminance with green counting most; the thresholds 0.012
                            // and 0.030 equal about 3 and 7.7 on the 0–255 scale.
                            float lum = (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;
                            // Below 0.012 a pixel becomes fully transparent; between 0.012 and
                            // 0.030 its alpha ramps up. A luminance of 0.021 gives (0.009 / 0.018)
                            // × 255 = 127.5, stored as 127. Brighter pixels keep their alpha.
                            if (lum < 0.012f) c.a = 0;
                            else if (lum < 0.030f) c.a = (byte)Mathf.Clamp((lum - 0.012f) / 0.018f * 255f, 0f, 255f);
                            px[i] = c;
                        }
                        tex.SetPixels32(px);
                        // Uploads the keyed pixels; without this the sprite would show the unkeyed
                        // image.
                        tex.Apply(false);
                    }
                    else
                    {
                        UnityEngine.Debug.Log("[AuroraMenu] logo.png already has alpha — using it as-is.");
                    }
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[AuroraMenu] Logo alpha-key skipped: " + e.Message); }
                // A centre pivot, 100 pixels per unit, and a full-rect mesh so transparent areas
                // are not cut away.
                Sprite spriteObj = Sprite.Create(tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                spriteObj.name = "AuroraCustomLogo";
                // Stamp onto every Image whose sprite is part of the menu's logo. We
                // detect by looking at the current sprite's name (vanilla uses "logo2_menu"
                // / "valheim_logo") OR by checking the GameObject name ("LOGO").
                var allImages = Resources.FindObjectsOfTypeAll<UnityEngine.UI.Image>();
                int stamped = 0;
                foreach (var img in allImages)
                {
                    // Images without a sprite are skipped. Images on template assets are included,
                    // since FindObjectsOfTypeAll covers them.
                    if (img == null || img.sprite == null || img.gameObject == null) continue;
                    bool isVanillaLogo = string.Equals(img.gameObject.name, "LOGO", System.StringComparison.OrdinalIgnoreCase);
                    string cur = (img.sprite.name ?? "").ToLower();
                    // An Image stamped earlier carries the sprite name AuroraCustomLogo, which
                    // none of these substrings match. On a later menu start, such an Image is
                    // found only through the LOGO object name.
                    bool spriteLooksLogo = cur.Contains("logo2_menu") || cur.Contains("valheim_logo") || cur.Contains("logo_text");
                    if (isVanillaLogo || spriteLooksLogo)
                    {
                        img.sprite = spriteObj;
                        // preserveAspect stops the new image from being stretched to the old
                        // logo's rectangle.
                        img.preserveAspect = true;
                        var rt = img.rectTransform;
                        if (rt != null)
                        {
                            // Scale the logo to 95% and move it 90 units UP.
                            rt.localScale = new Vector3(0.95f, 0.95f, 1f);
                            rt.anchoredPosition = rt.anchoredPosition + new Vector2(0f, 90f);
                        }
                        stamped++;
                    }
                }
                // With no match, active Images with short sprite names are logged as hints to
                // which Image holds the logo.
                if (stamped == 0)
                {
                    UnityEngine.Debug.LogWarning("[AuroraMenu] No menu logo Image found by sprite name. Candidates:");
                    foreach (var img in allImages)
                    {
                        if (img == null || img.sprite == null || img.gameObject == null) continue;
                        if (!img.gameObject.activeInHierarchy) continue;
                        string s = img.sprite.name ?? "";
                        // Only names of 1 to 39 characters are listed, to keep the output short.
                        if (s.Length > 0 && s.Length < 40)
                            UnityEngine.Debug.LogWarning($"  Image sprite '{s}' on GO '{img.gameObject.name}'");
                    }
                }
                else
                {
                    UnityEngine.Debug.Log($"[AuroraMenu] Custom logo applied ({tex.width}x{tex.height}) → {stamped} Image(s).");
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged, and the menu keeps whatever logo it had.
                UnityEngine.Debug.LogError($"[AuroraMenu] Custom logo error: {ex}");
            }
        }
    }
}
