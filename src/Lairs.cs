namespace AutoMapPins;

using System.Collections.Generic;
using UnityEngine;

// Where the lairs are: the locations the catalog counts as lairs, each with a radius within which a spot is
// taken to be inside it, kept in a coarse grid of cells.
internal static class Lairs
{
    /// <summary>
    /// The search in Near reaches one cell in each direction, so MaxRadius must stay no larger than
    /// Cell. With 60 against 64, any spot inside a lair lies in the lair's cell or a neighbouring
    /// one.
    /// </summary>
    private const float Cell = 64f;
    private const float MaxRadius = 60f;

    private static readonly Dictionary<long, List<Vector4>> Grid = new();
    /// <summary>
    /// A value of -1 means the grid was never built. After that it holds the location count the
    /// grid was built from.
    /// </summary>
    private static int _count = -1;

    private static long CellOf(float x, float z)
    {
        // The x cell goes in the high 32 bits. The z cell is cast to uint so a negative z does not
        // sign-extend over them. For example, x = -100 gives cell -2 and z = 130 gives cell 2.
        // Near builds the same key inline, so the two must match.
        return ((long)Mathf.FloorToInt(x / Cell) << 32) ^ (uint)Mathf.FloorToInt(z / Cell);
    }

    internal static void Reset()
    {
        Grid.Clear();
        _count = -1;
    }

    // Looks through the cell of the place and the eight around it, so a lair just over a cell edge is not missed.
    internal static bool Near(Vector3 pos)
    {
        Refresh();
        int cx = Mathf.FloorToInt(pos.x / Cell);
        int cz = Mathf.FloorToInt(pos.z / Cell);
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!Grid.TryGetValue(((long)(cx + dx) << 32) ^ (uint)(cz + dz), out List<Vector4> near))
                {
                    continue;
                }
                foreach (Vector4 entry in near)
                {
                    float x = entry.x - pos.x;
                    float z = entry.y - pos.z;
                    // The entry packs x in x, z in y and the radius in z. Squared distances are
                    // compared, so no root is taken.
                    if (x * x + z * z <= entry.z * entry.z)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    private static void Refresh()
    {
        ZoneSystem zones = ZoneSystem.instance;
        // The grid is rebuilt only when the number of placed locations differs from the last
        // build. Until the catalog is built, nothing is recorded, so the count is not locked in
        // against an empty grid.
        if (zones == null || !Catalog.Built || zones.m_locationInstances.Count == _count)
        {
            return;
        }
        _count = zones.m_locationInstances.Count;
        Grid.Clear();
        foreach (ZoneSystem.LocationInstance placed in zones.m_locationInstances.Values)
        {
            ZoneSystem.ZoneLocation location = placed.m_location;
            if (location == null || !Catalog.IsLair(Catalog.ForLocation(location.m_prefabName)))
            {
                continue;
            }
            // The location's own radius plus a margin, kept between a floor and a ceiling.
            float radius = Mathf.Clamp(location.m_exteriorRadius + 10f, 25f, MaxRadius);
            long key = CellOf(placed.m_position.x, placed.m_position.z);
            if (!Grid.TryGetValue(key, out List<Vector4> here))
            {
                Grid[key] = here = new List<Vector4>();
            }
            here.Add(new Vector4(placed.m_position.x, placed.m_position.z, radius));
        }
    }
}
