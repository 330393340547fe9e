/*
 * Builds a fixed radial skill tree once per process, through the static constructor. It holds
 * seven union branches of nodes with generated ids, prerequisite links and 2D positions, plus one
 * central ultimate node and one companion node per union. Build turns each union's spec table into
 * nodes, gives each a lane across its ring and links it to the nearest nodes one ring lower.
 * ComputeRadialPositions then turns ring and lane into X/Y, with higher rings placed closer to the
 * centre. Companions come last because each one takes its union's highest-ring node as its
 * prerequisite. All lookups read the shared static collections, which only the constructor's calls
 * fill.
 */
using System;
using System.Collections.Generic;
using RenriVan.Episode3.Unions;
using UnityEngine;

namespace RenriVan.Episode3.SkillTree
{
    public static class SkillTreeRegistry
    {
        /// <summary>
        /// Union to its nodes in table order, including the Bigger Pack and Union Shop nodes. The
        /// ultimate and companions are never stored here, so ComputeRadialPositions and Capstone
        /// never see them.
        /// </summary>
        private static readonly Dictionary<UnionType, List<SkillNode>> _byUnion = new Dictionary<UnionType, List<SkillNode>>();
        /// <summary>
        /// Every node by id: tree nodes, the ultimate and the companions. Entries are written with
        /// the indexer, so a repeated id replaces the earlier node instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, SkillNode> _byId = new Dictionary<string, SkillNode>();
        /// <summary>
        /// One entry per AddCompanion call, kept apart from the union lists and searched linearly.
        /// </summary>
        private static readonly List<SkillNode> _companions = new List<SkillNode>();

        /// <summary>
        /// Set once in the static constructor; it sits at (0,0) and belongs to UnionType.None.
        /// </summary>
        public static SkillNode Ultimate { get; private set; }
        /// <summary>
        /// An unknown union gets a fresh empty list on each call, so callers never receive null.
        /// </summary>
        public static IReadOnlyList<SkillNode> ForUnion(UnionType u) => _byUnion.TryGetValue(u, out List<SkillNode> l) ? l : new List<SkillNode>();
        /// <summary>
        /// Returns the first companion whose Union matches, or null when none does, as for
        /// UnionType.None.
        /// </summary>
        public static SkillNode Companion(UnionType u) { foreach (var c in _companions) if (c.Union == u) return c; return null; }
        /// <summary>
        /// Lazily yields union nodes list by list, then companions, then the ultimate last. The
        /// order of unions follows the dictionary's enumeration, not the order of the Build calls.
        /// </summary>
        public static IEnumerable<SkillNode> All
        {
            get
            {
                foreach (List<SkillNode> l in _byUnion.Values)
                    foreach (SkillNode n in l) yield return n;
                foreach (SkillNode c in _companions) yield return c;
                if (Ultimate != null) yield return Ultimate;
            }
        }
        /// <summary>
        /// Returns null for an unknown id. The id itself must not be null, since Dictionary rejects
        /// a null key.
        /// </summary>
        public static SkillNode Get(string id) { _byId.TryGetValue(id, out SkillNode n); return n; }

        /// <summary>
        /// Keeps the node with the highest Ring; the strict &gt; keeps the earliest row among equal
        /// rings. With the shown tables each union has exactly one ring-7 row, so that row wins,
        /// e.g. Greendrake's Gift for Lumber. Returns null for a union with no list.
        /// </summary>
        public static SkillNode Capstone(UnionType u) { if (!_byUnion.TryGetValue(u, out List<SkillNode> l)) return null; SkillNode t = null; foreach (SkillNode n in l) if (t == null || n.Ring > t.Ring) t = n; return t; }

        /// <summary>
        /// One raw row of a spec table, consumed only by Build, which copies its fields into a
        /// SkillNode.
        /// </summary>
        private sealed class Spec
        {
            public int Ring;
            public string Name, Desc, Icon;
            public int Cost;
            public bool Giant;
        }

