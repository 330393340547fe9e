/*
 * Holds the mod's configuration and entry point. Boot sets up the logger and config file, stops at
 * once when ServerGuard rejects a headless instance, binds the settings read elsewhere (drop
 * chances, exclusion and force patterns), and applies the Harmony patches for this namespace only
 * when Enabled is true; OnDestroy removes them. VanillaPieceNames is a case-insensitive set built
 * from a fixed list of piece prefab names. ServerBlueprintRescan reruns the blueprint scan on a
 * timer a fixed number of times, and ServerGuard compares a SHA-256 of the configured password
 * with a stored hex value on instances with no graphics device.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using RenriVan;

namespace AuroraBlueprints;

public class Plugin : MonoBehaviour
{
    /// <summary>
    /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made under
    /// this id.
    /// </summary>
    public const string PluginGUID    = "aurora.blueprints";
    public const string PluginName    = "Aurora Blueprints";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// Static accessors assigned at the start of Boot; other classes such as BlueprintDrops log
    /// through Plugin.Log, which stays null until Boot runs.
    /// </summary>
    public static Plugin Instance { get; private set; } = null!;
    public static ManualLogSource Log { get; private set; } = null!;
    /// <summary>
    /// Instance field that ServerGuard binds into, so it must be assigned before ServerGuard.Init
    /// is called.
    /// </summary>
    internal ConfigFile Config = null!;

    // Master toggle
    public static ConfigEntry<bool>   Enabled          = null!;

    // Drop-on-kill chances (0–100)
    public static ConfigEntry<float>  MobDropChance    = null!;
    /// <summary>
    /// Percent values, divided by 100 in the OnDeath postfix; nothing here clamps them to 0–100.
    /// </summary>
    public static ConfigEntry<float>  BossDropChance   = null!;

    // Comma-separated prefab names that must NEVER be converted to blueprints,
    // even if they're a non-decorative modded thing we can't otherwise tell
    // apart. Supports trailing * (prefix match), leading * (suffix match),
    // and *x* (contains).
    public static ConfigEntry<string> ExcludePrefabs       = null!;

    // Comma-separated prefab name patterns that should ALWAYS become a
    // blueprint AND be removed from the Hammer, even if they'd normally be
    // kept (e.g. Crafting-category stations, which normally stay buildable).
    // Uses the same wildcard syntax as ExcludePrefabs.
    public static ConfigEntry<string> ForceBlueprintPrefabs = null!;

    /// <summary>
    /// Null when Boot returned before patching, which the null-conditional call in OnDestroy allows
    /// for.
    /// </summary>
    private Harmony? _harmony;

    // ── Boot ──────────────────────────────────────────────────────────────────

    public void Boot(CoreContext ctx)
    {
        // Instance and Log are set first because ServerGuard.Init writes through Plugin.Log.
        Instance = this;
        Log      = BepInEx.Logging.Logger.CreateLogSource(PluginName);
        // saveOnInit writes the file as soon as it is created, so bound entries with their
        // defaults show up on disk.
        Config   = new ConfigFile(AuroraPaths.ConfigFile("aurora.blueprints.cfg"), saveOnInit: true);

        // On rejection Boot returns before binding any other entry or patching, so those static
        // entries stay null and no patch runs.
        if (!ServerGuard.Init(this)) return;

        // ── Config bindings ───────────────────────────────────────────────────

        Enabled = Config.Bind("General", "Enabled", true,
            "Master toggle for the mod.");

        // Defaults exclude one named piece and every name starting with "woodfrozen_beam".
        ExcludePrefabs = Config.Bind("General", "ExcludePrefabs",
            "piece_aurora_sacrificial_altar,woodfrozen_beam*",
            "Comma-separated prefab names that should NEVER be converted to " +
            "blueprints, even if modded. Use trailing * for prefix match " +
            "(e.g., 'woodfrozen_beam*' matches woodfrozen_beam, " +
            "woodfrozen_beam2, etc.). Use leading * for suffix match (e.g., " +
            "'*_bench' matches iron_bench, wood_bench, etc.). Use '*x*' for " +
            "a contains match.");

        // Default pattern matches any prefab name containing "boatyard".
        ForceBlueprintPrefabs = Config.Bind("General", "ForceBlueprintPrefabs",
            "*boatyard*",
            "Comma-separated prefab name patterns (same wildcard rules as " +
            "ExcludePrefabs) that should ALWAYS be converted to a blueprint " +
            "AND removed from the Hammer, even if they'd normally be kept " +
            "(e.g. Crafting-category stations). Use this to make a station " +
            "like the BoatAdditions Shipyard a blueprint reward instead of " +
            "directly buildable. Verify the real prefab name from a server " +
            "item-dump once the mod is installed.");

        // Defaults of 1% for mobs and 10% for bosses match the fallbacks used in the OnDeath
        // postfix when an entry is null.
        MobDropChance = Config.Bind("Drops", "MobDropChance", 1f,
            "Percent chance (0-100) for a regular monster to drop a random " +
            "blueprint on death.");

        BossDropChance = Config.Bind("Drops", "BossDropChance", 10f,
            "Percent chance (0-100) for a boss to drop a random blueprint " +
            "on death.");

        // Config is still bound and saved when disabled, but no patch is applied, so no drop, glow
        // or command hook runs.
        if (!Enabled.Value)
        {
            Log.LogInfo("AuroraBlueprints disabled via config.");
            return;
        }

        // ── Patches ───────────────────────────────────────────────────────────

        _harmony = new Harmony(PluginGUID);
        // Patches only the types in this namespace, so both BlueprintDrops and BlueprintHammerItem
        // postfixes are covered by the one Harmony instance.
        HarmonyUtil.PatchAllInNamespace(_harmony, "AuroraBlueprints");

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }

    /// <summary>
    /// Unity message called when this component is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        _harmony?.UnpatchSelf();
    }

    // ── Known vanilla prefab names ────────────────────────────────────────────

    private static readonly string[] _vanillaPieceArray = new[]
    {
        // Misc / repair
        "piece_repair",
        // Wood stacks
        "wood_stack","wood_fine_stack","wood_core_stack","wood_yggdrasil_stack","blackwood_stack",
        // Stone/ore/material piles
        "stone_pile","coal_pile","blackmarble_pile","grausten_pile","skull_pile","bone_stack",
        // Fire / heat sources
        "fire_pit","fire_pit_iron","bonfire","hearth",
        // Portals & special
        "portal_wood","portal_stone","guard_stone",
        // Water vehicles
        "Cart","Raft","Karve","VikingShip","VikingShip_Ashlands","BatteringRam","Catapult",
        // Misc utility
        "piece_shieldgenerator","piece_ArcheryTarget","piece_TrainingDummy","Placeable_HardRock",
        "piece_asksvinskeleton","piece_beehive","piece_sapcollector","incinerator","piece_wisplure",
        "piece_cartographytable","piece_bathtub","piece_barber","fermenter","piece_turret",
        "piece_trap_troll",
        // Holiday decorations
        "piece_gift1","piece_gift2","piece_gift3","piece_xmastree","piece_xmasgarland",
        "piece_xmascrown","piece_mistletoe","piece_jackoturnip","piece_maypole",
        "piece_CelebrationGarland","piece_FairylightGarland",
        // Wood building
        "wood_wall_quarter","wood_wall_half","woodwall","wood_wall_roof","wood_wall_roof_upsidedown",
        "wood_wall_roof_top","wood_wall_roof_45","wood_wall_roof_45_upsidedown","wood_wall_roof_top_45",
        "wood_window","wood_floor_1x1","wood_floor","wood_stair","wood_stepladder","wood_roof",
        "wood_roof_top","wood_roof_ocorner","wood_roof_icorner","wood_roof_45","wood_roof_top_45",
        "wood_roof_ocorner_45","wood_roof_icorner_45","wood_pole","wood_pole2","wood_beam_1","wood_beam",
        "wood_beam_26","wood_beam_45","wood_door","wood_gate","wood_dragon1","wood_fence","stake_wall",
        "piece_sharpstakes","wood_pole_log","wood_pole_log_4","wood_wall_log","wood_wall_log_4x0.5",
        "wood_log_26","wood_log_45",
        // Darkwood
        "darkwood_roof","darkwood_roof_top","darkwood_roof_ocorner","darkwood_roof_icorner",
        "darkwood_roof_45","darkwood_roof_top_45","darkwood_roof_ocorner_45","darkwood_roof_icorner_45",
        "darkwood_pole","darkwood_pole4","darkwood_beam","darkwood_beam_26","darkwood_beam_45",
        "darkwood_beam4x4","darkwood_gate","darkwood_decowall","darkwood_arch","darkwood_raven","darkwood_wolf",
        "piece_dvergr_stake_wall","piece_dvergr_sharpstakes","piece_dvergr_spiralstair","piece_dvergr_spiralstair_right",
        "piece_hexagonal_door",
        // Dvergr metal
        "iron_floor_1x1_v2","iron_floor_2x2","iron_wall_1x1","iron_wall_2x2","piece_dvergr_metal_wall_2x2",
        "woodiron_pole","woodiron_beam","woodiron_beam_26","woodiron_beam_45","iron_grate","crystal_wall_1x1",
        // Ashlands
        "ashwood_wall_2x2","ashwood_halfwall_1x2","ashwood_quarterwall_1x1","ashwood_wall_arch",
        "ashwood_decowall_2x2","ashwood_decowall_tree","ashwood_decowall_divider","ashwood_floor_2x2",
        "ashwood_floor_1x1","ashwood_deco_floor","ashwood_arch_big","ashwood_beam_1m","ashwood_beam_2m",
        "ashwood_pole_1m","ashwood_pole_2m","ashwood_wall_beam_26","ashwood_wall_cross_26","ashwood_wall_beam_45",
        "ashwood_wall_cross_45","ashwood_wall_roof_26","ashwood_wall_roof_26_upsidedown","ashwood_wall_roof_45",
        "ashwood_wall_roof_45_upsidedown","ashwood_stair","ashwood_door","piece_stakewall_blackwood",
        // Stone
        "stone_wall_1x1","stone_wall_2x1","stone_wall_4x2","stone_pillar","stone_arch","stone_floor_2x2","stone_stair",
        // Blackmarble
        "blackmarble_1x1","blackmarble_2x1x1","blackmarble_2x2x2","blackmarble_floor","blackmarble_floor_triangle",
        "blackmarble_stair","blackmarble_tip","blackmarble_base_1","blackmarble_basecorner","blackmarble_out_1",
        "blackmarble_outcorner","blackmarble_arch","blackmarble_column_1","blackmarble_column_2",
        // Grausten
        "Piece_grausten_stone_ladder","piece_grausten_stonestair","Piece_grausten_floor_1x1","Piece_grausten_floor_2x2",
        "Piece_grausten_floor_4x4","Piece_grausten_pillarbase_small","Piece_grausten_pillarbase_medium",
        "Piece_grausten_pillarbase_tapered","Piece_grausten_pillarbase_tapered_inverted","Piece_grausten_pillarbeam_small",
        "Piece_grausten_pillarbeam_medium","Piece_grausten_pillar_arch_small","Piece_grausten_pillar_arch",
        "Piece_grausten_wall_arch","Piece_grausten_wall_arch_inverted","Piece_grausten_wall_1x2","Piece_grausten_wall_2x2",
        "Piece_grausten_wall_4x2","Piece_grausten_window_2x2","Piece_grausten_window_4x2","piece_grausten_roof_45",
        "piece_grausten_roof_45_corner","piece_grausten_roof_45_corner2","piece_grausten_roof_45_arch",
        "piece_grausten_roof_45_arch_corner","piece_grausten_roof_45_arch_corner2","flametal_gate",
        "Piece_flametal_pillar","Piece_flametal_beam",
        // Terrain / furniture / decorative
        "raise","paved_road","mud_road","bed","piece_bed02","ashwood_bed",
        "piece_chest_wood","piece_chest","piece_chest_private","piece_chest_blackmetal","piece_chest_barrel",
        "piece_chest_treasure","treasure_pile","treasure_stack",
        "piece_chair","piece_chair02","piece_chair03","piece_bench01","piece_logbench01","piece_blackmarble_bench",
        "piece_blackwood_bench01","piece_throne01","piece_throne02","piece_blackmarble_throne","piece_bone_throne",
        "piece_table","piece_table_round","piece_table_oak","piece_blackmarble_table",
        "piece_walltorch","piece_groundtorch","piece_groundtorch_wood","piece_groundtorch_green","piece_groundtorch_blue",
        "piece_groundtorch_mist","piece_brazierfloor01","piece_brazierfloor02","piece_brazierceiling01",
        "Candle_resin","piece_Lavalantern","piece_dvergr_lantern","piece_dvergr_lantern_pole",
        "itemstand","itemstandh","ArmorStand","sign",
        "rug_Bjorn","rug_wolf","rug_deer","rug_fur","rug_hare","rug_asksvin","rug_straw","jute_carpet","jute_carpet_blue",
        "piece_banner01","piece_banner02","piece_banner03","piece_banner04","piece_banner05","piece_banner06",
        "piece_banner07","piece_banner08","piece_banner09","piece_banner10","piece_banner11",
        "piece_cloth_hanging_door","piece_cloth_hanging_door_blue","piece_cloth_hanging_door_blue2",
        "piece_pot1","piece_pot2","piece_pot3",
        // Crafting stations and their extensions
        "piece_workbench","piece_workbench_ext1","piece_workbench_ext2","piece_workbench_ext3","piece_workbench_ext4",
        "forge","forge_ext1","forge_ext2","forge_ext3","forge_ext4","forge_ext5","forge_ext6",
        "piece_cookingstation","piece_cookingstation_iron","piece_cauldron",
        "cauldron_ext1_spice","cauldron_ext3_butchertable","cauldron_ext4_pots",
        "cauldron_ext5_mortarandpestle","cauldron_ext6_rollingpins",
        "piece_oven","piece_preptable","piece_MeadCauldron",
        "smelter","blastfurnace","charcoal_kiln","windmill","piece_spinningwheel","eitrrefinery",
        "piece_artisanstation","artisan_ext1",
        "blackforge","blackforge_ext1","blackforge_ext2_vise","blackforge_ext3_metalcutter","blackforge_ext4_gemcutter",
        "piece_stonecutter",
        "piece_magetable","piece_magetable_ext","piece_magetable_ext2","piece_magetable_ext3"
    };

    /// <summary>
    /// Case-insensitive set built once from the array, so "Forge" and "forge" match the same entry.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> VanillaPieceNames =
        new(_vanillaPieceArray, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Periodic safety-net rescan that creates any missing blueprints.
/// </summary>
public class ServerBlueprintRescan : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// First scan comes 25 seconds after updates start, then every 35 seconds.
    /// </summary>
    private float _timer = 25f;
    private int _runs;
    /// <summary>
    /// Seven runs, so the last comes 25 + 6 × 35 = 235 seconds after updates begin.
    /// </summary>
    private const int MaxRuns = 7;

    private void Update()
    {
        // Counts down by frame time, so the interval follows game time rather than frame count.
        _timer -= UnityEngine.Time.deltaTime;
        if (_timer > 0f) return;
        // Reset before the work, so a run that throws still waits the full 35 seconds for the
        // next.
        _timer = 35f;
        _runs++;
        // Each call sits in its own try so a failure in one neither skips the other nor stops the
        // run counter.
        try { BlueprintManager.ScanAndCreateBlueprints(); } catch { }
        // This one prefab is passed by its exact name on every run, apart from the general scan.
        try { BlueprintManager.EnsureBlueprintFor("BBA_Boatyard"); } catch { }
        // Disabling the component stops Unity from calling Update, which ends the rescans for
        // good.
        if (_runs >= MaxRuns) enabled = false;
    }
}

/// <summary>
/// Password lock — placed at top of every mod.
/// Dedicated server: reads password from config, hashes it, allows if match.
/// Game client: skips check entirely.
/// </summary>
public static class ServerGuard
{
    // SHA256 of the correct server password. Set this before compiling.
    private const string PasswordHash =
        "e7aab22a4200ed38c615552e666633ba96140d314df8e1c00d08b886527a1dd4";

    /// <summary>
    /// Section and key land in the same config file as the rest of the plugin's settings.
    /// </summary>
    private const string ConfigSection = "Protection";
    private const string ConfigKey     = "password";

    /// <summary>
    /// Kept in a field after Init binds it, so the entry stays reachable after Init returns.
    /// </summary>
    private static ConfigEntry<string>? _cfgPassword;

    /// <summary>
    /// Returns true if this instance is allowed to run (client or valid server).
    /// Returns false if the server password is wrong — caller should return early.
    /// </summary>
    public static bool Init(Plugin plugin)
    {
        // Bind keeps an existing value from the file; only a fresh file gets the placeholder
        // default.
        _cfgPassword = plugin.Config.Bind(ConfigSection, ConfigKey,
            "enter_password_here",
            "Server password required to run Aurora Blueprints on a dedicated server. " +
            "Leave as-is on game clients — this check is ignored there.");

        // graphicsDeviceType == 4 reliably identifies a headless dedicated server
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            // Any real graphics device counts as a client, which is allowed without reading the
            // password.
            Plugin.Log.LogInfo("[ServerGuard] Running on client - auth skipped");
            return true;
        }

        // Surrounding whitespace is removed before hashing and a null value becomes empty, so "
        // abc " and "abc" hash the same.
        string entered = _cfgPassword.Value?.Trim() ?? string.Empty;

        // Compared as lowercase hex strings with ordinal equality, so the stored value must also
        // be lowercase.
        if (HashPassword(entered) == PasswordHash)
        {
            Plugin.Log.LogInfo("[ServerGuard] Server auth OK.");
            return true;
        }

        Plugin.Log.LogError(
            "══════════════════════════════════════════════════\n" +
            "  INVALID PASSWORD — Aurora Blueprints will not load.\n" +
            "  Set the correct password in:\n" +
            "  BepInEx/config/aurora.blueprints.cfg\n" +
            "  under [Protection] > password\n" +
            "══════════════════════════════════════════════════");
        // The caller stops Boot on false, so nothing is patched.
        return false;
    }

    private static string HashPassword(string input)
    {
        // using disposes the hash object when the method returns.
        using var sha    = System.Security.Cryptography.SHA256.Create();
        // Hashed as UTF-8 bytes, so non-ASCII characters in the password count by their UTF-8
        // encoding.
        var       bytes  = System.Text.Encoding.UTF8.GetBytes(input);
        var       hash   = sha.ComputeHash(bytes);
        var       sb     = new System.Text.StringBuilder(64);
        // "x2" gives two lowercase hex digits per byte: 32 bytes become 64 characters, matching
        // the builder's capacity and the stored value's format.
        foreach (byte b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
