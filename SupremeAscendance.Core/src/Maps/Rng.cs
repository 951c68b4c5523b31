namespace SupremeAscendance.Core.Maps;

/// <summary>
/// Seeded PRNG expressed in pure integer bit-ops — <c>ulong + ulong</c>, <c>&lt;&lt;</c>, <c>^</c>, <c>&gt;&gt;</c>,
/// <c>* constant</c>, and nothing touching <see langword="double"/> until the final <see cref="NextDouble"/> call. No
/// transcendental math and no fast-math-sensitive operation anywhere in the draw path, so a given seed selects the
/// same sequence on every runtime and architecture, not merely on the same machine.
/// </summary>
/// <remarks>
/// SplitMix64: 64 bits of state, full 2^64 period. Adequate for map-generation jitter; not cryptographic.
/// </remarks>
public sealed class Rng
{
    private ulong _state;

    public Rng(ulong seed) => _state = seed;

    /// <summary>The current 64-bit state, for instrumentation and replay only — never branch on it outside tests.</summary>
    public ulong State => _state;

    /// <summary>Next 64-bit draw. Pure <c>ulong</c> bit-ops, no <c>double</c> in the path.</summary>
    public ulong NextULong()
    {
        // Adds before mixing and relies on unchecked ulong wraparound, the C# default; a checked
        // context would throw here.
        _state += 0x9E3779B97F4A7C15UL;
        var z = _state;
        // Each xor-shift-then-multiply round spreads high state bits into low ones; the products
        // wrap mod 2^64 as well.
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>Next draw mapped to <c>[0, 1)</c> via the top 53 bits of <see cref="NextULong"/>.</summary>
    public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));
}
