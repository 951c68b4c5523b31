namespace SupremeAscendance.Core.War;

// Derives each StartBattle's scene seed from the war seed and node index, so
// the battle itself replays regardless of when in the game the queue resolves.
public static class WarSeeds
{
    /// <summary>
    /// Node + 1 keeps node 0 from yielding the bare war seed; wrapping multiplication is intended.
    /// </summary>
    public static ulong ForBattle(ulong warSeed, int node) =>
        unchecked(warSeed ^ (0x9E3779B97F4A7C15UL * (ulong)(node + 1)));
}
