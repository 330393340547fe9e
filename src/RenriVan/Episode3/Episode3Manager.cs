/*
 * Holds all Episode III player, vault, war and union data in memory and keeps it on disk as one
 * JSON file with up to eight rotating backups. Awake loads it, falling back to the newest backup
 * that has players, then indexes records by name ignoring case, purges listed test characters and
 * migrates old skill IDs. Changes set a dirty flag; Update saves dirty data on a timer, and
 * FlushNow, OnDestroy, OnApplicationQuit and the Harmony save hooks also call Save. Save refuses
 * to write an empty player list over disk data that still has players.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.Unions;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace RenriVan.Episode3
{
	[Serializable]
	public class PlayerRecord
	{
		public string PlayerName;

		public UnionType Union = UnionType.None;

		public CapitalProfile Capital = new CapitalProfile();

		public float WarBar;

		public UnionType WarTarget = UnionType.None;

		public bool MarketBuilt;

		public long LastPayoutTicks;

		public long LastUnionSwitchTicks;

		public int GrandModsClaimed;

		public PublicSnapshot Public;

		public bool BoatBlueprintsGranted;
	}

	[Serializable]
	public class ActiveWar
	{
		public UnionType Attacker = UnionType.None;

		public UnionType Defender = UnionType.None;

		public float AttackerDamage;

		public float DefenderDamage;

		public bool Active = true;

		public long StartTicks;

		public UnionType Winner = UnionType.None;

		public bool IsClash;

		public float ContactX;

		public float ContactZ;

		/// <summary>
		/// True when the war is between a and b in either role: with Attacker X and Defender Y,
		/// both Involves(X, Y) and Involves(Y, X) hold.
		/// </summary>
		public bool Involves(UnionType a, UnionType b)
		{
			if (Attacker != a || Defender != b)
			{
				if (Attacker == b)
				{
					return Defender == a;
				}
				return false;
			}
			return true;
		}

		public UnionType Opponent(UnionType u)
		{
			if (Attacker != u)
			{
				if (Defender != u)
				{
					return UnionType.None;
				}
				return Attacker;
			}
			return Defender;
		}
	}

	[Serializable]
	public class ClashCooldown
	{
		public UnionType A = UnionType.None;

		public UnionType B = UnionType.None;

		public long UntilTicks;

		public bool Matches(UnionType x, UnionType y)
		{
			if (A != x || B != y)
			{
				if (A == y)
				{
					return B == x;
				}
				return false;
			}
			return true;
		}
	}

	[Serializable]
	public class GrandModEntry
	{
		public string Mod;

		public UnionType Union = UnionType.None;
	}

	[Serializable]
	public class UnionNameEntry
	{
		public string Union;

		public string Name;
	}

	public class Episode3Manager : MonoBehaviour
	{
		public static Episode3Manager Instance { get; private set; }

		public Episode3Data Data { get; private set; } = new Episode3Data();

		private string _savePath;

		private bool _loaded;

		/// <summary>
		/// Ignores case, so records differing only in case share one key, and RebuildIndex keeps
		/// whichever comes later in Data.Players.
		/// </summary>
		private readonly Dictionary<string, PlayerRecord> _byName = new Dictionary<string, PlayerRecord>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Set by each change and cleared only after a successful write, so a failed Save is
		/// retried on the next autosave tick.
		/// </summary>
		private bool _dirty;

		private float _autosaveTimer;

		/// <summary>
		/// How many .bakN files are kept, .bak1 the newest.
		/// </summary>
		private const int BackupCount = 8;

		private int _saveCount;

		/// <summary>
		/// Each From suffix, joined to each prefix in SkillIdUnionPrefixes, is rewritten to its To
		/// suffix by MigrateSkillIds: 7 prefixes × 4 pairs gives 28 IDs checked per player.
		/// </summary>
		private static readonly (string From, string To)[] SkillIdRemap = new (string, string)[4]
		{
			("_2_3", "_2_6"),
			("_3_4", "_3_8"),
			("_4_4", "_4_8"),
			("_5_3", "_5_4")
		};

		private static readonly string[] SkillIdUnionPrefixes = new string[7] { "lum", "met", "mar", "fort", "bos", "run", "thi" };

		private static readonly HashSet<string> PurgeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"TestHeroOne", "TestHeroTwo", "TestHeroThree", "TestHeroFour", "TestHeroFive", "TestHeroSix", "TestHeroSeven"
		};

		public static readonly HashSet<string> LeaderboardHidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Hidden Keeper" };

		private void Awake()
		{
			Instance = this;
			_savePath = Path.Combine(AuroraPaths.ConfigDir, "Episode3", "episode3_data.json");
			Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
			Load();
		}

		private string BackupPath(int i)
		{
			return _savePath + ".bak" + i;
		}

		/// <summary>
		/// Returns null for a missing, blank, unreadable or unparsable file instead of throwing;
		/// callers treat null like a file with no players.
		/// </summary>
		private Episode3Data TryRead(string path)
		{
			try
			{
				if (!File.Exists(path))
				{
					return null;
				}
				string text = File.ReadAllText(path);
				if (string.IsNullOrWhiteSpace(text))
				{
					return null;
				}
				return JsonConvert.DeserializeObject<Episode3Data>(text);
			}
			catch (Exception ex)
			{
				Episode3Core.Log?.LogWarning("[Episode3] could not read " + Path.GetFileName(path) + ": " + ex.Message);
				return null;
			}
		}

		private static int RecordCount(Episode3Data d)
		{
			return d?.Players?.Count ?? 0;
		}

		private bool DiskHasData()
		{
			if (RecordCount(TryRead(_savePath)) > 0)
			{
				return true;
			}
			for (int i = 1; i <= BackupCount; i++)
			{
				if (RecordCount(TryRead(BackupPath(i))) > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Shifts each backup one slot older and drops .bak8, then copies the main file into .bak1.
		/// For example, i=8 deletes .bak8 and moves .bak7 to .bak8, down to i=2 moving .bak1 to
		/// .bak2. It returns early when the main file has no players, so an empty save never pushes
		/// out a good backup; failures are only logged.
		/// </summary>
		private void RotateBackups()
		{
			try
			{
				if (RecordCount(TryRead(_savePath)) == 0)
				{
					return;
				}
				for (int i = BackupCount; i > 1; i--)
				{
					if (File.Exists(BackupPath(i)))
					{
						File.Delete(BackupPath(i));
					}
					if (File.Exists(BackupPath(i - 1)))
					{
						File.Move(BackupPath(i - 1), BackupPath(i));
					}
				}
				File.Copy(_savePath, BackupPath(1), overwrite: true);
			}
			catch (Exception ex)
			{
				Episode3Core.Log?.LogWarning("[Episode3] backup rotate failed: " + ex.Message);
			}
		}

		public void Load()
		{
			try
			{
				Episode3Data loaded = TryRead(_savePath);
				// A main file that is missing, corrupt or has zero players gives way to the newest
				// backup (.bak1 first) with players. If none has any, loaded keeps what the main
				// file gave, possibly null or an empty list.
				if (RecordCount(loaded) == 0)
				{
					for (int i = 1; i <= BackupCount; i++)
					{
						Episode3Data backup = TryRead(BackupPath(i));
						if (RecordCount(backup) > 0)
						{
							loaded = backup;
							Episode3Core.Log?.LogWarning(string.Format("[Episode3] Main save unusable — RESTORED from {0} ({1} records).", Path.GetFileName(BackupPath(i)), RecordCount(backup)));
							break;
						}
					}
				}
				if (loaded != null)
				{
					Data = loaded;
				}
				else
				{
					Episode3Core.Log?.LogInfo("[Episode3] No usable save or backup at " + _savePath + " — starting fresh.");
				}
				// RebuildIndex comes first because it fills null Capital and Vaults and builds
				// _byName; the purge rebuilds it again only if it removes anything.
				RebuildIndex();
				PurgeTestCharacters();
				MigrateSkillIds();
				// From here Save is allowed. Rotation copies the file on disk, not the backup just
				// restored, and is skipped when that file has no players.
				_loaded = true;
				RotateBackups();
				long totalCapital = 0L;
				foreach (PlayerRecord player in Data.Players)
				{
					if (player?.Capital != null)
					{
						totalCapital += player.Capital.TotalCapital;
					}
				}
				Episode3Core.Log?.LogInfo(string.Format("[Episode3] Loaded {0} record(s), total capital across all: {1:N0}.", Data.Players.Count, totalCapital));
			}
			catch (Exception ex)
			{
				Episode3Core.Log?.LogError(string.Format("[Episode3] Load failed: {0}", ex));
				Data = new Episode3Data();
				RebuildIndex();
				_loaded = true;
			}
		}

		/// <summary>
		/// Runs only for data below version 2. Each prefix+From ID is renamed in place to
		/// prefix+To, or dropped when the player already has prefix+To: for example, lum_2_3
		/// becomes lum_2_6. Only the first occurrence of each ID is handled. The version rises and
		/// the data is marked dirty even when nothing matched, so the migration runs once per save.
		/// </summary>
		private void MigrateSkillIds()
		{
			if (Data == null || Data.Version >= 2)
			{
				return;
			}
			int remapped = 0;
			foreach (PlayerRecord player in Data.Players)
			{
				List<string> list = player?.Capital?.UnlockedSkills;
				if (list == null)
				{
					continue;
				}
				foreach (string prefix in SkillIdUnionPrefixes)
				{
					for (int i = 0; i < SkillIdRemap.Length; i++)
					{
						(string From, string To) tuple = SkillIdRemap[i];
						string from = tuple.From;
						string to = tuple.To;
						int index = list.IndexOf(prefix + from);
						if (index >= 0)
						{
							if (list.Contains(prefix + to))
							{
								list.RemoveAt(index);
							}
							else
							{
								list[index] = prefix + to;
							}
							remapped++;
						}
					}
				}
			}
			Data.Version = 2;
			_dirty = true;
			if (remapped > 0)
			{
				Episode3Core.Log?.LogInfo($"[Episode3] Skill ID migration: remapped {remapped} legacy unlock(s).");
			}
		}

		public void Save()
		{
			if (!_loaded)
			{
				Episode3Core.Log?.LogWarning("[Episode3] Save skipped: data not loaded yet.");
				return;
			}
			// With 0 players in memory and, say, 5 in the main file or any backup, nothing is
			// written.
			if (RecordCount(Data) == 0 && DiskHasData())
			{
				Episode3Core.Log?.LogError("[Episode3] Save ABORTED: in-memory data is empty but disk has records — refusing to clobber. Backups are intact; restart to recover.");
				return;
			}
			try
			{
				string text = JsonConvert.SerializeObject(Data, Formatting.Indented);
				// On the 20th, 40th and each later 20th save, backups rotate before the new text
				// is written, so .bak1 receives the previous on-disk version.
				_saveCount++;
				if (_saveCount % 20 == 0)
				{
					RotateBackups();
				}
				// The full text goes to a .tmp file first, and the main file is deleted and
				// replaced only after that write finishes, so a failed write leaves the main file
				// as it was.
				string tempPath = _savePath + ".tmp";
				File.WriteAllText(tempPath, text);
				if (File.Exists(_savePath))
				{
					File.Delete(_savePath);
				}
				File.Move(tempPath, _savePath);
				_dirty = false;
				long totalCapital = 0L;
				foreach (PlayerRecord player in Data.Players)
				{
					if (player?.Capital != null)
					{
						totalCapital += player.Capital.TotalCapital;
					}
				}
				Episode3Core.Log?.LogInfo($"[Episode3] Saved {Data.Players.Count} record(s), total capital: {totalCapital:N0} ({text.Length} bytes).");
			}
			catch (Exception ex)
			{
				Episode3Core.Log?.LogError(string.Format("[Episode3] Save failed: {0}", ex));
			}
		}

		public void FlushNow()
		{
			if (_dirty)
			{
				Save();
			}
		}

		private void OnApplicationQuit()
		{
			if (_loaded)
			{
				Save();
			}
		}

		/// <summary>
		/// Also normalizes loaded data: a null Vaults list and each named record's null Capital are
		/// replaced with empty ones. Null or unnamed records stay in Data.Players but are not
		/// indexed.
		/// </summary>
		private void RebuildIndex()
		{
			if (Data.Vaults == null)
			{
				Data.Vaults = new List<UnionVault>();
			}
			_byName.Clear();
			foreach (PlayerRecord player in Data.Players)
			{
				if (player != null && !string.IsNullOrEmpty(player.PlayerName))
				{
					if (player.Capital == null)
					{
						player.Capital = new CapitalProfile();
					}
					_byName[player.PlayerName] = player;
				}
			}
		}

		public void MarkDirty()
		{
			_dirty = true;
		}

		public static bool IsHidden(string name)
		{
			return !string.IsNullOrEmpty(name) && LeaderboardHidden.Contains(name);
		}

		private void PurgeTestCharacters()
		{
			int purged = Data.Players.RemoveAll((PlayerRecord r) => r != null && !string.IsNullOrEmpty(r.PlayerName) && PurgeNames.Contains(r.PlayerName));
			if (purged > 0)
			{
				RebuildIndex();
				_dirty = true;
				Episode3Core.Log?.LogInfo($"[Episode3] Purged {purged} pre-season test character record(s).");
			}
		}

		private void Update()
		{
			if (_loaded)
			{
				_autosaveTimer += Time.deltaTime;
				// The interval comes from config with a 15 s floor, or is 30 s when the entry is
				// absent; a configured 5 becomes 15. The timer restarts each interval even when
				// nothing is dirty.
				float interval = ((Episode3Config.AutosaveIntervalSeconds != null) ? Mathf.Max(15f, Episode3Config.AutosaveIntervalSeconds.Value) : 30f);
				if (_autosaveTimer >= interval)
				{
					_autosaveTimer = 0f;
					if (_dirty)
					{
						Save();
					}
				}
			}
		}

		private void OnDestroy()
		{
			if (_loaded && _dirty)
			{
				Save();
			}
		}

		/// <summary>
		/// Returns null for a null or empty name. Otherwise it returns the existing record, matched
		/// ignoring case, or a new record that is added, indexed and marked dirty.
		/// </summary>
		public PlayerRecord GetOrCreateRecord(string playerName)
		{
			if (string.IsNullOrEmpty(playerName))
			{
				return null;
			}
			PlayerRecord playerRecord;
			if (_byName.TryGetValue(playerName, out playerRecord))
			{
				return playerRecord;
			}
			playerRecord = new PlayerRecord();
			playerRecord.PlayerName = playerName;
			Data.Players.Add(playerRecord);
			_byName[playerName] = playerRecord;
			_dirty = true;
			return playerRecord;
		}

		public PlayerRecord FindRecord(string playerName)
		{
			if (string.IsNullOrEmpty(playerName))
			{
				return null;
			}
			_byName.TryGetValue(playerName, out var value);
			return value;
		}

		public UnionType GetUnion(string playerName)
		{
			return FindRecord(playerName)?.Union ?? UnionType.None;
		}

		public bool HasChosenUnion(string playerName)
		{
			return GetUnion(playerName) != UnionType.None;
		}

		public void SetUnion(string playerName, UnionType union)
		{
			PlayerRecord record = GetOrCreateRecord(playerName);
			if (record != null)
			{
				record.Union = union;
				_dirty = true;
				string unionName = UnionRegistry.Get(union)?.Name ?? union.ToString();
				Episode3Core.Log?.LogInfo("[Episode3] " + playerName + " joined the " + unionName + ".");
			}
		}

		/// <summary>
		/// Returns null for None; otherwise it returns the union's vault, creating and storing an
		/// empty one on first request. FindVault below never creates one.
		/// </summary>
		public UnionVault GetVault(UnionType union)
		{
			if (union == UnionType.None)
			{
				return null;
			}
			foreach (UnionVault vault in Data.Vaults)
			{
				if (vault != null && vault.Union == union)
				{
					return vault;
				}
			}
			UnionVault unionVault = new UnionVault();
			unionVault.Union = union;
			Data.Vaults.Add(unionVault);
			_dirty = true;
			return unionVault;
		}

		public UnionVault FindVault(UnionType union)
		{
			foreach (UnionVault vault in Data.Vaults)
			{
				if (vault != null && vault.Union == union)
				{
					return vault;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns qty when stored, or 0 when an argument is empty, qty is not positive or the
		/// player has no union; a player without a record still gets one created before the union
		/// check. Capital gained is qty × rate (rate 2 when the config entry is absent), truncated
		/// to long before CapitalApi.Boost: qty 10 at rate 2 passes 20, and qty 3 at rate 0.5
		/// passes 1.
		/// </summary>
		public long DepositToVault(string playerName, string item, long qty)
		{
			if (!string.IsNullOrEmpty(playerName) && !string.IsNullOrEmpty(item) && qty > 0)
			{
				PlayerRecord record = GetOrCreateRecord(playerName);
				if (record == null || record.Union == UnionType.None)
				{
					return 0L;
				}
				UnionVault vault = GetVault(record.Union);
				if (vault == null)
				{
					return 0L;
				}
				vault.Deposit(item, qty);
				float rate = ((Episode3Config.CapitalPerUnionResource != null) ? Episode3Config.CapitalPerUnionResource.Value : 2f);
				record.Capital.FromResources += CapitalApi.Boost((long)(qty * rate));
				record.Capital.Recalculate();
				_dirty = true;
				return qty;
			}
			return 0L;
		}
	}
}
