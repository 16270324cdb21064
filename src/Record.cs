using System.Collections.Generic;
using UnityEngine;

namespace AutoMapPins
{
    // One logged thing: its pin on the map and, where it has one, the location.
    internal sealed class Record
    {
        // what kind of thing this is, e.g. "portal", or "spawner:..." for a spawner
        public string Thing;

        public Heightmap.Biome Biome;

        /// <summary>
        /// Must not be reassigned while the record is in Records, because its grid cell is taken
        /// from it.
        /// </summary>
        public Vector3 Pos;

        // hidden from the map
        public bool Deleted;

        // crossed off
        public bool Checked;

        // found emptied
        public bool Emptied;

        public Color Tint = Color.white;
        public bool Tinted;

        public int Level;

        public int Total = 1;
        public int Pins = 1;

        public int Filter;

        public bool NearOnly;

        public string Icon;
        public float Scale = 1f;

        public bool OnMinimap = true;

        public int Count = 1;

        // the world objects this record stands for
        public readonly List<ZDOID> Members = new List<ZDOID>();

        public float UnseenFor;

        public Record MergedInto;

        public bool NameOk;

        public long FadedUntil;
        public string Label;

        public bool IsPortal => Thing == "portal";

        public int PortalPrefab;
        public bool PortalPrivate;
        public int PortalColorIndex = -1;
    }
}
