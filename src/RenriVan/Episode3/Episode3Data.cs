/*
 * Root of the Episode III save, serialized whole to and from JSON by Episode3Manager; Version
 * starts at 1 and the skill-ID migration raises it to 2, so a file without the field counts as
 * version 1.
 */
using System;
using System.Collections.Generic;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.Unions;
using Newtonsoft.Json;

namespace RenriVan.Episode3
{
	[Serializable]
	public class Episode3Data
	{
		public int Version = 1;

		public long SeasonStartTicks;

		public long LastRailPayoutTicks;

		public List<PlayerRecord> Players = new List<PlayerRecord>();

		public List<UnionVault> Vaults = new List<UnionVault>();

		public List<ActiveWar> Wars = new List<ActiveWar>();

		public List<ClashCooldown> ClashCooldowns = new List<ClashCooldown>();

		public List<GrandModEntry> GrandMods = new List<GrandModEntry>();

		public List<UnionNameEntry> UnionNames = new List<UnionNameEntry>();
	}
}
