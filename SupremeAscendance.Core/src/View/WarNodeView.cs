using SupremeAscendance.Core.War;

namespace SupremeAscendance.Core.View;

/// <summary>
/// Public projection of one hex node: position, layer, owning faction and
/// its queued / pressure / contestable state.
/// </summary>
public sealed record WarNodeView(
    int Id,
    float X,
    float Y,
    int Layer,
    Faction Faction,
    int Queued,
    int Pressure,
    bool Contestable);