        /// <summary>
        /// The order of steps matters. All seven Builds run first, then the ultimate is made, then
        /// positions are computed, then companions are added. Companions need Capstone, which reads
        /// the finished lists. The position pass covers only _byUnion, so the hand-set coordinates
        /// of the ultimate and the companions are not overwritten.
        /// </summary>
        static SkillTreeRegistry()
        {
            // Each row is ring, name, description, cost, icon and an optional giant flag. Build
            // numbers ids by a row's position within its ring, so inserting or moving a row
            // changes the ids of the later rows in that ring.
            Build(UnionType.Lumber, "lum", new[] {
                S(0,"Woodcutter","+5% wood from felled trees.",1,"Wood"),
                S(1,"Keen Axe","+5% damage to trees.",1,"AxeBronze"),
                S(1,"Limber Arm","Chopping costs 5% less stamina.",1,"AxeFlint"),
                S(2,"Woodsense","+5% wood.",1,"Wood"),
                S(2,"Sapling Hand","Saplings cost 10% less.",1,"BeechSeeds"),
                S(2,"Hard Swing","+5% damage to trees.",1,"AxeIron"),
                S(3,"Fine Cut","+5% fine wood.",2,"FineWood"),
                S(3,"Resin Tap","+10% resin from greydwarves.",2,"Resin"),
                S(3,"Feller","+5% damage to trees.",2,"AxeBlackMetal"),
                S(3,"Core Wood","+5% core wood.",2,"RoundLog"),
                S(4,"Heartwood","+10% fine wood.",2,"FineWood"),
                S(4,"Greenthumb","Saplings grow 20% faster.",2,"BeechSeeds"),
                S(4,"Treeshatter","+8% damage to trees.",2,"AxeBlackMetal"),
                S(4,"Hauler","Carry +10 weight.",2,"RoundLog"),
                S(5,"Wood Whisperer","Trees regrow 2× faster nearby.",3,"ElderBark"),
                S(5,"Timberlord","Fell any tree in a single hit.",4,"AxeBlackMetal",giant:true),
                S(5,"Forest Friend","Greydwarves ignore you in forest.",3,"TrophyGreydwarf"),
                S(6,"Grovekeeper","+15% all wood.",3,"ElderBark"),
                S(6,"Ancient Bark","+20% fine and core wood.",3,"ElderBark"),
                S(2,"Stout Swing","+5% damage to trees.",1,"AxeBronze"),
                S(2,"Stripe Cut","+5% wood.",1,"Wood"),
                S(3,"Branchpicker","+5% wood.",2,"Wood"),
                S(3,"Lopper","+5% damage to trees.",2,"AxeIron"),
                S(4,"Sawyer","+8% fine wood.",2,"FineWood"),
                S(4,"Stumpsense","+5% core wood.",2,"RoundLog"),
                S(2,"Splitcraft","+5% wood.",1,"Wood"), S(3,"Knottyhand","+5% wood.",2,"Wood"),
                S(3,"Pinetwig","+5% resin.",2,"Resin"), S(4,"Greenwright","Saplings cost 10% less.",2,"BeechSeeds"),
                S(4,"Sawline","+8% fine wood.",2,"FineWood"), S(5,"Heartwood II","+10% fine wood.",3,"FineWood"),
                S(2,"Bigger Pack I","+1 inventory row.",2,"LeatherScraps",giant:true),
                S(3,"Bigger Pack II","+1 inventory row.",3,"DeerHide",giant:true),
                S(4,"Bigger Pack III","+1 inventory row.",4,"TrollHide",giant:true),
                S(5,"Bigger Pack IV","+1 inventory row.",5,"WolfPelt",giant:true),
                S(6,"Union Shop","Unlocks this union's exclusive shop tab in the Aurora Market.",6,"Coins",giant:true),
                S(7,"Greendrake's Gift","Once/day: fell every tree within 20m.",5,"TrophyDeathsquito",giant:true)
            });
            Build(UnionType.Metal, "met", new[] {
                S(0,"Prospector","Ore pings on the minimap within 30m.",1,"TinOre"),
                S(1,"Tin Sense","+5% tin and copper ore.",1,"CopperOre"),
                S(1,"Stoker","Smelting is 5% faster.",1,"Coal"),
                S(2,"Coppervein","+5% copper ore.",1,"CopperOre"),
                S(2,"Ironvein","+5% iron.",1,"Iron"),
                S(2,"Strong Back","Carry +10 weight.",1,"Iron"),
                S(3,"Deep Vein","Ore nodes yield +10%.",2,"PickaxeIron"),
                S(3,"Coalmaker","Kilns yield +10% coal.",2,"Coal"),
                S(3,"Tinkerer","Your gear loses durability 25% slower.",2,"Bronze"),
                S(3,"Smelt Speed","Smelting is 5% faster.",2,"Coal"),
                S(4,"Silverseer","Silver pings +50m further.",2,"SilverOre"),
                S(4,"Tempering","+10% gear durability.",2,"Bronze"),
                S(4,"Bellows","Smelting is 10% faster.",2,"Coal"),
                S(4,"Heavy Pick","+10% ore from deposits.",2,"PickaxeBronze"),
                S(5,"Forgewright","+15% gear durability.",3,"Bronze"),
                S(5,"Master Smith","Crafted gear gains +1 quality tier.",4,"BlackMetal",giant:true),
                S(5,"Blastfurnace","Smelt two bars at once.",3,"SurtlingCore"),
                S(6,"Ironheart","+10% all ore.",3,"Iron"),
                S(6,"Quench","Repairs are free and faster.",3,"Iron"),
                S(2,"Veiner","+5% copper ore.",1,"CopperOre"),
                S(2,"Slagger","Smelting is 5% faster.",1,"Coal"),
                S(3,"Tinpoint","+5% tin ore.",2,"TinOre"),
                S(3,"Ironcaller","+5% iron.",2,"Iron"),
                S(4,"Anvilhand","+10% gear durability.",2,"Bronze"),
                S(4,"Coalheart","Kilns yield +10% coal.",2,"Coal"),
                S(2,"Tinhand","+5% tin ore.",1,"TinOre"), S(3,"Ironpoint","+5% iron.",2,"Iron"),
                S(3,"Smithcraft","+10% gear durability.",2,"Bronze"), S(4,"Bronzemark","+10% gear durability.",2,"Bronze"),
                S(4,"Coalfire","Kilns yield +10% coal.",2,"Coal"), S(5,"Steeltemper","+15% gear durability.",3,"Bronze"),
                S(2,"Bigger Pack I","+1 inventory row.",2,"LeatherScraps",giant:true),
                S(3,"Bigger Pack II","+1 inventory row.",3,"DeerHide",giant:true),
                S(4,"Bigger Pack III","+1 inventory row.",4,"TrollHide",giant:true),
                S(5,"Bigger Pack IV","+1 inventory row.",5,"WolfPelt",giant:true),
                S(6,"Union Shop","Unlocks this union's exclusive shop tab in the Aurora Market.",6,"Coins",giant:true),
                S(7,"Molten Heart","Once/day: smelt a full stack instantly.",5,"SurtlingCore",giant:true)
            });
            Build(UnionType.Marine, "mar", new[] {
                S(0,"Sailor","Boats sail 5% faster.",1,"SerpentScale"),
                S(1,"Wader","Swim speed +5%.",1,"FishRaw"),
                S(1,"Angler","+5% fish.",1,"FishingRod"),
                S(2,"Swimmer I","Swim speed +5%.",1,"FishRaw"),
                S(2,"Deck Hand","Boats sail 5% faster.",1,"SerpentScale"),
                S(2,"Netter","+5% fish.",1,"FishingRod"),
                S(3,"Swimmer II","Swim speed +5%.",2,"FishRaw"),
                S(3,"Lungs","Hold breath 20% longer.",2,"FishRaw"),
                S(3,"Chitin Eye","+5% chitin.",2,"Chitin"),
                S(3,"Harpooner","Harpoons hold beasts longer.",2,"FishingBait"),
                S(4,"Swimmer III","Swim speed +5%.",2,"SerpentScale"),
                S(4,"Navigator","Wind is always favourable.",2,"SerpentScale"),
                S(4,"Serpent Eye","+10% serpent loot.",2,"SerpentMeat"),
                S(4,"Trawler","Catch two fish per cast.",2,"FishRaw"),
                S(5,"Tideborn","Swim +5%; swimming drains no stamina.",3,"SerpentScale"),
                S(5,"Stormrider","Boats take no wave damage.",4,"SerpentScale",giant:true),
                S(5,"Serpent Slayer","+25% damage to sea beasts.",3,"SerpentMeat"),
                S(6,"Deepdiver","Swim speed +5%.",3,"SerpentScale"),
                S(6,"Leviathan's Bane","Sea bosses drop double loot.",3,"TrophySerpent"),
                S(2,"Paddler","Boats sail 5% faster.",1,"SerpentScale"),
                S(2,"Diver","Swim speed +5%.",1,"FishRaw"),
                S(3,"Hookhand","+5% fish.",2,"FishingRod"),
                S(3,"Reefseeker","+5% chitin.",2,"Chitin"),
                S(4,"Saltskin","Swim speed +5%.",2,"SerpentScale"),
                S(4,"Tideguide","Boats sail 5% faster.",2,"SerpentScale"),
                S(2,"Wavewalker","Swim speed +5%.",1,"FishRaw"), S(3,"Linecaster","+5% fish.",2,"FishingRod"),
                S(3,"Surfblade","+5% chitin.",2,"Chitin"), S(4,"Tidegrip","Boats sail 5% faster.",2,"SerpentScale"),
                S(4,"Stormeye","Wind is always favourable.",2,"SerpentScale"), S(5,"Saltwave","Swim speed +5%.",3,"SerpentScale"),
                S(2,"Bigger Pack I","+1 inventory row.",2,"LeatherScraps",giant:true),
                S(3,"Bigger Pack II","+1 inventory row.",3,"DeerHide",giant:true),
                S(4,"Bigger Pack III","+1 inventory row.",4,"TrollHide",giant:true),
                S(5,"Bigger Pack IV","+1 inventory row.",5,"WolfPelt",giant:true),
                S(6,"Union Shop","Unlocks this union's exclusive shop tab in the Aurora Market.",6,"Coins",giant:true),
                S(7,"Krakentide","Once/day: a wave that hurls foes back.",5,"TrophySerpent",giant:true)
            });
            Build(UnionType.Fortress, "fort", new[] {
                S(0,"Stonemason","Place stone pieces without a cutter.",1,"Stonecutter"),
                S(1,"Stonesense","+5% stone.",1,"Stone"),
                S(1,"Hauler","Carry +10 weight.",1,"Stone"),
                S(2,"Quarryman","+5% stone.",1,"Stone"),
                S(2,"Grausten Eye","+5% grausten.",1,"Grausten"),
                S(2,"Packer","Stone stacks +10.",1,"Stone"),
                S(3,"Mason I","Stone walls +10% HP.",2,"Stone"),
                S(3,"Earthmover","Terrain tools 20% faster.",2,"Hoe"),
                S(3,"Deep Quarry","Stone deposits refill slowly.",2,"Stone"),
                S(3,"Slinger","Throw stone further.",2,"Stone"),
                S(4,"Mason II","Stone walls +15% HP.",2,"Stone"),
                S(4,"Grausten Lord","+15% grausten.",2,"Grausten"),
                S(4,"Architect","+15% structural support range.",2,"Hammer"),
                S(4,"Reinforce","All builds +10% HP.",2,"Stone"),
                S(5,"Bulwark","Your builds take 20% less siege damage.",3,"Stone"),
                S(5,"Ironclad","Doors and gates are immune to melee.",4,"Iron",giant:true),
                S(5,"Battlements","Grausten pieces gain +25% HP.",3,"Grausten"),
                S(6,"Keepwright","Build snap range +50%.",3,"Hammer"),
                S(6,"Stonelord","+15% all stone.",3,"Stone"),
                S(2,"Boulderer","+5% stone.",1,"Stone"),
                S(2,"Chipper","+5% stone.",1,"Stone"),
                S(3,"Vaulter","+5% grausten.",2,"Grausten"),
                S(3,"Bricklayer","Stone walls +10% HP.",2,"Stone"),
                S(4,"Plumber","Terrain tools 15% faster.",2,"Hoe"),
                S(4,"Cornerstone","+10% all stone.",2,"Stone"),
                S(2,"Cobbler","+5% stone.",1,"Stone"), S(3,"Mortarman","Stone walls +10% HP.",2,"Stone"),
                S(3,"Trowel Eye","+5% grausten.",2,"Grausten"), S(4,"Battlement","Stone walls +10% HP.",2,"Stone"),
                S(4,"Foundation","All builds +10% HP.",2,"Stone"), S(5,"Granitelord","+10% all stone.",3,"Stone"),
                S(2,"Bigger Pack I","+1 inventory row.",2,"LeatherScraps",giant:true),
                S(3,"Bigger Pack II","+1 inventory row.",3,"DeerHide",giant:true),
                S(4,"Bigger Pack III","+1 inventory row.",4,"TrollHide",giant:true),
                S(5,"Bigger Pack IV","+1 inventory row.",5,"WolfPelt",giant:true),
                S(6,"Union Shop","Unlocks this union's exclusive shop tab in the Aurora Market.",6,"Coins",giant:true),
                S(7,"Castle Forged","Once/week: place a legendary fortress piece.",5,"TrophyBonemass",giant:true)
            });
            // Like every table here, it ends with four Bigger Pack rows, a Union Shop row and one
            // ring-7 row. The first five of these are treated as standalone nodes by Build.
            Build(UnionType.Boss, "bos", new[] {
                S(0,"Hunter","Boss trophies always drop.",1,"TrophyEikthyr"),
                S(1,"Bruiser","+3% damage to bosses.",1,"Battleaxe"),
                S(1,"Pactseeker","Summon materials cost 10% less.",1,"HardAntler"),
                S(2,"Bossbane I","+3% damage to bosses.",1,"TrophyTheElder"),
                S(2,"Power Hold","Forsaken Power lasts +20% longer.",1,"TrophyEikthyr"),
                S(2,"Stagger","Stagger bosses 10% faster.",1,"Battleaxe"),
                S(3,"Bossbane II","+3% damage to bosses.",2,"TrophyTheElder"),
                S(3,"Summoner","Summon materials cost 10% less.",2,"HardAntler"),
                S(3,"Relic Eye","Boss altars ping on the map.",2,"TrophyEikthyr"),
                S(3,"Crusher","Stagger bosses 15% faster.",2,"BattleaxeCrystal"),
                S(4,"Bossbane III","+4% damage to bosses.",2,"TrophyBonemass"),
                S(4,"Empowered","Forsaken Power lasts +20% longer.",2,"TrophyTheElder"),
                S(4,"Reaver","Boss kills grant +300 Capital.",2,"TrophyBonemass"),
                S(4,"Warbreaker","+5% damage to bosses.",2,"TrophyYagluth"),
                S(5,"Doomward","Boss buffs no longer expire on death.",3,"TrophyYagluth"),
                S(5,"Worldbreaker","Carry two Forsaken Powers at once.",4,"TrophyDragonQueen",giant:true),
                S(5,"Executioner","Boss finishers heal you fully.",3,"TrophyYagluth"),
                S(6,"Forsaken Lord","+10% damage to bosses.",3,"TrophyYagluth"),
                S(6,"Trophy Lord","Boss drops doubled.",3,"TrophyDragonQueen"),
                S(2,"Bruiser II","+3% damage to bosses.",1,"Battleaxe"),
                S(2,"Antlerman","Summon materials cost 10% less.",1,"HardAntler"),
                S(3,"Wargouge","+4% damage to bosses.",2,"TrophyBonemass"),
                S(3,"Boltcaller","Stagger bosses 10% faster.",2,"BattleaxeCrystal"),
                S(4,"Forsworn","Forsaken Power lasts +20% longer.",2,"TrophyTheElder"),
                S(4,"Skullbreaker","+5% damage to bosses.",2,"TrophyYagluth"),
                S(2,"Skullguard","+3% damage to bosses.",1,"TrophyEikthyr"), S(3,"Wrathmark","+4% damage to bosses.",2,"TrophyTheElder"),
                S(3,"Pact-Eater","Summon materials cost 10% less.",2,"HardAntler"), S(4,"Pyrebrand","+5% damage to bosses.",2,"TrophyBonemass"),
                S(4,"Aegis","Forsaken Power lasts +20% longer.",2,"TrophyTheElder"), S(5,"Reaver II","Boss kills grant +500 Capital.",3,"TrophyDragonQueen"),
                S(2,"Bigger Pack I","+1 inventory row.",2,"LeatherScraps",giant:true),
                S(3,"Bigger Pack II","+1 inventory row.",3,"DeerHide",giant:true),
                S(4,"Bigger Pack III","+1 inventory row.",4,"TrollHide",giant:true),
                S(5,"Bigger Pack IV","+1 inventory row.",5,"WolfPelt",giant:true),
                S(6,"Union Shop","Unlocks this union's exclusive shop tab in the Aurora Market.",6,"Coins",giant:true),
                S(7,"Doomcaller","Re-summon a slain boss anywhere you stand.",5,"TrophyYagluth",giant:true)
            });
            Build(UnionType.Runner, "run", new[] {
                S(0,"Pathfinder","Sprinting costs 5% less stamina.",1,"DeerHide"),
                S(1,"Strider","+3% movement speed.",1,"TrophyDeer"),
                S(1,"Tracker","Biome beasts show on the minimap.",1,"TrophyBoar"),
                S(2,"Lightstep","Fall damage reduced 20%.",1,"Feathers"),
                S(2,"Quickdraw","Draw bows 5% faster.",1,"BowFineWood"),
                S(2,"Strider II","+3% movement speed.",1,"TrophyDeer"),
                S(3,"Marksman I","+5% bow damage.",2,"BowFineWood"),
                S(3,"Forager","+10% berries and mushrooms.",2,"Raspberry"),
                S(3,"Swiftfoot","+3% movement speed.",2,"WolfPelt"),
                S(3,"Endurance","Stamina regen +15%.",2,"DeerHide"),
                S(4,"Marksman II","+5% bow damage.",2,"ArrowFlint"),
                S(4,"Pelter","+10% hides and pelts.",2,"WolfPelt"),
                S(4,"Windrun","+3% movement speed.",2,"WolfPelt"),
                S(4,"Sure Foot","Full speed over rough terrain.",2,"TrophyDeer"),
                S(5,"Windwalker","+10% move speed in the target biome.",3,"WolfPelt"),
                S(5,"Deadshot","Arrows pierce through two enemies.",4,"BowHuntsman",giant:true),
                S(5,"Marathon","Stamina regen +25%.",3,"DeerHide"),
                S(6,"Eagle Eye","Drawn bows no longer sway.",3,"ArrowFlint"),
                S(6,"Fleetfoot","+5% movement speed.",3,"TrophyWolf"),
                S(2,"Soft Step","Sneaking noise reduced 5%.",1,"TrollHide"),
                S(2,"Briskstep","+3% movement speed.",1,"DeerHide"),
                S(3,"Aimer","+5% bow damage.",2,"BowFineWood"),
                S(3,"Loper","+3% movement speed.",2,"WolfPelt"),
                S(4,"Wind Glide","Fall damage reduced 10%.",2,"Feathers"),
                S(4,"Tireless","Sprinting costs 5% less stamina.",2,"DeerHide"),
                S(2,"Featherstep","Fall damage reduced 10%.",1,"Feathers"), S(3,"Aimcraft","+5% bow damage.",2,"BowFineWood"),
                S(3,"Trailfoot","+3% movement speed.",2,"WolfPelt"), S(4,"Sprinter","Sprinting costs 5% less stamina.",2,"DeerHide"),
                S(4,"Boldshot","+5% bow damage.",2,"ArrowFlint"), S(5,"Marathoner","Stamina regen +15%.",3,"DeerHide"),
                S(2,"Bigger Pack I","+1 inventory row.",2,"LeatherScraps",giant:true),
                S(3,"Bigger Pack II","+1 inventory row.",3,"DeerHide",giant:true),
                S(4,"Bigger Pack III","+1 inventory row.",4,"TrollHide",giant:true),
                S(5,"Bigger Pack IV","+1 inventory row.",5,"WolfPelt",giant:true),
                S(6,"Union Shop","Unlocks this union's exclusive shop tab in the Aurora Market.",6,"Coins",giant:true),
                S(7,"Phantom Stride","At 30% health: monsters lose sight of you for 5s. Once/hour.",5,"TrophyWolf",giant:true)
            });
            Build(UnionType.Thief, "thi", new[] {
                S(0,"Cutpurse","+1% chance to siphon loot.",1,"Coins"),
                S(1,"Sneak","Sneaking noise reduced 10%.",1,"TrollHide"),
                S(1,"Haggler","Sell to traders for +5%.",1,"Amber"),
                S(2,"Pickpocket I","+1% chance to siphon loot.",1,"AmberPearl"),
                S(2,"Quickhands","Loot containers 5% faster.",1,"Coins"),
                S(2,"Shadow I","Sneaking noise reduced 10%.",1,"TrollHide"),
                S(3,"Pickpocket II","+1% chance to siphon loot.",2,"AmberPearl"),
                S(3,"Fence","Sell to traders for +5%.",2,"Amber"),
                S(3,"Coinclip","Monster kills drop +2 coins.",2,"Coins"),
                S(3,"Backstab","Sneak attacks deal +25%.",2,"KnifeChitin"),
                S(4,"Pickpocket III","+1% chance to siphon loot.",2,"Ruby"),
                S(4,"Shadow II","Sneaking noise reduced 10%.",2,"TrollHide"),
                S(4,"Coinclip II","Monster kills drop +3 coins.",2,"Coins"),
                S(4,"Smuggler","Carry +50 weight.",2,"Coins"),
                S(5,"Master Hand","Siphon chance ×1.5 in enemy land.",3,"SilverNecklace"),
                S(5,"Nightblade","Backstabs can critically strike.",4,"KnifeBlackMetal",giant:true),
                S(5,"Ghostwalk","Stay hidden briefly after attacking.",3,"TrollHide"),
                S(6,"Kingpin","+2% chance to siphon loot.",3,"Ruby"),
                S(6,"Silent Death","Backstabs deal a further +25%.",3,"KnifeBlackMetal"),
                S(2,"Coinclasp","Monster kills drop +1 coin.",1,"Coins"),
                S(2,"Tiptoe","Sneaking noise reduced 5%.",1,"TrollHide"),
                S(3,"Pickpocket IV","+1% chance to siphon loot.",2,"AmberPearl"),
                S(3,"Shadow III","Sneaking noise reduced 10%.",2,"TrollHide"),
                S(4,"Cutpurse III","Monster kills drop +2 coins.",2,"Coins"),
                S(4,"Backstab II","Sneak attacks deal +15%.",2,"KnifeChitin"),
                S(2,"Footpad","Sneaking noise reduced 5%.",1,"TrollHide"), S(3,"Coinhand","Monster kills drop +1 coin.",2,"Coins"),
                S(3,"Slip Lock","Loot containers 5% faster.",2,"Coins"), S(4,"Veilstep","Sneaking noise reduced 10%.",2,"TrollHide"),
                S(4,"Coinflip","Monster kills drop +2 coins.",2,"Coins"), S(5,"Cutpurse II","+2% chance to siphon loot.",3,"AmberPearl"),
                S(2,"Bigger Pack I","+1 inventory row.",2,"LeatherScraps",giant:true),
                S(3,"Bigger Pack II","+1 inventory row.",3,"DeerHide",giant:true),
                S(4,"Bigger Pack III","+1 inventory row.",4,"TrollHide",giant:true),
                S(5,"Bigger Pack IV","+1 inventory row.",5,"WolfPelt",giant:true),
                S(6,"Union Shop","Unlocks this union's exclusive shop tab in the Aurora Market.",6,"Coins",giant:true),
                S(7,"Ghost Heist","Once/day: 30s invisible, all loot to vault.",5,"DragonTear",giant:true)
            });

            // Built directly rather than through Build, so it is in no union list and is
            // registered in _byId by hand below. Its prerequisites are passed as null.
            Ultimate = new SkillNode("ultimate_discount", "Ultimate Discount",
                "Every ware in the Aurora Market costs you HALF. Applies to the resource market and your union's shop, in game and on the website. Permanent — never consumed.",
                8, 8, UnionType.None, null, "Coins") { IsCenter = true, Giant = true };
            // Fixed at the centre; ComputeRadialPositions never moves it because it is not in
            // _byUnion.
            Ultimate.X = 0; Ultimate.Y = 0;
            _byId[Ultimate.Id] = Ultimate;

            // Must run after every Build call, because it reads the Ring and Lane values Build
            // assigned.
            ComputeRadialPositions();

            // Each call reads Capstone(u), so the union's table must already be built.
            AddCompanion(UnionType.Lumber, "Forest Dragon", "Bond a Desert Horntail dragon companion. (Reserved — coming soon.)", "Degg_Horntail_Ygg", "Degg_Horntail_Ygg");
            AddCompanion(UnionType.Metal, "Mountain Dragon", "Bond a Mountain dragon companion. (Reserved — coming soon.)", "Degg_Moder_Ygg", "Degg_Moder_Ygg");
            AddCompanion(UnionType.Boss, "Fire Dragon", "Bond a Scorch-Tail fire dragon companion. (Reserved — coming soon.)", "Degg_Fire_Ygg", "Degg_Fire_Ygg");
            AddCompanion(UnionType.Thief, "Storm Dragon", "Bond a Thunderjaw lightning dragon companion. (Reserved — coming soon.)", "Degg_Blue_Ygg", "Degg_Blue_Ygg");
            AddCompanion(UnionType.Fortress, "War Lox", "Summon a saddled war-Lox: huge cargo hold, slow but tanky. (Reserved.)", "TrophyLox", "Lox");
            AddCompanion(UnionType.Marine, "Grand Fleet", "Summon a ship of your choice — karve, longship or drakkar. (Reserved.)", "SerpentScale", "VikingShip");
            AddCompanion(UnionType.Runner, "Shield-Brother", "Hire a loyal offline viking companion. Call it any time with your Union Companion Charter (Alt+S).", "DeerHide", "");
        }

