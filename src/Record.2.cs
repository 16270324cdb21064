/*
 * Holds one saved discovery: what it is, where, how many, its member object IDs, its flags and its
 * pin's look. IsPortal picks out portal records.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AutoMapPins
{
    // One discovery as kept, with the pin it makes.
    internal sealed class Record
    {
        public string Thing;
        public Heightmap.Biome Biome;
        public Vector3 Pos;
        public int Count = 1;
        /// <summary>
        /// Change through Records.AddMember and RemoveMember, which keep Records' member index in
        /// step.
        /// </summary>
        public readonly List<ZDOID> Members = new List<ZDOID>();
        public bool Deleted;
        public bool Checked;
        public bool Emptied;
        public long FadedUntil;
        public Color Tint = Color.white;
        public float Scale = 1f;
        public string Label;
        public bool OnMinimap = true;
        public string Icon;
        public float UnseenFor;
        public bool Tinted;

        public bool IsPortal
        {
            get { return Thing == "portal"; }
        }
    }
}
