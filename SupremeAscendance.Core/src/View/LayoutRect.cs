namespace SupremeAscendance.Core.View;

/// <summary>
/// An axis aligned rectangle in framework independent screen units (points).
/// </summary>
public readonly record struct LayoutRect(float X, float Y, float Width, float Height)
{
    /// <summary>
    /// Edges are computed rather than stored, so with-expressions that change X or Width keep them
    /// consistent.
    /// </summary>
    public float Right => X + Width;
    public float Bottom => Y + Height;

    /// <summary>Map a normalised (0..1, 0..1) board coordinate into this rectangle.</summary>
    public (float X, float Y) Project(float nx, float ny)
        => (X + (nx * Width), Y + (ny * Height));
}
