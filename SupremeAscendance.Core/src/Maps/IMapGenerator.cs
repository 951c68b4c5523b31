namespace SupremeAscendance.Core.Maps;

/// <summary>
/// Playout sizes its per-turn command cap from the territory count of the returned map.
/// </summary>
public interface IMapGenerator
{
    /// <returns>A connected arena of <see cref="MapConfig.PlayerCount"/> * <see cref="MapConfig.TerritoriesPerPlayer"/>
    /// territories, with one starting seat per player.</returns>
    Map Generate(MapConfig config);
}