        /// <summary>
        /// The id is "companion_" plus the enum's integer value. The prerequisite is the capstone
        /// id, or an empty array when the union has no list. Ring is forced to 7 in the
        /// initializer.
        /// </summary>
        private static void AddCompanion(UnionType u, string name, string desc, string icon, string companionPrefab)
        {
            SkillNode cap = Capstone(u);
            SkillNode n = new SkillNode($"companion_{(int)u}", name, desc, 8, 6, u,
                cap != null ? new[] { cap.Id } : new string[0], icon)
            { Ring = 7, IsCompanion = true, Giant = true, CompanionPrefab = companionPrefab };
            // Uses the same spoke formula as ComputeRadialPositions but a fixed radius of 135,
            // inside ring 7's 200. For a union whose value is 1, si is 0 and the angle is −90°,
            // giving roughly (0, −135).
            int si = (int)u - 1;
            float ang = (-90f + si * (360f / 7f)) * Mathf.Deg2Rad;
            n.X = Mathf.Cos(ang) * 135f;
            n.Y = Mathf.Sin(ang) * 135f;
            _companions.Add(n);
            _byId[n.Id] = n;
        }

        /// <summary>
        /// Shorthand that keeps the spec tables compact; giant defaults to false.
        /// </summary>
        private static Spec S(int ring, string name, string desc, int cost, string icon, bool giant = false) =>
            new Spec { Ring = ring, Name = name, Desc = desc, Cost = cost, Icon = icon, Giant = giant };

