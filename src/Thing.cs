using UnityEngine;

namespace AutoMapPins
{
    // A thing the mod watches for and pins on the map.
    internal sealed class Thing
    {
        public string Id, Name, Label;
        public Kind Kind;
        public Heightmap.Biome Biomes;
        public Heightmap.Biome Learned;
        public bool DefaultOn;
        public bool Dungeon, Trader, Advanced;
        public float RespawnMinutes;
        public float Spacing;
        public string IconItem;
        public Sprite Icon;
        /// <summary>
        /// Set once loading the icon has been tried, so a failed load is not repeated.
        /// </summary>
        public bool IconTried;
        public bool ColorKnown;
        public Color AutoColor = Color.white;
        /// <summary>
        /// Holds one slot per entry of Catalog.Biomes, in the same order, so a biome's index picks
        /// its config entries.
        /// </summary>
        public readonly Slot[] Slots = new Slot[Catalog.Biomes.Length];
    }

    // The config entries of one thing in one biome: switch, colour and icon.
    internal sealed class Slot
    {
        public BepInEx.Configuration.ConfigEntry<bool> Toggle;
        public BepInEx.Configuration.ConfigEntry<UnityEngine.Color> Color;
        public BepInEx.Configuration.ConfigEntry<string> Icon;
    }
}
