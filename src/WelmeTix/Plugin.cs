/*
 * Registers the plugin with BepInEx under the constants below and lists optional mods that only
 * affect load order when they are installed. Its Modules list wraps the auto map pins plugin type
 * as the single module.
 */
using BepInEx;
using FentetorCore;

namespace WelmeTix
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValheimLegends", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cdev.equipmentslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alan.bettersmelter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : FentetorPlugin
    {
        public const string Guid = "fentetor.valheim.automappins";
        public const string Name = "Fentetor's Auto Map Pins";
        public const string Version = "1.0.5";

        /// <summary>
        /// The third argument matches the file name prefix that CarturImport.Find searches for in
        /// the config folder.
        /// </summary>
        protected override ModuleInfo[] Modules { get; } =
        {
            new ModuleInfo(typeof(AutoMapPins.Plugin),
                "Auto Map Pins",
                "com.jekkle.valheim.carturmappins",
                "Pins ore, plants, dungeons, chests, spawners and portals on your map as you come near, with a switch and icon per thing per biome.",
                null, true, false, null),
        };
    }
}