        /// <summary>
        /// Runs three passes over the specs: count the regular nodes per ring, create the nodes
        /// with ids and lanes, then link prerequisites.
        /// </summary>
        private static void Build(UnionType union, string prefix, Spec[] specs)
        {
            List<SkillNode> nodes = new List<SkillNode>();
            Dictionary<int, int> perRing = new Dictionary<int, int>();
            Dictionary<int, int> ringSize = new Dictionary<int, int>();
            foreach (Spec s in specs) { if (IsStandaloneNode(s.Name)) continue; int ex; ringSize[s.Ring] = (ringSize.TryGetValue(s.Ring, out ex) ? ex : 0) + 1; }

            // laneIdx is the next lane slot per ring for regular nodes only. perRing is the next
            // id number per ring and counts every row.
            Dictionary<int, int> laneIdx = new Dictionary<int, int>();
            // Counts standalone rows across the whole union, not per ring, so they alternate sides
            // in table order.
            int standaloneNo = 0;
            foreach (Spec s in specs)
            {
                // idx counts every row in the ring, standalone ones included, so ids stay unique
                // even though lanes skip standalone rows.
                int c; int idx = perRing.TryGetValue(s.Ring, out c) ? c : 0; perRing[s.Ring] = idx + 1;
                float lane;
                if (IsStandaloneNode(s.Name))
                {
                    // The 1st, 3rd and 5th standalone rows go to −0.96 and the others to +0.96.
                    // For Lumber: Bigger Pack I −0.96, II +0.96, III −0.96, IV +0.96, Union Shop
                    // −0.96. This places them outside the ±0.72 span of regular nodes, at the
                    // wedge edges.
                    float side = standaloneNo % 2 == 0 ? -1f : 1f;
                    lane = side * 0.96f;
                    standaloneNo++;
                }
                else
                {
                    int size; int laneIndex; size = ringSize.TryGetValue(s.Ring, out size) ? size : 1; laneIndex = laneIdx.TryGetValue(s.Ring, out laneIndex) ? laneIndex : 0; laneIdx[s.Ring] = laneIndex + 1;
                    // Spreads regular nodes evenly from −0.72 to +0.72 in table order; a lone node
                    // gets 0. With size 6, laneIndex 0 gives −0.72, 1 gives (−1+0.4)×0.72 = −0.432
                    // and 5 gives +0.72. The 2f keeps the division in floating point.
                    lane = size <= 1 ? 0f : (-1f + 2f * laneIndex / (size - 1)) * 0.72f;
                }
                string id = $"{prefix}_{s.Ring}_{idx}";
                // Prerequisites start as null and are filled in by the third pass.
                SkillNode node = new SkillNode(id, s.Name, s.Desc, s.Ring + 1, s.Cost, union, null, s.Icon)
                {
                    Ring = s.Ring, Lane = lane, Giant = s.Giant
                };
                nodes.Add(node);
                _byId[id] = node;
            }
            // Ring-0 nodes are skipped, so they keep no prerequisites from this pass.
            foreach (SkillNode n in nodes)
            {
                if (n.Ring == 0) continue;
                if (IsStandaloneNode(n.Name))
                {
                    // Picks the nearest regular node in the same ring or the ring below. The cost
                    // is the lane gap plus 0.4 for the lower ring, and the strict < keeps the
                    // first on a tie. For Bigger Pack I (ring 2, lane −0.96), Woodsense in ring 2
                    // at −0.72 costs 0.24, and Keen Axe in ring 1 at −0.72 costs 0.64, so
                    // Woodsense wins.
                    SkillNode up = null; float bestS = float.MaxValue;
                    foreach (SkillNode c in nodes)
                    {
                        if (IsStandaloneNode(c.Name) || c == n) continue;
                        if (c.Ring != n.Ring && c.Ring != n.Ring - 1) continue;
                        float d = Mathf.Abs(c.Lane - n.Lane) + (c.Ring == n.Ring ? 0.0f : 0.4f);
                        if (d < bestS) { bestS = d; up = c; }
                    }
                    // Gets an empty array when no regular node exists in either ring.
                    n.Prereqs = up != null ? new[] { up.Id } : new string[0];
                    continue;
                }
                // Only regular nodes one ring lower are candidates, so standalone nodes never gate
                // the main tree.
                List<SkillNode> below = nodes.FindAll(x => x.Ring == n.Ring - 1 && !IsStandaloneNode(x.Name));
                if (below.Count == 0) continue; // stays a root
                // Orders the candidates by lane gap to this node, closest first.
                below.Sort((a, b) => Mathf.Abs(a.Lane - n.Lane).CompareTo(Mathf.Abs(b.Lane - n.Lane)));
                List<string> prs = new List<string> { below[0].Id };
                // Adds a second parent only within 0.55 lanes. Resin Tap (ring 3, eight regular
                // nodes, lane about −0.514) gets Sapling Hand (gap 0.082) and Woodsense (gap
                // 0.206). Greendrake's Gift (lane 0) is 0.72 from both ring-6 nodes, so it keeps
                // one parent.
                if (below.Count > 1 && Mathf.Abs(below[1].Lane - n.Lane) <= 0.55f) prs.Add(below[1].Id);
                n.Prereqs = prs.ToArray();
            }
            // Stored only after all links are set, so Capstone and AddCompanion see a complete
            // list.
            _byUnion[union] = nodes;
        }

