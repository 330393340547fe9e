/*
 * Derives season timing from the configured start date, and ranks unions by the combined capital
 * of their members in Episode3Manager data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RenriVan.Episode3.Unions;

namespace RenriVan.Episode3
{
	public static class SeasonClock
	{
		public static DateTime StartUtc
		{
			get
			{
				string text = ((Episode3Config.SeasonStartDateUtc != null) ? Episode3Config.SeasonStartDateUtc.Value : "2026-06-06");
				// The text is read as UTC; a missing config entry or unparsable text falls back to
				// the built-in start.
				if (!DateTime.TryParse(text, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var result))
				{
					return new DateTime(2026, 6, 6, 0, 0, 0, DateTimeKind.Utc);
				}
				return result;
			}
		}

		public static double DaysElapsed => (DateTime.UtcNow - StartUtc).TotalDays;

		public static bool IsMidSeason
		{
			get
			{
				int midSeasonDays = ((Episode3Config.MidSeasonDays != null) ? Episode3Config.MidSeasonDays.Value : 30);
				return DaysElapsed >= midSeasonDays;
			}
		}

		/// <summary>
		/// Sums TotalCapital per union over records that have a union, then picks the largest
		/// total, with ties going to whichever union the dictionary enumerates first. Returns None
		/// when no record has a union; the -1 start lets a union whose total is 0 still lead.
		/// </summary>
		public static UnionType LeadingUnion()
		{
			Episode3Manager manager = Episode3Manager.Instance;
			if (manager == null)
			{
				return UnionType.None;
			}
			Dictionary<UnionType, long> capitalByUnion = new Dictionary<UnionType, long>();
			foreach (PlayerRecord player in manager.Data.Players)
			{
				if (player != null && player.Union != UnionType.None && player.Capital != null)
				{
					capitalByUnion[player.Union] = ((!capitalByUnion.TryGetValue(player.Union, out var value)) ? player.Capital.TotalCapital : (value + player.Capital.TotalCapital));
				}
			}
			UnionType result = UnionType.None;
			long bestCapital = -1L;
			foreach (KeyValuePair<UnionType, long> item in capitalByUnion)
			{
				if (item.Value > bestCapital)
				{
					bestCapital = item.Value;
					result = item.Key;
				}
			}
			return result;
		}

		public static UnionType SpawnZoneHolder()
		{
			return UnionType.None;
		}
	}
}
