/*
 * Builds and holds a catalog of everything the mod can pin: plants and pickups, deposits, nest
 * spawners, places, wild chests, beehives and world-generated pieces. Each kind is one Thing,
 * reachable by id, by prefab hash, by location prefab name and by display name. Bind stores the
 * config and loads last session's catalog from a tab-separated cache, so per-biome toggle, colour
 * and icon settings exist before a world is loaded. TryBuild later walks the game's vegetation,
 * locations and scene prefabs through Add, which merges fresh game values into cached Things, then
 * binds any new settings and rewrites the cache. IsOn binds a setting on demand when a thing turns
 * up in a biome it was not known in, and marks the cache for SaveIfChanged.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace AutoMapPins
{
    // What can be found where, built from the game's own definitions (vegetation, locations and
    // prefabs) at every world load, and cached between sessions. A Thing carries one config
    // entry per biome it appears in.
    internal static class Catalog
    {
        /// <summary>
        /// One row of the place tables: display name, optional short Label (null means the Name is
        /// used), an item Icon or a "loc:" location icon, and a White icon name; ApplyKnown copies
        /// Dungeon, Trader and Advanced onto the matching Thing.
        /// </summary>
        private sealed class Known
        {
            public string Name, Icon, Label, White;
            /// <summary>
            /// On starts true, so a row is on by default unless it sets On = false.
            /// </summary>
            public bool On = true, Dungeon, Trader, Advanced;
        }

        // Shared settings across every pin of the same kind.
        internal const string ChestId = "chest";
        // Epic Loot's treasure map chests, added only when that mod is loaded.
        internal const string MapChestId = "treasuremap";
        /// <summary>
        /// Id of the shared spawner row used when a nest's creature has no name; LoadCache also
        /// forces this row into the advanced list.
        /// </summary>
        internal const string SpawnerId = "spawner";
        internal const string PortalId = "portal";
        /// <summary>
        /// Matches the id AddLocation gives the MorkBorg group, which is "place:" followed by the
        /// group name.
        /// </summary>
        internal const string MorkhallaId = "place:MorkBorg";

        /// <summary>
        /// Set by Bind; TryBuild refuses to build until it is set, and every per-biome setting is
        /// bound on it.
        /// </summary>
        private static FentetorCore.ModuleConfig _config;
        /// <summary>
        /// Read by BindThing: NewDefaults pushes Defaults.Changed values onto existing toggles,
        /// NewerDefaults pushes Defaults.ChangedLater values but only to switch toggles on.
        /// </summary>
        internal static bool NewDefaults, NewerDefaults;

        /// <summary>
        /// The master table, with ids such as "plant:&lt;item&gt;", "deposit:&lt;name&gt;",
        /// "spawner:&lt;token&gt;" and "place:&lt;group&gt;"; the other lookups point at Things
        /// held here, and SaveCache writes exactly these values.
        /// </summary>
        internal static readonly Dictionary<string, Thing> ById = new Dictionary<string, Thing>();
        /// <summary>
        /// Keyed by the stable hash of a prefab name; several prefabs may share one Thing, as all
        /// wild chests do, or a deposit and its fractured version.
        /// </summary>
        static readonly Dictionary<int, Thing> ByPrefab = new Dictionary<int, Thing>();
        /// <summary>
        /// Maps each location prefab name, not its group, to the group's Thing, so every variant of
        /// a place resolves to one row.
        /// </summary>
        static readonly Dictionary<string, Thing> ByLocation = new Dictionary<string, Thing>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds names, labels and pickables' override names; Named lets the first thing to claim a
        /// name keep it.
        /// </summary>
        static readonly Dictionary<string, Thing> ByName = new Dictionary<string, Thing>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// "section|key" pairs already bound, so two things sharing a name inside one biome section
        /// get different config keys.
        /// </summary>
        static readonly HashSet<string> UsedKeys = new HashSet<string>();
        /// <summary>
        /// Becomes true only when TryBuild finishes; afterwards TryBuild returns at once, and IsOn
        /// only flags the cache dirty once this is true.
        /// </summary>
        internal static bool Built { get; private set; }
        /// <summary>
        /// Raised when any toggle or icon setting changes.
        /// </summary>
        internal static event Action Changed;

        // Fires when a pin colour setting changes.
        internal static event Action Recolored;

        /// <summary>
        /// The order is load-bearing: a biome's index is its slot in Thing.Slots and, plus three,
        /// its config section number, so Meadows is "03 - Meadows" and Ocean "11 - Ocean".
        /// </summary>
        internal static readonly Heightmap.Biome[] Biomes = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean };
        /// <summary>
        /// The union of all nine listed biomes, recomputed on every read; used to mask spawn-table
        /// biomes and to give chests every biome.
        /// </summary>
        static Heightmap.Biome AllBiomes { get { return Biomes.Aggregate(Heightmap.Biome.None, (a, b) => a | b); } }

        // The boss altars.
        static readonly HashSet<string> Bosses = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "place:Eikthyrnir", "place:GDKing", "place:Bonemass", "place:Dragonqueen", "place:GoblinKing",
            "place:Mistlands_DvergrBossEntrance", "place:FaderLocation", "place:DN_Bossroom" };
        /// <summary>
        /// Matches on the thing's id, so only places whose group name yields one of these ids count
        /// as bosses.
        /// </summary>
        internal static bool IsBoss(Thing thing)
        {
            return thing != null && Bosses.Contains(thing.Id);
        }

        // Places marked as traders in the tables below.
        internal static bool IsTrader(Thing thing)
        {
            return thing != null && thing.Trader;
        }

        // Name patterns for places not in the tables: dungeon-like names, and camps, which count
        // as lairs.
        static readonly Regex Dungeon = new Regex("(Crypt|Cave|Cavern|Mine|Tunnel|Dungeon|Tomb)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Used by IsLair against the whole id, case-insensitively, so "place:GoblinCamp" and
        /// "place:Hildir_camp" both match.
        /// </summary>
        static readonly Regex Camp = new Regex("(Camp|Village)", RegexOptions.IgnoreCase);
        /// <summary>
        /// The Dungeon flag comes from ApplyKnown: from the tables for known places, from the
        /// Dungeon name pattern for any other place.
        /// </summary>
        internal static bool IsDungeon(Thing thing)
        {
            return thing != null && thing.Kind == Kind.Place && thing.Dungeon;
        }
        /// <summary>
        /// A lair is a dungeon, or a place whose id matches the Camp pattern; a null thing is
        /// neither.
        /// </summary>
        internal static bool IsLair(Thing thing)
        {
            return IsDungeon(thing) || (thing != null && thing.Kind == Kind.Place && Camp.IsMatch(thing.Id));
        }

        // Common drops that never name a pin.
        static readonly HashSet<string> Plain = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Stone", "Flint",
            "Resin", "Grausten", "Feathers", "BoneFragments", "StoneRock", "Snowball", "FirCone" };

        // Finds not worth a pin: skipped.
        static readonly HashSet<string> Minor = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Lantern", "Tankard_dvergr", "FishingRod", "Wisp", "FaderEmber", "Turnip", "Carrot",
            "Onion", "Kale", "Poteitr", "OatSeeds", "Coal" };
        // The biome a drop belongs to when the scan finds it in no biome of its own.
        static readonly Dictionary<string, Heightmap.Biome> Homes = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase) {
            ["SurtlingCore"] = Heightmap.Biome.BlackForest, ["Guck"] = Heightmap.Biome.Swamp,
            ["IronScrap"] = Heightmap.Biome.Swamp, ["DragonEgg"] = Heightmap.Biome.Mountain,
            ["Crystal"] = Heightmap.Biome.Mountain, ["Obsidian"] = Heightmap.Biome.Mountain,
            ["WolfHairBundle"] = Heightmap.Biome.Mountain, ["GoblinTotem"] = Heightmap.Biome.Plains,
            ["Tar"] = Heightmap.Biome.Plains, ["Barley"] = Heightmap.Biome.Plains, ["Flax"] = Heightmap.Biome.Plains,
            ["BlackCore"] = Heightmap.Biome.Mistlands, ["RoyalJelly"] = Heightmap.Biome.Mistlands, ["Softtissue"] = Heightmap.Biome.Mistlands, ["Coins"] = Heightmap.Biome.Mistlands, ["Lantern"] = Heightmap.Biome.Mistlands, ["Tankard_dvergr"] = Heightmap.Biome.Mistlands,
            ["MoltenCore"] = Heightmap.Biome.AshLands, ["SulfurStone"] = Heightmap.Biome.AshLands, ["VoltureEgg"] = Heightmap.Biome.AshLands, ["BellFragment"] = Heightmap.Biome.AshLands, ["FlametalOreNew"] = Heightmap.Biome.AshLands,
            ["GoldOre"] = Heightmap.Biome.DeepNorth };

        // Harmless creatures: their spawners are off by default.
        static readonly HashSet<string> TameCreatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "$enemy_chicken", "$enemy_hen", "$animal_fish4", "$animal_fish4_cave" };

        // Pieces the world generator places itself.
        static readonly string[] Builds = { "piece_sapcollector" };

        // Props pinned as deposits by name.
        static readonly HashSet<string> Props = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "GuckSack", "GuckSack_small", "Charred_altar_bellfragment" };

        // Vanilla places: name, label and icon, whether they count as dungeons or traders, and
        // whether they start off.
        static readonly Dictionary<string, Known> Places = new Dictionary<string, Known>(StringComparer.OrdinalIgnoreCase) {
            ["Crypt"] = new Known { Name = "Burial Chambers", Icon = "SurtlingCore", Dungeon = true },
            ["SunkenCrypt"] = new Known { Name = "Crypt", Icon = "IronScrap", Dungeon = true },
            ["TrollCave"] = new Known { Name = "Troll Cave", Icon = "TrophyFrostTroll", Dungeon = true },
            ["BearCave"] = new Known { Name = "Bear Cave", Icon = "TrophyBjorn", Dungeon = true },
            ["MountainCave"] = new Known { Name = "Frost Cave", Icon = "WolfHairBundle", Dungeon = true },
            ["Mistlands_DvergrTownEntrance"] = new Known { Name = "Infested Mine", Icon = "BlackCore", Dungeon = true },
            ["Hildir_crypt"] = new Known { Name = "Smouldering Tomb", Icon = "TrophySkeletonHildir", Dungeon = true },
            ["Hildir_cave"] = new Known { Name = "Howling Cavern", Icon = "TrophyCultist_Hildir", Dungeon = true },
            ["Hildir_plainsfortress"] = new Known { Name = "Sealed Tower", Icon = "TrophyGoblinBruteBrosBrute", Dungeon = true },
            ["MorkBorg"] = new Known { Name = "Morkhalla", Icon = "AncientGemstonePurple", Dungeon = true },
            ["TheHole"] = new Known { Name = "Winding Tunnels", Icon = "FrostCore", Dungeon = true },
            ["FortressRuins"] = new Known { Name = "Fortress ruins", Icon = "GemstoneRed", On = false, Dungeon = true },
            ["AshlandRuins"] = new Known { Name = "Ashland ruins", Icon = "Fiddleheadfern", On = false, Dungeon = true },
            ["NorthVillage"] = new Known { Name = "North village", Icon = "KaleSeeds", On = false, Dungeon = true },
            ["Eikthyrnir"] = new Known { Name = "Eikthyr altar", Label = "Eikthyr", Icon = "TrophyEikthyr" },
            ["GDKing"] = new Known { Name = "The Elder altar", Label = "The Elder", Icon = "TrophyTheElder" },
            ["Bonemass"] = new Known { Name = "Bonemass altar", Label = "Bonemass", Icon = "TrophyBonemass" },
            ["Dragonqueen"] = new Known { Name = "Moder altar", Label = "Moder", Icon = "TrophyDragonQueen" },
            ["GoblinKing"] = new Known { Name = "Yagluth altar", Label = "Yagluth", Icon = "TrophyGoblinKing" },
            ["Mistlands_DvergrBossEntrance"] = new Known { Name = "The Queen altar", Label = "The Queen", Icon = "TrophySeekerQueen" },
            ["FaderLocation"] = new Known { Name = "Fader altar", Label = "Fader", Icon = "TrophyFader" },
            ["DN_Bossroom"] = new Known { Name = "Frozen King altar", Label = "Frozen King", Icon = "CrownJewel" },
            ["Vendor_BlackForest"] = new Known { Name = "Haldor", Icon = "loc:Vendor_BlackForest", Trader = true },
            ["Hildir_camp"] = new Known { Name = "Hildir", Icon = "loc:Hildir_camp", Trader = true },
            ["BogWitch_Camp"] = new Known { Name = "Bog Witch", Icon = "loc:BogWitch_Camp", Trader = true },
            ["GoblinCamp"] = new Known { Name = "Fuling village", Icon = "BlackMetalScrap" },
            ["CharredFortress"] = new Known { Name = "Charred Fortress", Icon = "BellFragment" },
            ["MorgenHole"] = new Known { Name = "Putrid Hole", Icon = "TrophyMorgen" },
            ["PlaceofMystery"] = new Known { Name = "Place of Mystery", Icon = "DyrnwynHiltFragment" },
            ["NorthMemorialPlace"] = new Known { Name = "Memorial altar", Icon = "OrbFrostFire" },
            ["TarPit"] = new Known { Name = "Tar pit", Icon = "Tar" },
            ["DrakeNest"] = new Known { Name = "Drake nest", Icon = "DragonEgg" },
            ["Mistlands_Giant"] = new Known { Name = "Giant remains", Icon = "Softtissue" },
            ["InfestedTree"] = new Known { Name = "Guck tree", Icon = "Guck" },
            ["WoodVillage"] = new Known { Name = "Draugr village", Icon = "TrophyDraugr" },
            ["WoodFarm"] = new Known { Name = "Abandoned farm", Icon = "TrophyBoar", On = false },
            ["ShipSetting"] = new Known { Name = "Viking burial" },
            ["Mistlands_Excavation"] = new Known { Name = "Dvergr excavation", Icon = "TrophyDvergr" },
            ["Mistlands_Harbour"] = new Known { Name = "Dvergr harbour", Icon = "TrophyDvergr" },
            ["Mistlands_GuardTower"] = new Known { Name = "Dvergr tower", Icon = "TrophyDvergr", On = false },
            ["Mistlands_Lighthouse"] = new Known { Name = "Dvergr lighthouse", Icon = "TrophyDvergr", On = false },
            ["FireHole"] = new Known { Name = "Fire hole", Icon = "TrophySurtling", On = false },
            ["VoltureNest"] = new Known { Name = "Volture nest", Icon = "VoltureEgg", On = false },
            ["SulfurArch"] = new Known { Name = "Sulfur arch", Icon = "SulfurStone", On = false },
            ["Runestone"] = new Known { Name = "Runestone", On = false, Advanced = true }
        };

        // Places renamed since older caches were written: the cached name is replaced.
        static readonly Dictionary<string, string> Renamed = new Dictionary<string, string> {
            ["place:MorkBorg"] = "Morkhalla", ["place:TheHole"] = "Winding Tunnels",
            ["place:ShipSetting"] = "Viking burial" };

        // Scenery that can never produce a pin.
        static readonly Regex Skip = new Regex("^(StartTemple|Meteorite|Vegvisir_.*Placeholder|AncientUpgradeStation|LeviathanLava|DN_gammeltrollFrac|Greydwarf_camp|CharredStone_Spawner)", RegexOptions.IgnoreCase);

        // Places added by other mods: name, white icon and, where given, an item icon.
        static readonly Dictionary<string, Known> ModPlaces = new Dictionary<string, Known>(StringComparer.OrdinalIgnoreCase) {
            // Traders.
            ["MWL_PlainsTavern"] = ModTrader("Torvin (tavern trader)", "Torvin", "lorc/beer-stein", "MWL_PlainsTavern1"),
            ["MWL_OceanTavern"] = ModTrader("Bjorn (sea tavern trader)", "Bjorn", "lorc/beer-stein", "MWL_OceanTavern1"),
            ["MWL_PlainsCamp"] = ModTrader("Ragnir (camp trader)", "Ragnir", "delapouite/camping-tent", "MWL_PlainsCamp1"),
            ["MWL_BlackForestBlacksmith1"] = ModTrader("Volund (blacksmith)", "Volund", "lorc/anvil", "MWL_BlackForestBlacksmith1"),
            ["MWL_BlackForestBlacksmith2"] = ModTrader("Sindri (blacksmith)", "Sindri", "lorc/anvil", "MWL_BlackForestBlacksmith2"),
            ["MWL_MountainsBlacksmith"] = ModTrader("Thorgrim (blacksmith)", "Thorgrim", "lorc/anvil", "MWL_MountainsBlacksmith1"),
            ["MWL_MistlandsBlacksmith"] = ModTrader("Dvalin (blacksmith)", "Dvalin", "lorc/anvil", "MWL_MistlandsBlacksmith1"),
            ["MWL_MeadowsTrainer"] = ModTrader("Eirik (trainer)", "Eirik", "delapouite/teacher", "MWL_MeadowsTrainer1"),
            ["MWL_SwampTrainer"] = ModTrader("Grimhild (trainer)", "Grimhild", "delapouite/teacher", "MWL_SwampTrainer1"),
            ["MWL_PlainsTrainer"] = ModTrader("Asmund (trainer)", "Asmund", "delapouite/teacher", "MWL_PlainsTrainer1"),
            ["MWL_MistTrainer"] = ModTrader("Sigrun (trainer)", "Sigrun", "delapouite/teacher", "MWL_MistTrainer1"),
            ["MWL_Port"] = ModTrader("Port", "Port", "lorc/anchor", "MWL_Port1"),
            ["BFD_Exterior"] = ModDungeon("Underground Ruins", "delapouite/underground-cave"),
            ["CD_Exterior"] = ModDungeon("Forbidden Catacombs", "delapouite/crypt-entrance"),
            // Other places.
            ["MWL_RuinsChurch"] = ModWorth("Ruined church", "delapouite/church"),
            ["MWL_RuinsArena"] = ModWorth("Ruined arena", "lorc/crossed-swords"),
            ["MWL_MeadowsTavern"] = ModWorth("Meadow tavern", "delapouite/tavern-sign"),
            ["MWL_Ruins"] = ModMinor("Old ruins", "delapouite/ancient-ruins"),
            ["MWL_RuinsWell"] = ModMinor("Ruined well", "delapouite/well"),
            ["MWL_MaypoleHut"] = ModMinor("Maypole hut", "delapouite/hut"),
            ["MWL_DeerShrine"] = ModMinor("Deer shrine", "lorc/stone-tablet"),
            ["MWL_MeadowsBarn"] = ModMinor("Meadow barn", "delapouite/barn"),
            ["MWL_VikingSacrifice"] = ModMinor("Sacrifice site", "lorc/sacrificial-dagger"),
            ["MWL_MeadowsHouse"] = ModMinor("Meadow house", "delapouite/house"),
            ["MWL_SmallMeadowHouse"] = ModMinor("Small meadow house", "delapouite/hut"),
            ["MWL_MeadowsRuin"] = ModMinor("Meadow ruin", "delapouite/ancient-ruins"),
            ["MWL_MeadowsTomb"] = ModMinor("Meadow tomb", "lorc/coffin"),
            ["MWL_MeadowsTower"] = ModMinor("Meadow tower", "delapouite/watchtower"),
            ["MWL_OakHut"] = ModMinor("Oak hut", "delapouite/hut"),
            ["MWL_SmallHouse"] = ModMinor("Small house", "delapouite/hut"),
            ["MWL_MeadowsFarm"] = ModMinor("Meadow farm", "delapouite/farmer"),
            ["MWL_MeadowsLighthouse"] = ModMinor("Lighthouse", "delapouite/lighthouse"),
            ["MWL_MeadowsSawmill"] = ModMinor("Sawmill", "delapouite/wood-pile"),
            ["MWL_MeadowsWall"] = ModMinor("Old wall", "delapouite/stone-wall"),
            ["MWL_StoneShrine"] = ModMinor("Stone shrine", "lorc/stone-tablet"),
            ["MWL_StoreHouseStone"] = ModMinor("Stone storehouse", "delapouite/stone-stack"),
            ["MWL_RuinsCastle"] = ModWorth("Ruined castle", "delapouite/castle"),
            ["MWL_Tavern"] = ModWorth("Forest tavern", "delapouite/tavern-sign"),
            ["MWL_ForestForge"] = ModWorth("Forest forge", "lorc/anvil"),
            ["MWL_ForestGreatHouse"] = ModWorth("Great house", "delapouite/viking-longhouse"),
            ["MWL_RuinsTower"] = ModMinor("Ruined tower", "lorc/stone-tower"),
            ["MWL_SupplyBarn"] = ModMinor("Supply barn", "delapouite/barn"),
            ["MWL_WoodTower"] = ModMinor("Wooden tower", "delapouite/watchtower"),
            ["MWL_ForestHouse"] = ModMinor("Forest house", "delapouite/house"),
            ["MWL_CrookedHut"] = ModMinor("Crooked hut", "delapouite/hut"),
            ["MWL_ForestRuin"] = ModMinor("Forest ruin", "delapouite/ancient-ruins"),
            ["MWL_ForestTower"] = ModMinor("Forest tower", "lorc/stone-tower"),
            ["MWL_MassGrave"] = ModMinor("Mass grave", "lorc/tombstone"),
            ["MWL_StoneFormation"] = ModMinor("Stone formation", "delapouite/dolmen"),
            ["MWL_GuardTower"] = ModMinor("Guard tower", "delapouite/watchtower"),
            ["MWL_RootRuins"] = ModMinor("Root ruins", "delapouite/tree-roots"),
            ["MWL_RootsTower"] = ModMinor("Root tower", "delapouite/tree-roots"),
            ["MWL_RuinedRootTower"] = ModMinor("Ruined root tower", "delapouite/tree-roots"),
            ["MWL_ForestSkull"] = ModMinor("Giant skull", "lorc/skull-crack"),
            ["MWL_ForestPillar"] = ModMinor("Forest pillar", "delapouite/obelisk"),
            ["MWL_CoastTower"] = ModMinor("Coast tower", "lorc/stone-tower"),
            ["MWL_ForestGrove"] = ModMinor("Forest grove", "lorc/pine-tree"),
            ["MWL_RockShrine"] = ModMinor("Rock shrine", "lorc/stone-tablet"),
            ["MWL_ForestCamp"] = ModMinor("Forest camp", "delapouite/forest-camp"),
            ["MWL_RuinedTower"] = ModMinor("Old tower", "lorc/stone-tower"),
            ["MWL_StoneTower"] = ModMinor("Tall stone tower", "lorc/stone-tower"),
            ["MWL_StoneTowerRuins"] = ModMinor("Collapsed stone tower", "lorc/stone-tower"),
            ["MWL_SwampCastle"] = ModWorth("Swamp castle", "delapouite/castle"),
            ["MWL_SwampStakeFort"] = ModWorth("Stake fort", "delapouite/medieval-gate"),
            ["MWL_FortBakkarhalt"] = ModWorth("Fort Bakkarhalt", "lorc/locked-fortress"),
            ["MWL_Belmont"] = ModWorth("Belmont", "delapouite/castle"),
            ["MWL_SwampTemple"] = ModWorth("Swamp temple", "delapouite/greek-temple"),
            ["MWL_SwampSanctuary"] = ModWorth("Swamp sanctuary", "delapouite/temple-gate"),
            ["MWL_SwampComplex"] = ModWorth("Swamp complex", "delapouite/medieval-barracks"),
            ["MWL_GuckPit"] = ModMinor("Guck pit", "lorc/dripping-goo", "Guck"),
            ["MWL_SwampAltar"] = ModMinor("Swamp altar", "lorc/sacrificial-dagger"),
            ["MWL_SwampGrave"] = ModMinor("Swamp grave", "lorc/tombstone"),
            ["MWL_SwampHouse"] = ModMinor("Swamp house", "delapouite/house"),
            ["MWL_SwampRuin"] = ModMinor("Sunken ruin", "delapouite/ancient-ruins"),
            ["MWL_SwampTower"] = ModMinor("Swamp tower", "lorc/stone-tower"),
            ["MWL_SwampWell"] = ModMinor("Old swamp well", "delapouite/well"),
            ["MWL_AbandonedHouse"] = ModMinor("Abandoned house", "delapouite/house"),
            ["MWL_Treehouse"] = ModMinor("Treehouse", "delapouite/hut"),
            ["MWL_SwampTreeHut"] = ModMinor("Tree hut", "delapouite/hut"),
            ["MWL_Shipyard"] = ModMinor("Shipyard", "delapouite/drakkar"),
            ["MWL_SwampCourtyard"] = ModMinor("Swamp courtyard", "delapouite/ancient-ruins"),
            ["MWL_SwampBrokenTower"] = ModMinor("Broken tower", "lorc/stone-tower"),
            ["MWL_StoneCircle"] = ModMinor("Swamp stone circle", "delapouite/dolmen"),
            ["MWL_SwampTempleSmall"] = ModMinor("Small swamp temple", "delapouite/greek-temple"),
            ["MWL_SwampShrine"] = ModMinor("Swamp shrine", "lorc/stone-tablet"),
            ["MWL_CastleCorner"] = ModMinor("Castle corner", "delapouite/castle"),
            ["MWL_TreeTowers"] = ModMinor("Tree towers", "delapouite/watchtower"),
            ["MWL_StoneBeacon"] = ModMinor("Stone beacon", "lorc/campfire"),
            ["MWL_StoneCastle"] = ModWorth("Stone castle", "delapouite/castle"),
            ["MWL_StoneFort"] = ModWorth("Stone fort", "lorc/locked-fortress"),
            ["MWL_StoneHall"] = ModWorth("Stone hall", "delapouite/viking-longhouse"),
            ["MWL_StoneTavern"] = ModWorth("Mountain tavern", "delapouite/tavern-sign"),
            ["MWL_MountainsTower"] = ModMinor("Mountain tower", "lorc/stone-tower"),
            ["MWL_MountainsPagota"] = ModMinor("Pagoda", "delapouite/pagoda"),
            ["MWL_MountainsHogan"] = ModMinor("Mountain hogan", "delapouite/hut"),
            ["MWL_WoodBarn"] = ModMinor("Wooden barn", "delapouite/barn"),
            ["MWL_WoodFarm"] = ModMinor("Mountain farm", "delapouite/farmer"),
            ["MWL_WoodHouse"] = ModMinor("Mountain wood house", "delapouite/house"),
            ["MWL_TempleShrine"] = ModMinor("Temple shrine", "delapouite/greek-temple"),
            ["MWL_StoneAltar"] = ModMinor("Stone altar", "lorc/sacrificial-dagger"),
            ["MWL_MountainDvergrShrine"] = ModMinor("Dvergr shrine", "kier-heyl/dwarf-helmet"),
            ["MWL_MountainOverlook"] = ModMinor("Overlook", "delapouite/binoculars"),
            ["MWL_MountainCultShrine"] = ModMinor("Cult shrine", "lorc/candle-holder"),
            ["MWL_MountainShrine"] = ModMinor("Mountain shrine", "lorc/stone-tablet"),
            ["MWL_MountainsAedicule"] = ModMinor("Aedicule", "delapouite/stone-bust"),
            ["MWL_GoblinFort"] = ModWorth("Fuling fort", "lorc/locked-fortress", "BlackMetalScrap"),
            ["MWL_FulingVillage"] = ModWorth("Large fuling village", "delapouite/goblin-camp", "BlackMetalScrap"),
            ["MWL_FulingTemple"] = ModWorth("Fuling temple", "delapouite/greek-temple", "GoblinTotem"),
            ["MWL_PlainsArena"] = ModWorth("Plains arena", "lorc/crossed-swords"),
            ["MWL_FulingTarPit"] = ModWorth("Fuling tar pit", "lorc/boiling-bubbles", "Tar"),
            ["MWL_FulingRock"] = ModMinor("Fuling rock", "lorc/rock"),
            ["MWL_PlainsPillar"] = ModMinor("Plains pillar", "delapouite/obelisk"),
            ["MWL_FulingTempleBroken"] = ModMinor("Broken fuling temple", "delapouite/greek-temple"),
            ["MWL_PlainsOracle"] = ModMinor("Oracle", "lorc/crystal-ball"),
            ["MWL_FulingWall"] = ModMinor("Fuling wall", "delapouite/stone-wall"),
            ["MWL_FulingTower"] = ModMinor("Fuling tower", "lorc/stone-tower"),
            ["MWL_RockGarden"] = ModMinor("Rock garden", "delapouite/stone-stack"),
            ["MWL_MinddripHallow"] = ModMinor("Minddrip Hallow", "lorc/drop"),
            ["MWL_StoneTopHouse"] = ModMinor("Stone top house", "delapouite/house"),
            ["MWL_FulingStoneHouse"] = ModMinor("Fuling stone house", "delapouite/house"),
            ["MWL_FulingStoneOpen"] = ModMinor("Fuling stone ruin", "delapouite/ancient-ruins"),
            ["MWL_MistFort"] = ModWorth("Mist fort", "lorc/locked-fortress"),
            ["MWL_SecretRoom"] = ModMinor("Secret room", "delapouite/key-lock"),
            ["MWL_MistWorkshop"] = ModMinor("Dvergr workshop", "lorc/hammer-nails"),
            ["MWL_MistTower"] = ModMinor("Mist tower", "lorc/stone-tower"),
            ["MWL_MistWall"] = ModMinor("Mist wall", "delapouite/stone-wall"),
            ["MWL_MistHut"] = ModMinor("Mist hut", "delapouite/hut"),
            ["MWL_DvergrEitrSingularity"] = ModMinor("Eitr singularity", "lorc/vortex"),
            ["MWL_DvergrHouse"] = ModMinor("Dvergr house", "kier-heyl/dwarf-helmet"),
            ["MWL_DvergrHouseWood"] = ModMinor("Wooden dvergr house", "kier-heyl/dwarf-helmet"),
            ["MWL_MarbleJail"] = ModMinor("Marble jail", "delapouite/prisoner"),
            ["MWL_MarbleHome"] = ModMinor("Marble home", "delapouite/house"),
            ["MWL_MarbleCliffAltar"] = ModMinor("Marble cliff altar", "lorc/sacrificial-dagger"),
            ["MWL_MistPond"] = ModMinor("Mist pond", "lorc/drop"),
            ["MWL_MarbleCage"] = ModMinor("Marble cage", "delapouite/cage"),
            ["MWL_DvergrKnowledgeExtractor"] = ModMinor("Knowledge extractor", "lorc/brain"),
            ["MWL_AncientShrine"] = ModMinor("Ancient shrine", "lorc/stone-tablet"),
            ["MWL_MistShrine"] = ModMinor("Mist shrine", "lorc/stone-tablet"),
            ["MWL_AshlandsFort"] = ModWorth("Ashlands fort", "lorc/locked-fortress"),
            ["MWL_AshTower"] = ModMinor("Ash tower", "lorc/stone-tower"),
            ["MWL_AshWallPost"] = ModMinor("Ash wall post", "delapouite/stone-wall"),
        };
        /// <summary>
        /// A mod place worth pinning: on by default and shown outside the advanced list.
        /// </summary>
        static Known ModWorth(string name, string white, string icon = null)
        { return new Known { Name = name, White = white, Icon = icon }; }
        /// <summary>
        /// A minor mod place: off by default and listed only among advanced settings.
        /// </summary>
        static Known ModMinor(string name, string white, string icon = null)
        { return new Known { Name = name, White = white, Icon = icon, On = false, Advanced = true }; }
        /// <summary>
        /// A mod trader: the label is the short name shown on the pin, and the icon is the "loc:"
        /// form of the given location, e.g. "loc:MWL_Port1".
        /// </summary>
        static Known ModTrader(string name, string label, string white, string location)
        { return new Known { Name = name, Label = label, White = white, Icon = "loc:" + location, Trader = true }; }
        /// <summary>
        /// A mod dungeon: flagged as a dungeon, on by default, with only a white icon.
        /// </summary>
        static Known ModDungeon(string name, string white)
        { return new Known { Name = name, White = white, Dungeon = true }; }

        // The white icon a known place is given, if any.
        internal static string WhiteIconOf(Thing thing)
        {
            Known known;
            // The id's part after "place:" (six characters) is looked up in the vanilla table
            // first, then the mod table.
            if (thing == null || thing.Kind != Kind.Place || !thing.Id.StartsWith("place:", StringComparison.Ordinal)
                || !KnownPlace(thing.Id.Substring(6), out known))
            {
                // Null for anything that is not a place, or a place in neither table.
                return null;
            }
            return known.White;
        }

        // Variant suffixes folded into one place group; all runestones are one group.
        static readonly Regex Runestone = new Regex("^(Runestone|Vegvisir)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Each application strips one trailing variant suffix or one trailing run of digits and
        /// underscores; PlaceGroup applies it repeatedly.
        /// </summary>
        static readonly Regex Variant = new Regex("_(new\\d*|ruined|sunk|leet|heath|dvergr|DN)$|[_\\d]+$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Keyed by nest prefab hash; only nests with a notable drop get an entry.
        /// </summary>
        static readonly Dictionary<int, string> NestDrop = new Dictionary<int, string>();   // the drop each nest leaves when destroyed
        /// <summary>
        /// The empty string in a set stands for a nest with no notable drop, which keeps that
        /// spawner from taking a drop icon.
        /// </summary>
        static readonly Dictionary<Thing, HashSet<string>> SpawnerDrops = new Dictionary<Thing, HashSet<string>>();  // what each spawner's nests drop (empty = nothing)
        /// <summary>
        /// Items DropOf passes over even though they are not in the Plain list.
        /// </summary>
        static readonly HashSet<string> NotADrop = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Frostwood", "Grausten" };
        /// <summary>
        /// Ids Add has already refreshed in the current build, so cached values are overwritten
        /// once per build and later calls only widen the biomes.
        /// </summary>
        static readonly HashSet<string> Fresh = new HashSet<string>();                      // things (re)written this pass
        /// <summary>
        /// Locations PlaceGroup returns unchanged; without this the trailing digit would be
        /// stripped and both blacksmiths would fall into one group.
        /// </summary>
        static readonly HashSet<string> Whole = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "MWL_BlackForestBlacksmith1", "MWL_BlackForestBlacksmith2" };   // one location holding two traders: merging would show the right name beside the wrong icon

        // Saves the cache when a thing was seen in a new biome.
        internal static void SaveIfChanged()
        {
            // _cacheDirty is set by IsOn when a thing is learned in a new biome after the build.
            if (_cacheDirty)
            {
                SaveCache();
            }
        }

        // Last session's catalog: the settings page is complete before the catalog is rebuilt.
        static string CachePath { get { return Path.Combine(Records.Folder, "catalog.txt"); } }

        /// <summary>
        /// Reads rows written by SaveCache: id, name, label, kind, biome bits, "1"/"0" for on,
        /// respawn, spacing, icon, colour hex, and an optional learned-biome field, all
        /// tab-separated and in invariant culture.
        /// </summary>
        static void LoadCache()
        {
            // With no cache, the settings page stays empty until TryBuild runs.
            if (!File.Exists(CachePath))
            {
                return;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            string[] lines = File.ReadAllLines(CachePath);
            // A file from another format, or an empty one, is ignored as a whole.
            if (lines.Length == 0 || !lines[0].StartsWith(CacheHeader, StringComparison.Ordinal))
            {
                return;
            }
            foreach (string line in lines)
            {
                // Skips blank lines and comment lines, the header among them.
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                string[] f = line.Split('\t');
                Kind kind;
                int biomes;
                float respawn, spacing;
                // A row with fewer than ten fields or an unparsable kind or number is skipped
                // without a message.
                if (f.Length >= 10 && Enum.TryParse(f[3], out kind)
                    && int.TryParse(f[4], NumberStyles.Integer, inv, out biomes)
                    && float.TryParse(f[6], NumberStyles.Float, inv, out respawn)
                    && float.TryParse(f[7], NumberStyles.Float, inv, out spacing))
                {
                    string newName;
                    // A renamed place takes its new name as both name and label and is forced on.
                    bool isRenamed = Renamed.TryGetValue(f[0], out newName);
                    Known found;
                    // A mod place whose table name differs from its cached name takes its table
                    // row instead: name, label, on flag and icon come from the table, and the
                    // cached colour is dropped.
                    Known pick = !isRenamed && kind == Kind.Place && f[0].StartsWith("place:", StringComparison.Ordinal)
                        && ModPlaces.TryGetValue(f[0].Substring(6), out found) && found.Name != NoTags(f[1]) ? found : null;
                    // NoTags strips any rich-text tags from the cached name.
                    string name = isRenamed ? newName : pick != null ? pick.Name : NoTags(f[1]);
                    string label = isRenamed ? newName : pick != null ? pick.Label ?? pick.Name : f[2];
                    bool on = isRenamed || (pick != null ? pick.On : f[5] == "1");
                    // Not building, so if the id repeats in the file the later row only adds its
                    // biomes to the first.
                    Thing thing = Add(f[0], name, label, kind, (Heightmap.Biome)biomes, on, respawn, spacing,
                        pick != null ? pick.Icon : f[8].Length > 0 ? f[8] : null);
                    Color shown;
                    // The colour is stored without the '#' that ColorUtility.TryParseHtmlString
                    // needs.
                    if (pick == null && ColorUtility.TryParseHtmlString("#" + f[9], out shown))
                    {
                        thing.AutoColor = shown;
                        thing.ColorKnown = true;
                    }
                    int learned;
                    // The eleventh field is optional; without it Learned keeps its default.
                    if (f.Length > 10 && int.TryParse(f[10], NumberStyles.Integer, inv, out learned))
                    {
                        thing.Learned = (Heightmap.Biome)learned;
                    }
                    // Dungeon, Trader and Advanced are not cached, so they are rederived from the
                    // tables on every load.
                    ApplyKnown(thing);
                    if (thing.Id == SpawnerId)
                    {
                        // the generic spawner row belongs to the advanced list
                        thing.Advanced = true;
                    }
                }
            }
            // Binds settings for every cached thing so the settings page is complete before any
            // world is built.
            BindAll();
        }

        // A cache is only read back when its header matches this version's.
        // No save happens while the catalog is being built.
        static bool _cacheDirty, _building;

        /// <summary>
        /// SaveCache's header line must begin with this string, or LoadCache discards the file.
        /// </summary>
        const string CacheHeader = "# Fentetor's Auto Map Pins v5:";

        /// <summary>
        /// Vanilla places win when a name is in both tables.
        /// </summary>
        static bool KnownPlace(string name, out Known known)
        {
            return Places.TryGetValue(name, out known) || ModPlaces.TryGetValue(name, out known);
        }

        static void ApplyKnown(Thing thing)
        {
            // Ids without the "place:" prefix, such as a plain id given Kind.Place, are left
            // untouched.
            if (thing.Kind != Kind.Place || !thing.Id.StartsWith("place:", StringComparison.Ordinal))
            {
                return;
            }
            string prefab = thing.Id.Substring(6);
            Known known;
            if (KnownPlace(prefab, out known))
            {
                thing.Dungeon = known.Dungeon;
                thing.Trader = known.Trader;
                thing.Advanced = known.Advanced;
                return;
            }
            // an unknown place: a dungeon only by name, and listed as advanced
            thing.Dungeon = Dungeon.IsMatch(prefab);
            // Every place missing from both tables goes to the advanced list, whatever its name.
            thing.Advanced = true;
        }

        static void SaveCache()
        {
            // Cleared before writing, so a failed write is not retried until another change sets
            // it again.
            _cacheDirty = false;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Its start must equal CacheHeader; the rest names the columns for anyone reading the
            // file.
            List<string> rows = new List<string> { "# Fentetor's Auto Map Pins v5: what can be found per biome (rebuilt at every world load): id, name, label, kind, biomes, on, respawn, spacing, icon, colour, biomes found in outside the spawn tables" };
            foreach (Thing thing in ById.Values)
            {
                // Field order matches the indices LoadCache reads: f[0] id through f[9] colour,
                // f[10] learned biomes.
                rows.Add(string.Join("\t", thing.Id, thing.Name, thing.Label, thing.Kind.ToString(),
                    ((int)thing.Biomes).ToString(inv), thing.DefaultOn ? "1" : "0", thing.RespawnMinutes.ToString(inv),
                    thing.Spacing.ToString(inv), thing.IconItem ?? "", ColorUtility.ToHtmlStringRGB(thing.AutoColor),
                    ((int)thing.Learned).ToString(inv)));
            }
            try
            {
                // Creates the records folder first so the write does not fail on a first run.
                Directory.CreateDirectory(Records.Folder);
                File.WriteAllLines(CachePath, rows);
            }
            catch (IOException ex)
            {
                // Only an IOException is caught and logged; the catalog still works in memory.
                Plugin.Log?.LogWarning("Could not save the catalog: " + ex.Message);
            }
        }

        /// <summary>
        /// Must run before TryBuild, which returns false while no config is set.
        /// </summary>
        internal static void Bind(FentetorCore.ModuleConfig config)
        {
            _config = config;
            LoadCache();
        }

        // One setting per biome per thing, sorted by name within each biome's section.
        static void BindAll()
        {
            // BindThing skips slots already bound, so running this after LoadCache and again after
            // TryBuild binds only the new ones.
            foreach (Heightmap.Biome biome in Biomes)
            {
                // Within a section things are bound in case-insensitive name order.
                foreach (Thing thing in ById.Values.Where(t => (t.Biomes & biome) != Heightmap.Biome.None)
                    .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
                {
                    BindThing(biome, thing);
                }
            }
        }

        // The whole catalog, once the game has built its location pools.
        internal static bool TryBuild()
        {
            // Only one successful build is made.
            if (Built)
            {
                return true;
            }
            ZoneSystem zones = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;
            ObjectDB items = ObjectDB.instance;
            // An ObjectDB with no items means the game's data is not loaded yet; a false result
            // lets the caller try again later.
            if (zones == null || scene == null || items == null || items.m_items.Count == 0 || _config == null)
            {
                return false;
            }
            // _building makes Add refresh cached things from the game's values; the finally resets
            // it even if Build throws.
            _building = true;
            try { Build(zones, scene); }
            finally { _building = false; }
            // resolved once per thing, not per pin
            foreach (Thing thing in ById.Values)
            {
                // Runs after the build so each thing's final icon item is prepared.
                Icons.Prepare(thing);
            }
            BindAll();
            // Cleared so any Add after the build only widens a thing's biomes.
            Fresh.Clear();
            Built = true;
            // Written at every build so next session starts from this world's catalog.
            SaveCache();
            Plugin.Log?.LogInfo(string.Format("Catalog: {0} kinds of things over {1} biomes.", ById.Count, Biomes.Length));
            return true;
        }

        // The group a location belongs to: variant suffixes stripped, all runestones together.
        internal static string PlaceGroup(string prefabName)
        {
            // For example "MWL_BlackForestBlacksmith1" stays as it is, where the digit stripping
            // would otherwise apply.
            if (Whole.Contains(prefabName))
            {
                return prefabName;
            }
            string name = prefabName;
            // At most eight passes; a pass that changes nothing, or would leave an empty name,
            // ends the loop. "Crypt4" becomes "Crypt" in one pass, and "WoodFarm_new1" becomes
            // "WoodFarm".
            for (int i = 0; i < 8; i++)
            {
                string shorter = Variant.Replace(name, "");
                if (shorter == name || shorter.Length == 0)
                {
                    break;
                }
                name = shorter;
            }
            // Checked after stripping, so any name starting with Runestone or Vegvisir groups as
            // "Runestone".
            return Runestone.IsMatch(name) ? "Runestone" : name;
        }

        // Drops saved pins of things no longer in the catalog; a place that now belongs to a
        // group is moved to that group.
        internal static void ForgetUnknown()
        {
            // Portal records are kept as they are; only records of other things missing from the
            // catalog are moved or dropped.
            int renamed = 0;
            List<Record> forgotten = new List<Record>();
            foreach (Record record in Records.All)
            {
                if (!record.IsPortal && !ById.ContainsKey(record.Thing))
                {
                    if (record.Thing.StartsWith("place:", StringComparison.Ordinal))
                    {
                        // A saved variant id such as "place:Crypt4" is moved to "place:Crypt" when
                        // that group exists.
                        string group = "place:" + PlaceGroup(record.Thing.Substring(6));
                        if (ById.ContainsKey(group))
                        {
                            record.Thing = group;
                            renamed++;
                            continue;
                        }
                    }
                    forgotten.Add(record);
                }
            }
            // Removed in a second pass so the record collection is not changed while it is being
            // enumerated.
            foreach (Record record in forgotten)
            {
                Records.Remove(record);
            }
            if (renamed > 0)
            {
                // Records.Dirty is set here only for moved records.
                Records.Dirty = true;
            }
            if (renamed + forgotten.Count > 0)
            {
                Plugin.Log?.LogInfo(string.Format("Pins of things renamed: {0}; of things no longer pinned (single spawn points, stones, props): {1} removed.", renamed, forgotten.Count));
            }
        }

        // Every kind of thing in the world: vegetation, locations, chests, spawners and the
        // scene's prefabs.
        static void Build(ZoneSystem zones, ZNetScene scene)
        {
            // The drop sets are rebuilt from this build's nests only, vegetation's included.
            SpawnerDrops.Clear();
            // Biomes of disabled vegetation entries, by prefab name; they are not added directly
            // but give the scene scan a biome for those prefabs.
            Dictionary<string, Heightmap.Biome> vegetation = new Dictionary<string, Heightmap.Biome>();
            // the row for spawners whose creature isn't known, there before vegetation's spawners
            Thing generic = Add(SpawnerId, "Spawners", "Spawner", Kind.Spawner, Heightmap.Biome.None, true, 0, 6, null);
            generic.Advanced = true;
            foreach (ZoneSystem.ZoneVegetation entry in zones.m_vegetation)
            {
                if (entry == null || entry.m_prefab == null)
                {
                    continue;
                }
                if (entry.m_enable)
                {
                    AddVegetation(entry.m_prefab, entry.m_biome);
                }
                else
                {
                    Heightmap.Biome seen;
                    // A prefab listed several times gets the union of its biomes.
                    vegetation[entry.m_prefab.name] = (vegetation.TryGetValue(entry.m_prefab.name, out seen) ? seen : Heightmap.Biome.None) | entry.m_biome;
                }
            }
            foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
            {
                // Disabled locations and entries without a prefab name are skipped.
                if (location != null && location.m_enable && !string.IsNullOrEmpty(location.m_prefabName))
                {
                    AddLocation(location.m_prefabName, location.m_biome);
                }
            }
            // One row for every wild chest, in every biome, with a short spacing of 3.
            Thing chest = Add(ChestId, "Treasure chests", "$piece_chestwood", Kind.Chest, AllBiomes, true, 0, 3, "piece_chest_wood");

            // Epic Loot's treasure map chests, only when that mod is loaded.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot"))
            {
                // Every biome except Ocean.
                Add(MapChestId, "Treasure map chests", "Treasure map chest", Kind.Chest, AllBiomes & ~Heightmap.Biome.Ocean, true, 0, 3, "piece_chest_wood");
            }
            // The spawn tables give each creature's biomes.
            Dictionary<string, Heightmap.Biome> creatures = CreatureHomes(zones);
            // Registered before the scene scan, whose ByPrefab check then skips these prefabs;
            // they are given the Mistlands biome.
            foreach (string build in Builds)
            {
                Piece piece = scene.GetPrefab(build)?.GetComponent<Piece>();
                if (piece != null)
                {
                    ByPrefab[build.GetStableHashCode()] = Add("built:" + build, Localized(piece.m_name, Pretty(build)), piece.m_name, Kind.Built, Heightmap.Biome.Mistlands, true, 0, 8, build);
                }
            }
            foreach (GameObject prefab in scene.m_prefabs)
            {
                // Prefabs already mapped, by vegetation or by the generated pieces, are not
                // classified again.
                if (prefab == null || ByPrefab.ContainsKey(prefab.name.GetStableHashCode()))
                {
                    continue;
                }
                Heightmap.Biome biome;
                // A prefab not among the disabled vegetation gets Biome.None here, which later
                // steps may fill from other tables.
                vegetation.TryGetValue(prefab.name, out biome);
                Pickable pickable = prefab.GetComponent<Pickable>();
                if (pickable != null)
                {
                    AddPickup(prefab, pickable, biome);
                }
                else if (prefab.GetComponent<Container>() != null && prefab.GetComponent<TombStone>() == null
                    && prefab.name.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0 && !prefab.name.StartsWith("piece_", StringComparison.OrdinalIgnoreCase))
                {
                    ByPrefab[prefab.name.GetStableHashCode()] = chest; // every wild chest shares one row
                }
                else if (prefab.GetComponent<Piece>() != null)
                {
                    // Any other Piece is something players build.
                    continue; // player crafted: nothing to find
                }
                else if (WildBeehive(prefab))
                {
                    // All wild beehives share the "beehive" id with vegetation beehives.
                    ByPrefab[prefab.name.GetStableHashCode()] = Add("beehive", "Beehive", "$piece_beehive", Kind.Beehive, Heightmap.Biome.Meadows, true, 0, 15, "Honey");
                }
                else if (prefab.GetComponent<SpawnArea>() != null || prefab.GetComponent<CreatureSpawner>() != null)
                {
                    // Only destructible spawn areas are pinned; a CreatureSpawner alone is not a
                    // nest and is skipped.
                    if (Nest(prefab))
                    {
                        AddSpawner(prefab, biome, creatures);
                    }
                }
                else if (prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<MineRock>() != null || Fractured(prefab) != null || Props.Contains(prefab.name))
                {
                    // Mineable rocks, prefabs that break into a mineable rock, and the named
                    // props.
                    AddDeposit(prefab, biome, true);
                }
            }
            // spawners whose nests all leave one drop take it as their icon
            SpawnerIcons();
        }

        // A destructible spawn area: a nest.
        static bool Nest(GameObject prefab)
        {
            // Both components are required; a spawn area that cannot be destroyed is not treated
            // as a nest.
            return prefab.GetComponent<SpawnArea>() != null && prefab.GetComponent<Destructible>() != null;
        }

        // The first notable drop a nest leaves when destroyed.
        static string DropOf(GameObject prefab)
        {
            // Null when the prefab has no DropOnDestroyed or no table.
            DropTable table = prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
            if (table?.m_drops == null)
            {
                return null;
            }
            foreach (DropTable.DropData drop in table.m_drops)
            {
                // The first drop in table order that is neither a common drop nor listed in
                // NotADrop.
                if (drop.m_item != null && !Plain.Contains(drop.m_item.name) && !NotADrop.Contains(drop.m_item.name))
                {
                    return drop.m_item.name;
                }
            }
            return null;
        }

        // The nest's own drop, when it differs from the thing's icon.
        internal static string NestIcon(int prefabHash, Thing thing)
        {
            string drop;
            // Null when the nest has no recorded drop or its drop is already the thing's icon, so
            // no second icon is shown.
            return NestDrop.TryGetValue(prefabHash, out drop) && drop != thing.IconItem ? drop : null;
        }

        // A spawner whose nests all leave the same drop takes that drop as its icon.
        static void SpawnerIcons()
        {
            foreach (KeyValuePair<Thing, HashSet<string>> entry in SpawnerDrops)
            {
                // One drop and no empty marker means every nest of this spawner leaves that same
                // item; a set such as {"X", ""} keeps the trophy icon.
                if (entry.Value.Count == 1 && !entry.Value.Contains(""))
                {
                    entry.Key.IconItem = entry.Value.First();
                }
            }
        }

        static void AddVegetation(GameObject prefab, Heightmap.Biome biome)
        {
            // Vegetation carrying a pickable becomes a plant row keyed by the item it gives.
            Pickable pickable = prefab.GetComponent<Pickable>();
            if (pickable != null && pickable.m_itemPrefab != null)
            {
                ItemDrop item = pickable.m_itemPrefab.GetComponent<ItemDrop>();
                // Pickables without an ItemDrop and the minor finds are not pinned at all.
                if (item == null || Minor.Contains(item.name))
                {
                    return;
                }
                // Common drops still get a row, but off by default.
                bool off = Plain.Contains(item.name);
                // Spacing 12; the respawn time comes from the pickable.
                Thing plant = Add("plant:" + item.name, Localized(item.m_itemData.m_shared.m_name, Pretty(item.name)),
                    item.m_itemData.m_shared.m_name, Kind.Plant, biome, !off, pickable.m_respawnTimeMinutes, 12, item.name);
                ByPrefab[prefab.name.GetStableHashCode()] = plant;
                // The pickable's override name, when set, also finds this plant by name.
                Named(pickable.m_overrideName, plant);
            }
            else if (prefab.GetComponent<Beehive>() != null)
            {
                // a beehive placed with the vegetation
                string hiveName = prefab.GetComponent<Beehive>().m_name;
                // Uses the beehive's own name token when it has one.
                ByPrefab[prefab.name.GetStableHashCode()] = Add("beehive", "Beehive", string.IsNullOrEmpty(hiveName) ? "$piece_beehive" : hiveName, Kind.Beehive, biome, true, 0, 15, "Honey");
            }
            else if (prefab.GetComponent<SpawnArea>() != null)
            {
                if (Nest(prefab))
                {
                    // No spawn-table biomes are passed, so the vegetation entry's biome stands.
                    AddSpawner(prefab, biome, null);
                }
            }
            else
            {
                // Anything else placed by the vegetation is tried as a deposit; AddDeposit drops
                // it if it yields no notable item.
                AddDeposit(prefab, biome, false);   // anything else: a rock or a deposit
            }
        }

        // A wild beehive: a prefab that drops a Queen Bee when destroyed.
        static bool WildBeehive(GameObject prefab)
        {
            // Null at any step of the chain means no drops and not a beehive.
            List<DropTable.DropData> drops = prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed?.m_drops;
            return drops != null && drops.Any(drop => drop.m_item != null && drop.m_item.name == "QueenBee");
        }

        // The biomes each creature spawns in, from the spawn tables.
        static Dictionary<string, Heightmap.Biome> CreatureHomes(ZoneSystem zones)
        {
            Dictionary<string, Heightmap.Biome> homes = new Dictionary<string, Heightmap.Biome>();
            // The spawn lists are read from the zone control prefab; without it every creature
            // stays without a home.
            SpawnSystem system = zones.m_zoneCtrlPrefab != null ? zones.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
            if (system?.m_spawnLists == null)
            {
                return homes;
            }
            foreach (SpawnSystemList list in system.m_spawnLists)
            {
                if (list?.m_spawners == null) continue;
                foreach (SpawnSystem.SpawnData data in list.m_spawners)
                {
                    if (data != null && data.m_enabled && data.m_prefab != null)
                    {
                        Heightmap.Biome seen;
                        // In C# & binds tighter than |, so each entry's biome is masked to the
                        // listed biomes before it is added to the union.
                        homes[data.m_prefab.name] = (homes.TryGetValue(data.m_prefab.name, out seen) ? seen : Heightmap.Biome.None) | data.m_biome & AllBiomes;
                    }
                }
            }
            // a creature that spawns in more than three biomes belongs to none in particular
            foreach (string prefab in homes.Keys.ToList())
            {
                // Biomes.Length / 3 is 3, so a creature seen in four or more biomes gets
                // Biome.None; one seen in three keeps them.
                if (Biomes.Count(biome => (homes[prefab] & biome) != Heightmap.Biome.None) > Biomes.Length / 3)
                {
                    homes[prefab] = Heightmap.Biome.None;
                }
            }
            return homes;
        }

        // What spawns there: the first creature of the spawn area, or the spawner's creature; the
        // generic row when there is none. An unknown biome comes from the creature's spawn table.
        static void AddSpawner(GameObject prefab, Heightmap.Biome biome, Dictionary<string, Heightmap.Biome> creatures)
        {
            int hash = prefab.name.GetStableHashCode();
            // The spawn area's first prefab that is a character is taken; without a spawn area,
            // the CreatureSpawner's creature is used.
            GameObject creature = prefab.GetComponent<SpawnArea>()?.m_prefabs?.Select(data => data?.m_prefab).FirstOrDefault(p => p != null && p.GetComponent<Character>() != null) ?? prefab.GetComponent<CreatureSpawner>()?.m_creaturePrefab;
            string enemy = creature?.GetComponent<Character>()?.m_name;
            if (string.IsNullOrEmpty(enemy))
            {
                // A creature with no name token maps the prefab to the generic spawner row.
                ByPrefab[hash] = Get(SpawnerId);
                return;
            }
            if (biome == Heightmap.Biome.None && creatures != null)
            {
                // Only when the caller gives the spawn tables and the nest has no biome of its
                // own.
                creatures.TryGetValue(creature.name, out biome);
            }
            // The first drop whose prefab name starts with "Trophy" becomes the fallback icon.
            GameObject trophy = creature.GetComponent<CharacterDrop>()?.m_drops?.Select(entry => entry?.m_prefab).FirstOrDefault(p => p != null && p.name.StartsWith("Trophy", StringComparison.Ordinal));
            // The id drops the token's '$', e.g. "$enemy_x" gives "spawner:enemy_x"; tame
            // creatures' spawners start off.
            Thing spawner = Add("spawner:" + enemy.TrimStart('$'), Localized(enemy, Pretty(creature.name)) + " spawner", enemy, Kind.Spawner,
                biome, !TameCreatures.Contains(enemy), 0, 20, null);
            // The trophy is set only while the icon is empty, which during a build is after Add
            // has reset it to null.
            if (spawner.IconItem == null && trophy != null)
            {
                spawner.IconItem = trophy.name;
            }
            ByPrefab[hash] = spawner;
            string nestDrop = DropOf(prefab);
            if (nestDrop != null)
            {
                // Only notable drops are recorded per nest.
                NestDrop[hash] = nestDrop;
            }
            HashSet<string> drops;
            if (!SpawnerDrops.TryGetValue(spawner, out drops))
            {
                SpawnerDrops[spawner] = drops = new HashSet<string>();
            }
            // A nest with no notable drop adds "" so SpawnerIcons leaves this spawner's icon
            // alone.
            drops.Add(nestDrop ?? "");
        }

        static void AddPickup(GameObject prefab, Pickable pickable, Heightmap.Biome biome)
        {
            // Pickables from the scene scan, not from vegetation.
            ItemDrop item = pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            // Unlike vegetation, common drops are skipped entirely here.
            if (item == null || Plain.Contains(item.name) || Minor.Contains(item.name))
            {
                return;
            }
            if (biome == Heightmap.Biome.None)
            {
                // A pickable with no vegetation biome falls back to its item's home biome; an item
                // not in Homes keeps Biome.None.
                Homes.TryGetValue(item.name, out biome);
            }
            string token = item.m_itemData.m_shared.m_name;
            // Same "plant:" id as AddVegetation, so a vegetation plant and a scene pickable giving
            // the same item share one row, with biomes joined.
            Thing thing = Add("plant:" + item.name, Localized(token, Pretty(item.name)), token, Kind.Plant, biome, true, pickable.m_respawnTimeMinutes, 12, item.name);
            ByPrefab[prefab.name.GetStableHashCode()] = thing;
            Named(pickable.m_overrideName, thing);
        }

        // A rock or a shiny thing on the ground: what's left when the deposit is broken.
        static void AddDeposit(GameObject prefab, Heightmap.Biome biome, bool insideLocations)
        {
            GameObject fractured;
            string depositName;
            // Also returns the deposit's name token and the fractured prefab it breaks into, if
            // any.
            ItemDrop drop = NotableDrop(prefab, out depositName, out fractured);
            if (drop == null || Minor.Contains(drop.name))
            {
                return;
            }
            // Only deposits from the scene scan fall back to the drop's home biome; vegetation
            // deposits keep theirs.
            if (insideLocations && biome == Heightmap.Biome.None)
            {
                // found in no biome of its own: the drop's home biome
                Homes.TryGetValue(drop.name, out biome);
            }
            // "$piece_" is seven characters long, hence Substring(7) below.
            bool isPieceToken = depositName != null && depositName.StartsWith("$piece_", StringComparison.Ordinal);
            // A "$piece_foo" token gives the id "deposit:foo" and its localized name; otherwise
            // the id and name come from the drop item.
            Thing thing = Add("deposit:" + (isPieceToken ? depositName.Substring(7) : drop.name), Localized(isPieceToken ? depositName : drop.m_itemData.m_shared.m_name, Pretty(drop.name)),
                string.IsNullOrEmpty(depositName) ? drop.m_itemData.m_shared.m_name : depositName, Kind.Deposit,
                biome, !Minor.Contains(drop.name), 0, 10, drop.name);
            ByPrefab[prefab.name.GetStableHashCode()] = thing;
            if (fractured != null)
            {
                // The fractured version maps to the same thing, so a half-mined deposit keeps its
                // pin.
                ByPrefab[fractured.name.GetStableHashCode()] = thing;
            }
        }

        static GameObject Fractured(GameObject prefab)
        {
            // Null unless the prefab breaks into something mineable.
            GameObject spawned = prefab.GetComponent<Destructible>()?.m_spawnWhenDestroyed;
            return spawned != null && (spawned.GetComponent<MineRock5>() != null || spawned.GetComponent<MineRock>() != null) ? spawned : null;
        }

        // The deposit's own name, its first notable drop, and the fractured version behind it.
        static ItemDrop NotableDrop(GameObject prefab, out string name, out GameObject fractured)
        {
            name = null;
            // The drops are read from the fractured version when there is one, since it is the
            // part that is mined.
            fractured = Fractured(prefab);
            if (fractured != null)
            {
                prefab = fractured;
            }
            DropTable table = null;
            MineRock5 rock = prefab.GetComponent<MineRock5>();
            MineRock simple = prefab.GetComponent<MineRock>();
            DropOnDestroyed dropper = prefab.GetComponent<DropOnDestroyed>();
            if (rock != null)
            {
                table = rock.m_dropItems;
                name = rock.m_name;
            }
            else if (simple != null)
            {
                table = simple.m_dropItems;
                name = simple.m_name;
            }
            else if (dropper != null && prefab.GetComponent<Destructible>() != null)
            {
                // A plain destructible only counts when it also has a Destructible; it has no name
                // token.
                table = dropper.m_dropWhenDestroyed;
            }
            if (table?.m_drops == null)
            {
                return null;
            }
            foreach (DropTable.DropData drop in table.m_drops)
            {
                ItemDrop item = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
                // The first drop that is an item and not a common drop; the table's odds are not
                // considered.
                if (item != null && !Plain.Contains(item.name))
                {
                    return item;
                }
            }
            return null;
        }

        // A token as the game writes it in this language, or the fallback.
        static string Localized(string token, string fallback)
        {
            // Only "$" tokens are translated; plain text, an empty token, or no localization yet
            // gives the fallback.
            if (string.IsNullOrEmpty(token) || token[0] != '$' || Localization.instance == null)
            {
                return fallback;
            }
            string text = NoTags(Localization.instance.Localize(token));
            // An empty or bracketed result is treated as untranslated and gives the fallback.
            return string.IsNullOrEmpty(text) || text[0] == '[' ? fallback : text;
        }

        // A location, grouped with its variants.
        static void AddLocation(string prefabName, Heightmap.Biome biome)
        {
            // Scenery names matched by Skip never become places.
            if (Skip.IsMatch(prefabName))
            {
                return;
            }
            // All variants of a location land in one group row.
            string group = PlaceGroup(prefabName);
            Known known;
            // The group's table row is tried first, then the exact prefab name's.
            if (!KnownPlace(group, out known) && !KnownPlace(prefabName, out known))
            {
                // An unknown place is named from its group with a leading biome prefix removed,
                // and starts off: "Mountain_Ruin2" becomes group "Mountain_Ruin", then "Ruin".
                known = new Known { Name = Pretty(Regex.Replace(group, "^(Mistlands|Ashlands|AshLands|DeepNorth|DN|Meadows|BlackForest|Swamp|Mountain|Plains)_", "")), On = false };
            }
            // Places use spacing 40; the label falls back to the name.
            Thing place = Add("place:" + group, known.Name, known.Label ?? known.Name, Kind.Place, biome, known.On, 0, 40, known.Icon);
            ApplyKnown(place);
            // The exact prefab name points at the group's row.
            ByLocation[prefabName] = place;
        }

        /// <summary>
        /// Creates a thing or merges into an existing one; the name is never changed for an
        /// existing thing, so cached names and renames stay.
        /// </summary>
        static Thing Add(string id, string name, string label, Kind kind, Heightmap.Biome biome, bool on, float respawn, float spacing, string icon)
        {
            Thing thing;
            if (ById.TryGetValue(id, out thing))
            {
                // Fresh.Add is true only on the first call for this id in this build.
                if (_building && Fresh.Add(id))
                {
                    // first seen this build: the game's values replace the cached ones, keeping
                    // the biomes learned in play
                    thing.Label = label;
                    thing.Kind = kind;
                    // Biomes learned in play are kept on top of the game's biomes.
                    thing.Biomes = biome | thing.Learned;
                    thing.DefaultOn = on;
                    thing.RespawnMinutes = respawn;
                    thing.Spacing = spacing;
                    thing.IconItem = icon;
                }
                else
                {
                    // Later calls in a build, and every call outside one, only widen the biomes.
                    thing.Biomes |= biome;
                }
                return thing;
            }
            if (_building)
            {
                // A thing created during the build counts as already refreshed, so later calls
                // only widen its biomes.
                Fresh.Add(id);
            }
            // AutoColor, ColorKnown, Learned and Slots keep the defaults Thing gives them.
            thing = new Thing { Id = id, Name = name, Label = label, Kind = kind, Biomes = biome, DefaultOn = on, RespawnMinutes = respawn, Spacing = spacing, IconItem = icon };
            ById[id] = thing;
            // Both name and label are claimed for name lookups.
            Named(name, thing);
            Named(label, thing);
            return thing;
        }

        // Names map to things; the first thing to claim a name keeps it.
        static void Named(string name, Thing thing)
        {
            // Null or empty names are ignored; a name claimed earlier is not taken over.
            if (!string.IsNullOrEmpty(name) && !ByName.ContainsKey(name))
            {
                ByName[name] = thing;
            }
        }

        internal static Thing ForName(string name)
        {
            Thing thing;
            // Null or empty names give null; the lookup ignores case.
            return string.IsNullOrEmpty(name) || !ByName.TryGetValue(name, out thing) ? null : thing;
        }

        static string NoTags(string text)
        {
            // Removes anything between angle brackets, e.g. "<b>Tar</b>" becomes "Tar".
            return text == null ? null : Regex.Replace(text, "<[^>]*>", "");
        }

        static string Pretty(string name)
        {
            // Underscores become spaces, and a space is put between a lowercase letter and an
            // uppercase one, and between a letter and a digit: "BlackMetalScrap" gives "Black
            // Metal Scrap", "Mine2" gives "Mine 2".
            string text = Regex.Replace(name.Replace('_', ' '), "(?<=[a-z])(?=[A-Z])|(?<=[A-Za-z])(?=\\d)", " ").Trim();
            text = Regex.Replace(text, "\\s+", " ");
            // Only the first letter stays upper case, so "Black Metal Scrap" ends as "Black metal
            // scrap"; a name that trims to nothing is returned unchanged.
            return text.Length == 0 ? name : char.ToUpperInvariant(text[0]) + text.Substring(1).ToLowerInvariant();
        }

        internal static Thing ForPrefab(int prefabHash)
        {
            Thing thing;
            return ByPrefab.TryGetValue(prefabHash, out thing) ? thing : null;
        }

        internal static Thing ForLocation(string prefabName)
        {
            Thing thing;
            return ByLocation.TryGetValue(prefabName, out thing) ? thing : null;
        }

        internal static Thing Get(string id)
        {
            Thing thing;
            return id != null && ById.TryGetValue(id, out thing) ? thing : null;
        }

        /// <summary>
        /// Exact match only: a combined biome or one not in the list gives index 0, Meadows.
        /// </summary>
        static int IndexOf(Heightmap.Biome biome)
        {
            for (int i = 0; i < Biomes.Length; i++)
            {
                if (Biomes[i] == biome)
                {
                    return i;
                }
            }
            return 0;
        }

        internal static string BiomeName(Heightmap.Biome biome)
        {
            // The three biomes whose enum names are run together get spaced names; the rest use
            // the enum name.
            switch (biome)
            {
                case Heightmap.Biome.DeepNorth:
                    return "Deep North";
                case Heightmap.Biome.AshLands:
                    return "Ashlands";
                case Heightmap.Biome.BlackForest:
                    return "Black Forest";
            }
            return biome.ToString();
        }

        // The config section of a biome, numbered by its place in the list.
        static string Section(Heightmap.Biome biome)
        {
            // Sections start at 03, e.g. Mountain at index 3 gives "06 - Mountain".
            return string.Format("{0:00} - {1}", Array.IndexOf(Biomes, biome) + 3, BiomeName(biome));
        }

        // One section per biome; a key already used in the section gets the thing's kind appended.
        static void BindThing(Heightmap.Biome biome, Thing thing)
        {
            int at = IndexOf(biome);
            // Each slot is bound once per thing.
            if (thing.Slots[at] != null)
            {
                return;
            }
            // an unlisted biome falls back to the first one
            biome = Biomes[at];
            Slot slot = new Slot();
            string section = Section(biome);
            string key = thing.Name;
            // A key already used in the section, e.g. "Tar" taken by a deposit, becomes "Tar
            // (pickup)" for the plant, since plants are shown as "pickup".
            if (!UsedKeys.Add(section + "|" + key))
            {
                key = thing.Name + " (" + (thing.Kind == Kind.Plant ? "pickup" : thing.Kind.ToString().ToLowerInvariant()) + ")";
                UsedKeys.Add(section + "|" + key);
            }
            // The default toggle comes from Defaults for this biome and thing.
            bool defaultOn = Defaults.On(biome, thing);
            // Plants that start off also go to the advanced list.
            bool advanced = thing.Advanced || (thing.Kind == Kind.Plant && !defaultOn);
            // The switch is drawn by Icons.DrawSwitch with this thing and its slot.
            ConfigEntry<bool> toggle = _config.Bind(section, key, defaultOn,
                new ConfigDescription("Pin " + thing.Name.ToLowerInvariant() + " found in the " + BiomeName(biome) + ".",
                null, new ConfigurationManagerAttributes { CustomDrawer = e => Icons.DrawSwitch(e, thing, slot), IsAdvanced = advanced }));
            // Defaults to the thing's AutoColor at bind time; a later change of AutoColor does not
            // reach an existing setting.
            ConfigEntry<Color> tint = _config.Bind(section, key + " color", thing.AutoColor,
                new ConfigDescription("Colour of the " + thing.Name.ToLowerInvariant() + " pin in the " + BiomeName(biome) + " with the white icon style.",
                null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            // Changed defaults are applied to existing settings.
            bool changed;
            // Changed defaults are keyed "Biome|id" and override the setting either way.
            if (NewDefaults && Defaults.Changed.TryGetValue(biome.ToString() + "|" + thing.Id, out changed) && toggle.Value != changed)
            {
                toggle.Value = changed;
            }
            bool changedLater;
            if (NewerDefaults && Defaults.ChangedLater.TryGetValue(biome.ToString() + "|" + thing.Id, out changedLater)
                && !toggle.Value && changedLater)
            {
                // a later change only switches settings back on
                toggle.Value = changedLater;
            }
            // Any toggle change tells listeners to redraw pins.
            toggle.SettingChanged += (_, __) => Changed?.Invoke();
            // Hidden from the settings page; it is set by clicking an icon in the F1 list.
            ConfigEntry<string> icon = _config.Bind(section, key + " icon", "", new ConfigDescription(
                "Icon of the " + thing.Name.ToLowerInvariant() + " pin in the " + BiomeName(biome) + ": empty = by the icon style, "
                + "\"game\" = its game icon, else a white icon's name. Picked by clicking its icon in F1.",
                null, new ConfigurationManagerAttributes { Browsable = false }));
            tint.SettingChanged += (_, __) => Recolored?.Invoke();
            icon.SettingChanged += (_, __) => Changed?.Invoke();
            slot.Toggle = toggle;
            slot.Color = tint;
            slot.Icon = icon;
            // Stored last, when the slot is complete.
            thing.Slots[at] = slot;
        }

        internal static bool IsOn(Heightmap.Biome biome, Thing thing)
        {
            // A null thing is never pinned.
            if (thing == null)
            {
                return false;
            }
            int at = IndexOf(biome);
            if (thing.Slots[at] == null)
            {
                // Binds on demand; a biome outside the list binds and reads the Meadows slot.
                BindThing(Biomes[at], thing);  // a thing seen in a biome it wasn't known in
                // Only a biome the thing was not already known in is learned and saved.
                if ((thing.Biomes & Biomes[at]) == Heightmap.Biome.None)
                {
                    thing.Biomes |= Biomes[at];
                    thing.Learned |= Biomes[at];
                    // Flagged only after the build, so learning while the cache loads writes
                    // nothing.
                    _cacheDirty = Built;
                }
            }
            // By now the slot is bound.
            return thing.Slots[at].Toggle.Value;
        }

        internal static Color ColorOf(Heightmap.Biome biome, Thing thing)
        {
            Slot slot = thing == null ? null : thing.Slots[IndexOf(biome)];
            // An unbound slot gives the thing's AutoColor, and a null thing gives white.
            return slot != null ? slot.Color.Value : thing == null ? Color.white : thing.AutoColor;
        }

        internal static string IconChoice(Heightmap.Biome biome, Thing thing)
        {
            // Null for a null thing or an unbound slot; an empty string means the icon style
            // decides.
            return thing == null ? null : thing.Slots[IndexOf(biome)]?.Icon.Value;
        }
    }
}
