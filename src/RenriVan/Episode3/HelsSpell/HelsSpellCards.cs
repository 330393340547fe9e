/*
 * Holds a fixed catalogue of run-modifier cards and the helpers that look them up, label them and
 * draw them. Each card pairs one or more helped stats with, for most cards, one or more hurt
 * stats, and belongs to one of four rarity tiers. Drawing works in two stages. RollRarity turns
 * the number of picks made so far into weighted tier odds that lean toward rarer tiers up to the
 * tenth pick. Roll3 calls it once per slot, then takes a random unclaimed card from that tier or
 * the nearest lower tier that still has one. The only shared state is the static All array, which
 * these methods read and never change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenriVan.Episode3.HelsSpell
{
    // ================================================================
    //  HEL'S SPELL — The Cards
    //
    //  Every spell pairs a boon with a bane on a run modifier.
    //  Values here are PERMANENT run modifiers.
    // ================================================================

    public static class HelsSpellCards
    {
        /// <summary>
        /// Declaration order carries meaning. Roll3 casts tiers to int and walks downward, so
        /// Common must stay at 0 and each rarer tier must sit above the one before it. Reordering
        /// or inserting members would change which tier a roll falls back to.
        /// </summary>
        public enum Rarity { Common, Rare, Epic, Legendary }

        /// <summary>
        /// Holds one card's data. The text fields are for display and the float fields carry the
        /// effect. A float left unset stays 0, which means no change to that stat. Spell is a class
        /// with no equality override, so Roll3's distinctness test compares instances.
        /// </summary>
        public sealed class Spell
        {
            /// <summary>
            /// Serves as the lookup key for Get and is matched with exact, case-sensitive string
            /// equality. Ids must stay unique across All. Array.Find returns the first match, so a
            /// later entry that reused an Id could never be fetched through Get.
            /// </summary>
            public string  Id;
            /// <summary>
            /// Name, Desc, Boon and Bane are free text and are never parsed. The Boon and Bane
            /// wording is therefore kept in step with the numeric fields by hand, and editing one
            /// side does not update the other.
            /// </summary>
            public string  Name;
            public string  Desc;
            public string  Boon;
            public string  Bane;
            /// <summary>
            /// Picks the pool Roll3 draws this card from, and through ColorOf and LabelOf it sets
            /// how the tier is shown. Entries in All that leave it out get Common from this
            /// initialiser.
            /// </summary>
            public Rarity  Rarity = Rarity.Common;
            /// <summary>
            /// Set on three Legendary entries (helfav, dratania2, goldtouch). Each of these still
            /// carries Bane text, and every effect value on them works in the player's favour. No
            /// method in this class reads the flag.
            /// </summary>
            public bool    NoBane;       // the occasional boon WITHOUT a price.

            // Effects. A bane is a negative number in the same field.
            public float Speed;          // -> movement speed mult
            /// <summary>
            /// CarryWeight and Armor hold raw points: sleipnir's CarryWeight -25 is shown as "−25
            /// carry weight". The other effect fields hold fractions: sleipnir's Speed 0.15 is
            /// shown as "+15% movement speed".
            /// </summary>
            public float CarryWeight;    // -> flat carry weight
            /// <summary>
            /// The regen fields are fractions where higher helps. Draugr's HpRegen 0.5 is its "+50%
            /// health regeneration" boon, and its StamRegen -0.35 is the matching "−35% stamina
            /// regeneration" bane.
            /// </summary>
            public float HpRegen;        // -> health regen mult
            public float StamRegen;      // -> stamina regen mult
            public float EitrRegen;      // -> eitr regen mult
            /// <summary>
            /// Higher helps. Jotunn's 20 is "+20 armour" as a boon, while loki's -15 is its bane.
            /// </summary>
            public float Armor;          // -> flat armour
            /// <summary>
            /// For this field the sign alone does not tell boon from bane, since a positive value
            /// is the price. Heimdall's 0.6 is its "+60% noise" bane, whereas angrboda's -0.40 is
            /// listed under Boon.
            /// </summary>
            public float Noise;          // -> noise generation mult
            /// <summary>
            /// Higher helps. Skadi's 0.35 is "+35% stealth", and garm's -0.4 is part of its bane.
            /// </summary>
            public float Stealth;        // -> stealth
            /// <summary>
            /// Lower helps. Tanngrisnir's -0.3 reads "running costs 30% less stamina", while modi's
            /// 0.35 is its bane, "running costs 35% more stamina".
            /// </summary>
            public float RunStamDrain;   // -> running stamina use mult
            /// <summary>
            /// A fraction of extra skill gain. Overdraft's 1.00 is "+100% skill gain", and
            /// gungnir's -0.25 is its bane.
            /// </summary>
            public float RaiseSkill;     // -> skill gain
            /// <summary>
            /// Lower helps. Heimdall's -0.8 is its "−80% fall damage" boon, while vali's 0.4 is its
            /// "+40% fall damage" bane.
            /// </summary>
            public float FallDamage;     // -> fall damage mult
            /// <summary>
            /// Higher helps. Surtr's 0.50 is "+50% damage dealt", and mimir's -0.20 is its bane.
            /// </summary>
            public float DamageDealt;    // -> damage you deal
            /// <summary>
            /// Lower helps. Berserk's 0.25 is a bane and valkyrie's -0.25 is a boon, so berserk's
            /// equal DamageDealt and DamageTaken values cut in opposite directions.
            /// </summary>
            public float DamageTaken;    // -> damage taken
        }

        /// <summary>
        /// The whole card catalogue. The section headings in comments group entries loosely; only
        /// each entry's Rarity field decides its tier. Array order matters to Get, which returns
        /// the first Id match, and to the order cards sit inside Roll3's pools, where the picks are
        /// random anyway. readonly fixes only the array reference. The Spell objects are shared, so
        /// a change to one is seen by every caller of Get and Roll3.
        /// </summary>
        public static readonly Spell[] All = new Spell[]
        {
            // ---------------- COMMON (old set) ----------------
            new Spell {
                // This entry sets no Rarity, so it is Common through the field initialiser. Every
                // effect field it leaves out stays 0. Speed 0.15 pairs with the "+15% movement
                // speed" text and CarryWeight -25 with "−25 carry weight", which shows the usual
                // mapping from number to wording.
                Id = "sleipnir",   Name = "Sleipnir's Spare Legs",
                Desc = "You borrowed four extra legs. There was no room left for the saddlebags.",
                Boon = "+15% movement speed",      Bane = "−25 carry weight",
                Speed = 0.15f, CarryWeight = -25f },

            new Spell {
                Id = "dratania",     Name = "Dratania's Shopping Spree",
                Desc = "You can carry absolutely all of it. Sprinting is now a distant memory.",
                Boon = "+60 carry weight",         Bane = "−12% movement speed",
                CarryWeight = 60f, Speed = -0.12f },

            new Spell {
                Id = "draugr",     Name = "Draugr Cardio",
                Desc = "You knit back together like the restless dead. You also wheeze like them.",
                Boon = "+50% health regeneration", Bane = "−35% stamina regeneration",
                HpRegen = 0.5f, StamRegen = -0.35f },

            new Spell {
                Id = "thor",       Name = "Thor's Breakfast",
                Desc = "Enormous meal, zero contemplation. All muscle, no mysticism.",
                Boon = "+35% stamina regeneration", Bane = "−30% eitr regeneration",
                StamRegen = 0.35f, EitrRegen = -0.30f },

            new Spell {
                Id = "heimdall",   Name = "Heimdall's Insomnia",
                Desc = "You see everything coming — including the ground. You just land very loudly.",
                Boon = "−80% fall damage",         Bane = "+60% noise",
                FallDamage = -0.8f, Noise = 0.6f },

            new Spell {
                Id = "jotunn",     Name = "Jötunn Skincare Routine",
                Desc = "A flawless, stone-smooth complexion and a granite-slow commute.",
                Boon = "+20 armour",               Bane = "−15% movement speed",
                Armor = 20f, Speed = -0.15f },

            new Spell {
                Id = "eir",        Name = "Eir's Paper Cuts",
                Desc = "Learning is pain. In this case, mostly paper-based.",
                Boon = "+25% skill gain",          Bane = "−8% movement speed",
                RaiseSkill = 0.25f, Speed = -0.08f },

            new Spell {
                Id = "tanngrisnir",Name = "Tanngrisnir's Cardio Plan",
                Desc = "The goat runs forever. The goat also screams. You are now the goat.",
                Boon = "running costs 30% less stamina", Bane = "+50% noise",
                RunStamDrain = -0.3f, Noise = 0.5f },

            new Spell {
                Id = "vali",       Name = "Váli's Growth Spurt",
                Desc = "You heal like a teenager. You also land like one.",
                Boon = "+30% health regeneration",  Bane = "+40% fall damage",
                HpRegen = 0.3f, FallDamage = 0.4f },

            new Spell {
                Id = "byggvir",    Name = "Byggvir's Snack Pouch",
                Desc = "It is full of crackers. Every monster in the forest can hear the crackers.",
                Boon = "+40 carry weight",         Bane = "+40% noise",
                CarryWeight = 40f, Noise = 0.4f },

            new Spell {
                Id = "skadi",      Name = "Skaði's Slippers",
                Desc = "Wonderfully silent. Woefully fluffy.",
                Boon = "+35% stealth",             Bane = "−8% movement speed",
                Stealth = 0.35f, Speed = -0.08f },

            new Spell {
                Id = "bragi",      Name = "Bragi's Pep Talk",
                Desc = "Genuinely inspiring! Also loud. Mostly loud.",
                Boon = "+25% stamina & +15% eitr regen", Bane = "+60% noise",
                StamRegen = 0.25f, EitrRegen = 0.15f, Noise = 0.6f },

            // ---------------- v2 additions ----------------

            new Spell {
                Id = "berserk",    Name = "Berserkr's Bad Idea",
                Rarity = Rarity.Rare,
                Desc = "Swing first. Think never. Everything hits harder — very much including whatever is hitting you.",
                Boon = "+25% damage dealt",        Bane = "+25% damage taken",
                DamageDealt = 0.25f, DamageTaken = 0.25f },

            new Spell {
                Id = "ratatoskr",  Name = "Ratatoskr's Big Mouth",
                Rarity = Rarity.Rare,
                Desc = "You learn twice as fast because you narrate everything you do. Loudly. To everyone.",
                Boon = "+45% skill gain",          Bane = "+150% noise",
                RaiseSkill = 0.45f, Noise = 1.5f },

            new Spell {
                Id = "loki",       Name = "Loki's Light Fingers",
                Rarity = Rarity.Rare,
                Desc = "Nobody sees you coming. Everybody feels you leaving. Do wear something thicker.",
                Boon = "+60% stealth",             Bane = "−15 armour",
                Stealth = 0.6f, Armor = -15f },

            new Spell {
                Id = "mimir",      Name = "Mímir's Hangover",
                Rarity = Rarity.Rare,
                Desc = "Cosmic wisdom, splitting headache. Superb for magic, dreadful for swinging an axe.",
                Boon = "+45% eitr regeneration",   Bane = "−20% damage dealt",
                EitrRegen = 0.45f, DamageDealt = -0.20f },

            new Spell {
                Id = "njord",      Name = "Njörðr's Sea Legs",
                Rarity = Rarity.Rare,
                Desc = "Light on your feet, distressingly soft in the middle.",
                Boon = "+22% movement speed",      Bane = "−18 armour",
                Speed = 0.22f, Armor = -18f },

            new Spell {
                Id = "gungnir",    Name = "Gungnir's Warranty",
                Rarity = Rarity.Rare,
                Desc = "The spear never misses, so you never learn anything.",
                Boon = "+20% damage dealt",        Bane = "−25% skill gain",
                DamageDealt = 0.20f, RaiseSkill = -0.25f },

            new Spell {
                Id = "angrboda",   Name = "Angrboða's Lullaby",
                Rarity = Rarity.Rare,
                Desc = "The monsters doze right past you. So, unfortunately, does your immune system.",
                Boon = "+50% stealth, −40% noise", Bane = "−30% health regeneration",
                Stealth = 0.50f, Noise = -0.40f, HpRegen = -0.30f },

            new Spell {
                Id = "idunn",      Name = "Iðunn's Expired Apples",
                Rarity = Rarity.Rare,
                Desc = "Still crunchy! Slightly fermented. Mind the visions.",
                Boon = "+60% health regeneration", Bane = "−35% eitr regeneration",
                HpRegen = 0.60f, EitrRegen = -0.35f },

            new Spell {
                Id = "modi",       Name = "Móði's Gym Membership",
                Rarity = Rarity.Rare,
                Desc = "Enormous gains. Terrible cardio.",
                Boon = "+30 armour",               Bane = "running costs 35% more stamina",
                Armor = 30f, RunStamDrain = 0.35f },

            new Spell {
                Id = "sif",        Name = "Sif's Golden Extensions",
                Rarity = Rarity.Rare,
                Desc = "Gorgeous. Aerodynamic. Zero protective value whatsoever.",
                Boon = "+35% skill gain, +5% speed",
                Bane = "−12 armour",
                RaiseSkill = 0.35f, Speed = 0.05f, Armor = -12f },

            new Spell {
                Id = "hraesvelgr", Name = "Hræsvelgr's Tailwind",
                Rarity = Rarity.Rare,
                Desc = "The corpse-eagle follows you everywhere, flapping helpfully. And loudly.",
                Boon = "+18% speed, −50% fall damage", Bane = "+80% noise",
                Speed = 0.18f, FallDamage = -0.5f, Noise = 0.8f },

            new Spell {
                Id = "ullr",       Name = "Ullr's Loaded Dice",
                Rarity = Rarity.Rare,
                Desc = "Luck is a skill. Skill is a gamble. The house is a god.",
                Boon = "+25% damage dealt, +20% skill gain", Bane = "+20% damage taken",
                DamageDealt = 0.25f, RaiseSkill = 0.20f, DamageTaken = 0.20f },

            // ---------------- EPIC ----------------
            new Spell {
                Id = "fenrir",     Name = "Fenrir's Diet Plan",
                Rarity = Rarity.Epic,
                Desc = "All bite, no breath. You will win the fight or collapse trying — possibly both.",
                Boon = "+40% damage dealt",        Bane = "−45% stamina regen, running costs 40% more",
                DamageDealt = 0.40f, StamRegen = -0.45f, RunStamDrain = 0.40f },

            new Spell {
                Id = "hel",        Name = "Hel's Cold Comfort",
                Rarity = Rarity.Epic,
                Desc = "Hel patches you up beautifully, purely so she can watch you break again.",
                Boon = "+90% health regeneration", Bane = "+40% damage taken",
                HpRegen = 0.90f, DamageTaken = 0.40f },

            new Spell {
                Id = "odin",       Name = "Odin's Terrible Trade",
                Rarity = Rarity.Epic,
                Desc = "He gave an eye for wisdom. You gave rather more, for slightly less.",
                Boon = "+55% skill gain, +30 carry weight", Bane = "−30% damage dealt",
                RaiseSkill = 0.55f, CarryWeight = 30f, DamageDealt = -0.30f },

            new Spell {
                Id = "surtr",      Name = "Surtr's Anger Management",
                Rarity = Rarity.Epic,
                Desc = "You have stopped managing it entirely. Results: mixed, but memorable.",
                Boon = "+50% damage dealt",        Bane = "−25 armour, +20% damage taken",
                DamageDealt = 0.50f, Armor = -25f, DamageTaken = 0.20f },

            new Spell {
                Id = "jormun",     Name = "Jörmungandr's Girdle",
                Rarity = Rarity.Epic,
                Desc = "You are wearing the world serpent as a belt. It has opinions about your pace.",
                Boon = "+45 armour, +60 carry weight", Bane = "−22% movement speed",
                Armor = 45f, CarryWeight = 60f, Speed = -0.22f },

            new Spell {
                Id = "valkyrie",   Name = "Valkyrie Layaway Plan",
                Rarity = Rarity.Epic,
                Desc = "They'll collect you later. Until then: divine bubble wrap.",
                Boon = "−25% damage taken, +40% health regen", Bane = "−20% damage dealt",
                DamageTaken = -0.25f, HpRegen = 0.40f, DamageDealt = -0.20f },

            new Spell {
                Id = "mimir2",     Name = "Mímir's Second Opinion",
                Rarity = Rarity.Epic,
                Desc = "Two heads are wiser than one. Neither of them can duck.",
                Boon = "+80% eitr regen, +30% skill gain", Bane = "−20 armour, −10% speed",
                EitrRegen = 0.80f, RaiseSkill = 0.30f, Armor = -20f, Speed = -0.10f },

            new Spell {
                Id = "garm",       Name = "Garmr's Off-Leash Hours",
                Rarity = Rarity.Epic,
                Desc = "Something terrible is loose in the woods. Statistically, it is you.",
                Boon = "+35% damage dealt, +12% speed", Bane = "+120% noise, −40% stealth",
                DamageDealt = 0.35f, Speed = 0.12f, Noise = 1.2f, Stealth = -0.4f },

            new Spell {
                Id = "nidhogg",    Name = "Níðhöggr's Chew Toy",
                Rarity = Rarity.Epic,
                Desc = "You regrow faster than he can gnaw. He finds this deeply impressive.",
                Boon = "+100% health regen, +20 armour", Bane = "−25% damage dealt, −10% speed",
                HpRegen = 1.00f, Armor = 20f, DamageDealt = -0.25f, Speed = -0.10f },

            // ---------------- LEGENDARY ----------------
            new Spell {
                Id = "ragnarok",   Name = "Ragnarök Rehearsal",
                Rarity = Rarity.Legendary,
                Desc = "A full-contact dress rehearsal for the end of the world. You are every role.",
                Boon = "+60% damage dealt",        Bane = "+50% damage taken",
                DamageDealt = 0.60f, DamageTaken = 0.50f },

            new Spell {
                Id = "overdraft",  Name = "Odin's Overdraft",
                Rarity = Rarity.Legendary,
                Desc = "Infinite knowledge, negative equity. The collectors ride eight-legged horses.",
                Boon = "+100% skill gain, +50% eitr regen", Bane = "+25% damage taken, −15 armour",
                RaiseSkill = 1.00f, EitrRegen = 0.50f, DamageTaken = 0.25f, Armor = -15f },

            new Spell {
                Id = "sleipnir2",  Name = "Sleipnir Unlimited",
                Rarity = Rarity.Legendary,
                Desc = "All eight legs at once. No brakes, no barding, no regrets until impact.",
                Boon = "+35% speed, running 50% cheaper, −80% fall damage", Bane = "−25 armour",
                Speed = 0.35f, RunStamDrain = -0.50f, FallDamage = -0.80f, Armor = -25f },

            new Spell {
                Id = "thor2",      Name = "Thor's Undivided Attention",
                Rarity = Rarity.Legendary,
                Desc = "The thunder god sponsors you personally. Every creature in Valheim has been notified.",
                Boon = "+45% damage dealt, +25 armour", Bane = "+200% noise, −80% stealth",
                DamageDealt = 0.45f, Armor = 25f, Noise = 2.00f, Stealth = -0.80f },

            new Spell {
                Id = "helfav",     Name = "Hel's Favourite",
                Rarity = Rarity.Legendary, NoBane = true,
                Desc = "She likes you. Nobody knows why. Do NOT ask why.",
                Boon = "+50% health regen, +30% stamina regen, −15% damage taken",
                Bane = "no price. none. enjoy it.",
                HpRegen = 0.50f, StamRegen = 0.30f, DamageTaken = -0.15f },

            new Spell {
                Id = "dratania2",    Name = "Dratania's Tears (Bottled)",
                Rarity = Rarity.Legendary, NoBane = true,
                Desc = "Pure amber luck. She does want the bottle back eventually.",
                Boon = "+150 carry weight, +40% skill gain",
                Bane = "no price. she's feeling generous.",
                CarryWeight = 150f, RaiseSkill = 0.40f },

            new Spell {
                Id = "loki2",      Name = "Loki's Insurance Fraud",
                Rarity = Rarity.Legendary,
                Desc = "Nothing sticks to you. Unfortunately that includes armour.",
                Boon = "+90% stealth, +20% speed, +20% damage dealt",
                Bane = "−35 armour, −30% health regen",
                Stealth = 0.90f, Speed = 0.20f, DamageDealt = 0.20f, Armor = -35f, HpRegen = -0.30f },

            new Spell {
                Id = "ymir",       Name = "Ymir's Marrow",
                Rarity = Rarity.Legendary,
                Desc = "The bones of the first giant. 'Heavy' does not begin to cover it.",
                Boon = "+60 armour, +80 carry weight, +40% health regen",
                Bane = "−18% speed, running costs 30% more", Armor = 60f,
                CarryWeight = 80f, HpRegen = 0.40f, Speed = -0.18f, RunStamDrain = 0.30f },

            // ---- more flavour / commons ----

            new Spell { Id = "greydwarf", Name = "Greydwarf Union Card", Desc = "The forest accepts you as one of its own: twitchy, sticky, surprisingly sturdy.", Boon = "+15 armour", Bane = "−15% stealth", Armor = 15f, Stealth = -0.15f },
            new Spell { Id = "neck",      Name = "Neck Grease", Desc = "You are now extremely hard to hold onto. Also extremely hard to take seriously.", Boon = "+10% movement speed", Bane = "−10 armour", Speed = 0.10f, Armor = -10f },
            new Spell { Id = "boar",      Name = "Boar's Optimism", Desc = "Charge at everything. Statistically, some of it will be food.", Boon = "+10% damage dealt", Bane = "+10% damage taken", DamageDealt = 0.10f, DamageTaken = 0.10f },
            new Spell { Id = "seagull",   Name = "Seagull's Appetite", Desc = "You can digest anything. The wrappers, mostly.", Boon = "+30% health regeneration", Bane = "−20% eitr regeneration", HpRegen = 0.30f, EitrRegen = -0.20f },
            new Spell { Id = "surtling",  Name = "Surtling Hand-Warmers", Desc = "Toasty fingers, twitchy trigger discipline.", Boon = "+20% stamina regeneration", Bane = "+30% noise", StamRegen = 0.20f, Noise = 0.30f },
            new Spell { Id = "deer",      Name = "Deer Nerves", Desc = "You hear EVERYTHING. You also bolt from most of it.", Boon = "+30% stealth", Bane = "−15% stamina regeneration", Stealth = 0.30f, StamRegen = -0.15f },
            new Spell { Id = "troll2",    Name = "Troll Toenail Charm", Desc = "Genuine troll toenail. Lucky! Heavy. Smells prehistoric.", Boon = "+35 carry weight", Bane = "−10% stamina regeneration", CarryWeight = 35f, StamRegen = -0.10f },
            new Spell { Id = "honey",     Name = "Sticky Honey Fingers", Desc = "Everything you touch stays touched. Weapons included.", Boon = "+15% skill gain", Bane = "−5% movement speed", RaiseSkill = 0.15f, Speed = -0.05f },
            new Spell { Id = "mudball",   Name = "Mudball Enthusiast", Desc = "Camouflage of the people. Free, effective, everywhere.", Boon = "+25% stealth", Bane = "−8 armour", Stealth = 0.25f, Armor = -8f },
            new Spell { Id = "raven2",    Name = "Raven's Gossip", Desc = "Hugin tells you everything. Absolutely everything. At 4 a.m.", Boon = "+20% skill gain", Bane = "−10% health regeneration", RaiseSkill = 0.20f, HpRegen = -0.10f },
            new Spell { Id = "turnip",    Name = "Turnip Rations", Desc = "Dense, dependable, deeply uninspiring.", Boon = "+25% health regeneration", Bane = "−10% skill gain", HpRegen = 0.25f, RaiseSkill = -0.10f },
            new Spell { Id = "birch",     Name = "Birch-Bark Boots", Desc = "Sustainably sourced. Crunchy with every step.", Boon = "−40% fall damage", Bane = "+40% noise", FallDamage = -0.40f, Noise = 0.40f },
            new Spell { Id = "resin",     Name = "Resin Diet", Desc = "Glows faintly from within. Dentist furious.", Boon = "+20% eitr regeneration", Bane = "−10% stamina regeneration", EitrRegen = 0.20f, StamRegen = -0.10f },
            new Spell { Id = "shield2",   Name = "Borrowed Bronze", Desc = "Someone else's armour, hastily re-buckled. Mostly points the right way.", Boon = "+12 armour", Bane = "−15 carry weight", Armor = 12f, CarryWeight = -15f },
            new Spell { Id = "moss",      Name = "Moss Mattress", Desc = "You sleep anywhere now. Sometimes mid-conversation.", Boon = "+30% stamina regeneration", Bane = "−15% skill gain", StamRegen = 0.30f, RaiseSkill = -0.15f },
            new Spell { Id = "flint",     Name = "Flint Knuckles", Desc = "Every punch starts a small fire. Every handshake, an apology.", Boon = "+12% damage dealt", Bane = "−12% stealth", DamageDealt = 0.12f, Stealth = -0.12f },
            new Spell { Id = "eikthyr2",  Name = "Eikthyr's Spare Antler", Desc = "Strapped to your head. Very majestic. Catches on every doorframe.", Boon = "running costs 20% less stamina", Bane = "+25% noise", RunStamDrain = -0.20f, Noise = 0.25f },
            new Spell { Id = "shroom",    Name = "Suspicious Mushroom", Desc = "The colours are telling you secrets. Some of them are even true.", Boon = "+25% eitr regeneration", Bane = "+15% damage taken", EitrRegen = 0.25f, DamageTaken = 0.15f },
            new Spell { Id = "barnacle",  Name = "Barnacle Skin", Desc = "Crusty, craggy, technically waterproof.", Boon = "+18 armour", Bane = "−8% movement speed", Armor = 18f, Speed = -0.08f },
            new Spell { Id = "windchime", Name = "Personal Windchime", Desc = "Delightful ambience follows you everywhere. So does everything with ears.", Boon = "+20% skill gain", Bane = "+50% noise", RaiseSkill = 0.20f, Noise = 0.50f },
            new Spell { Id = "coal2",     Name = "Coal-Dust Cloak", Desc = "Blend into any shadow. Sneeze like a chimney.", Boon = "+30% stealth", Bane = "−10% health regeneration", Stealth = 0.30f, HpRegen = -0.10f },
            new Spell { Id = "featherfall",Name="Second-Hand Feathers", Desc = "Plucked from something that could actually fly. You cannot. But you bounce.", Boon = "−60% fall damage", Bane = "−20 carry weight", FallDamage = -0.60f, CarryWeight = -20f },
            new Spell { Id = "leech2",    Name = "Pet Leech", Desc = "It handles your bad blood. It IS bad blood.", Boon = "+35% health regeneration", Bane = "−15% stamina regeneration", HpRegen = 0.35f, StamRegen = -0.15f },
            new Spell { Id = "wolfpup",   Name = "Wolf-Pup Energy", Desc = "Boundless enthusiasm, zero indoor voice.", Boon = "+12% movement speed", Bane = "+40% noise", Speed = 0.12f, Noise = 0.40f },
            new Spell { Id = "obsidian2", Name = "Obsidian Comb", Desc = "Immaculate hair. Slices the occasional thought.", Boon = "+15% eitr regen, +10% skill gain", Bane = "−10 armour", EitrRegen = 0.15f, RaiseSkill = 0.10f, Armor = -10f },
            new Spell { Id = "portalsick",Name = "Portal Sickness (Chronic)", Desc = "You vibrate slightly at all times. Great for reflexes, awful for posture.", Boon = "+8% speed, +10% stamina regen", Bane = "+20% fall damage", Speed = 0.08f, StamRegen = 0.10f, FallDamage = 0.20f },
            new Spell { Id = "askvin2",   Name = "Asksvin Posture Coach", Desc = "Chin up! Tail out! Wait — you don't have a tail. Improvise.", Boon = "running costs 25% less stamina", Bane = "−12% stealth", RunStamDrain = -0.25f, Stealth = -0.12f },
            new Spell { Id = "driftwood", Name = "Driftwood Spine", Desc = "Flexible! Buoyant! Occasionally load-bearing.", Boon = "+30 carry weight", Bane = "+20% fall damage", CarryWeight = 30f, FallDamage = 0.20f },

            new Spell { Id="haldor2", Name="Haldor's Back-Room Deal", Rarity=Rarity.Rare, Desc="No receipts, no questions, no warranty of any kind.", Boon="+80 carry weight", Bane="−20% health regeneration", CarryWeight=80f, HpRegen=-0.20f },
            new Spell { Id="hugin2", Name="Hugin's Tutorial Hell", Rarity=Rarity.Rare, Desc="The bird will NOT stop explaining. You are, admittedly, learning.", Boon="+40% skill gain", Bane="−10% damage dealt", RaiseSkill=0.40f, DamageDealt=-0.10f },
            new Spell { Id="bonemass2", Name="Bonemass Cologne", Rarity=Rarity.Rare, Desc="The stench forms a protective barrier. Around you, and around your social life.", Boon="+25 armour, +20% health regen", Bane="−30% stealth", Armor=25f, HpRegen=0.20f, Stealth=-0.30f },
            new Spell { Id="moder2", Name="Moder's Draft", Rarity=Rarity.Rare, Desc="A tailwind indoors. Physics has filed a complaint.", Boon="+15% speed, running 20% cheaper", Bane="−15% eitr regeneration", Speed=0.15f, RunStamDrain=-0.20f, EitrRegen=-0.15f },
            new Spell { Id="chitin2", Name="Abyssal Manicure", Rarity=Rarity.Rare, Desc="Claws of the deep. Opening doors is now a ceremony.", Boon="+22% damage dealt", Bane="−15% skill gain", DamageDealt=0.22f, RaiseSkill=-0.15f },
            new Spell { Id="wisp2", Name="Wisp in a Jar", Rarity=Rarity.Rare, Desc="It lights the way. It also tells the mist exactly where you are.", Boon="+40% eitr regeneration", Bane="+60% noise", EitrRegen=0.40f, Noise=0.60f },
            new Spell { Id="serpent2", Name="Serpent Stew Overdose", Rarity=Rarity.Rare, Desc="So much stew. You can feel your heartbeat in your teeth.", Boon="+45% health regen, +15% stamina regen", Bane="−20% stealth, +20% noise", HpRegen=0.45f, StamRegen=0.15f, Stealth=-0.20f, Noise=0.20f },
            new Spell { Id="dvergr2", Name="Dvergr Homework", Rarity=Rarity.Rare, Desc="You did the reading. All of it. Your sword arm skipped class.", Boon="+50% eitr regen, +25% skill gain", Bane="−15% damage dealt", EitrRegen=0.50f, RaiseSkill=0.25f, DamageDealt=-0.15f },
            new Spell { Id="fuling2", Name="Fuling Business School", Rarity=Rarity.Rare, Desc="Rule one: hit it. Rule two: take its lunch. There is no rule three.", Boon="+18% damage dealt, +10% speed", Bane="−15 armour", DamageDealt=0.18f, Speed=0.10f, Armor=-15f },
            new Spell { Id="yagluth2", Name="Yagluth's Pinky Ring", Rarity=Rarity.Rare, Desc="Fits like a crown. On your finger. He had enormous hands.", Boon="+35% eitr regen, +15 armour", Bane="−12% movement speed", EitrRegen=0.35f, Armor=15f, Speed=-0.12f },
            new Spell { Id="lox2", Name="Lox Cuddle Therapy", Rarity=Rarity.Rare, Desc="Warm. Wooly. You now nap through moderate violence.", Boon="+30% health regen, +15 armour", Bane="−12% speed", HpRegen=0.30f, Armor=15f, Speed=-0.12f },
            new Spell { Id="gjall2", Name="Gjall Ride-Share", Rarity=Rarity.Rare, Desc="Convenient! Scenic! It drips on you and everyone hears it coming.", Boon="−70% fall damage, +20 carry weight", Bane="+80% noise", FallDamage=-0.70f, CarryWeight=20f, Noise=0.80f },
            new Spell { Id="tick2", Name="Tick Necklace (Live)", Rarity=Rarity.Rare, Desc="A bold fashion statement. It keeps you very, very alert.", Boon="+25% stamina regen, +15% stealth", Bane="−20% health regeneration", StamRegen=0.25f, Stealth=0.15f, HpRegen=-0.20f },
            new Spell { Id="ashwood", Name="Ashwood Splints", Rarity=Rarity.Rare, Desc="Fire-hardened shins. You kick doors open now, on principle.", Boon="+20 armour, −30% fall damage", Bane="−15% stamina regeneration", Armor=20f, FallDamage=-0.30f, StamRegen=-0.15f },
            new Spell { Id="skald2", Name="Skald's Diss Track", Rarity=Rarity.Rare, Desc="Your enemies are pre-humiliated. Your position is pre-announced.", Boon="+20% damage dealt, +15% skill gain", Bane="+70% noise", DamageDealt=0.20f, RaiseSkill=0.15f, Noise=0.70f },
            new Spell { Id="queen2", Name="The Queen's Intern", Rarity=Rarity.Rare, Desc="Unpaid, over-caffeinated, curiously hard to squash.", Boon="+15% speed, +20% stamina regen", Bane="−18 armour", Speed=0.15f, StamRegen=0.20f, Armor=-18f },
            new Spell { Id="bogwitch2", Name="Bog Witch's Loyalty Card", Rarity=Rarity.Rare, Desc="Nine stamps and the tenth curse is free.", Boon="+30% health regen, +20% eitr regen", Bane="+15% damage taken", HpRegen=0.30f, EitrRegen=0.20f, DamageTaken=0.15f },
            new Spell { Id="silvervein", Name="Silver Fillings", Rarity=Rarity.Rare, Desc="Spirits flee your smile. So do merchants, mid-haggle.", Boon="+18% damage dealt", Bane="−20% stealth", DamageDealt=0.18f, Stealth=-0.20f },
            new Spell { Id="stormcall", Name="Pocket Thundercloud", Rarity=Rarity.Rare, Desc="Personal weather. Dramatic entrances. Ruined picnics.", Boon="+30% eitr regen, +10% damage dealt", Bane="+90% noise", EitrRegen=0.30f, DamageDealt=0.10f, Noise=0.90f },
            new Spell { Id="rootmask", Name="Root-Mask Fitting", Rarity=Rarity.Rare, Desc="The Elder's bark, your face. It itches with ancient wisdom.", Boon="+25 armour, +15% skill gain", Bane="−15% stamina regeneration", Armor=25f, RaiseSkill=0.15f, StamRegen=-0.15f },

            new Spell { Id="bifrost", Name="Bifröst Toll Pass", Rarity=Rarity.Epic, Desc="You move like light through a prism. Landing was not included in the fare.", Boon="+28% speed, running 40% cheaper", Bane="+60% fall damage, −15 armour", Speed=0.28f, RunStamDrain=-0.40f, FallDamage=0.60f, Armor=-15f },
            new Spell { Id="meadhall", Name="Bottomless Mead Horn", Rarity=Rarity.Epic, Desc="Courage on tap. Coordination sold separately.", Boon="+30% damage dealt, +40% stamina regen", Bane="−25% skill gain, +15% damage taken", DamageDealt=0.30f, StamRegen=0.40f, RaiseSkill=-0.25f, DamageTaken=0.15f },
            new Spell { Id="voidfast", Name="Ginnungagap Fasting", Rarity=Rarity.Epic, Desc="You have tasted the primordial void. Everything else is seasoning.", Boon="+70% eitr regen, +30% stealth", Bane="−30% health regeneration", EitrRegen=0.70f, Stealth=0.30f, HpRegen=-0.30f },
            new Spell { Id="tyr2", Name="Týr's Handshake", Rarity=Rarity.Epic, Desc="Firm. Fair. Famously short one hand. You now understand the risk.", Boon="+35% damage dealt, +20% skill gain", Bane="−20 armour, +15% damage taken", DamageDealt=0.35f, RaiseSkill=0.20f, Armor=-20f, DamageTaken=0.15f },
            new Spell { Id="yggshade", Name="Yggdrasil's Shade", Rarity=Rarity.Epic, Desc="You picnic beneath the world-tree. Time moves strangely under the leaves.", Boon="+50% skill gain, +30% eitr regen", Bane="−15% speed, −15% damage dealt", RaiseSkill=0.50f, EitrRegen=0.30f, Speed=-0.15f, DamageDealt=-0.15f },
            new Spell { Id="draugrking", Name="Draugr King's Handshake", Rarity=Rarity.Epic, Desc="Cold grip, firm terms: you rot slower than everyone else. Probably.", Boon="+80% health regen, +20 armour", Bane="−25% stamina regen, −10% speed", HpRegen=0.80f, Armor=20f, StamRegen=-0.25f, Speed=-0.10f },
            new Spell { Id="skoll", Name="Sköll's Lunch Break", Rarity=Rarity.Epic, Desc="The sun-chaser rests; you run his shift. The sun does not slow down.", Boon="+25% speed, +30% stamina regen", Bane="+30% damage taken", Speed=0.25f, StamRegen=0.30f, DamageTaken=0.30f },
            new Spell { Id="brokkr", Name="Brokkr's Rush Order", Rarity=Rarity.Epic, Desc="Legendary craftsmanship, impossible deadline. Some rivets are decorative.", Boon="+50 armour", Bane="−15% speed, −15% stamina regen", Armor=50f, Speed=-0.15f, StamRegen=-0.15f },
            new Spell { Id="gullveig", Name="Gullveig's Third Life", Rarity=Rarity.Epic, Desc="Burned twice, back thrice. You smoulder pleasantly in the rain.", Boon="+60% health regen, +25% eitr regen", Bane="+25% damage taken", HpRegen=0.60f, EitrRegen=0.25f, DamageTaken=0.25f },
            new Spell { Id="vidar", Name="Víðarr's Boot", Rarity=Rarity.Epic, Desc="One boot, cobbled from every scrap of leather ever discarded. It kicks gods.", Boon="+30% damage dealt, −50% fall damage", Bane="−20% stealth, +40% noise", DamageDealt=0.30f, FallDamage=-0.50f, Stealth=-0.20f, Noise=0.40f },
            new Spell { Id="norns2", Name="Norns' Rough Draft", Rarity=Rarity.Epic, Desc="Your fate, in pencil. Bold of you to hand them an eraser.", Boon="+40% skill gain, +20% stamina regen", Bane="+20% damage taken", RaiseSkill=0.40f, StamRegen=0.20f, DamageTaken=0.20f },
            new Spell { Id="aegir2", Name="Ægir's Party Trick", Rarity=Rarity.Epic, Desc="You hold the whole feast in one arm. The floor holds its breath.", Boon="+120 carry weight, +20% stamina regen", Bane="−15% speed, +30% noise", CarryWeight=120f, StamRegen=0.20f, Speed=-0.15f, Noise=0.30f },
            new Spell { Id="mistcalf", Name="Mist-Calf Apprentice", Rarity=Rarity.Epic, Desc="The fog carries you like one of its own. The fog is a terrible bodyguard.", Boon="+70% stealth, +15% speed", Bane="−25 armour", Stealth=0.70f, Speed=0.15f, Armor=-25f },

            new Spell { Id="worldserpent", Name="World Serpent's Nap", Rarity=Rarity.Legendary, Desc="Jörmungandr sleeps around your shoulders. NOTHING wakes him. Nothing dares wake you.", Boon="+80 armour, −25% damage taken", Bane="−25% speed, running costs 40% more", Armor=80f, DamageTaken=-0.25f, Speed=-0.25f, RunStamDrain=0.40f },
            new Spell { Id="valfather", Name="Valfather's Field Notes", Rarity=Rarity.Legendary, Desc="Marginalia by the All-Father himself. Half genius, half grocery lists.", Boon="+80% skill gain, +40% eitr regen, +20% stamina regen", Bane="−20% damage dealt", RaiseSkill=0.80f, EitrRegen=0.40f, StamRegen=0.20f, DamageDealt=-0.20f },
            new Spell { Id="muspel", Name="Muspelheim Timeshare", Rarity=Rarity.Legendary, Desc="A lovely little plot in the realm of fire. You never fully cool down.", Boon="+55% damage dealt, +30% stamina regen", Bane="−30% health regen, +20% damage taken", DamageDealt=0.55f, StamRegen=0.30f, HpRegen=-0.30f, DamageTaken=0.20f },
            new Spell { Id="nightmother", Name="Nótt's Adoption Papers", Rarity=Rarity.Legendary, Desc="The night herself signs for you. Daylight now feels like an intrusion.", Boon="+100% stealth, −60% noise, +15% speed", Bane="−30% health regeneration", Stealth=1.00f, Noise=-0.60f, Speed=0.15f, HpRegen=-0.30f },
            new Spell { Id="goldtouch", Name="Fáfnir's Hoard-Sense", Rarity=Rarity.Legendary, NoBane=true, Desc="You smell treasure through stone. The dragon left you his appetite, nothing else.", Boon="+100 carry weight, +30% skill gain, +20% stamina regen", Bane="no price. the hoard always collects, eventually.", CarryWeight=100f, RaiseSkill=0.30f, StamRegen=0.20f },
            new Spell { Id="einherjar", Name="Einherjar Day-Pass", Rarity=Rarity.Legendary, Desc="Fight all day in Valhalla's yard, respawn for supper. This pass is a forgery.", Boon="+50% damage dealt, +50% health regen", Bane="+40% damage taken, −20% skill gain", DamageDealt=0.50f, HpRegen=0.50f, DamageTaken=0.40f, RaiseSkill=-0.20f },
        };

        /// <summary>
        /// Maps a tier to a colour string in #RRGGBB form. The discard arm catches Common and also
        /// any value outside the four named members, so an out-of-range cast gets the Common
        /// colour.
        /// </summary>
        public static string ColorOf(Rarity r) => r switch
        {
            Rarity.Legendary => "#FFA928", Rarity.Epic => "#C24FFF",
            Rarity.Rare      => "#4FA8FF", _          => "#B8C4B8",
        };

        /// <summary>
        /// Returns the upper-case tier name for display. The discard arm catches Common and any
        /// value outside the named members, so an out-of-range cast shows "COMMON".
        /// </summary>
        public static string LabelOf(Rarity r) => r switch
        {
            Rarity.Legendary => "LEGENDARY", Rarity.Epic => "EPIC",
            Rarity.Rare      => "RARE",      _          => "COMMON",
        };

        /// <summary>
        /// Returns null for a null or empty id without scanning. Otherwise Array.Find walks All in
        /// order and returns the first Spell whose Id equals id exactly, or null when none does.
        /// For example, Get("Loki") is null because only "loki" exists. The result is the shared
        /// instance stored in All, not a new card.
        /// </summary>
        public static Spell Get(string id) => string.IsNullOrEmpty(id) ? null : Array.Find(All, s => s.Id == id);

        /// <summary>Weighted roll of one spell's tier, shifting toward Epic/Legendary
        /// as the run goes deeper.</summary>
        public static Rarity RollRarity(int picksSoFar)
        {
            // Rates climb per pick up to pick 10, then plateau.
            // Common never falls below 15.
            float depth = Mathf.Min(picksSoFar, 10);
            // depth is picksSoFar capped at 10, so from the tenth pick on the odds stop moving.
            // Each weight grows linearly with depth; at depth 5 this one is 3 + 5 × 0.7 = 6.5.
            float legendary = 3f + depth * 0.7f;     //  3.0% -> 10.0%
            // At depth 5 this is 10 + 5 × 1.0 = 15.
            float epic      = 10f + depth * 1.0f;    // 10.0% -> 20.0%
            // At depth 5 this is 25 + 5 × 0.8 = 29.
            float rare      = 25f + depth * 0.8f;    // 25.0% -> 33.0%
            // Common takes whatever the other three leave out of 100. At depth 0 that is 100 − 3 −
            // 10 − 25 = 62, and at depth 5 it is 100 − 6.5 − 15 − 29 = 49.5. In both cases the
            // four weights sum to 100.
            float common    = Mathf.Max(15f, 100f - legendary - epic - rare);
            // The weights are summed rather than assumed to be 100, so the roll stays proportional
            // whenever the floor on common lifts the total above 100.
            float total     = legendary + epic + rare + common;
            // The float overload of UnityEngine.Random.Range can return the upper bound itself. A
            // roll equal to total fails all three checks below and lands on Common.
            float roll      = UnityEngine.Random.Range(0f, total);
            // Tiers are tested as cumulative bands, rarest first. With the depth-5 weights, a roll
            // below 6.5 gives Legendary, 6.5 to under 21.5 gives Epic, 21.5 to under 50.5 gives
            // Rare, and the rest gives Common.
            if (roll < legendary) return Rarity.Legendary;
            if (roll < legendary + epic) return Rarity.Epic;
            if (roll < legendary + epic + rare) return Rarity.Rare;
            return Rarity.Common;
        }

        /// <summary>Rolls three picks with tier-weighted odds,
        /// keeping all three distinct (falls back a tier if a pool
        /// runs out).</summary>
        public static List<Spell> Roll3(int picksSoFar)
        {
            // Collects the chosen cards. Later slots check against its contents, so one offer
            // never shows the same card twice. Repeats across separate calls are not prevented.
            var pick = new List<Spell>();
            // Pools are rebuilt from All on every call, so nothing is removed from All and each
            // offer starts from the full catalogue. A tier gets a pool only if at least one card
            // carries it.
            var pools = new Dictionary<Rarity, List<Spell>>();
            foreach (var s in All)
            {
                // Creates a tier's list the first time a card of that tier appears. The chained
                // assignment leaves l pointing at the new list, so the Add below fills it. Cards
                // keep their All order inside each pool.
                if (!pools.TryGetValue(s.Rarity, out var l)) pools[s.Rarity] = l = new List<Spell>();
                l.Add(s);
            }
            // Fills three slots independently. Each slot calls RollRarity with the same
            // picksSoFar, so all three share one set of odds but can land on different tiers, for
            // example Epic, Common and Rare.
            for (int i = 0; i < 3; i++)
            {
                // The tier is rolled per slot, not once per offer. An Epic roll for slot two has
                // no effect on slot three's tier.
                var tier = RollRarity(picksSoFar);
                // Walk down tiers until we find one with unclaimed spells left
                int t = (int)tier;
                // Walks only downward. An Epic roll tries Epic, then Rare, then Common, and a
                // Common roll never moves up. The loop ends on a successful pick or once t passes
                // below Common at 0.
                while (t >= 0)
                {
                    // TryGetValue fails for a tier no card uses, and the Count test skips an empty
                    // pool. Either way the walk moves down a tier instead of drawing.
                    if (pools.TryGetValue((Rarity)t, out var pool) && pool.Count > 0)
                    {
                        // Drops cards already in this offer, compared by reference. When every
                        // card in a pool is already taken, avail is empty and the walk falls to
                        // the next tier. This can happen with a pool of two cards after both have
                        // been picked.
                        var avail = pool.FindAll(s => !pick.Contains(s));
                        if (avail.Count > 0)
                        {
                            // The int overload of Random.Range excludes its upper bound, so the
                            // index runs from 0 to avail.Count − 1 with equal chance per card.
                            // break then ends the walk for this slot.
                            pick.Add(avail[UnityEngine.Random.Range(0, avail.Count)]);
                            break;
                        }
                    }
                    // If even Common has nothing left, t reaches -1 and the slot is skipped, so
                    // the list would hold fewer than three cards. The Common pool holds many more
                    // than three cards and every walk reaches it, so with this table each call
                    // returns three.
                    t--;
                }
            }
            // Returns a fresh list on each call, in slot order. The Spell objects inside are the
            // shared instances from All.
            return pick;
        }
    }
}
