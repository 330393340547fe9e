/*
 * Stores a player's rage progress, checkpoint, unlock flag and charge count as JSON in the
 * player's custom data under one fixed key. Load returns fresh defaults for a null player, a
 * missing key or unparsable data; the derived properties split progress into 20-unit segments.
 */
using System;
using UnityEngine;

#nullable enable
namespace Berserkir;

[Serializable]
public class BerserkData
{
    private const string SaveKey = "Berserkir_v1";

    public float RageProgress;

    public int RageCheckpoint;

    public bool IsUnlocked;

    public int ZerkCharges;

    public string Serialize() => JsonUtility.ToJson(this);

    public static BerserkData Load(Player player)
    {
        if (player == null) return new BerserkData();
        if (player.m_customData.TryGetValue(SaveKey, out string json))
        {
            try
            {
                var data = JsonUtility.FromJson<BerserkData>(json);
                if (data != null) return data;
            }
            catch (Exception ex)
            {
                BerserkPlugin.Log.LogWarning($"[Berserkir] Failed to parse save data: {ex.Message}");
            }
        }
        return new BerserkData();
    }

    public void Save(Player player)
    {
        if (player == null) return;
        player.m_customData[SaveKey] = Serialize();
    }

    // derived
    public float RageFloor     => RageCheckpoint * 20f;   // progress can't drop below this
    public int   FilledSegments => Mathf.FloorToInt(RageProgress / 20f);
    /// <summary>
    /// For example, progress 47 gives 2 filled segments and a current fill of 0.35.
    /// </summary>
    public float CurrentSegmentFill => (RageProgress % 20f) / 20f;
}
