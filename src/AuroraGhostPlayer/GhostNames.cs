using System;

namespace AuroraGhostPlayer;

/// <summary>
/// Two pools: Names feeds PickNewName, and RotatingPool feeds the time-based GetCurrentName.
/// </summary>
public static class GhostNames
{
    // Full name pool used when picking a new name
    private static readonly string[] Names = new[]
    {
        "Bjorn", "Sigrid", "Ragnar", "Freya", "Leif", "Astrid", "Ulf", "Ingrid",
        "Thorstein", "Gudrun", "Ivar", "Helga", "Sven", "Thyra", "Erik", "Hilda",
        "Harald", "Runa", "Olaf", "Solveig", "Gunnar", "Eira", "Knut", "Liv",
        "Torbjorn", "Sigrun", "Vidar", "Brynhild", "Arne", "Dagny", "Halfdan", "Ylva",
        "Fenrir", "Saga", "Ketil", "Alva", "Hakon", "Jorunn", "Styrbjorn", "Tove",
        "Bjarke", "Revna", "Grim", "Embla", "Thorgrim", "Nanna", "Oddvar", "Sif",
        "Skjold", "Idun", "Bragi", "Sigyn", "Baldur", "Hermod", "Magni", "Modi",
        "Vali", "Forseti", "Thrud", "Eir", "Gefjon", "Skadi", "Ran", "Aegir",
        "Ironside", "Stormborn", "Shieldmaiden", "Ravenclaw", "Wolfsbane", "Frostbite",
        "Shadowmere", "Nighthawk", "Stonewall", "Firebrand", "Dawnbreaker", "Thunderstrike",
        "Ashwalker", "Bonecrusher", "Grimjaw", "Bloodraven", "Warhammer", "Duskblade",
        "Starforger", "Voidwalker", "xNordicVibes", "TrollSlayer99", "MeadLord",
        "VikingChad", "SkadiMain", "OdinFan42", "NeckHunter", "GreydwarfGang",
        "LoxRider", "RuneMaster", "DraugrDave", "FulingKing", "BossHunter",
        "TreePuncher", "CoinHoarder", "IronPickAxe", "SerpentBait", "MushroomGuy",
        "ThistleQueen", "HoneyBear", "Magnus", "Elara", "Rorik", "Keira", "Thandor",
        "Lyra", "Draven", "Nova", "Caspian", "Ember", "Orion", "Wren", "Axel",
        "Ivy", "Zeke", "Mira", "Knox", "Sage"
    };

    // Smaller subset used for the rotating ghost — rotates every 30 minutes on a UTC clock
    // so every client and server derives the same name without any network sync needed.
    private static readonly string[] RotatingPool = new[]
    {
        "Bjorn", "Sigrid", "Ragnar", "Freya", "Leif", "Astrid", "Ulf", "Ingrid",
        "Thorstein", "Gudrun", "Ivar", "Helga", "Sven", "Thyra", "Erik", "Hilda",
        "Harald", "Runa", "Olaf", "Solveig", "Gunnar", "Eira", "Knut", "Liv",
        "Torbjorn", "Sigrun", "Vidar", "Brynhild", "Arne", "Dagny", "Halfdan", "Ylva",
        "Fenrir", "Saga", "Ketil", "Alva", "Hakon", "Jorunn", "Styrbjorn", "Tove",
        "Bjarke", "Revna", "Grim", "Embla", "Thorgrim", "Nanna", "Oddvar", "Sif"
    };

    /// <summary>
    /// A single static System.Random, not seeded per call, so repeated calls in quick succession
    /// give different values.
    /// </summary>
    private static readonly System.Random _rng = new System.Random();
    /// <summary>
    /// Holds the last name returned or picked. PickNewName overwrites it; GetCurrentName only when
    /// the slot changes.
    /// </summary>
    private static string _currentName = null;
    private static long _slot = long.MinValue;
    /// <summary>
    /// Length of one rotation slot. The name changes at each 30-minute UTC boundary.
    /// </summary>
    private const int RotationMinutes = 30;

    /// <summary>
    /// Returns the current rotating ghost name: the UTC time slot's name, the same on every
    /// machine, or the name PickNewName picked since the slot began.
    /// </summary>
    public static string GetCurrentName()
    {
        // Fixed UTC epoch, so every machine with a correct clock computes the same slot.
        var epoch = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Example: 90 minutes after the epoch gives slot 3, and index 3 % 48 = 3, which is
        // "Freya".
        long slot = (long)((DateTime.UtcNow - epoch).TotalMinutes / RotationMinutes);
        // A picked name stays until the next slot.
        if (slot == _slot) return _currentName;
        _slot = slot;
        // Math.Abs keeps the index non-negative when the clock reads before the epoch.
        int index = (int)(Math.Abs(slot) % RotatingPool.Length);
        string name = RotatingPool[index];

        // Logs only when the name differs from the last one, not on every call.
        if (_currentName != name)
        {
            _currentName = name;
            Plugin.Log?.LogInfo($"Ghost player name rotated to: {_currentName}");
        }

        return _currentName;
    }

    /// <summary>
    /// Checks the full Names pool, ignoring case, so names from RotatingPool also match.
    /// </summary>
    public static bool ContainsName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        for (int i = 0; i < Names.Length; i++)
        {
            if (Names[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public static string PickNewName()
    {
        string newName;
        // Redraws until the name differs from the current one. The Length > 1 guard prevents an
        // endless loop with a one-name pool.
        do { newName = Names[_rng.Next(Names.Length)]; }
        while (newName == _currentName && Names.Length > 1);
        _currentName = newName;
        Plugin.Log.LogInfo($"Ghost player name rotated to: {_currentName}");
        return _currentName;
    }
}
