/*
 * Declares the Episode III tuning values as static BepInEx ConfigEntry fields and registers them
 * with the mod's ConfigFile in one pass. Init binds each field to a section and key, giving a
 * default and the text shown to users. Later code reads the current setting through the field's
 * Value. The fields are plain static references, so they stay null until Init has run, and any
 * read of Value before then throws a NullReferenceException. Several sections reuse the key
 * "Enabled", which works because BepInEx identifies an entry by its section and key together.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RenriVan.Episode3
{
    /// <summary>
    /// Configuration for the Episode III systems.
    /// </summary>
    public static class Episode3Config
    {
        // General (Feature 18)
        public static ConfigEntry<bool>  Enabled;
        public static ConfigEntry<float> AutosaveIntervalSeconds;
        /// <summary>
        /// KeyCode is a UnityEngine enum, which is why UnityEngine is imported; BepInEx writes enum
        /// entries to the file by their names.
        /// </summary>
        public static ConfigEntry<KeyCode> HudToggleKey;

        // Capital Score (Feature 17)
        public static ConfigEntry<float> CapitalPerCoin;
        /// <summary>
        /// Like CapitalPerCoin, these are per-unit multipliers: with defaults, 10 resource units
        /// delivered are worth 20 points and 3 new tiles are worth 15.
        /// </summary>
        public static ConfigEntry<float> CapitalPerUnionResource;
        public static ConfigEntry<float> CapitalPerTileExplored;
        public static ConfigEntry<float> SkillPointThreshold;   // base cost of the first tier
        public static ConfigEntry<float> TierCapitalGrowth;     // each tier costs more than the last

        // Trade Unions (Feature 14)
        public static ConfigEntry<bool>   WarEnabled;
        /// <summary>
        /// The War entries are bound even though WarEnabled defaults to false, so their keys still
        /// appear in the War section of the file.
        /// </summary>
        public static ConfigEntry<float>  WarBarGoal;
        public static ConfigEntry<float>  WarDamageGoal;
        /// <summary>
        /// The field has a War prefix but its key in the file is just VaultLeechPerMinute under the
        /// War section, so searching the file for the field name finds nothing.
        /// </summary>
        public static ConfigEntry<float>  WarVaultLeechPerMinute;
        public static ConfigEntry<float>  WarExtraDamageMult;
        public static ConfigEntry<KeyCode> DeclareWarKey;

        // Influence / territory. Ownership is no longer pre-assigned: claims grow
        // out of Influence the owner earns simply by building in an area.
        public static ConfigEntry<bool>  InfluenceEnabled;
        public static ConfigEntry<float> InfluenceRadius;
        public static ConfigEntry<float> InfluenceClaimThreshold; // legacy, unused
        /// <summary>
        /// Min and Max are separate ints and nothing in this class links them; with defaults 3 and
        /// 6, the description says each +1 influence takes somewhere from 3 to 6 pieces.
        /// </summary>
        public static ConfigEntry<int>   InfluencePerPiecesMin;
        public static ConfigEntry<int>   InfluencePerPiecesMax;
        public static ConfigEntry<float> InfluenceClaimCost;
        public static ConfigEntry<float> InfluenceExpandStep;
        /// <summary>
        /// Counted in cells, not metres like InfluenceRadius; with the 32 m cells named in its
        /// description, the default 14 cells cover 14 × 32 × 32 = 14,336 square metres.
        /// </summary>
        public static ConfigEntry<int>   InfluenceClaimCells;
        public static ConfigEntry<int>   InfluenceExpandCells;

        // Mod guard (Feature 14g)
        public static ConfigEntry<bool>   ModGuardEnabled;
        public static ConfigEntry<bool>   ModGuardKick;
        public static ConfigEntry<int>    ModGuardGraceSeconds;
        /// <summary>
        /// Held as one comma-separated string rather than a list, so any reader of Value has to
        /// split it into GUIDs.
        /// </summary>
        public static ConfigEntry<string> ModGuardExtraAllowed;

        // Border clashes — discrete PvP contests replacing the legacy war system.
        public static ConfigEntry<bool>  ClashEnabled;
        public static ConfigEntry<float> ClashSwallowRadius;
        public static ConfigEntry<int>   ClashCooldownMinutes;

        // Haul tax — everything picked up in a union's land is taxed into its vault.
        public static ConfigEntry<bool>  HaulTaxEnabled;
        /// <summary>
        /// A fraction despite the Percent in its name: per its description, 0.5 sends 10 of a
        /// 20-item pickup to the vault.
        /// </summary>
        public static ConfigEntry<float> HaulTaxPercent;

        // Land Rush — the opening window of a season: fast claims, nobody locked out.
        public static ConfigEntry<float>  LandRushHours;
        public static ConfigEntry<string> LandRushEndUtc;  // optional override of the automatic window
        public static ConfigEntry<float>  LandRushInfluenceMult;

        // Hel's Spell — per-session roguelite draft (boons + banes), active play only.
        public static ConfigEntry<bool>  HelsSpellEnabled;
        public static ConfigEntry<float> HelsSpellIntervalMinutes;
        public static ConfigEntry<float> HelsSpellAfkSeconds;

        // Season management (Feature 14i)
        public static ConfigEntry<string> SeasonStartDateUtc;
        public static ConfigEntry<int>    MidSeasonDays;

        // Payout (Feature 14h)
        public static ConfigEntry<bool>   SundayPayoutEnabled;
        public static ConfigEntry<int>    SundayPayoutHourUtc;
        /// <summary>
        /// Each comma-separated pair is item:quantity per its description, so Wood:50 in the
        /// default means 50 Wood.
        /// </summary>
        public static ConfigEntry<string> SundayPayoutPool;

        // POI summoning taxes (Feature 16).
        public static ConfigEntry<bool> POITaxEnabled;
        public static ConfigEntry<int>  BossSummonTaxAmount;
        public static ConfigEntry<int>  CaveEntryTaxAmount;
        public static ConfigEntry<int>  CaveEntryTaxCooldownMin;

        // Union-land monster loot (Feature 17)
        public static ConfigEntry<bool>  LandDropsEnabled;
        /// <summary>
        /// These four combine per their descriptions: a 600-HP, 2-star monster gets 0.05 + 600 ×
        /// 0.0004 + 2 × 0.10 = 0.49, below the 0.75 ceiling.
        /// </summary>
        public static ConfigEntry<float> LandDropBaseChance;
        public static ConfigEntry<float> LandDropChancePerHealth;
        public static ConfigEntry<float> LandDropChancePerStar;
        public static ConfigEntry<float> LandDropMaxChance;
        public static ConfigEntry<bool>  FortressDamageReductionEnabled;
        /// <summary>
        /// A multiplier, so with the default 0.5 a 40-damage monster hit on Fortress land lands as
        /// 20.
        /// </summary>
        public static ConfigEntry<float> FortressDamageTakenMult;
        public static ConfigEntry<bool>  VaultFeedEnabled;
        public static ConfigEntry<float> VaultFeedChance;

        // ------------------------------------------------------------
        // Server-side loot / spawn janitor
        // ------------------------------------------------------------
        // Dropped items never despawn in Valheim, so a spot can accumulate hundreds of
        // item ZDOs. When a client later streams such a spot the bloated ZDO payload
        // stalls loading. These sweep the server FROM THE SERVER SIDE: old loose loot is
        // destroyed and per-spot item clusters are capped.
        public static ConfigEntry<bool> LootJanitorEnabled;
        public static ConfigEntry<int>  LootTtlMinutes;
        /// <summary>
        /// A count, not a distance: with the default 150, a spot holding 170 loose items loses its
        /// 20 oldest on a sweep, per the description.
        /// </summary>
        public static ConfigEntry<int>  LootClusterCap;

        // Keeps a small radius around the world-spawn temple clear of creatures/decor
        // that linger from the old world. Players, tombstones, loose items, tames and
        // whitelisted prefabs are always spared.
        public static ConfigEntry<bool>   SpawnJanitorEnabled;
        public static ConfigEntry<float>  SpawnJanitorRadius;
        /// <summary>
        /// Another comma-separated string of names that the reader of Value must split.
        /// </summary>
        public static ConfigEntry<string> SpawnJanitorKeep;

        // ------------------------------------------------------------
        // Sacrificial Altar odds (RenriVan)
        // ------------------------------------------------------------
        // Chance a sacrificed trophy "erupts" into its monster. Per-trophy chance grows
        // with each extra trophy in the offering (capped at MaxChance). If a sacrifice
        // yields NO monsters, the sacrificer is publicly punished by the gods and the
        // trophies are lost.
        public static ConfigEntry<float> AltarConvertBaseChance;
        /// <summary>
        /// Per the descriptions, a 5-trophy offering gets 0.15 + 4 × 0.03 = 0.27 per trophy; the
        /// 0.85 ceiling is only reached from 24 extra trophies (0.15 + 24 × 0.03 = 0.87, capped).
        /// </summary>
        public static ConfigEntry<float> AltarConvertPerTrophy;
        public static ConfigEntry<float> AltarConvertMaxChance;

        // ------------------------------------------------------------
        // Portal Scrolls — consumable ticket that gates portal use (RenriVan)
        // ------------------------------------------------------------
        // When ON, a player must carry a Portal Scroll; one is consumed per teleport.
        // Scrolls are crafted on the workbench from the configurable recipe below.
        public static ConfigEntry<bool> PortalScrollRequired;
        /// <summary>
        /// The three recipe amounts are separate ints, one per ingredient, each bound in the Portal
        /// section.
        /// </summary>
        public static ConfigEntry<int>  PortalScrollFineWood;
        public static ConfigEntry<int>  PortalScrollGreydwarfEye;
        public static ConfigEntry<int>  PortalScrollCoins;

        // ------------------------------------------------------------
        // Union lockdown (RenriVan)
        // ------------------------------------------------------------
        // By default every boat is REMOVED from the Hammer until Midgard (the Marine
        // union still summons its fleet). Flip BoatsBuildable on to restore boat crafting.
        public static ConfigEntry<bool> BoatsBuildable;

        // ------------------------------------------------------------
        // Union balance (RenriVan)
        // ------------------------------------------------------------
        // A union whose membership leads the next-largest union by more than this many
        // members is "self-balanced": it's locked from being PICKED or switched into
        // until the other unions catch up. 2 = allowed a lead of up to 2 players.
        public static ConfigEntry<int> UnionBalanceGap;
        // Cost to switch unions (/unionswitch). A real coin price + a day cooldown makes
        // chasing a bigger union expensive and stops free-hopping to dodge member gear.
        public static ConfigEntry<int> UnionSwitchCost;
        /// <summary>
        /// Real-time days, unlike the in-game time that other systems may use.
        /// </summary>
        public static ConfigEntry<int> UnionSwitchCooldownDays;

        // ------------------------------------------------------------
        // Discord activity feed (RenriVan)
        // ------------------------------------------------------------
        // Posts server happenings (logins, chat, deaths, world events, tiers) to a
        // Discord webhook so the server channel shows what's going on.
        public static ConfigEntry<bool>   DiscordEnabled;
        /// <summary>
        /// A plain string entry; it is read from the file like any other value.
        /// </summary>
        public static ConfigEntry<string> DiscordWebhookUrl;
        public static ConfigEntry<bool>   DiscordLogins;
        public static ConfigEntry<bool>   DiscordChat;
        public static ConfigEntry<bool>   DiscordDeaths;
        public static ConfigEntry<bool>   DiscordEvents;
        public static ConfigEntry<bool>   DiscordTiers;

        // ------------------------------------------------------------
        // Extra inventory panel (RenriVan)
        // ------------------------------------------------------------
        public static ConfigEntry<bool>  ExtraInvEnabled;
        public static ConfigEntry<bool>  ExtraInvAutoEat;
        /// <summary>
        /// Unlike the other entries, these two hold a stored panel position rather than a tuning
        /// value, per their descriptions.
        /// </summary>
        public static ConfigEntry<float> ExtraInvPanelX;
        public static ConfigEntry<float> ExtraInvPanelY;

        /// <summary>
        /// Binds every field in turn; each Bind call returns the entry for its section and key,
        /// using the value already in the file when there is one and the given default otherwise.
        /// No entry is skipped when the master Enabled toggle is off, so all keys always exist. No
        /// AcceptableValueRange or list is passed to any Bind, so the file may hold any value of
        /// the right type, including out-of-range chances or hours. Renaming a section or key makes
        /// Bind create a fresh entry at its default and stops reading the value saved under the old
        /// name.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Section Episode3, key Enabled; the same key name recurs in several other sections,
            // and each is a separate entry.
            Enabled = cfg.Bind(
                "Episode3", "Enabled", true,
                "Master toggle for all Episode III systems (Trade Unions, Capital, Market).");

            // The f suffix makes Bind infer ConfigEntry<float> to match the field; a plain 120
            // would infer int and fail to compile against this field.
            AutosaveIntervalSeconds = cfg.Bind(
                "Episode3", "AutosaveIntervalSeconds", 120f,
                "How often Episode III data is written to disk, in seconds.");

            // The default is F4; the key picked here must not clash with DeclareWarKey or any
            // other key the game uses, since nothing here checks that.
            HudToggleKey = cfg.Bind(
                "Episode3", "HudToggleKey", KeyCode.F4,
                "Key that opens the Episode III menu (Capital Score, Unions, Leaderboard, Haul).");

            CapitalPerCoin = cfg.Bind(
                "Capital", "CapitalPerCoin", 1f,
                "Capital Score per raw coin earned (NPC sales, monster drops, treasure — NOT ground pickups or player trades).");

            CapitalPerUnionResource = cfg.Bind(
                "Capital", "CapitalPerUnionResource", 2f,
                "Capital Score per unit of your union's resource delivered to a vault.");

            CapitalPerTileExplored = cfg.Bind(
                "Capital", "CapitalPerTileExplored", 5f,
                "Capital Score for each new map tile a character discovers.");

            // Per the description, tier N costs SkillPointThreshold + (N-1) × TierCapitalGrowth,
            // so with defaults tier 1 costs 1000, tier 2 costs 1750 and tier 3 costs 2500.
            SkillPointThreshold = cfg.Bind(
                "Capital", "SkillPointThreshold", 1000f,
                "Capital Score needed for Tier 1 (the FIRST tier). Each later tier costs more — see TierCapitalGrowth.");

            TierCapitalGrowth = cfg.Bind(
                "Capital", "TierCapitalGrowth", 750f,
                "Extra Capital each tier costs over the previous one. Tier N costs SkillPointThreshold + (N-1)*TierCapitalGrowth, so the grind ramps up.");

            WarEnabled = cfg.Bind(
                "War", "Enabled", false,
                // Disabled: superseded by automatic border clashes.
                "LEGACY War Cry system (manual war declaration via the War Bar). Superseded by automatic border clashes — leave false unless you want the old system back.");

            // The War goals are floats even though they count Capital and damage, so fractional
            // values are accepted from the file.
            WarBarGoal = cfg.Bind(
                "War", "WarBarGoal", 3000f,
                "Capital Score that must be farmed on a rival union's land to fill the War Bar and be able to declare war on them.");

            WarDamageGoal = cfg.Bind(
                "War", "WarDamageGoal", 5000f,
                "Total building damage one side must deal before a truce is forced and the war ends.");

            WarVaultLeechPerMinute = cfg.Bind(
                "War", "VaultLeechPerMinute", 50f,
                "While at war, units per minute siphoned from the enemy union's vault into yours.");

            WarExtraDamageMult = cfg.Bind(
                "War", "ExtraDamageMult", 1.25f,
                "Outgoing damage multiplier vs the enemy union's players and buildings while at war.");

            DeclareWarKey = cfg.Bind(
                "War", "DeclareWarKey", KeyCode.G,
                "Key pressed (while the War Bar is full) to declare war on the targeted union.");

            // The master switch for the Territory section; the other Territory entries are bound
            // whether or not it is on.
            InfluenceEnabled = cfg.Bind(
                "Territory", "Enabled", true,
                "Master toggle for dynamic union territory. When on, the map starts with NO borders and zones grow out of where players actually build.");

            // Metres, a float; the cell counts below use a different unit.
            InfluenceRadius = cfg.Bind(
                "Territory", "InfluenceRadius", 128f,
                "How far (metres) a build piece projects its union's claim. Larger = bigger, softer zones. This is the practical cap on how far one base can reach; to expand further, players build outposts.");

            // The key is ClaimThreshold, not the field name; keeping the binding keeps that key
            // valid in existing files.
            InfluenceClaimThreshold = cfg.Bind(
                "Territory", "ClaimThreshold", 60f,
                "(legacy, unused) Kept so old configs don't error.");

            // Ints here, while ClaimCost and ExpandStep below are floats, so influence amounts can
            // be fractional but piece counts cannot.
            InfluencePerPiecesMin = cfg.Bind(
                "Territory", "InfluencePerPiecesMin", 3,
                "Build this many pieces (minimum) to earn +1 influence.");

            InfluencePerPiecesMax = cfg.Bind(
                "Territory", "InfluencePerPiecesMax", 6,
                "…and at most this many. The interval is re-rolled each time so earning influence never feels like a metronome.");

            InfluenceClaimCost = cfg.Bind(
                "Territory", "ClaimCost", 47f,
                "Influence needed to turn a spot you've been building on into claimed territory.");

            // The description gives the growing cost sequence 47, 58, 72, 88, 107, so ExpandStep
            // is the first increase over ClaimCost, not a fixed increment.
            InfluenceExpandStep = cfg.Bind(
                "Territory", "ExpandStep", 11f,
                "How much MORE each expansion costs than the last, and the step grows as you go (like Capital tiers): 47 to claim, then 58, 72, 88, 107 …");

            InfluenceClaimCells = cfg.Bind(
                "Territory", "ClaimCells", 14,
                "Size of a newly claimed territory, in 32m cells. Grown as a random blob, so borders come out irregular rather than a circle or a box.");

            InfluenceExpandCells = cfg.Bind(
                "Territory", "ExpandCells", 8,
                "How many cells each expansion adds along the frontier.");

            // Turning this off leaves ModGuardKick and ModGuardGraceSeconds bound but, per the
            // descriptions, without effect.
            ModGuardEnabled = cfg.Bind(
                "Security", "ModGuardEnabled", true,
                "Clients must report their loaded plugin list on join; the server checks it against its allowlist (its own plugins + extras below).");

            // With false, the description calls this audit mode: violations are logged instead of
            // acted on.
            ModGuardKick = cfg.Bind(
                "Security", "ModGuardKick", true,
                "Kick clients running unapproved plugins or failing to report in time. When false, violations are only logged (audit mode).");

            ModGuardGraceSeconds = cfg.Bind(
                "Security", "ModGuardGraceSeconds", 90,
                "Seconds after connect a client has to deliver its mod report before counting as unreported.");

            // Its default list goes into the file the first time it is bound; later edits to the
            // file take precedence over this default.
            ModGuardExtraAllowed = cfg.Bind(
                "Security", "ModGuardExtraAllowed",
                "marcopogo.PlanBuild,com.bepis.bepinex.configurationmanager,shudnal.ConfigurationManager,_shudnal.ConfigurationManager",
                "Comma-separated plugin GUIDs allowed on clients even though the server doesn't run them (admin tools, client-only cosmetics).");

            // Clash entries are bound in their own Clash section, apart from the War section they
            // replace.
            ClashEnabled = cfg.Bind(
                "Clash", "Enabled", true,
                "When two unions' zones touch, they become hostile and PvP enables between them. The first kill decides it — the winner swallows the contested frontier zone.");

            ClashSwallowRadius = cfg.Bind(
                "Clash", "SwallowRadius", 150f,
                "Radius (metres) around the frontier contact point that the winning union takes from the loser. Only the contested zone changes hands, never a whole territory.");

            // Whole minutes as an int, unlike the float hour and minute settings elsewhere in this
            // class.
            ClashCooldownMinutes = cfg.Bind(
                "Clash", "CooldownMinutes", 30,
                "Minutes before the same two unions can clash again after one is decided. Stops a border from re-triggering a war every few seconds.");

            // The haul tax keys sit in the Territory section, not a section of their own, so they
            // are Territory.HaulTaxEnabled and Territory.HaulTaxPercent in the file.
            HaulTaxEnabled = cfg.Bind(
                "Territory", "HaulTaxEnabled", true,
                "Anything picked up on union land is taxed into that union's vault.");

            HaulTaxPercent = cfg.Bind(
                "Territory", "HaulTaxPercent", 0.5f,
                "Fraction of every pickup that goes to the owning union's vault (0.5 = 50%). Members pay into their OWN vault (it returns via the Sunday payout and Capital Score); outsiders pay into the landowner's.");

            // Float hours, so a partial window such as 1.5 is accepted; per its description, 0
            // turns the rush off.
            LandRushHours = cfg.Bind(
                "LandRush", "Hours", 72f,
                "How long the Land Rush runs, in hours, starting automatically the first time a NEW world boots. While active: faster claims, no border clashes, no haul tax — so everyone can settle in peace. Set 0 to disable. Nothing else to configure: wiping the save starts a new season and a new rush.");

            // Per its description, the text is read in UTC as yyyy-MM-dd HH:mm, and this value
            // takes precedence over Hours when it is filled in.
            LandRushEndUtc = cfg.Bind(
                "LandRush", "EndUtc", "",
                "OPTIONAL override — pin an exact end time (UTC, yyyy-MM-dd HH:mm) instead of the automatic window above. Leave EMPTY to use Hours. Useful to cut a rush short.");

            // Per its description, the default 3 makes claims build three times as fast while the
            // rush lasts.
            LandRushInfluenceMult = cfg.Bind(
                "LandRush", "InfluenceMultiplier", 3f,
                "Claim-speed multiplier while the Land Rush is running.");

            HelsSpellEnabled = cfg.Bind(
                "HelsSpell", "Enabled", true,
                "Per-session roguelite draft: every N minutes of ACTIVE play, choose one of three boon/bane pacts. They stack until you log out, then the run resets.");

            // Minutes of active play as a float, so values under one minute are accepted.
            HelsSpellIntervalMinutes = cfg.Bind(
                "HelsSpell", "IntervalMinutes", 30f,
                "Minutes of active play between draws. Drop this to ~1 for testing.");

            // Seconds as a float; per its description, the draw timer stops after this much
            // idleness and while a draw is pending.
            HelsSpellAfkSeconds = cfg.Bind(
                "HelsSpell", "AfkSeconds", 60f,
                "Seconds of no movement/combat/interaction before the timer pauses, so an AFK player can't bank pacts. The timer also pauses while a draw is pending.");

            // A date string in yyyy-MM-dd form per its description; it is stored as text, not
            // parsed by Bind.
            SeasonStartDateUtc = cfg.Bind(
                "Season", "StartDateUtc", "2026-06-06",
                "Season start date (UTC, yyyy-MM-dd). Used for mid-season events.");

            // Days counted from StartDateUtc; the neutral areas named in the description are not
            // set anywhere in this class.
            MidSeasonDays = cfg.Bind(
                "Season", "MidSeasonDays", 30,
                "Days into the season counted as 'mid-season' for the season banner. (The spawn island and Midgard are permanently union-neutral and are never claimed.)");

            SundayPayoutEnabled = cfg.Bind(
                "Payout", "Enabled", true,
                "Master toggle for the Sunday union payout (weekly random rewards).");

            // An hour of the day in UTC per its description; as an int, nothing stops a file value
            // outside 0-23.
            SundayPayoutHourUtc = cfg.Bind(
                "Payout", "HourUtc", 18,
                "Hour (UTC, 0-23) on Sunday when the weekly payout becomes available.");

            // Per its description, three entries are rolled per player each Sunday, with
            // quantities scaled by union rank.
            SundayPayoutPool = cfg.Bind(
                "Payout", "RewardPool",
                "Wood:50,Stone:50,FineWood:25,Coal:10,Iron:5,Bronze:5,Coins:200,DeerHide:10,Resin:15,HardAntler:2",
                "Comma-separated list of <item:qty> rewards. Each Sunday three are rolled per player; quantities scale with union rank (top member ×2, low ranks ×0.6).");

            POITaxEnabled = cfg.Bind(
                "POI", "TaxEnabled", true,
                "When ON, summoning a boss on another union's land charges a tax in that union's resource.");

            // The boss tax and cave toll are separate amounts, both in the territory union's
            // resource, and both fall under POITaxEnabled.
            BossSummonTaxAmount = cfg.Bind(
                "POI", "BossSummonTaxAmount", 20,
                "Amount of the territory union's resource taken as a tax when summoning a boss.");

            // Per its description, 0 switches off just the cave toll while the boss-summon tax
            // stays active.
            CaveEntryTaxAmount = cfg.Bind(
                "POI", "CaveEntryTaxAmount", 10,
                "Amount of the territory union's resource taken as a toll when entering a cave/dungeon on another union's land. Set 0 to disable cave tolls while keeping boss-summon tax.");

            // Minutes per player, so the same player entering the same cave twice within 30
            // minutes is charged once.
            CaveEntryTaxCooldownMin = cfg.Bind(
                "POI", "CaveEntryTaxCooldownMin", 30,
                "Minutes before the same player is charged the cave-entry toll again (prevents re-charging when stepping in and out of the same cave).");

            // The master toggle for the monster-drop chance below; the Fortress and vault-feed
            // entries in this section each have their own toggle.
            LandDropsEnabled = cfg.Bind(
                "UnionLandDrops", "Enabled", true,
                "When ON, monsters slain on a union's CLAIMED land have a chance to drop that union's signature loot (metal ores, wood, ocean goods, boss trophies, etc.).");

            LandDropBaseChance = cfg.Bind(
                "UnionLandDrops", "BaseChance", 0.05f,
                "Base chance (0-1) for a slain monster on claimed land to yield a union drop, before the health and star bonuses are added.");

            // Per the description, 0.0004 × 600 HP adds 0.24 to the drop chance.
            LandDropChancePerHealth = cfg.Bind(
                "UnionLandDrops", "ChancePerMaxHealth", 0.0004f,
                "Added drop chance per point of the monster's max health (harder monster = bigger chance). 0.0004 means a 600-HP troll gains +24%.");

            LandDropChancePerStar = cfg.Bind(
                "UnionLandDrops", "ChancePerStar", 0.10f,
                "Added drop chance per star level on the monster.");

            // A ceiling on the summed chance, so a large enough monster stops gaining chance at
            // 0.75.
            LandDropMaxChance = cfg.Bind(
                "UnionLandDrops", "MaxChance", 0.75f,
                "Hard ceiling (0-1) on the union-drop chance no matter how strong the monster is.");

            // Fortress settings share the UnionLandDrops section, though they change damage, not
            // drops.
            FortressDamageReductionEnabled = cfg.Bind(
                "UnionLandDrops", "FortressDamageReductionEnabled", true,
                "Fortress Union land grants no extra drops; instead monsters deal reduced damage to players standing on the union's claimed land.");

            FortressDamageTakenMult = cfg.Bind(
                "UnionLandDrops", "FortressDamageTakenMult", 0.5f,
                "Damage multiplier applied to monster hits on players in claimed Fortress land (0.5 = 50% less damage).");

            // Separate from LandDropsEnabled: per its description, this moves a monster's normal
            // drops into the vault instead of adding new ones.
            VaultFeedEnabled = cfg.Bind(
                "UnionLandDrops", "VaultFeedEnabled", true,
                "On any claimed union land, a slain monster has a chance to send ALL of its normal drops straight to the owning union's vault instead of dropping them on the ground.");

            // A probability per kill: with 0.10, about one in ten monsters slain on claimed land
            // feeds the vault.
            VaultFeedChance = cfg.Bind(
                "UnionLandDrops", "VaultFeedChance", 0.10f,
                "Chance (0-1) for the vault feed to trigger on a monster slain on claimed land.");

            LootJanitorEnabled = cfg.Bind(
                "LootJanitor", "Enabled", true,
                "Server-side loot cleanup. Dropped items never expire in Valheim, so a spot can pile up with thousands of item ZDOs and STALL clients on the loading screen when they stream that zone (the portal-hang bug). When ON, the server removes old loose loot and caps how many loose items may sit in one small area.");

            // An int of minutes; per its description, only loose ground items are removed, never
            // tombstones, containers or equipped items.
            LootTtlMinutes = cfg.Bind(
                "LootJanitor", "TtlMinutes", 60,
                "Loose world items older than this many minutes are removed. Tombstones (graves), container contents and equipped/held items are NEVER touched — only loose ground loot.");

            // The ~8 m in the description is not a setting in this class; only the item count is
            // configurable.
            LootClusterCap = cfg.Bind(
                "LootJanitor", "ClusterCap", 150,
                "Max loose items allowed within ~8m of each other; the OLDEST beyond this are removed each sweep so no single spot can grow into a client-breaking pile.");

            SpawnJanitorEnabled = cfg.Bind(
                "SpawnJanitor", "Enabled", true,
                "Server-side: keeps a radius around the world-spawn temple clear of everything except players, tombstones, loose items, tames, admbuild landmarks and whitelisted prefabs. Kills the duplicated old-world location decor that kept re-spawning at spawn.");

            // Metres as a float; per its description, values are clamped to 3-40 when used.
            SpawnJanitorRadius = cfg.Bind(
                "SpawnJanitor", "Radius", 12f,
                "Metres around the spawn temple to keep clean (clamped 3-40).");

            // Per its description, these names are added to the ones always kept, so the default
            // still protects the StartTemple and Aurora* prefabs.
            SpawnJanitorKeep = cfg.Bind(
                "SpawnJanitor", "KeepPrefabs", "",
                "Comma-separated extra prefab names the spawn janitor must never remove (e.g. an NPC or eternal-flame prefab that belongs at spawn). The StartTemple, Aurora* prefabs and everything in the protected classes are always kept.");

            AltarConvertBaseChance = cfg.Bind(
                "SacrificialAltar", "ConvertBaseChance", 0.15f,
                "Per-trophy chance that a sacrificed trophy erupts into its monster. Higher offerings raise this (see ConvertPerTrophy). If the WHOLE offering yields no monsters, the sacrificer is publicly 'punished by the gods' and the trophies are lost.");

            AltarConvertPerTrophy = cfg.Bind(
                "SacrificialAltar", "ConvertPerTrophy", 0.03f,
                "Added per-trophy conversion chance for each extra trophy in the same offering (more trophies = bigger chance), up to ConvertMaxChance.");

            // Kept below 1 per its description, so even a large offering can fail to convert every
            // trophy.
            AltarConvertMaxChance = cfg.Bind(
                "SacrificialAltar", "ConvertMaxChance", 0.85f,
                "Hard ceiling (0-1) on the per-trophy conversion chance — kept below 1 so a sacrifice never reliably converts every trophy.");

            // When off, the recipe amounts below are still bound.
            PortalScrollRequired = cfg.Bind(
                "Portal", "ScrollRequired", true,
                "When ON, players must carry a Portal Scroll to use a portal; one scroll is consumed per teleport. Turn OFF to disable the gate entirely.");

            PortalScrollFineWood = cfg.Bind(
                "Portal", "RecipeFineWood", 3,
                "Fine Wood required to craft one Portal Scroll (workbench).");
            PortalScrollGreydwarfEye = cfg.Bind(
                "Portal", "RecipeGreydwarfEye", 2,
                "Greydwarf Eyes required to craft one Portal Scroll (workbench).");
            PortalScrollCoins = cfg.Bind(
                "Portal", "RecipeCoins", 15,
                "Coins required to craft one Portal Scroll (workbench).");

            // Default false, so boats are removed from the Hammer unless a server owner turns this
            // on.
            BoatsBuildable = cfg.Bind(
                "Locks", "BoatsBuildable", false,
                "When OFF, all boats are removed from the Hammer (locked until Midgard). The Marine union still summons ships via /fleet. (Signs are always removed.)");

            // Worked case: with gap 2, a union of 10 facing a next-largest of 7 leads by 3 and is
            // locked; against 8 it leads by 2 and stays open.
            UnionBalanceGap = cfg.Bind(
                "Unions", "BalanceGap", 2,
                "If a union leads the next-largest union by MORE than this many members, it's locked from being picked/switched into until others catch up.");

            // A coin amount as an int; together with SwitchCooldownDays it sets the price and
            // delay of /unionswitch.
            UnionSwitchCost = cfg.Bind(
                "Unions", "SwitchCost", 5000,
                "Coins to switch unions with /unionswitch.");
            UnionSwitchCooldownDays = cfg.Bind(
                "Unions", "SwitchCooldownDays", 7,
                "Real-time days between union switches.");

            // The five Announce entries below each switch one kind of post, and per its
            // description this toggle covers all of them.
            DiscordEnabled = cfg.Bind(
                "Discord", "Enabled", true,
                "Master toggle for the Discord activity feed (posts server happenings to a webhook).");
            DiscordWebhookUrl = cfg.Bind(
                "Discord", "WebhookUrl",
                "https://discord.com/api/webhooks/WEBHOOK_ID/WEBHOOK_TOKEN",
                "Discord webhook URL the activity feed posts to (your #server-activity channel).");
            DiscordLogins = cfg.Bind(
                "Discord", "AnnounceLogins", true,
                "Post when a player joins or leaves the server.");
            // Per its description, only shouts are posted, not ordinary chat.
            DiscordChat = cfg.Bind(
                "Discord", "AnnounceChat", true,
                "Post player SHOUTS (the global yellow chat) to the feed.");
            DiscordDeaths = cfg.Bind(
                "Discord", "AnnounceDeaths", true,
                "Post when a player dies.");
            DiscordEvents = cfg.Bind(
                "Discord", "AnnounceEvents", true,
                "Post when a world event (Meat Giant, Swift Hunt, blessings, …) starts.");
            DiscordTiers = cfg.Bind(
                "Discord", "AnnounceTiers", true,
                "Post when a player reaches a new Capital tier.");

            ExtraInvEnabled = cfg.Bind(
                "ExtraInventory", "Enabled", true,
                "Adds a side panel to the inventory with extra equipment/utility slots (armor + equip effects apply) and food/consumable rows.");
            // Per its description, this only acts on food placed in the panel's consumable rows,
            // not the main inventory.
            ExtraInvAutoEat = cfg.Bind(
                "ExtraInventory", "AutoEat", true,
                "When ON, food sitting in the panel's consumable rows is eaten automatically as your food buff slots free up.");
            // Bound like any other entry, so whatever the file holds under
            // ExtraInventory.PanelPosX is what the field exposes after Init.
            ExtraInvPanelX = cfg.Bind(
                "ExtraInventory", "PanelPosX", -99999f,
                "Saved gear-panel X position. Auto-set by DRAGGING the panel in-game — no need to edit.");
            ExtraInvPanelY = cfg.Bind(
                "ExtraInventory", "PanelPosY", -99999f,
                "Saved gear-panel Y position. Auto-set by DRAGGING the panel in-game — no need to edit.");
        }
    }
}
