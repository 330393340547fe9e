/*
 * Boots a Valheim event system and wires it into the game. Boot creates the logger and its own
 * config file, checks a password hash on headless servers, then binds the settings into static
 * fields. It also subscribes creature setup to Jötunn and applies the Harmony patches in this
 * namespace. RegisterEventCreatures clones vanilla prefabs into eight event creatures, and
 * ConfigureEventCreature gives each a scale, health, boss flag, empty drop list and a pulsing
 * light. The postfixes start server subsystems when ZNetScene wakes on a server, set up client
 * RPCs and crate UI, and route chat to the event core; OnDestroy undoes the hooks.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;
using UnityEngine;
using AuroraEventManager.Core;
using AuroraEventManager.Events;
using RenriVan;

namespace AuroraEventManager
{
    /// <summary>
    /// Config entries are static so events and patches can read them without an instance. Each
    /// stays null until Boot binds it, and only the password entry is bound if Boot returns at the
    /// password check.
    /// </summary>
    public class AuroraEventManagerPlugin : MonoBehaviour
    {
        public const string PluginGUID = "com.calvoria.auroraeventmanager";
        public const string PluginName = "Aurora Event Manager";
        public const string PluginVersion = "2.0.0";

        /// <summary>
        /// Assigned at the start of Boot and null before that. The password branch already logs
        /// through it, so it must be created before that check.
        /// </summary>
        internal static ManualLogSource Logger;
        /// <summary>
        /// A dedicated config file under AuroraPaths, named from PluginGUID, created in Boot.
        /// </summary>
        internal ConfigFile Config;
        /// <summary>
        /// Static so OnDestroy can remove the patches. It stays null when Boot returns at the
        /// password check, which is why OnDestroy uses a null-conditional call.
        /// </summary>
        private static Harmony _harmony;

        public static ConfigEntry<string> ModPassword;
        /// <summary>
        /// Compared by exact string equality with Sha256Hex output. That output is lowercase hex,
        /// so the stored value only matches when written in that same form.
        /// </summary>
        private const string ValidPasswordSha256 = "YOUR_SERVER_PASSWORD_SHA256_HEX";

        /// <summary>
        /// Both delays are in minutes. Nothing here checks that MinEventDelay is at most
        /// MaxEventDelay.
        /// </summary>
        public static ConfigEntry<int> MinEventDelay;
        public static ConfigEntry<int> MaxEventDelay;
        public static ConfigEntry<int> TriviaAnswerTime;
        public static ConfigEntry<bool> EnableTrivia;
        public static ConfigEntry<int> MonsterEventDuration;
        public static ConfigEntry<bool> EnableTreasureGiant;
        public static ConfigEntry<bool> EnableTreasureSwarm;
        public static ConfigEntry<bool> EnableFavorGiant;
        public static ConfigEntry<bool> EnableFavorSwarm;
        public static ConfigEntry<bool> EnableMeatGiant;
        public static ConfigEntry<bool> EnableMeatSwarm;
        public static ConfigEntry<bool> EnableMosquitoGiant;
        public static ConfigEntry<bool> EnableMosquitoSwarm;
        public static ConfigEntry<bool> EnableBlessingRested;
        public static ConfigEntry<bool> EnableBlessingWeight;
        public static ConfigEntry<bool> EnableBlessingEikthyr;
        public static ConfigEntry<bool> EnableBlessingElder;
        public static ConfigEntry<bool> EnableBlessingBonemass;
        public static ConfigEntry<bool> EnableBlessingModer;
        public static ConfigEntry<bool> EnableBlessingYagluth;
        public static ConfigEntry<bool> EnableBlessingQueen;
        public static ConfigEntry<bool> EnableBlessingFader;
        public static ConfigEntry<bool> EnableBlessingDamage;
        public static ConfigEntry<bool> EnableBlessingDefense;
        public static ConfigEntry<bool> EnableGuessNumber;
        public static ConfigEntry<bool> EnableTeleportHaldor;
        public static ConfigEntry<bool> EnableTeleportHildir;
        public static ConfigEntry<bool> EnableTeleportChokepointA;
        public static ConfigEntry<bool> EnableTeleportChokepointB;
        public static ConfigEntry<bool> EnableTeleportChokepointC;
        public static ConfigEntry<bool> EnableReaction;
        public static ConfigEntry<bool> EnableActivityCrate;
        public static ConfigEntry<int> ActivityCratePayoutDay;
        public static ConfigEntry<int> ActivityCratePayoutHour;

        public static ConfigEntry<bool> EnableHiddenHaldor;
        public static ConfigEntry<bool> EnableDancingRitual;
        public static ConfigEntry<bool> EnablePraiseOdin;
        public static ConfigEntry<bool> EnableFreyjasFury;
        public static ConfigEntry<bool> EnableTyrsWoodenRain;
        public static ConfigEntry<bool> EnablePvPDuel;
        public static ConfigEntry<bool> EnableArrowRain;
        public static ConfigEntry<bool> EnableChainRain;
        public static ConfigEntry<bool> EnableMetalRain;
        public static ConfigEntry<bool> EnableAmbush;
        public static ConfigEntry<bool> EnableHourlyBlueprintReward;
        public static ConfigEntry<int> HourlyBlueprintIntervalMinutes;
        public static ConfigEntry<bool> EnableHourlyWeightBuff;
        public static ConfigEntry<int> HourlyWeightBuffIntervalMinutes;
        /// <summary>
        /// Float entries. The config text for Heimdall's Gift names 1000 and 6 hours, which are the
        /// defaults of these two entries.
        /// </summary>
        public static ConfigEntry<float> WeightBuffAmount;
        public static ConfigEntry<float> WeightBuffDurationHours;
        public static ConfigEntry<bool> EnableDailyGift;
        public static ConfigEntry<int> DailyGiftIntervalHours;
        public static ConfigEntry<bool> EnableDanceEvent;
        public static ConfigEntry<bool> EnableVibeEvent;

        /// <summary>
        /// Encodes the string as UTF-8 and treats null as an empty string, then hashes it with
        /// SHA-256. Each of the 32 hash bytes is written as two lowercase hex digits ("x2"), giving
        /// 64 characters; for example, byte 0x0A becomes "0a".
        /// </summary>
        private static string Sha256Hex(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Order matters: logger, config file, password gate, banner, setting bindings, creature
        /// subscription, then Harmony patches. An early return at the gate skips everything after
        /// it, so no patches or creatures exist on that server.
        /// </summary>
        public void Boot(CoreContext ctx)
        {
            Logger = BepInEx.Logging.Logger.CreateLogSource("EventManager");
            // The second argument asks BepInEx to save on init, so the file is written with
            // defaults for every entry as it is bound.
            Config = new ConfigFile(AuroraPaths.ConfigFile(PluginGUID + ".cfg"), true);

            // Bound before the gate because the gate reads its value. The default is an empty
            // string.
            ModPassword = Config.Bind<string>("Security", "Password", "", "Server authentication password (only checked on dedicated servers)");
            // A Null graphics device means Unity runs without rendering, as on a dedicated server.
            // Clients with a GPU skip the hash comparison entirely and always continue loading.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null && Sha256Hex(ModPassword.Value) != ValidPasswordSha256)
            {
                Debug.LogError("[AuroraEventManager] Invalid server password. Mod disabled.");
                Logger.LogError("Aurora Event Manager: Invalid password. Mod will not load on this server.");
                return;
            }

            // The banner goes to both the BepInEx log source and Unity's player log, so it appears
            // in either one.
            Logger.LogMessage("═══════════════════════════════════════════════════");
            Logger.LogMessage("Aurora Event Manager - The most advanced event system in Valheim");
            Logger.LogMessage("═══════════════════════════════════════════════════");
            Debug.Log("[AuroraEventManager] ═══════════════════════════════════════════════════");
            Debug.Log("[AuroraEventManager] Aurora Event Manager - The most advanced event system in Valheim");
            Debug.Log("[AuroraEventManager] ═══════════════════════════════════════════════════");

            // Bind returns the existing entry when the key is already in the file; otherwise it
            // adds the key with the given default, for example 15 minutes here.
            MinEventDelay = Config.Bind("General", "MinEventDelay", 15, "Minimum minutes between events");
            MaxEventDelay = Config.Bind("General", "MaxEventDelay", 45, "Maximum minutes between events");
            TriviaAnswerTime = Config.Bind("Trivia", "AnswerTime", 60, "Seconds players have to answer trivia questions");
            EnableTrivia = Config.Bind("Trivia", "EnableTrivia", true, "Enable the Trivia event");
            MonsterEventDuration = Config.Bind("MonsterEvents", "Duration", 60, "Seconds before event monsters despawn");
            EnableTreasureGiant = Config.Bind("MonsterEvents", "EnableTreasureGiant", true, "Enable the Treasure Giant event");
            EnableTreasureSwarm = Config.Bind("MonsterEvents", "EnableTreasureSwarm", true, "Enable the Treasure Swarm event");
            EnableFavorGiant = Config.Bind("MonsterEvents", "EnableFavorGiant", true, "Enable the Favor Giant event");
            EnableFavorSwarm = Config.Bind("MonsterEvents", "EnableFavorSwarm", true, "Enable the Favor Swarm event");
            EnableMeatGiant = Config.Bind("MonsterEvents", "EnableMeatGiant", true, "Enable the Meat Giant event");
            EnableMeatSwarm = Config.Bind("MonsterEvents", "EnableMeatSwarm", true, "Enable the Meat Swarm event");
            EnableMosquitoGiant = Config.Bind("MonsterEvents", "EnableMosquitoGiant", true, "Enable the Giant Mosquito event");
            EnableMosquitoSwarm = Config.Bind("MonsterEvents", "EnableMosquitoSwarm", true, "Enable the Mosquito Swarm event");
            EnableBlessingRested = Config.Bind("BlessingEvents", "EnableBlessingRested", true, "Enable the Rested blessing (30 min)");
            EnableBlessingWeight = Config.Bind("BlessingEvents", "EnableBlessingWeight", true, "Enable the Weight/Carry blessing (DrataniaWeightHour)");
            EnableBlessingEikthyr = Config.Bind("BlessingEvents", "EnableBlessingEikthyr", true, "Enable the Eikthyr guardian power blessing (20 min)");
            EnableBlessingElder = Config.Bind("BlessingEvents", "EnableBlessingElder", true, "Enable the Elder guardian power blessing (20 min)");
            EnableBlessingBonemass = Config.Bind("BlessingEvents", "EnableBlessingBonemass", true, "Enable the Bonemass guardian power blessing (20 min)");
            EnableBlessingModer = Config.Bind("BlessingEvents", "EnableBlessingModer", true, "Enable the Moder guardian power blessing (20 min)");
            EnableBlessingYagluth = Config.Bind("BlessingEvents", "EnableBlessingYagluth", true, "Enable the Yagluth guardian power blessing (20 min)");
            EnableBlessingQueen = Config.Bind("BlessingEvents", "EnableBlessingQueen", true, "Enable the Queen guardian power blessing (20 min)");
            EnableBlessingFader = Config.Bind("BlessingEvents", "EnableBlessingFader", true, "Enable the Fader guardian power blessing (20 min)");
            EnableBlessingDamage = Config.Bind("BlessingEvents", "EnableBlessingDamage", true, "Enable the Damage blessing (+50% damage, 30 min)");
            EnableBlessingDefense = Config.Bind("BlessingEvents", "EnableBlessingDefense", true, "Enable the Defense blessing (+50% defense, 30 min)");
            EnableGuessNumber = Config.Bind("MiniGameEvents", "EnableGuessNumber", true, "Enable the Guess the Number event");
            EnableTeleportHaldor = Config.Bind("MiniGameEvents", "EnableTeleportHaldor", true, "Enable free teleport to Haldor");
            EnableTeleportHildir = Config.Bind("MiniGameEvents", "EnableTeleportHildir", true, "Enable free teleport to Hildir");
            EnableTeleportChokepointA = Config.Bind("MiniGameEvents", "EnableTeleportChokepointA", true, "Enable free teleport to Chokepoint A");
            EnableTeleportChokepointB = Config.Bind("MiniGameEvents", "EnableTeleportChokepointB", true, "Enable free teleport to Chokepoint B");
            EnableTeleportChokepointC = Config.Bind("MiniGameEvents", "EnableTeleportChokepointC", true, "Enable free teleport to Chokepoint C");
            EnableReaction = Config.Bind("MiniGameEvents", "EnableReaction", true, "Enable the Reaction (type word first) event - requires 3+ players");

            // Activity crate settings. Day and hour are stored as plain ints and are not
            // range-checked here.
            EnableActivityCrate = Config.Bind("ActivityCrate", "EnableActivityCrate", true, "Enable the Activity Crate system for weekly rewards");
            ActivityCratePayoutDay = Config.Bind("ActivityCrate", "PayoutDay", 0, "Day of week for payout (0=Sunday, 1=Monday, etc)");
            ActivityCratePayoutHour = Config.Bind("ActivityCrate", "PayoutHour", 18, "Hour for payout (24-hour format, 18 = 6PM)");

            EnableHiddenHaldor = Config.Bind("SpecialEvents", "EnableHiddenHaldor", true, "Enable Hidden Haldor event - find the trader for treasure!");
            EnableDancingRitual = Config.Bind("SpecialEvents", "EnableDancingRitual", true, "Enable Dancing Ritual event - dance together to clear weather!");
            EnablePraiseOdin = Config.Bind("SpecialEvents", "EnablePraiseOdin", true, "Enable Praise Odin event - shout praise to smelt ores instantly!");
            EnableFreyjasFury = Config.Bind("SpecialEvents", "EnableFreyjasFury", true, "Enable Dratania's Fury event - kills monsters around a player!");
            EnableTyrsWoodenRain = Config.Bind("SpecialEvents", "EnableTyrsWoodenRain", true, "Enable Tyr's Wooden Rain event - rains random wood on a player!");
            EnablePvPDuel = Config.Bind("SpecialEvents", "EnablePvPDuel", true, "Enable PvP Duel event - players can shout 'pvp?' to initiate duels!");
            EnableArrowRain = Config.Bind("SpecialEvents", "EnableArrowRain", true, "Enable Ullr's Arrow Rain event - rains random arrows on a player!");
            EnableChainRain = Config.Bind("SpecialEvents", "EnableChainRain", true, "Enable Loki's Chain Rain event - rains chains on a player!");
            EnableMetalRain = Config.Bind("SpecialEvents", "EnableMetalRain", true, "Enable Sindri's Metal Rain event - rains a random metal ingot (Tin/Copper/Bronze/Iron/Silver/BlackMetal) on a player!");
            EnableAmbush = Config.Bind("SpecialEvents", "EnableAmbush", true, "Enable Ambush event - players opt-in to face waves of monsters!");

            EnableHourlyBlueprintReward = Config.Bind("SpecialEvents", "EnableHourlyBlueprintReward", true, "Enable hourly blueprint reward - every online player gets a random ABP_ blueprint added to their Activity Crate!");
            HourlyBlueprintIntervalMinutes = Config.Bind("SpecialEvents", "HourlyBlueprintIntervalMinutes", 60, "Interval in minutes between hourly blueprint reward grants");

            // Settings for the hourly weight buff, with the interval in minutes and the amount and
            // duration bound just below.
            EnableHourlyWeightBuff = Config.Bind("SpecialEvents", "EnableHourlyWeightBuff", true, "Enable Heimdall's Gift - every hour, one random online player gets +1000 carry weight for 6 hours (lasts until death/logout)");
            HourlyWeightBuffIntervalMinutes = Config.Bind("SpecialEvents", "HourlyWeightBuffIntervalMinutes", 60, "Interval in minutes between Heimdall's Gift rolls");
            WeightBuffAmount = Config.Bind("SpecialEvents", "WeightBuffAmount", 1000f, "Amount of bonus carry weight Heimdall's Gift grants");
            WeightBuffDurationHours = Config.Bind("SpecialEvents", "WeightBuffDurationHours", 6f, "Duration of Heimdall's Gift in hours (effectively ends on death/logout)");

            // The daily gift interval is in hours, unlike the minute-based intervals above.
            EnableDailyGift = Config.Bind("SpecialEvents", "EnableDailyGift", true, "Enable Dratania's Bounty - every 24h, one random player gets a surprise gift in their Activity Crate");
            DailyGiftIntervalHours = Config.Bind("SpecialEvents", "DailyGiftIntervalHours", 24, "Interval in hours between Dratania's Bounty rolls");

            EnableDanceEvent = Config.Bind("SpecialEvents", "EnableDanceEvent", true, "Enable Dratania's Circle - all online vikings must /dance to receive +1h Rested");
            EnableVibeEvent = Config.Bind("SpecialEvents", "EnableVibeEvent", true, "Enable Dwarven Work Song - all online vikings must /cheer to receive +1000 carry weight for 6h");

            // Jötunn fires this event once vanilla prefabs can be cloned. The handler unsubscribes
            // itself after its first run.
            CreatureManager.OnVanillaCreaturesAvailable += RegisterEventCreatures;

            // The Harmony instance ID is the GUID, so UnpatchSelf later removes only patches made
            // under this ID.
            _harmony = new Harmony(PluginGUID);
            // The patch classes below sit in the AuroraEventManager namespace, which is the
            // namespace passed here.
            HarmonyUtil.PatchAllInNamespace(_harmony, "AuroraEventManager");
            Debug.Log("[AuroraEventManager] Harmony PatchAll completed");

            Logger.LogInfo("Aurora Event Manager 2.0.0 loaded!");
        }

        /// <summary>
        /// Unity calls this when the component is destroyed. It reverses Boot's hooks and then
        /// shuts down the event core, even on a client where the ZNetScene patch never initialized
        /// it.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            // Removing a handler that is no longer subscribed is harmless for a C# event, so this
            // is fine after RegisterEventCreatures has already removed itself.
            CreatureManager.OnVanillaCreaturesAvailable -= RegisterEventCreatures;
            EventManagerCore.Shutdown();
        }

        /// <summary>
        /// Builds eight creatures in one try block. If one throws, the ones before it stay
        /// registered and the rest are skipped, and the catch only logs the error.
        /// </summary>
        private void RegisterEventCreatures()
        {
            Debug.Log("[AuroraEventManager] Registering custom event creatures via Jötunn CreatureManager...");

            try
            {
                // TREASURE GIANT (Boss) - Unique name, clones Goblin prefab
                var treasureGiantConfig = new CreatureConfig
                {
                    Name = "Treasure Giant"
                };
                // The first argument is the new prefab name and the second is the vanilla prefab
                // Jötunn clones, so changes made to .Prefab do not touch vanilla Goblins.
                CustomCreature treasureGiant = new CustomCreature("AEM_TreasureGiant", "Goblin", treasureGiantConfig);
                // Boss variant: five times the size, a gold light, 3000 health and the boss flag.
                ConfigureEventCreature(treasureGiant.Prefab, 5.0f, new Color(1f, 0.84f, 0f), 3000f, "Treasure Giant", true);
                CreatureManager.Instance.AddCreature(treasureGiant);
                Debug.Log("[AuroraEventManager] Registered: AEM_TreasureGiant");

                // TREASURE GOBLIN (Swarm)
                var treasureGoblinConfig = new CreatureConfig
                {
                    Name = "Treasure Goblin"
                };
                CustomCreature treasureGoblin = new CustomCreature("AEM_TreasureGoblin", "Goblin", treasureGoblinConfig);
                // Swarm variant: same prefab and color as the giant, at normal size with 50 health
                // and no boss flag.
                ConfigureEventCreature(treasureGoblin.Prefab, 1.0f, new Color(1f, 0.84f, 0f), 50f, "Treasure Goblin", false);
                CreatureManager.Instance.AddCreature(treasureGoblin);
                Debug.Log("[AuroraEventManager] Registered: AEM_TreasureGoblin");

                // FAVOR DRAGON (Boss) - Clones Hatchling (Charred Hatchling)
                var favorDragonConfig = new CreatureConfig
                {
                    Name = "Favor Dragon"
                };
                // The drake pair below also clones Hatchling and uses the same blue light, with
                // health 5000 for the boss and 30 for the swarm.
                CustomCreature favorDragon = new CustomCreature("AEM_FavorDragon", "Hatchling", favorDragonConfig);
                ConfigureEventCreature(favorDragon.Prefab, 3.0f, new Color(0.3f, 0.5f, 1f), 5000f, "Favor Dragon", true);
                CreatureManager.Instance.AddCreature(favorDragon);
                Debug.Log("[AuroraEventManager] Registered: AEM_FavorDragon");

                // FAVOR DRAKE (Swarm)
                var favorDrakeConfig = new CreatureConfig
                {
                    Name = "Favor Drake"
                };
                CustomCreature favorDrake = new CustomCreature("AEM_FavorDrake", "Hatchling", favorDrakeConfig);
                ConfigureEventCreature(favorDrake.Prefab, 1.0f, new Color(0.3f, 0.5f, 1f), 30f, "Favor Drake", false);
                CreatureManager.Instance.AddCreature(favorDrake);
                Debug.Log("[AuroraEventManager] Registered: AEM_FavorDrake");

                // MEAT GIANT (Boss) - Clones Boar
                var meatGiantConfig = new CreatureConfig
                {
                    Name = "Meat Giant"
                };
                // Both meat creatures clone Boar. The giant is scaled 5x with 2000 health, and the
                // swarm boar keeps normal size with 30 health.
                CustomCreature meatGiant = new CustomCreature("AEM_MeatGiant", "Boar", meatGiantConfig);
                ConfigureEventCreature(meatGiant.Prefab, 5.0f, new Color(1f, 0.4f, 0.5f), 2000f, "Meat Giant", true);
                CreatureManager.Instance.AddCreature(meatGiant);
                Debug.Log("[AuroraEventManager] Registered: AEM_MeatGiant");

                // MEAT BOAR (Swarm)
                var meatBoarConfig = new CreatureConfig
                {
                    Name = "Meat Boar"
                };
                CustomCreature meatBoar = new CustomCreature("AEM_MeatBoar", "Boar", meatBoarConfig);
                ConfigureEventCreature(meatBoar.Prefab, 1.0f, new Color(1f, 0.4f, 0.5f), 30f, "Meat Boar", false);
                CreatureManager.Instance.AddCreature(meatBoar);
                Debug.Log("[AuroraEventManager] Registered: AEM_MeatBoar");

                // GIANT MOSQUITO (Boss) - Clones Deathsquito
                var giantMosquitoConfig = new CreatureConfig
                {
                    Name = "Giant Mosquito"
                };
                // Both mosquito variants clone Deathsquito with a red light. The giant has 1500
                // health and the swarm has 20.
                CustomCreature giantMosquito = new CustomCreature("AEM_GiantMosquito", "Deathsquito", giantMosquitoConfig);
                ConfigureEventCreature(giantMosquito.Prefab, 5.0f, new Color(1f, 0.2f, 0.2f), 1500f, "Giant Mosquito", true);
                CreatureManager.Instance.AddCreature(giantMosquito);
                Debug.Log("[AuroraEventManager] Registered: AEM_GiantMosquito");

                // VOID MOSQUITO (Swarm)
                var voidMosquitoConfig = new CreatureConfig
                {
                    Name = "Void Mosquito"
                };
                CustomCreature voidMosquito = new CustomCreature("AEM_VoidMosquito", "Deathsquito", voidMosquitoConfig);
                ConfigureEventCreature(voidMosquito.Prefab, 1.0f, new Color(1f, 0.2f, 0.2f), 20f, "Void Mosquito", false);
                CreatureManager.Instance.AddCreature(voidMosquito);
                Debug.Log("[AuroraEventManager] Registered: AEM_VoidMosquito");

                // The count is a literal. This line is reached only if all eight registrations
                // above succeeded.
                Debug.Log("[AuroraEventManager] Successfully registered 8 custom event creatures via Jötunn!");
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace. Creatures registered before the failure remain
                // in CreatureManager.
                Debug.LogError($"[AuroraEventManager] Failed to register creatures: {ex.Message}\n{ex.StackTrace}");
            }

            // Placed outside the try, so the handler detaches even after a failure, and
            // registration is not retried if the event fires again.
            CreatureManager.OnVanillaCreaturesAvailable -= RegisterEventCreatures;
        }

        /// <summary>
        /// Edits the cloned prefab itself, so every instance later spawned from it inherits these
        /// values. Each component is optional and is skipped when absent.
        /// </summary>
        private void ConfigureEventCreature(GameObject prefab, float scale, Color glowColor, float health, string displayName, bool isBoss)
        {
            // Uniform scale, so 5 makes the model five times as tall, wide and deep as the base
            // prefab.
            prefab.transform.localScale = Vector3.one * scale;

            Character character = prefab.GetComponent<Character>();
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            MonsterAI monsterAI = prefab.GetComponent<MonsterAI>();

            if (character != null)
            {
                character.m_name = displayName;
                // Sets the prefab's health value, for example 3000 for the Treasure Giant.
                character.m_health = health;
                character.m_boss = isBoss;
            }

            CharacterDrop characterDrop = prefab.GetComponent<CharacterDrop>();
            if (characterDrop != null)
            {
                // Replacing the list with an empty one means killing the creature drops nothing
                // from the base creature's drop table.
                characterDrop.m_drops = new List<CharacterDrop.Drop>();
            }

            if (monsterAI != null)
            {
                // Stops the AI from targeting player-built objects. Alert range is set to 30 in
                // both the boss and swarm cases.
                monsterAI.m_attackPlayerObjects = false;
                monsterAI.m_alertRange = 30f;
            }

            // The name check avoids adding a second glow child if this runs again on a prefab that
            // already has one.
            Transform existingGlow = prefab.transform.Find("AEM_Glow");
            if (existingGlow == null)
            {
                GameObject glowObj = new GameObject("AEM_Glow");
                glowObj.transform.SetParent(prefab.transform);
                // The offset is local to the scaled parent, so the world height grows with scale.
                // A boss at scale 5 gets 3 × 5 = 15 units, and a swarm creature at scale 1 gets 1
                // unit.
                glowObj.transform.localPosition = Vector3.up * (isBoss ? 3.0f : 1.0f);

                Light light = glowObj.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = glowColor;
                // Bosses get intensity 3 and range 25, and swarm creatures get 2 and 15. Light
                // range is not changed by the parent's scale.
                light.intensity = isBoss ? 3.0f : 2.0f;
                light.range = isBoss ? 25f : 15f;

                // Add pulsing effect component
                glowObj.AddComponent<PulsingLight>();
            }
        }
    }

    // Pulsing light effect for event creatures
    public class PulsingLight : MonoBehaviour
    {
        /// <summary>
        /// Cached in Start. A null value makes Update do nothing.
        /// </summary>
        private Light _light;
        /// <summary>
        /// Speed is in radians per second of Time.time. At 2, one full pulse takes π seconds, about
        /// 3.14 s.
        /// </summary>
        private float _pulseSpeed = 2.0f;
        private float _pulseAmount = 0.5f;
        /// <summary>
        /// Read once in Start, so later outside changes to the light's intensity are overwritten
        /// each frame by Update.
        /// </summary>
        private float _baseIntensity;

        private void Start()
        {
            _light = GetComponent<Light>();
            if (_light != null)
            {
                _baseIntensity = _light.intensity;
            }
        }

        private void Update()
        {
            if (_light != null)
            {
                // The multiplier moves between 0.5 and 1.5. For a boss glow with base 3 that means
                // 1.5 to 4.5; for a swarm glow with base 2, 1 to 3.
                float pulse = Mathf.Sin(Time.time * _pulseSpeed) * _pulseAmount + 1f;
                _light.intensity = _baseIntensity * pulse;
            }
        }
    }

    /// <summary>
    /// Runs each time ZNetScene wakes. IsServer is true on a dedicated server and on a player
    /// hosting a world, so both start the server subsystems.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Debug.Log("[AuroraEventManager] Initializing Aurora Event Manager on server...");
                // The event core starts before the trackers, crate manager, new-player tracker and
                // duel event in this fixed order.
                EventManagerCore.Initialize();
                ActivityTracker.Initialize();
                ActivityCrateManager.Initialize();
                NewPlayerTracker.Initialize();
                PvPDuelEvent.Initialize();
            }
        }
    }

    /// <summary>
    /// Runs on every instance when Game starts, servers included. On a server,
    /// ActivityCrateManager.Initialize is also called from the ZNetScene patch.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    public static class Game_Start_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            Debug.Log("[AuroraEventManager] Registering client RPC handlers...");
            // Client RPC handlers are registered here and the crate UI is created before the crate
            // manager.
            RewardHandler.RegisterClientRPCs();
            ActivityCrateUI.Initialize();
            ActivityCrateManager.Initialize();
        }
    }

    // Sets up the crate button once the HUD exists.
    [HarmonyPatch(typeof(Hud), "Awake")]
    public static class Hud_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Hud __instance)
        {
            Debug.Log("[AuroraEventManager] HUD initialized, setting up crate button...");
            // Skipped when ActivityCrateUI has no instance yet, so the button only appears if
            // Game_Start_Patch created the UI before the HUD woke.
            ActivityCrateUI.Instance?.SetupCrateButton();
        }
    }

    /// <summary>
    /// Runs on the client that sends the chat line, after vanilla has handled it.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "SendText")]
    public static class Chat_SendText_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Chat __instance, Talker.Type type, string text)
        {
            // Needs a local player for the name, so this does nothing on a dedicated server and
            // before spawn.
            if (string.IsNullOrEmpty(text) || Player.m_localPlayer == null)
                return;

            // Only Normal and Shout lines are forwarded; whispers and other chat types are
            // ignored.
            if (type != Talker.Type.Shout && type != Talker.Type.Normal)
                return;

            string playerName = Player.m_localPlayer.GetPlayerName();

            try
            {
                // Sends the sender's name and raw text to every peer as AEM_ChatAnswer. Any
                // exception is swallowed so a failed send does not disturb chat.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody,
                        "AEM_ChatAnswer", playerName, text);
            }
            catch { }

            // Only shouts count, matched after trimming and lowercasing, so "  PvP? " becomes
            // "pvp?" and triggers a duel request broadcast.
            if (type == Talker.Type.Shout && text.Trim().ToLower() == "pvp?")
            {
                if (ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody,
                        "AEM_DuelRequest", playerName);
                }
            }
        }
    }

    /// <summary>
    /// Server-side listener for chat messages arriving through Chat.RPC_ChatMessage. It passes them
    /// to the event core by player name.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "RPC_ChatMessage")]
    public static class Chat_RPC_ChatMessage_EventListener
    {
        [HarmonyPostfix]
        public static void Postfix(long sender, Vector3 position, int type,
            UserInfo userInfo, string text)
        {
            try
            {
                // On clients this returns at once; only the server feeds chat into the event core.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (string.IsNullOrWhiteSpace(text)) return;
                // The RPC carries the chat type as an int, so the Talker.Type values are cast for
                // comparison.
                if (type != (int)Talker.Type.Normal && type != (int)Talker.Type.Shout) return;

                // The name comes from the message's UserInfo. A missing UserInfo or empty name
                // drops the message.
                string playerName = userInfo?.Name;
                if (string.IsNullOrEmpty(playerName)) return;

                // Skipped when the core has no instance, such as before ZNetScene_Awake_Patch has
                // initialized it.
                AuroraEventManager.Core.EventManagerCore.Instance?.OnPlayerChat(playerName, text);
            }
            catch (Exception ex)
            {
                // Errors are logged as warnings and not rethrown, so vanilla chat handling is not
                // interrupted.
                Debug.LogWarning($"[AuroraEventManager] Chat_RPC_ChatMessage_EventListener error: {ex.Message}");
            }
        }
    }
}
