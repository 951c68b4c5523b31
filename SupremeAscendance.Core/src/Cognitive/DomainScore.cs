namespace SupremeAscendance.Core.Cognitive;

/// <summary>One measured IQ axis. Two states:
/// <para>
///   <c>Measured(v)</c> — a real score, higher is better.
/// </para>
/// <para>
///   <c>NotMeasured</c> — this AI makes <em>no such decision</em> (e.g. an AI with no blockade
///   chokepoints has no score for spatial reasoning). It carries no value and no observations.
/// </para>
/// </summary>
public readonly record struct DomainScore(double? Value, double? Consistency, int Observations)
{
    /// <summary>A measured domain.</summary>
    public static DomainScore Of(double value, int observations, double? consistency = null)
        => new(value, consistency, observations);

    /// <summary>Not measured: this AI makes no decision in this domain.</summary>
    public static readonly DomainScore NA = new(null, null, 0);

    /// <summary>True when the domain carries a value; false for <see cref="NA"/>.</summary>
    public bool Measured => Value is not null;

    /// <summary>The value, or <paramref name="fallback"/> when not measured.</summary>
    public double Or(double fallback) => Value ?? fallback;
}
