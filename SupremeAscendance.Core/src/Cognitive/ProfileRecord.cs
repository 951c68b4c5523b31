/*
 * Immutable value type that pairs a play timestamp and game mode with a cognitive profile.
 */
namespace SupremeAscendance.Core.Cognitive;

public readonly record struct ProfileRecord(long PlayedAtMs, GameMode Mode, CognitiveProfile Profile);
