// Stand-in for the game (Valheim): the game's prefabs that src looks up by name, made as blank placeholder templates.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds on first use a hidden, inactive root of blank GameObjects that stand in for the game's
/// prefabs and locations, and serves them by name. Every public getter calls Build first, and Build
/// returns at once while the root exists, so the lists fill only once. Items, creatures, pieces and
/// effects are registered in one name table through Make, and location roots in a separate table
/// through Child. The build order matters: items come before creatures and altars so trophies and
/// offerings resolve, and pieces come before stations, boats, the bed, the portal and the Hammer's
/// piece table.
/// </summary>
public static class Prefabs
{
    public static readonly string[] Items =
    {
        "Amber", "AmberPearl", "AncientSeed", "Barley", "BeechSeeds", "BlackCore", "BlackMarble", "BlackMetal", "BlackMetalScrap",
        "BlackwoodLog", "BoneFragments", "Bronze", "BronzeNails", "Carrot", "Chain", "Chitin", "Cloudberry", "Coal", "Coins", "Copper",
        "CopperOre", "Crystal", "CryptKey", "DeerHide", "DragonEgg", "DragonTear", "ElderBark", "Eitr", "Feathers", "FineWood",
        "FishRaw", "Flametal", "FlametalNew", "FlametalOre", "FlametalOreNew", "Flax", "FreezeGland", "Grausten", "GreydwarfEye",
        "Guck", "HardAntler", "HildirKey_forestcrypt", "HildirKey_mountaincave", "HildirKey_plainsfortress", "Honey", "Iron",
        "IronScrap", "JuteRed", "LeatherScraps", "LinenThread", "LoxPelt", "Mushroom", "OakSeeds", "Obsidian", "Onion", "Ooze",
        "QueenDrop", "Raspberry", "RawMeat", "Resin", "RoundLog", "RoyalJelly", "Ruby", "ScaleHide", "SerpentMeat", "SerpentScale",
        "Silver", "SilverNecklace", "SilverOre", "Stone", "SurtlingCore", "Tar", "Thunderstone", "Tin", "TinOre", "TrollHide",
        "Turnip", "Wishbone", "WitheredBone", "WolfPelt", "Wood", "YagluthDrop", "YggdrasilWood",
        "BlackSoup", "BloodPudding", "Bread", "CookedLoxMeat", "CookedMeat", "CookedWolfMeat", "FishAndBread", "FishWraps",
        "HoneyGlazedChicken", "LoxPie", "MagicallyStuffedShroom", "MashedMeat", "MeatPlatter", "MushroomOmelette", "OnionSoup",
        "Salad", "Sausages", "SeekerAspic", "SerpentMeatCooked", "SerpentStew", "TurnipStew", "YggdrasilPorridge",
        "MeadFrostResist", "MeadHealthMedium", "MeadHealthMinor", "MeadPoisonResist", "MeadStaminaMedium", "MeadStaminaMinor", "MeadTasty",
        "Hammer", "MarketplaceHammer", "Hoe", "Cultivator", "FishingRod", "FishingBait", "Tankard", "TankardAnniversary", "Tankard_dvergr",
        "ArmorBronzeChest", "ArmorBronzeLegs", "ArmorCarapaceChest", "ArmorCarapaceLegs", "ArmorFlametalChest", "ArmorFlametalLegs",
        "ArmorIronChest", "ArmorIronLegs", "ArmorLeatherChest", "ArmorLeatherLegs", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands",
        "ArmorPaddedCuirass", "ArmorPaddedGreaves", "ArmorRootChest", "ArmorRootLegs", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs",
        "ArmorWolfChest", "ArmorWolfLegs", "HelmetBronze", "HelmetCarapace", "HelmetDrake", "HelmetFlametal", "HelmetIron",
        "HelmetLeather", "HelmetPadded", "HelmetRoot", "HelmetTrollLeather", "CapeDeerHide", "CapeFeather", "CapeLox", "CapeWolf",
        "ShieldBanded", "ShieldBlackmetal", "ShieldBlackmetalTower", "ShieldBronzeBuckler", "ShieldCarapace", "ShieldCarapaceBuckler",
        "ShieldFlametal", "ShieldIronBuckler", "ShieldIronTower", "ShieldSilver", "ShieldWood",
        "ArrowBronze", "ArrowCarapace", "ArrowFire", "ArrowFlametal", "ArrowFlint", "ArrowFrost", "ArrowIron", "ArrowNeedle",
        "ArrowObsidian", "ArrowPoison", "ArrowSilver", "ArrowWood",
        "AtgeirBlackmetal", "AtgeirBronze", "AtgeirHimminAfl", "AtgeirIron", "AxeBerzerkr", "AxeBlackMetal", "AxeBronze", "AxeFlint",
        "AxeIron", "Battleaxe", "BattleaxeCrystal", "BowDraugrFang", "BowFineWood", "BowHuntsman", "BowSpineSnap", "Club",
        "CrossbowArbalest", "CrossbowRipper", "FistFenrirClaw", "IronSledge", "KnifeBlackMetal", "KnifeChitin", "KnifeSkollAndHati",
        "MaceBronze", "MaceEldner", "MaceIron", "MaceNeedle", "MaceSilver", "PickaxeAntler", "PickaxeBlackMetal", "PickaxeBronze",
        "PickaxeCrystal", "PickaxeIron", "PickaxeStone", "SledgeDemolisher", "SpearBronze", "SpearCarapace", "SpearFlint",
        "SpearSplitner", "SpearWolfFang", "StaffFireball", "StaffGreenRoots", "StaffRedTroll", "SwordBlackmetal", "SwordBronze",
        "SwordIron", "SwordMistwalker", "SwordSilver", "THSwordKrom", "THSwordSlayer",
        "TrophyAbomination", "TrophyAsksvin", "TrophyBjorn", "TrophyBlob", "TrophyBoar", "TrophyBonemass", "TrophyBonemawSerpent",
        "TrophyCharredArcher", "TrophyCharredMage", "TrophyCharredMelee", "TrophyDeathsquito", "TrophyDeer", "TrophyDragonQueen",
        "TrophyDraugr", "TrophyDraugrElite", "TrophyDvergr", "TrophyEikthyr", "TrophyFader", "TrophyFallenValkyrie", "TrophyFenring",
        "TrophyFrostTroll", "TrophyGhost", "TrophyGjall", "TrophyGoblin", "TrophyGoblinBrute", "TrophyGoblinKing", "TrophyGoblinShaman",
        "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman", "TrophyGrowth", "TrophyHare", "TrophyHatchling",
        "TrophyLeech", "TrophyLox", "TrophyMorgen", "TrophyNeck", "TrophySGolem", "TrophySeeker", "TrophySeekerBrute",
        "TrophySeekerQueen", "TrophySerpent", "TrophySkeleton", "TrophySkeletonPoison", "TrophySurtling", "TrophyTheElder",
        "TrophyTick", "TrophyUlv", "TrophyVolture", "TrophyWolf", "TrophyWraith", "TrophyYagluth"
    };

