/*
 * Immutable value type that pairs a play timestamp with an optional double value.
 */
namespace SupremeAscendance.Core.Cognitive;

public readonly record struct SeriesPoint(long PlayedAtMs, double? Value);
