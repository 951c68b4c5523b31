namespace SupremeAscendance.Core.Maps;

/// <summary>
/// Logical, resolution-independent placement of a territory on a map (not device pixels). <c>X</c> and <c>Y</c> are
/// normalized <c>[0,1]</c> on the layer's unit square; <c>Layer</c> is the layer index (0 first).
/// </summary>
public readonly record struct Position(float X, float Y, int Layer);
