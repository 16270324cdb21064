/*
 * Reports and sets whether the nearest portal record within 3 units is hidden, using its Deleted
 * flag. Hiding a portal that has no record adds a new record that starts out hidden, so the choice
 * is kept in the saved log.
 */
using UnityEngine;

namespace AutoMapPins
{
    // Lets other code query, hide and restore portal pins by position.
    public static class PortalPins
    {
        // 1 if the portal pin there is hidden, 0 if not, -1 while no world is loaded
        public static int Hidden(Vector3 pos)
        {
            // Key is null until a world's log is loaded, so there is nothing to look up yet.
            if (Records.Key == null) return -1;
            var record = Records.Closest(pos, 3f, "portal");
            return record != null && record.Deleted ? 1 : 0;
        }

        public static bool SetHidden(Vector3 pos, bool hidden)
        {
            if (Records.Key == null) return false;
            var record = Records.Closest(pos, 3f, "portal");
            if (record == null)
            {
                if (!hidden) return true;
                // A portal object only counts if it is within 1 unit horizontally. Without one,
                // the record keeps the given position and has no label.
                var portal = ZDOMan.instance?.GetPortalList().Find(z => z != null && Utils.DistanceXZ(z.GetPosition(), pos) < 1f);
                record = new Record
                {
                    Thing = "portal",
                    Biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.Meadows,
                    Pos = portal != null ? portal.GetPosition() : pos,
                    Label = portal != null ? portal.GetString(ZDOVars.s_tag, "") : null,
                    Deleted = true,
                };
                if (portal != null) record.Members.Add(portal.m_uid);
                Records.Add(record);
            }
            else if (record.Deleted != hidden) record.Deleted = hidden;
            else return true;

            // Setting Dirty lets the next Save write this change, and Refresh redraws the pin.
            Records.Dirty = true;
            MapPins.Refresh(record);
            return true;
        }
    }
}
