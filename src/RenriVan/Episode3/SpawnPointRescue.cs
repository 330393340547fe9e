/*
 * Postfix on Game.FindSpawnPoint that, while no local player exists, keeps a failing spawn search
 * from blocking forever. The first false result only starts a timer; once failures have lasted
 * over 12 seconds, the result is forced to true with a substitute point. A local player existing
 * resets both the timer and the one-time success log.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3
{
	[HarmonyPatch(typeof(Game), "FindSpawnPoint")]
	public static class SpawnPointRescue
	{
		private const float StuckThreshold = 12f;

		private static float _failingSince = -1f;

		private static bool _logged;

		[HarmonyPostfix]
		public static void Postfix(Game __instance, ref bool __result, ref Vector3 point, ref bool usedLogoutPoint)
		{
			if (Player.m_localPlayer != null)
			{
				_failingSince = -1f;
				_logged = false;
				return;
			}
			if (__result)
			{
				if (!_logged)
				{
					_logged = true;
					Episode3Core.Log?.LogWarning($"[SPAWNFIX] FindSpawnPoint OK point=({point.x:F0},{point.y:F0},{point.z:F0}) usedLogout={usedLogoutPoint}");
				}
				_failingSince = -1f;
				return;
			}
			if (_failingSince < 0f)
			{
				_failingSince = Time.realtimeSinceStartup;
				Episode3Core.Log?.LogWarning("[SPAWNFIX] FindSpawnPoint returned FALSE — starting rescue timer.");
				return;
			}
			if (!(Time.realtimeSinceStartup - _failingSince <= StuckThreshold))
			{
				// The substitute is the saved logout point, else the custom spawn point, else the
				// network reference position, else the point the game returned; usedLogoutPoint is
				// set true in every case.
				Vector3 spawnPoint = ((ZNet.instance != null) ? ZNet.instance.GetReferencePosition() : point);
				try
				{
					FieldInfo field = typeof(Game).GetField("m_playerProfile", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					if (field?.GetValue(__instance) is PlayerProfile playerProfile)
					{
						spawnPoint = ((!playerProfile.HaveLogoutPoint()) ? (playerProfile.HaveCustomSpawnPoint() ? playerProfile.GetCustomSpawnPoint() : spawnPoint) : playerProfile.GetLogoutPoint());
					}
				}
				catch
				{
				}
				point = spawnPoint;
				usedLogoutPoint = true;
				__result = true;
				Episode3Core.Log?.LogWarning($"[SPAWNFIX] Forced FindSpawnPoint=true at ({spawnPoint.x:F0},{spawnPoint.y:F0},{spawnPoint.z:F0}) after {StuckThreshold}s of failures.");
			}
		}
	}
}
