/*
 * Starts the Episode III layer from a host-supplied context. Boot loads the config and stops early
 * when the layer is disabled. Otherwise it attaches the shared managers to this GameObject,
 * applies the Harmony patches for the whole namespace, and registers items and commands. Only on
 * hosts that are not dedicated servers does it also retry the hammer guard, add the HUD and
 * client-side components, and switch off any legacy Landlord HUD. Instance and Log are set first
 * because components added afterwards use them while starting: Episode3Manager.Load, for one, logs
 * through Log during AddComponent.
 */
using System;
using System.Collections.Generic;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.Companions;
using RenriVan.Episode3.ExtraInventory;
using RenriVan.Episode3.Items;
using RenriVan.Episode3.Market;
using RenriVan.Episode3.Payout;
using RenriVan.Episode3.SkillTree;
using RenriVan.Episode3.Stability;
using RenriVan.Episode3.Trade;
using RenriVan.Episode3.UI;
using RenriVan.Episode3.Unions;
using RenriVan.Episode3.War;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3
{
	public class Episode3Core : MonoBehaviour
	{
		public static Episode3Core Instance { get; private set; }

		internal static ManualLogSource Log;

		internal ConfigFile Config;

		private Harmony _harmony;

		public void Boot(CoreContext ctx)
		{
			Instance = this;
			Log = BepInEx.Logging.Logger.CreateLogSource("Episode3");
			// saveOnInit makes BepInEx write the file as soon as it is created, and
			// Episode3Config.Init receives this file before Enabled is read below.
			Config = new ConfigFile(AuroraPaths.ConfigFile("aurora.episode3.cfg"), saveOnInit: true);
			Episode3Config.Init(Config);
			// When disabled, nothing below runs: no components, no Harmony patches and no item or
			// command registration, so only the config file and log source exist.
			if (!Episode3Config.Enabled.Value)
			{
				Log.LogWarning("Episode III systems are disabled in config — skipping.");
				return;
			}
			// Unity runs Awake inside AddComponent on an active GameObject, so Episode3Manager
			// loads its save here, before the managers added after it start.
			gameObject.AddComponent<Episode3Manager>();
			gameObject.AddComponent<CapitalManager>();
			gameObject.AddComponent<DynamicCostManager>();
			gameObject.AddComponent<SundayPayoutManager>();
			gameObject.AddComponent<TradeManager>();
			gameObject.AddComponent<RenriVan.Episode3.Debugging.ItemDumpLogger>();
			gameObject.AddComponent<RenriVan.Episode3.Debugging.InstanceProbe>();
			WarManager warManager = gameObject.AddComponent<WarManager>();
			// A dedicated server has no local screen, so the war HUD is shown only on other hosts.
			warManager.ShowHud = !ctx.IsDedicatedServer;
			gameObject.AddComponent<RenriVan.Episode3.War.WarRPC>();
			gameObject.AddComponent<RenriVan.Episode3.Territory.UnionInfluenceRPC>();
			gameObject.AddComponent<ClashManager>();
			gameObject.AddComponent<RenriVan.Episode3.Unions.UnionVaultRPC>();
			gameObject.AddComponent<RenriVan.Episode3.Sync.LeaderboardSync>();
			gameObject.AddComponent<RenriVan.Episode3.Echoes.EchoSystem>();
			gameObject.AddComponent<RenriVan.Episode3.Web.LeaderboardExporter>();
			gameObject.AddComponent<RenriVan.Episode3.Web.BoatLinkGrant>();
			gameObject.AddComponent<global::AuroraBlueprints.ServerBlueprintRescan>();
			gameObject.AddComponent<RenriVan.Episode3.Events.DungeonDelveManager>();
			gameObject.AddComponent<RenriVan.Episode3.Events.CapitalSurgeManager>();
			gameObject.AddComponent<RenriVan.Episode3.Events.DungeonRegenManager>();
			gameObject.AddComponent<RenriVan.Episode3.Events.RunOnceCommand>();
			gameObject.AddComponent<RotatingBiomeManager>();
			gameObject.AddComponent<RenriVan.Episode3.World.LootJanitor>();
			gameObject.AddComponent<RenriVan.Episode3.World.SpawnJanitor>();
			gameObject.AddComponent<RenriVan.Episode3.World.WorldSaveGuard>();
			gameObject.AddComponent<RenriVan.Episode3.World.RailPurge>();
			gameObject.AddComponent<RenriVan.Episode3.Integrations.DiscordFeedManager>();
			gameObject.AddComponent<RenriVan.Episode3.Shop.DrataniaShop>();
			gameObject.AddComponent<RenriVan.Episode3.Market.MarketIndexExporter>();
			gameObject.AddComponent<RenriVan.Episode3.Market.PlayerMarketManager>();
			gameObject.AddComponent<RenriVan.Episode3.Market.MarketPhantomCleanup>();
			gameObject.AddComponent<RenriVan.Episode3.Security.ModGuard>();
			// PatchAllInNamespace applies the attribute patches under RenriVan.Episode3, including
			// the save, spawn and teleport hooks, so they take effect only when the layer is
			// enabled.
			_harmony = new Harmony("aurora.engine.episode3");
			RenriVan.HarmonyUtil.PatchAllInNamespace(_harmony, "RenriVan.Episode3");
			if (!ctx.IsDedicatedServer)
			{
				// The hammer guard may not apply yet at boot, so GuardInfinityHammer keeps
				// retrying it with this same Harmony instance.
				StartCoroutine(GuardInfinityHammer());
			}
			PortalScroll.Register();
			FleetCharter.Register();
			RenriVan.Episode3.Altar.FavorItem.Register();
			RenriVan.Episode3.SkillTree.BuildingSkill.Register();
			RenriVan.Episode3.Episode3Commands.Register();
			if (!ctx.IsDedicatedServer)
			{
				gameObject.AddComponent<RenriVan.Episode3.Unions.UnionGate>();
				gameObject.AddComponent<RenriVan.Episode3.Unions.UnionBuffManager>();
				gameObject.AddComponent<RenriVan.Episode3.Unions.RunnerGuardianPower>();
				gameObject.AddComponent<Episode3HUD>();
				gameObject.AddComponent<RenriVan.Episode3.Market.MarketUI>();
				gameObject.AddComponent<RenriVan.Episode3.SkillTree.SpecialSkillRunner>();
				gameObject.AddComponent<AuroraEquipmentManager>();
				gameObject.AddComponent<RenriVan.Episode3.ExtraInventory.ContainerPanelDrag>();
				gameObject.AddComponent<RenriVan.Episode3.Loot.BiomeLootClient>();
				gameObject.AddComponent<RenriVan.Episode3.Loot.BiomeLootBeacons>();
				gameObject.AddComponent<FleetPickerUI>();
				gameObject.AddComponent<RenriVan.Episode3.Unions.GrandModifierUI>();
				gameObject.AddComponent<RenriVan.Episode3.HelsSpell.HelsSpellManager>();
				gameObject.AddComponent<RenriVan.Episode3.HelsSpell.HelsSpellUI>();
				gameObject.AddComponent<RenriVan.Episode3.World.MidgardMusic>();
				RenriVan.Episode3.World.AdminBuild.RegisterCommand();
				gameObject.AddComponent<RenriVan.Episode3.Unions.UnionChat>();
				// This runs once; a Landlord HUD created after Boot is not found here. Any
				// exception is logged as a warning so Boot still reaches its final log line.
				try
				{
					foreach (global::BriraVio.UI.LandlordHUD hud in UnityEngine.Object.FindObjectsOfType<global::BriraVio.UI.LandlordHUD>())
					{
						if (hud != null)
						{
							hud.enabled = false;
						}
					}
					Log.LogInfo("Legacy Landlord HUD disabled — Episode III HUD owns F4.");
				}
				catch (Exception ex)
				{
					Log.LogWarning("Could not disable Landlord HUD: " + ex.Message);
				}
			}
			Log.LogInfo("Episode III: Hel's Ledger — content layer online. " + $"{UnionRegistry.Count} Trade Unions registered.");
		}

		/// <summary>
		/// Calls InfinityHammerGuard.Apply up to 20 times, 2 seconds apart, and stops at the first
		/// true; if every attempt fails it ends silently after about 40 seconds (20 waits of 2 s).
		/// </summary>
		private System.Collections.IEnumerator GuardInfinityHammer()
		{
			for (int attempt = 0; attempt < 20; attempt++)
			{
				if (InfinityHammerGuard.Apply(_harmony))
				{
					yield break;
				}
				yield return new WaitForSeconds(2f);
			}
		}
	}
}
