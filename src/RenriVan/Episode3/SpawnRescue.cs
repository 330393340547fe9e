/*
 * Two Harmony postfixes release a player stuck waiting on the scene. TeleportRescue forces
 * IsAreaReady true after 25 seconds of the local player teleporting. SpawnRescue forces
 * InLoadingScreen false after 30 seconds of loading with no local player, while this host is a
 * server or has a server connection.
 */
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3
{
	[HarmonyPatch(typeof(ZNetScene), "IsAreaReady")]
	public static class TeleportRescue
	{
		private const float StuckThreshold = 25f;

		private static float _waitingSince = -1f;

		[HarmonyPostfix]
		public static void Postfix(ref bool __result)
		{
			if (__result)
			{
				_waitingSince = -1f;
				return;
			}
			Player localPlayer = Player.m_localPlayer;
			if (localPlayer == null || !localPlayer.IsTeleporting())
			{
				_waitingSince = -1f;
				return;
			}
			// The first not-ready call only records the start time; a ready result or a player not
			// teleporting resets it.
			if (_waitingSince < 0f)
			{
				_waitingSince = Time.realtimeSinceStartup;
				return;
			}
			if (!(Time.realtimeSinceStartup - _waitingSince <= StuckThreshold))
			{
				__result = true;
				_waitingSince = -1f;
				Episode3Core.Log?.LogWarning($"[TeleportRescue] Area not ready after {StuckThreshold}s of teleporting — forcing completion.");
			}
		}
	}

	[HarmonyPatch(typeof(ZNetScene), "InLoadingScreen")]
	public static class SpawnRescue
	{
		private const float StuckThreshold = 30f;

		private static float _stuckSince = -1f;

		private static bool _logged;

		[HarmonyPostfix]
		public static void Postfix(ref bool __result)
		{
			if (!__result)
			{
				Reset();
				return;
			}
			if (Player.m_localPlayer != null)
			{
				Reset();
				return;
			}
			// Without a running server or a server peer there is nothing to spawn into, so the
			// timer resets instead of running.
			bool sessionLive = false;
			try
			{
				sessionLive = ZNet.instance != null && (ZNet.instance.IsServer() || ZNet.instance.GetServerPeer() != null);
			}
			catch
			{
			}
			if (!sessionLive)
			{
				Reset();
				return;
			}
			if (_stuckSince < 0f)
			{
				_stuckSince = Time.realtimeSinceStartup;
				return;
			}
			// The result stays forced on each later call until a reset condition occurs, and the
			// warning is logged once per stuck period.
			if (Time.realtimeSinceStartup - _stuckSince > StuckThreshold)
			{
				__result = false;
				if (!_logged)
				{
					_logged = true;
					Episode3Core.Log?.LogWarning($"[SpawnRescue] Player stuck on loading screen >{StuckThreshold}s — forcing " + "InLoadingScreen=false to release the spawn. Remaining objects will stream in.");
				}
			}
		}

		private static void Reset()
		{
			_stuckSince = -1f;
			_logged = false;
		}
	}
}
