/*
 * Keeps a grid of 64 m cells holding each lair's XZ position and cull radius, and answers whether
 * a point lies within any of those radii. Near calls Refresh first. Refresh rebuilds the grid only
 * when the number of location instances differs from the last build. Reset sets that number to -1
 * so the next call rebuilds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AutoMapPins
{
    /// <summary>
    /// Where lair locations are in the current world, so pins standing in or near one can be culled.
    /// Rebuilt whenever the number of known location instances changes.
    /// </summary>
    internal static class Lairs
    {
        private const float Cell = 64f;
        private const float MaxRadius = 60f;

        private static readonly Dictionary<long, List<Vector4>> Grid = new Dictionary<long, List<Vector4>>();
        private static int _count = -1;

        /// <summary>
        /// Packs the x index into the high 32 bits and the z index, as unsigned, into the low bits;
        /// x=130, z=-10 gives cells 2 and -1, key (2&lt;&lt;32)^0xFFFFFFFF.
        /// </summary>
        private static long CellOf(float x, float z) =>
            ((long)Mathf.FloorToInt(x / Cell) << 32) ^ (uint)Mathf.FloorToInt(z / Cell);

        internal static void Reset()
        {
            Grid.Clear();
            _count = -1;
        }

        internal static bool Near(Vector3 pos)
        {
            Refresh();
            int x = Mathf.FloorToInt(pos.x / Cell), z = Mathf.FloorToInt(pos.z / Cell);
            // A radius is at most 60 m, which is less than one 64 m cell, so any lair in range
            // lies in the 3x3 block around the point's cell.
            for (int a = x - 1; a <= x + 1; a++)
            for (int c = z - 1; c <= z + 1; c++)
                if (Grid.TryGetValue(((long)a << 32) ^ (uint)c, out var list))
                    foreach (var l in list)
                    {
                        float dx = l.x - pos.x, dz = l.y - pos.z;
                        // Each Vector4 holds x, z and radius in its x, y and z components.
                        // Comparing squared values avoids a square root.
                        if (dx * dx + dz * dz <= l.z * l.z) return true;
                    }
            return false;
        }

        private static void Refresh()
        {
            var zs = ZoneSystem.instance;
            // Nothing is built until the catalog is ready. After that, only a change in the
            // instance count triggers a rebuild.
            if (zs == null || !Catalog.Built || zs.m_locationInstances.Count == _count) return;
            _count = zs.m_locationInstances.Count;
            Grid.Clear();
            foreach (var value in zs.m_locationInstances.Values)
            {
                var item = value;
                var location = item.m_location;
                // Only locations the catalog classes as lairs are added.
                if (location == null || !Catalog.IsLair(Catalog.ForLocation(location.m_prefabName))) continue;
                // Exterior radius plus a margin, kept between 25 m and MaxRadius.
                float r = Mathf.Clamp(location.m_exteriorRadius + 10f, 25f, MaxRadius);
                long key = CellOf(item.m_position.x, item.m_position.z);
                if (!Grid.TryGetValue(key, out var slot)) Grid[key] = slot = new List<Vector4>();
                slot.Add(new Vector4(item.m_position.x, item.m_position.z, r, 0f));
            }
        }
    }
}