        /// <summary>
        /// Matches case-insensitively; a null or empty name is never standalone.
        /// </summary>
        private static bool IsStandaloneNode(string name)
        {
            return !string.IsNullOrEmpty(name) && (
                name.StartsWith("Bigger Pack", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Union Shop", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Null-safe public form of the check, for use outside this class.
        /// </summary>
        public static bool IsStandalone(SkillNode n) => n != null && IsStandaloneNode(n.Name);
        /// <summary>
        /// Indexed by Ring: ring 0 is outermost at 1080 and ring 7 is innermost at 200. Trees
        /// therefore grow inward toward the ultimate at the centre.
        /// </summary>
        private static readonly float[] RingRadius = { 1080f, 940f, 800f, 660f, 520f, 400f, 290f, 200f };
        /// <summary>
        /// Degrees of rotation per unit of lane. Regular lanes reach ±18° and standalone lanes
        /// ±24°, both within half of a 51.43° wedge, about 25.7°, so neighbouring wedges do not
        /// overlap.
        /// </summary>
        private const float WedgeHalf = 25f;

        private static void ComputeRadialPositions()
        {
            // each union owns a 51.43-degree wedge
            foreach (var kv in _byUnion)
            {
                // Seven spokes, 360/7 degrees apart, starting at −90°, chosen by the enum value
                // minus 1; AddCompanion uses the same formula.
                int si = (int)kv.Key - 1;
                float spokeDeg = -90f + si * (360f / 7f);
                foreach (SkillNode n in kv.Value)
                {
                    // Rings above 7 are clamped to radius 200, and negative rings to 1080.
                    float r = RingRadius[Mathf.Clamp(n.Ring, 0, RingRadius.Length - 1)];
                    float a = (spokeDeg + n.Lane * WedgeHalf) * Mathf.Deg2Rad;
                    n.X = Mathf.Cos(a) * r;
                    n.Y = Mathf.Sin(a) * r;
                }
            }
        }
    }
}