    // The game's fish: items that are also the Fish a fishing float catches.
    public static readonly string[] Fishes = { "Fish1", "Fish2", "Fish3", "Fish4", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12" };

    public static readonly string[] Humanoids =
    {
        "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Skeleton", "Skeleton_Poison", "Draugr", "Draugr_Elite", "Draugr_Ranged",
        "Goblin", "GoblinBrute", "GoblinShaman", "Troll", "Fenring", "Dvergr", "Charred_Archer", "Charred_Mage", "Charred_Melee",
        "Charred_Twitcher"
    };

    public static readonly string[] Creatures =
    {
        "Boar", "Neck", "Deer", "Greyling", "Hare", "Wolf", "Ulv", "Drake", "StoneGolem", "Ghost", "Wraith", "Blob", "BlobElite",
        "Leech", "Surtling", "Serpent", "BonemawSerpent", "Lox", "Deathsquito", "Seeker", "SeekerBrute", "Tick", "Hatchling", "Gjall",
        "Morgen", "Asksvin", "Volture", "FallenValkyrie", "Abomination", "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing",
        "SeekerQueen", "Fader"
    };

    // Creatures that another plug-in adds: the dragons the dragon unions summon.
    public static readonly string[] ModdedCreatures = { "Dragon_Horntail_Ygg3", "DModer_Ygg3", "dragon_ygg3_fire", "dragon_ygg3_blue" };

    public static readonly string[] Traders = { "Haldor" };
    public static readonly Dictionary<string, int> Valuables = new Dictionary<string, int> { { "Amber", 10 }, { "AmberPearl", 20 }, { "Ruby", 30 }, { "SilverNecklace", 50 } };

    public static readonly string[] Pieces =
    {
        "piece_workbench", "piece_workbench_ext1", "piece_workbench_ext2", "piece_workbench_ext3", "piece_workbench_ext4", "forge",
        "piece_stonecutter", "piece_artisanstation", "piece_magetable", "piece_magetable_ext", "piece_magetable_ext2",
        "piece_magetable_ext3", "piece_cauldron", "piece_MeadCauldron", "piece_preptable", "piece_oven", "piece_cookingstation",
        "piece_cookingstation_iron", "piece_spinningwheel", "piece_sapcollector", "piece_beehive", "piece_cartographytable",
        "piece_barber", "piece_bathtub", "piece_bed02", "piece_bench01", "piece_blackmarble_bench", "piece_blackmarble_table",
        "piece_blackmarble_throne", "piece_blackwood_bench01", "piece_bone_throne", "piece_brazierceiling01", "piece_brazierfloor01",
        "piece_brazierfloor02", "piece_chair", "piece_chair02", "piece_chair03", "piece_cloth_hanging_door",
        "piece_cloth_hanging_door_blue", "piece_cloth_hanging_door_blue2", "piece_dvergr_lantern", "piece_dvergr_lantern_pole",
        "piece_dvergr_metal_wall_2x2", "piece_dvergr_sharpstakes", "piece_dvergr_spiralstair", "piece_dvergr_spiralstair_right",
        "piece_dvergr_stake_wall", "piece_gift1", "piece_gift2", "piece_gift3", "piece_grausten_roof_45", "piece_grausten_roof_45_arch",
        "piece_grausten_roof_45_arch_corner", "piece_grausten_roof_45_arch_corner2", "piece_grausten_roof_45_corner",
        "piece_grausten_roof_45_corner2", "piece_grausten_stonestair", "piece_groundtorch", "piece_groundtorch_blue",
        "piece_groundtorch_green", "piece_groundtorch_mist", "piece_groundtorch_wood", "piece_hexagonal_door", "piece_jackoturnip",
        "piece_logbench01", "piece_maypole", "piece_mistletoe", "piece_pot1", "piece_pot2", "piece_pot3", "piece_repair",
        "piece_sharpstakes", "piece_shieldgenerator", "piece_stakewall_blackwood", "piece_table", "piece_table_oak",
        "piece_table_round", "piece_throne01", "piece_throne02", "piece_trap_troll", "piece_turret", "piece_walltorch",
        "piece_wisplure", "piece_xmascrown", "piece_xmasgarland", "piece_xmastree", "piece_ArcheryTarget", "piece_CelebrationGarland",
        "piece_FairylightGarland", "piece_Lavalantern", "piece_TrainingDummy", "piece_asksvinskeleton", "piece_banner01",
        "piece_banner02", "piece_banner03", "piece_banner04", "piece_banner05", "piece_banner06", "piece_banner07", "piece_banner08",
        "piece_banner09", "piece_banner10", "piece_banner11", "Piece_flametal_beam", "Piece_flametal_pillar",
        "Piece_grausten_floor_1x1", "Piece_grausten_floor_2x2", "Piece_grausten_floor_4x4", "Piece_grausten_pillar_arch",
        "Piece_grausten_pillar_arch_small", "Piece_grausten_pillarbase_medium", "Piece_grausten_pillarbase_small",
        "Piece_grausten_pillarbase_tapered", "Piece_grausten_pillarbase_tapered_inverted", "Piece_grausten_pillarbeam_medium",
        "Piece_grausten_pillarbeam_small", "Piece_grausten_stone_ladder", "Piece_grausten_wall_1x2", "Piece_grausten_wall_2x2",
        "Piece_grausten_wall_4x2", "Piece_grausten_wall_arch", "Piece_grausten_wall_arch_inverted", "Piece_grausten_window_2x2",
        "Piece_grausten_window_4x2", "ArmorStand", "Cart", "Raft", "Karve", "VikingShip", "portal_wood"
    };

    public static readonly string[] Stations = { "piece_workbench", "forge", "piece_stonecutter", "piece_artisanstation", "piece_magetable", "piece_cauldron" };
    public static readonly string[] Rocks = { "MineRock_Obsidian" };
    public static readonly string[] Chests = { "piece_chest_wood", "piece_chest", "piece_chest_private", "piece_chest_blackmetal", "piece_chest_barrel", "piece_chest_treasure" };
    public static readonly string[] Wards = { "guard_stone" };
    public const string ModdedPiece = "BuildCamp_stone_arch";
    // Another plug-in's build tool: an item with its own piece table, and its recipe.
    public const string ModdedBuildTool = "ModdedHammer";

    public static readonly string[] Effects =
    {
        "fx_Eikthyr_charge_aoe", "fx_Fader_Meteors_impact", "fx_GP_Player", "fx_crit", "fx_float_fire_cold_floorburst",
        "fx_guardstone_activate", "fx_lightningAOE", "sfx_Fader_Roar", "sfx_build_hammer_stone", "sfx_firework_explode", "sfx_gdking_stomp", "sfx_ghost_death",
        "sfx_offering", "sfx_wraith_death", "sfx_wraith_idle", "vfx_BurningTree", "vfx_Fader_Fissure", "vfx_Fader_SummonFlames",
        "vfx_FireAddFuel", "vfx_Firework_Rocket_Purple", "vfx_Firework_Rocket_Red", "vfx_Frost", "vfx_HitSparks", "vfx_Lightning",
        "vfx_PickUp", "vfx_Place_stone_wall_2x1", "vfx_Place_workbench", "vfx_Poison", "vfx_Potion_health_medium",
        "vfx_blob_attack_trail", "vfx_blob_death", "vfx_charred_firestaff_fire", "vfx_coin_pile", "vfx_coin_pile_destroyed",
        "vfx_coin_stack_destroyed", "vfx_coins", "vfx_corpse_destruction_small", "vfx_ghost_death", "vfx_haldor_appear",
        "vfx_lava_hit", "vfx_lightning", "vfx_odin_despawn", "vfx_potion_eitr_minor", "vfx_sledge_hit", "vfx_spirit_attack",
        "vfx_wraith_death"
    };

    public static readonly string[] StatusEffects =
    {
        "Rested", "Burning", "Poison", "Frost", "Wet", "Lightning", "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder",
        "GP_Yagluth", "GP_Queen", "GP_Fader", "GP_Ashlands", "GP_DeepNorth", "CorpseRun"
    };

    // The game's locations, which the zone system places (they are not network prefabs): the start temple, dungeons
    // (an entrance, the dungeon 5000 above it with its exit) and boss altars (offering, how many, the boss).
    public static readonly string[] Dungeons = { "Crypt2", "SunkenCrypt4" };
    private static readonly Dictionary<string, (string item, int count, string boss)> Altars = new Dictionary<string, (string, int, string)>
    {
        { "Eikthyrnir", ("TrophyDeer", 2, "Eikthyr") }, { "GDKing", ("AncientSeed", 3, "gd_king") },
        { "Bonemass", ("WitheredBone", 10, "Bonemass") }, { "Dragonqueen", ("DragonEgg", 3, "Dragon") }
    };

    private static GameObject s_root;
    private static readonly Dictionary<string, GameObject> s_locations = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<StatusEffect> s_statusEffects = new List<StatusEffect>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();

    public static List<GameObject> GetItems() { Build(); return s_items; }
    public static IEnumerable<GameObject> GetAll() { Build(); return s_byName.Values; }
    public static List<StatusEffect> GetStatusEffects() { Build(); return s_statusEffects; }
    public static List<Recipe> GetRecipes() { Build(); return s_recipes; }
    public static GameObject Get(string name) { Build(); return s_byName.TryGetValue(name, out GameObject go) ? go : null; }
    public static IEnumerable<string> LocationNames() { Build(); return s_locations.Keys; }
    public static GameObject GetLocation(string name) { Build(); return s_locations.TryGetValue(name, out GameObject go) ? go : null; }

    private static void Build()
    {
        if (s_root != null) return;
        s_byName.Clear(); s_items.Clear(); s_statusEffects.Clear(); s_locations.Clear(); s_recipes.Clear();
        s_root = new GameObject("_StandInPrefabs");
        s_root.SetActive(false);
        Object.DontDestroyOnLoad(s_root);
        foreach (string n in Items) s_items.Add(MakeItem(n));
        foreach (string n in Fishes) { GameObject fish = MakeItem(n); fish.AddComponent<Fish>(); s_items.Add(fish); }
        foreach (string n in Humanoids) MakeCreature(n, true);
        foreach (string n in Creatures) MakeCreature(n, false);
        foreach (string n in ModdedCreatures) MakeCreature(n, false);
        foreach (string n in Traders) { GameObject go = Make(n); go.AddComponent<Trader>(); }
        foreach (string n in Rocks) Make(n).AddComponent<MeshRenderer>();
        foreach (string n in Pieces) MakePiece(n);
        foreach (string n in Stations)
        {
            GameObject go = s_byName[n];
            go.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
            go.AddComponent<CraftingStation>().m_name = go.GetComponent<Piece>().m_name;
        }
        // The boats are ships: the fleet companion finds its ship by the Ship component.
        foreach (string n in new[] { "Raft", "Karve", "VikingShip" }) s_byName[n].AddComponent<Ship>();
        s_byName["piece_bed02"].AddComponent<Bed>();
        foreach (string n in Chests) MakePiece(n).AddComponent<Container>();
        foreach (string n in Wards) MakePiece(n).AddComponent<PrivateArea>();
        s_byName["portal_wood"].AddComponent<TeleportWorld>();
        foreach (string n in Effects) Make(n, false);
        GameObject player = Make("Player");
        Player human = player.AddComponent<Player>();
        human.m_name = "Human";
        human.m_health = 25f;
        player.AddComponent<PlayerController>();
        GameObject tableGo = Make("_HammerPieceTable", false);
        PieceTable table = tableGo.AddComponent<PieceTable>();
        foreach (string n in Pieces.Concat(Chests).Concat(Wards)) table.m_pieces.Add(s_byName[n]);
        s_byName["Hammer"].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        // A piece that another plug-in adds to the Hammer: not a vanilla name, and it has a cost.
        GameObject modded = MakePiece(ModdedPiece);
        modded.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = s_byName["Stone"].GetComponent<ItemDrop>(), m_amount = 6 } };
        table.m_pieces.Add(modded);
        GameObject tool = MakeItem(ModdedBuildTool);
        s_items.Add(tool);
        tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Make("_" + ModdedBuildTool + "PieceTable", false).AddComponent<PieceTable>();
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + ModdedBuildTool;
        recipe.m_item = tool.GetComponent<ItemDrop>();
        s_recipes.Add(recipe);
        foreach (string n in StatusEffects)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = n;
            se.m_name = "$se_" + n.ToLowerInvariant() + "_name";
            se.m_icon = MakeIcon(n);
            s_statusEffects.Add(se);
        }
        Child(null, "StartTemple", Vector3.zero);
        foreach (string n in Dungeons)
        {
            GameObject root = Child(null, n, Vector3.zero);
            Teleport entrance = Child(root, "Entrance", Vector3.zero).AddComponent<Teleport>();
            GameObject interior = Child(root, "Interior", new Vector3(0f, 5000f, 0f));
            interior.AddComponent<DungeonGenerator>();
            Teleport exit = Child(interior, "Exit", Vector3.zero).AddComponent<Teleport>();
            entrance.m_targetPoint = exit;
            exit.m_targetPoint = entrance;
            exit.m_hoverText = "Exit";
        }
        foreach (var altar in Altars)
        {
            GameObject go = Child(Child(null, altar.Key, Vector3.zero), "offeraltar", Vector3.zero);
            go.AddComponent<ZNetView>();
            OfferingBowl bowl = go.AddComponent<OfferingBowl>();
            bowl.m_bossItem = s_byName[altar.Value.item].GetComponent<ItemDrop>();
            bowl.m_bossItems = altar.Value.count;
            bowl.m_bossPrefab = s_byName[altar.Value.boss];
        }
    }

    // A part of a location (under its root), or with no parent a location's root.
    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent != null ? parent.transform : s_root.transform, false);
        go.transform.localPosition = localPosition;
        if (parent == null) s_locations[name] = go;
        return go;
    }

    private static GameObject Make(string name, bool netView = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        if (netView) go.AddComponent<ZNetView>();
        s_byName[name] = go;
        return go;
    }

    private static Sprite MakeIcon(string name)
    {
        Sprite s = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    private static GameObject MakeItem(string name)
    {
        GameObject go = Make(name);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<Collider>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        Localization.instance.StandInAddWord(shared.m_name.Substring(1), name);
        shared.m_description = shared.m_name + "_description";
        shared.m_icons = new[] { MakeIcon(name) };
        shared.m_itemType = TypeOf(name);
        // Stack size and weight come only from the item's type (Coins and trophies aside), whereas
        // in the game each item prefab carries its own stack size and weight.
        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Material: shared.m_maxStackSize = name == "Coins" ? 999 : 50; shared.m_weight = name == "Coins" ? 0.1f : 1f; break;
            case ItemDrop.ItemData.ItemType.Consumable: shared.m_maxStackSize = 10; shared.m_weight = 0.5f; break;
            case ItemDrop.ItemData.ItemType.Utility: shared.m_maxStackSize = 1; shared.m_weight = 1f; break;
            case ItemDrop.ItemData.ItemType.Ammo: shared.m_maxStackSize = 100; shared.m_weight = 0.1f; break;
            default: shared.m_maxStackSize = 1; shared.m_weight = 2f; shared.m_useDurability = true; break;
        }
        if (name.StartsWith("Trophy")) { shared.m_maxStackSize = 20; shared.m_weight = 2f; shared.m_useDurability = false; }
        // Foods: cooked dishes fill more and burn longer than what is picked raw (the list's last seven).
        int food = System.Array.IndexOf(Foods, name);
        // Every cooked dish gets the same 40 health, 30 stamina and 1800 seconds, and every raw
        // food gets 10, 15 and 900, whereas in the game each food has its own values.
        if (food >= 0) { bool raw = food >= Foods.Length - 7; shared.m_food = raw ? 10f : 40f; shared.m_foodStamina = raw ? 15f : 30f; shared.m_foodBurnTime = raw ? 900f : 1800f; }
        // Valuables: what a trader pays for one.
        if (Valuables.TryGetValue(name, out int value)) shared.m_value = value;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    private static ItemDrop.ItemData.ItemType TypeOf(string n)
    {
        if (n.StartsWith("Trophy")) return ItemDrop.ItemData.ItemType.Material;
        if (n.StartsWith("Armor")) return n.Contains("Legs") || n.Contains("Greaves") ? ItemDrop.ItemData.ItemType.Legs : ItemDrop.ItemData.ItemType.Chest;
        if (n.StartsWith("Helmet")) return ItemDrop.ItemData.ItemType.Helmet;
        if (n.StartsWith("Cape")) return ItemDrop.ItemData.ItemType.Shoulder;
        if (n.StartsWith("Shield")) return ItemDrop.ItemData.ItemType.Shield;
        if (n.StartsWith("Arrow")) return ItemDrop.ItemData.ItemType.Ammo;
        if (n.StartsWith("Bow") || n.StartsWith("Crossbow")) return ItemDrop.ItemData.ItemType.Bow;
        if (n.StartsWith("Atgeir") || n.StartsWith("Battleaxe") || n.StartsWith("THSword") || n.Contains("Sledge") || n.StartsWith("Pickaxe") || n == "AxeBerzerkr")
            return ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        if (n.StartsWith("Axe") || n.StartsWith("Sword") || n.StartsWith("Mace") || n.StartsWith("Spear") || n.StartsWith("Knife") || n.StartsWith("Staff") || n.StartsWith("Fist") || n == "Club")
            return ItemDrop.ItemData.ItemType.OneHandedWeapon;
        if (n == "Hammer" || n == "MarketplaceHammer" || n == ModdedBuildTool || n == "Hoe" || n == "Cultivator" || n == "FishingRod" || n.StartsWith("Tankard"))
            return ItemDrop.ItemData.ItemType.OneHandedWeapon;
        if (n.StartsWith("Mead") || System.Array.IndexOf(Foods, n) >= 0) return ItemDrop.ItemData.ItemType.Consumable;
        if (n == "Wishbone") return ItemDrop.ItemData.ItemType.Utility;
        return ItemDrop.ItemData.ItemType.Material;
    }

    private static readonly string[] Foods =
    {
        "BlackSoup", "BloodPudding", "Bread", "CookedLoxMeat", "CookedMeat", "CookedWolfMeat", "FishAndBread", "FishWraps",
        "HoneyGlazedChicken", "LoxPie", "MagicallyStuffedShroom", "MashedMeat", "MeatPlatter", "MushroomOmelette", "OnionSoup", "Salad",
        "Sausages", "SeekerAspic", "SerpentMeatCooked", "SerpentStew", "TurnipStew", "YggdrasilPorridge", "Raspberry", "Cloudberry",
        "Carrot", "Honey", "Mushroom", "Onion", "Turnip"
    };

    private static void MakeCreature(string name, bool humanoid)
    {
        GameObject go = Make(name);
        Character c = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        go.AddComponent<SkinnedMeshRenderer>();
        c.m_name = "$enemy_" + name.ToLowerInvariant();
        Localization.instance.StandInAddWord(c.m_name.Substring(1), name);
        c.m_boss = System.Array.IndexOf(Bosses, name) >= 0;
        // Every boss gets 500 health and every other creature 50, whereas in the game each
        // creature prefab has its own health.
        c.m_health = c.m_boss ? 500f : 50f;
        CharacterDrop drop = go.AddComponent<CharacterDrop>();
        string trophyName = TrophyOf.TryGetValue(name, out string tn) ? tn : "Trophy" + name.Replace("_", "");
        GameObject trophy = s_byName.TryGetValue(trophyName, out GameObject t) ? t : null;
        // Each creature drops only its trophy, exactly one, every time, whereas in the game
        // creatures also drop other items and most trophies drop only by chance.
        if (trophy != null) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_amountMin = 1, m_amountMax = 1, m_chance = 1f });
    }

    private static readonly Dictionary<string, string> TrophyOf = new Dictionary<string, string>
    {
        { "Greydwarf_Elite", "TrophyGreydwarfBrute" }, { "Troll", "TrophyFrostTroll" }, { "StoneGolem", "TrophySGolem" },
        { "Dragon", "TrophyDragonQueen" }, { "Charred_Archer", "TrophyCharredArcher" }, { "Charred_Mage", "TrophyCharredMage" },
        { "Charred_Melee", "TrophyCharredMelee" }, { "BlobElite", "TrophyBlob" }, { "gd_king", "TrophyTheElder" }
    };

    private static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };

    private static GameObject MakePiece(string name)
    {
        GameObject go = Make(name);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$" + (name.StartsWith("piece_", System.StringComparison.OrdinalIgnoreCase) ? "" : "piece_") + name.ToLowerInvariant();
        Localization.instance.StandInAddWord(piece.m_name.Substring(1), name);
        go.AddComponent<WearNTear>();
        // The game's pieces hold their colliders on child objects.
        Child(go, "collider", Vector3.zero).AddComponent<Collider>();
        return go;
    }
}
