using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>
/// Welds vertices: a position within the granularity of one already given gets that one's index.
/// Positions are bucketed in cells one granularity wide, so a lookup reads the 27 cells around it.
/// </summary>
internal sealed class VertexIndex
{
    private readonly float _granularity;
    private readonly bool _snapToGrid;
    private List<Vector3> _vertices = new();
    private readonly Dictionary<(long, long, long), List<int>> _cells = new();

    /// <param name="granularity">The weld distance; it must be positive.</param>
    /// <param name="snapToGrid">Whether new positions are rounded to multiples of the granularity.</param>
    public VertexIndex(float granularity, bool snapToGrid)
    {
        _granularity = granularity;
        _snapToGrid = snapToGrid;
    }

    public int GetIndex(Vector3 position, out bool newPosition)
    {
        if (_snapToGrid)
            position = new Vector3(
                MathF.Round(position.X / _granularity) * _granularity,
                MathF.Round(position.Y / _granularity) * _granularity,
                MathF.Round(position.Z / _granularity) * _granularity);

        var cell = Cell(position);
        float weld = _granularity * _granularity;
        for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
                for (long dz = -1; dz <= 1; dz++)
                {
                    if (!_cells.TryGetValue((cell.Item1 + dx, cell.Item2 + dy, cell.Item3 + dz), out var list))
                        continue;
                    foreach (int index in list)
                    {
                        if (Vector3.DistanceSquared(_vertices[index], position) <= weld)
                        {
                            newPosition = false;
                            return index;
                        }
                    }
                }

        int added = _vertices.Count;
        _vertices.Add(position);
        if (!_cells.TryGetValue(cell, out var bucket))
            _cells.Add(cell, bucket = new List<int>());
        bucket.Add(added);
        newPosition = true;
        return added;
    }

    /// <summary>Hands over the welded positions, in index order, and empties the index.</summary>
    public List<Vector3> TakeVertices()
    {
        var vertices = _vertices;
        _vertices = new List<Vector3>();
        _cells.Clear();
        return vertices;
    }

    private (long, long, long) Cell(Vector3 p) =>
        ((long)MathF.Floor(p.X / _granularity), (long)MathF.Floor(p.Y / _granularity), (long)MathF.Floor(p.Z / _granularity));
}
