using System;
using System.Collections.Generic;

namespace SupremeAscendance.Core.Maps;

/// <summary>
/// One territory cell of the world map: its site, its outline polygon
/// and the neighbor across each outline edge.
/// </summary>
/// <param name="Site">Index of the cell's site.</param>
/// <param name="Polygon">Outline of the cell, as (X, Y) points.</param>
/// <param name="EdgeNeighbors">
/// Site index across each polygon edge.
/// </param>
public sealed record TerritoryCell(
    int Site,
    IReadOnlyList<(float X, float Y)> Polygon,
    IReadOnlyList<int> EdgeNeighbors);
