/*
 * Harmony patches save Episode III data when the game saves the player profile, before logout and
 * before network shutdown; one more patch strips destroyed prefabs from a piece table before it
 * recomputes what is available.
 */
using RenriVan.Episode3.Territory;
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3
{
	[HarmonyPatch(typeof(Game), "SavePlayerProfile")]
	public static class Episode3SavePatch
	{
		private static void Postfix()
		{
			Episode3Manager.Instance?.Save();
		}
	}

	[HarmonyPatch(typeof(Game), "Logout")]
	public static class Episode3LogoutPatch
	{
		private static void Prefix()
		{
			Episode3Manager.Instance?.Save();
		}
	}

	[HarmonyPatch(typeof(ZNet), "Shutdown")]
	public static class Episode3ZNetShutdownPatch
	{
		private static void Prefix()
		{
			Episode3Manager.Instance?.Save();
			// Influence is saved only on the server, and any error is swallowed so shutdown
			// proceeds.
			try
			{
				if (ZNet.instance != null && ZNet.instance.IsServer())
				{
					UnionInfluence.Save();
				}
			}
			catch
			{
			}
		}
	}

	[HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
	public static class PieceTableNullGuard
	{
		[HarmonyPrefix]
		public static void Prefix(PieceTable __instance)
		{
			System.Collections.Generic.List<GameObject> list = __instance?.m_pieces;
			if (list != null)
			{
				for (int i = list.Count - 1; i >= 0; i--)
				{
					if (list[i] == null)
					{
						list.RemoveAt(i);
					}
				}
			}
		}
	}
}
