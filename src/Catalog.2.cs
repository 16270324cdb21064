/*
 * Builds a catalog of every kind of thing worth a map pin, from the game's zone spawn lists,
 * creature spawn tables and scene prefabs, and binds one set of BepInEx config entries per thing
 * and biome. Bind loads a tab-separated cache first, so toggles exist before any world is loaded,
 * and TryBuild later rebuilds from the live game, letting the first sighting of each id replace
 * its cached definition before rebinding and saving. Every classifier (vegetation, locations,
 * pickups, spawners, deposits, chests) funnels through Add, which creates or merges entries and
 * fills the id and name indexes, while ByPrefab and ByLocation map game objects onto those
 * entries. IsOn binds toggles lazily and learns biomes the tables did not list, marking the cache
 * dirty so SaveIfChanged writes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;
using FentetorCore;

namespace AutoMapPins
{
    /// <summary>
    /// Everything that can show on the map, as the game knows it: the world's generated
    /// content (locations, vegetation, deposits, spawners), plus the things any world has
    /// (chests, spawners).
    /// </summary>
    static class Catalog
    {
        /// <summary>
        /// Raised from the toggle and icon settings' change handlers bound in BindThing; Recolored
        /// is raised only by the colour settings.
        /// </summary>
        internal static event Action Changed;
        internal static event Action Recolored;

        internal const string ChestId = "chest";
        internal const string MapChestId = "treasuremap";
        internal const string SpawnerId = "spawner";
        internal const string PortalId = "portal";
        internal const string MorkhallaId = "place:MorkBorg";

        /// <summary>
        /// Keyed by catalog id, which carries a kind prefix such as "plant:", "place:", "deposit:",
        /// "spawner:" or "built:"; the cache, BindAll and the icon pass all iterate it.
        /// </summary>
        internal static readonly Dictionary<string, Thing> ById = new Dictionary<string, Thing>();
        /// <summary>
        /// Keyed by the stable hash of a prefab name; several prefabs may share one Thing, such as
        /// every chest-like container, or an outcrop and the rock it breaks into.
        /// </summary>
        static readonly Dictionary<int, Thing> ByPrefab = new Dictionary<int, Thing>();
        /// <summary>
        /// Keyed by the full location prefab name, so each numbered variant resolves to the one
        /// entry built for its stem.
        /// </summary>
        static readonly Dictionary<string, Thing> ByLocation = new Dictionary<string, Thing>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Display names and labels; the first Thing to claim a name keeps it (see Named).
        /// </summary>
        static readonly Dictionary<string, Thing> ByName = new Dictionary<string, Thing>();
        /// <summary>
        /// Holds "section|key" pairs already bound, so a second thing with the same name in one
        /// section gets a suffixed key.
        /// </summary>
        static readonly HashSet<string> UsedKeys = new HashSet<string>();
        /// <summary>
        /// The order here sets the section numbers, the slot index used by IndexOf and Slots, and
        /// the order toggles are bound in.
        /// </summary>
        internal static readonly Heightmap.Biome[] Biomes = {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean
        };
        /// <summary>
        /// The OR of every listed biome; example: Meadows | BlackForest | ... | Ocean. Used for
        /// chests and to mask spawn-table biomes.
        /// </summary>
        static Heightmap.Biome AllBiomes { get { return Biomes.Aggregate(Heightmap.Biome.None, (a, b) => a | b); } }

        /// <summary>
        /// Set only by TryBuild; once true TryBuild returns at once and IsOn starts marking the
        /// cache dirty.
        /// </summary>
        internal static bool Built { get; private set; }
        /// <summary>
        /// Set by Bind; TryBuild refuses to run while it is null, since BindThing binds through it.
        /// </summary>
        static FentetorCore.ModuleConfig _config;

        /// <summary>When set, the stored picks listed in the changed defaults are put back to their new default.</summary>
        internal static bool NewDefaults;

        /// <summary>The boss altars.</summary>
        internal static bool IsBoss(Thing thing) { return thing != null && Bosses.Contains(thing.Id); }
        /// <summary>
        /// Matched against full catalog ids, which is why each carries the "place:" prefix.
        /// </summary>
        static readonly HashSet<string> Bosses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "place:Eikthyrnir", "place:GDKing", "place:Bonemass", "place:Dragonqueen",
            "place:GoblinKing", "place:Mistlands_DvergrBossEntrance", "place:FaderLocation"
        };

        /// <summary>Where the adventures are: caves, crypts and the like.</summary>
        internal static bool IsDungeon(Thing thing)
        {
            // Unanchored match anywhere in the id, so "place:SunkenCrypt" counts through "Crypt"
            // and "place:MorkBorg" through "MorkBorg".
            return thing != null && thing.Kind == Kind.Place && Dungeon.IsMatch(thing.Id);
        }

        /// <summary>Dungeons, and the camps and villages: where there is
        /// something to clear out.</summary>
        internal static bool IsLair(Thing thing)
        {
            // && binds tighter than ||, so this reads as a dungeon, or a non-null place whose id
            // holds "Camp" or "Village", such as "place:GoblinCamp".
            return IsDungeon(thing) || thing != null && thing.Kind == Kind.Place && Camp.IsMatch(thing.Id);
        }

        static readonly Regex Dungeon = new Regex(
            "(Crypt|Cave|Cavern|Mine|Hole|Tunnel|Dungeon|Fortress|Tomb|Dvergr|MorkBorg)",
            RegexOptions.IgnoreCase);
        static readonly Regex Camp = new Regex("(Camp|Village)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Plain items are default off as vegetation pickups, skipped outright as scene pickups,
        /// and passed over when NotableDrop picks a deposit's item.
        /// </summary>
        static readonly HashSet<string> Plain = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Stone", "Flint",
            "Resin", "Grausten", "Feathers", "BoneFragments", "StoneRock", "Snowball", "FirCone"
        };
        /// <summary>
        /// Minor items are still cataloged but start switched off.
        /// </summary>
        static readonly HashSet<string> Minor = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Lantern", "Tankard_dvergr", "FishingRod", "Wisp", "FaderEmber", "Turnip", "Carrot", "Onion",
            "Kale", "Poteitr", "OatSeeds", "Coal"
        };
        /// <summary>
        /// The fallback biome for pickups and in-location deposits whose prefab got none from the
        /// vegetation lists, keyed by item name.
        /// </summary>
        static readonly Dictionary<string, Heightmap.Biome> Homes = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase)
        {
            { "SurtlingCore", Heightmap.Biome.BlackForest }, { "Guck", Heightmap.Biome.Swamp }, { "IronScrap", Heightmap.Biome.Swamp },
            { "DragonEgg", Heightmap.Biome.Mountain }, { "Crystal", Heightmap.Biome.Mountain }, { "Obsidian", Heightmap.Biome.Mountain },
            { "WolfHairBundle", Heightmap.Biome.Mountain }, { "GoblinTotem", Heightmap.Biome.Plains }, { "Tar", Heightmap.Biome.Plains },
            { "Barley", Heightmap.Biome.Plains }, { "Flax", Heightmap.Biome.Plains }, { "BlackCore", Heightmap.Biome.Mistlands },
            { "RoyalJelly", Heightmap.Biome.Mistlands }, { "Softtissue", Heightmap.Biome.Mistlands }, { "Coins", Heightmap.Biome.Mistlands },
            { "Lantern", Heightmap.Biome.Mistlands }, { "Tankard_dvergr", Heightmap.Biome.Mistlands }, { "MoltenCore", Heightmap.Biome.AshLands },
            { "SulfurStone", Heightmap.Biome.AshLands }, { "VoltureEgg", Heightmap.Biome.AshLands }, { "BellFragment", Heightmap.Biome.AshLands },
            { "FlametalOreNew", Heightmap.Biome.AshLands }, { "GoldOre", Heightmap.Biome.DeepNorth }
        };
        /// <summary>
        /// Spawners of these creature name tokens start switched off.
        /// </summary>
        static readonly HashSet<string> TameCreatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "$enemy_chicken", "$enemy_hen", "$animal_fish4", "$animal_fish4_cave"
        };
        /// <summary>
        /// Player-built pieces looked up by prefab name and cataloged as Kind.Built in the
        /// Mistlands.
        /// </summary>
        static readonly string[] Builds = { "piece_sapcollector" };
        /// <summary>
        /// Prefabs treated as deposits though they carry no mine rock; they still need a notable
        /// drop in NotableDrop to be cataloged.
        /// </summary>
        static readonly HashSet<string> Props = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GuckSack", "GuckSack_small", "Charred_altar_bellfragment"
        };
        /// <summary>
        /// Names and icons by location stem or full prefab name; Label, when set, becomes the pin
        /// label, and On defaults to true through Known.
        /// </summary>
        static readonly Dictionary<string, Known> Places = new Dictionary<string, Known>(StringComparer.OrdinalIgnoreCase)
        {
            { "Crypt", new Known { Name = "Burial Chambers", Icon = "TrophySkeleton" } },
            { "SunkenCrypt", new Known { Name = "Crypt", Icon = "TrophyDraugr" } },
            { "TrollCave", new Known { Name = "Troll Cave", Icon = "TrophyFrostTroll" } },
            { "MountainCave", new Known { Name = "Frost Cave", Icon = "TrophyCultist" } },
            { "Mistlands_DvergrTownEntrance", new Known { Name = "Infested Mine", Icon = "TrophySeeker" } },
            { "CharredFortress", new Known { Name = "Charred Fortress", Icon = "TrophyCharredMelee" } },
            { "MorgenHole", new Known { Name = "Putrid Hole", Icon = "TrophyMorgen" } },
            { "Hildir_crypt", new Known { Name = "Smouldering Tomb", Icon = "TrophySkeletonHildir" } },
            { "Hildir_cave", new Known { Name = "Howling Cavern", Icon = "TrophyCultist_Hildir" } },
            { "Hildir_plainsfortress", new Known { Name = "Sealed Tower", Icon = "TrophyGoblinBruteBrosBrute" } },
            { "MorkBorg", new Known { Name = "Morkhalla", Icon = "TrophyBlob_Morkhalla" } },
            { "TheHole", new Known { Name = "Winding Tunnels" } },
            { "Eikthyrnir", new Known { Name = "Eikthyr altar", Label = "Eikthyr", Icon = "TrophyEikthyr" } },
            { "GDKing", new Known { Name = "The Elder altar", Label = "The Elder", Icon = "TrophyTheElder" } },
            { "Bonemass", new Known { Name = "Bonemass altar", Label = "Bonemass", Icon = "TrophyBonemass" } },
            { "Dragonqueen", new Known { Name = "Moder altar", Label = "Moder", Icon = "TrophyDragonQueen" } },
            { "GoblinKing", new Known { Name = "Yagluth altar", Label = "Yagluth", Icon = "TrophyGoblinKing" } },
            { "Mistlands_DvergrBossEntrance", new Known { Name = "The Queen altar", Label = "The Queen", Icon = "TrophySeekerQueen" } },
            { "FaderLocation", new Known { Name = "Fader altar", Label = "Fader", Icon = "TrophyFader" } },
            { "Vendor_BlackForest", new Known { Name = "Haldor", Icon = "Coins" } },
            { "Hildir_camp", new Known { Name = "Hildir", Icon = "Coins" } },
            { "BogWitch_Camp", new Known { Name = "Bog Witch", Icon = "Coins" } },
            { "GoblinCamp", new Known { Name = "Fuling village", Icon = "TrophyGoblin" } },
            { "WoodVillage", new Known { Name = "Draugr village", Icon = "TrophyDraugr" } },
            { "WoodFarm", new Known { Name = "Abandoned farm", Icon = "TrophyDraugr" } },
            { "TarPit", new Known { Name = "Tar pit", Icon = "Tar" } },
            { "DrakeNest", new Known { Name = "Drake nest", Icon = "DragonEgg" } },
            { "InfestedTree", new Known { Name = "Guck tree", Icon = "Guck" } },
            { "Mistlands_Giant", new Known { Name = "Giant remains", Icon = "Softtissue" } },
            { "PlaceofMystery", new Known { Name = "Place of Mystery" } },
            { "Mistlands_Excavation", new Known { Name = "Dvergr excavation", Icon = "BlackCore" } },
            { "Mistlands_Harbour", new Known { Name = "Dvergr harbour", Icon = "BlackCore" } },
            { "Mistlands_GuardTower", new Known { Name = "Dvergr tower", Icon = "BlackCore" } }
        };
        /// <summary>
        /// Anchored at the start: locations matching it are never cataloged.
        /// </summary>
        static readonly Regex Skip = new Regex("^(StartTemple|Meteorite|Vegvisir_.*Placeholder)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Every matching location collapses into one "place:Runestone" entry in AddLocation.
        /// </summary>
        static readonly Regex Runestone = new Regex("^(Runestone|Vegvisir)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Spells out the multi-word biomes; any other biome uses its enum name.
        /// </summary>
        internal static string BiomeName(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.DeepNorth: return "Deep North";
                case Heightmap.Biome.AshLands: return "Ashlands";
                case Heightmap.Biome.BlackForest: return "Black Forest";
                default: return biome.ToString();
            }
        }

        /// <summary>In the order of <see cref="Biomes"/>: the number keeps the sections
        /// sorted that way.</summary>
        static string Section(Heightmap.Biome biome)
        {
            // Meadows at index 0 gives "03 - Meadows" and Ocean at index 8 gives "11 - Ocean"; the
            // two-digit padding keeps text sorting in Biomes order.
            return string.Format("{0:00} - {1}", Array.IndexOf(Biomes, biome) + 3, BiomeName(biome));
        }

        internal static void Bind(ModuleConfig config)
        {
            // Loading the cache here binds toggles for every cached entry right away.
            _config = config;
            LoadCache();
        }

        // What the world has is saved, so the toggles can be bound before a world is loaded.
        static string CachePath { get { return Path.Combine(Records.Folder, "catalog.txt"); } }
        /// <summary>
        /// The first line of the file must start with this text exactly, or the whole file is
        /// ignored, so changing it discards any existing cache.
        /// </summary>
        const string CacheHeader = "# Fentetor's Auto Map Pins v4:";
        /// <summary>
        /// Set by IsOn when a biome is learned after the build, and cleared at the start of
        /// SaveCache.
        /// </summary>
        static bool _cacheDirty;
        /// <summary>
        /// True only while Build runs, so Add knows a sighting should replace the cached
        /// definition.
        /// </summary>
        static bool _building;
        /// <summary>
        /// Ids seen so far in the current rebuild; cleared once the build finishes.
        /// </summary>
        static readonly HashSet<string> Fresh = new HashSet<string>();

        sealed class Known { public string Name, Icon, Label; public bool On = true; }
        /// <summary>
        /// For these ids the cached name and label are replaced by the text here and the default is
        /// forced on, whatever the cache holds.
        /// </summary>
        static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>
        {
            { "place:MorkBorg", "Morkhalla" }, { "place:TheHole", "Winding Tunnels" }
        };

        static void LoadCache()
        {
            // No cache file: nothing is bound until TryBuild succeeds.
            if (!File.Exists(CachePath)) return;
            var invariant = CultureInfo.InvariantCulture;
            var lines = File.ReadAllLines(CachePath);
            if (lines.Length == 0 || !lines[0].StartsWith(CacheHeader, StringComparison.Ordinal)) return;
            foreach (var line in lines)
            {
                // Skips blank and '#' lines, which includes the header, since CacheHeader begins
                // with '#'.
                if (line.Length == 0 || line[0] == '#') continue;
                // Fields in SaveCache's order: 0 id, 1 name, 2 label, 3 kind, 4 biome bits, 5 on
                // flag, 6 respawn, 7 spacing, 8 icon, 9 colour, 10 learned biomes.
                var field = line.Split('\t');
                Kind kind;
                int biomes;
                float respawn, spacing;
                // A row with fewer than ten fields, or an unparsable kind, biome, respawn or
                // spacing, is dropped without notice; the eleventh field is optional.
                if (field.Length < 10 || !Enum.TryParse(field[3], out kind)
                    || !int.TryParse(field[4], NumberStyles.Integer, invariant, out biomes)
                    || !float.TryParse(field[6], NumberStyles.Float, invariant, out respawn)
                    || !float.TryParse(field[7], NumberStyles.Float, invariant, out spacing)) continue;
                // Names lose markup through NoTags and an empty icon field becomes null; _building
                // is false here, so a repeated id only ORs its biomes into the first row.
                string known;
                // the cached definition: a rebuild at world load replaces it
                var thing = Add(field[0], Renamed.TryGetValue(field[0], out known) ? known : NoTags(field[1]), Renamed.TryGetValue(field[0], out known) ? known : field[2], kind,
                    (Heightmap.Biome)biomes, Renamed.TryGetValue(field[0], out known) || field[5] == "1", respawn, spacing,
                    field[8].Length > 0 ? field[8] : null);
                // The colour is stored without '#', so one is added back; a value that fails to
                // parse leaves the default colour and ColorKnown unset.
                Color color;
                if (ColorUtility.TryParseHtmlString("#" + field[9], out color)) { thing.AutoColor = color; thing.ColorKnown = true; }
                int learned; // the biomes it was found in outside the spawn tables
                if (field.Length > 10 && int.TryParse(field[10], NumberStyles.Integer, invariant, out learned))
                    thing.Learned = (Heightmap.Biome)learned;
            }
            // Binds toggles for the loaded entries before any world exists.
            BindAll();
        }

        /// <summary>Saves the catalog, only if something was learned since the last save.</summary>
        internal static void SaveIfChanged()
        {
            if (_cacheDirty) SaveCache();
        }

        static void SaveCache()
        {
            // Cleared before writing, so a failed write is not retried until something else
            // dirties the cache.
            _cacheDirty = false;
            var invariant = CultureInfo.InvariantCulture;
            var lines = new List<string>
            {
                CacheHeader + " what can be found per biome (rebuilt at every world load): id, name, label, kind, biomes, on, respawn, spacing, icon, colour, biomes found in outside the spawn tables"
            };
            // The field order must match the indexes LoadCache reads; numbers use the invariant
            // culture and the colour is RGB hex without '#'.
            foreach (var thing in ById.Values)
                lines.Add(string.Join("\t", thing.Id, thing.Name, thing.Label, thing.Kind.ToString(),
                    ((int)thing.Biomes).ToString(invariant), thing.DefaultOn ? "1" : "0",
                    thing.RespawnMinutes.ToString(invariant), thing.Spacing.ToString(invariant),
                    thing.IconItem ?? "", ColorUtility.ToHtmlStringRGB(thing.AutoColor),
                    ((int)thing.Learned).ToString(invariant)));
            // An IOException is logged as a warning and the file stays as it was; any other
            // exception reaches the caller.
            try
            {
                Directory.CreateDirectory(Records.Folder);
                File.WriteAllLines(CachePath, lines);
            }
            catch (IOException e) { Plugin.Log?.LogWarning("Could not save the catalog: " + e.Message); }
        }

        // The toggles are made from what the catalog holds, biome by biome, sorted by name.
        static void BindAll()
        {
            // BindThing returns early for slots already bound, so running this again after a
            // rebuild binds only new thing and biome pairs; config entries appear in this
            // biome-then-name order.
            foreach (var biome in Biomes)
                foreach (var thing in ById.Values.Where(t => ((int)t.Biomes & (int)biome) != 0).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
                    BindThing(biome, thing);
        }

        internal static bool TryBuild()
        {
            if (Built) return true;
            var zones = ZoneSystem.instance;
            var scene = ZNetScene.instance;
            var items = ObjectDB.instance;
            // Returns false until the zone system, scene and item database exist, the item list is
            // filled and Bind has run, so it can be called again until it succeeds.
            if (zones == null || scene == null || items == null || items.m_items.Count == 0 || _config == null) return false;
            // The finally resets _building even when Build throws; Built then stays false and a
            // later call tries again.
            _building = true;
            try { Build(zones, scene); }
            finally { _building = false; }
            // sprites are needed from here on
            foreach (var thing in ById.Values) Icons.Prepare(thing);
            // Binds biomes gained in the rebuild; cached entries never seen in it stay in ById
            // with their cached definition.
            BindAll();
            // Emptying Fresh makes later Add calls merge biomes instead of replacing definitions.
            Fresh.Clear();
            Built = true;
            SaveCache();
            Plugin.Log?.LogInfo("Catalog: " + ById.Count + " kinds of things over " + Biomes.Length + " biomes.");
            return true;
        }

        // what each biome spawns, from ZoneSystem's own lists
        static void Build(ZoneSystem zones, ZNetScene scene)
        {
            // Biomes of prefabs named only by disabled vegetation entries, ORed per prefab, used
            // later as the biome of those scene prefabs.
            var homes = new Dictionary<string, Heightmap.Biome>();
            // a single entry stands for spawners with no creature of their own
            Add(SpawnerId, "Spawners", "Spawner", Kind.Spawner, Heightmap.Biome.None, true, 0f, 6f, null);
            foreach (var entry in zones.m_vegetation)
            {
                if (entry == null || entry.m_prefab == null) continue;
                // Enabled entries are cataloged now; disabled ones only add to homes, for example
                // a disabled Swamp entry and a disabled Plains entry give that prefab Swamp |
                // Plains.
                if (entry.m_enable) AddVegetation(entry.m_prefab, entry.m_biome);
                else { Heightmap.Biome prior; homes[entry.m_prefab.name] = (prior = homes.TryGetValue(entry.m_prefab.name, out prior) ? prior : Heightmap.Biome.None) | entry.m_biome; }
            }
            foreach (var entry in zones.m_locations)
                if (entry != null && entry.m_enable && !string.IsNullOrEmpty(entry.m_prefabName)) AddLocation(entry.m_prefabName, entry.m_biome);
            // outside the spawn lists: chests in every biome
            var chest = Add(ChestId, "Treasure chests", "$piece_chestwood", Kind.Chest, AllBiomes, true, 0f, 3f, "piece_chest_wood");
            // Only while a particular plugin is loaded: every biome but Ocean.
            if (Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot"))
                Add(MapChestId, "Treasure map chests", "Treasure map chest", Kind.Chest, AllBiomes & ~Heightmap.Biome.Ocean, true, 0f, 3f, "piece_chest_wood");
            var creatures = CreatureHomes(zones);
            // built pieces worth a pin are asked for by name
            foreach (var name in Builds)
            {
                // Built pieces are mapped before the scene pass, so their prefab hashes are
                // already in ByPrefab and skipped there.
                var wood = scene.GetPrefab(name)?.GetComponent<Piece>();
                if (wood != null) ByPrefab[StringExtensionMethods.GetStableHashCode(name)] =
                    Add("built:" + name, Localized(wood.m_name, Pretty(name)), wood.m_name, Kind.Built, Heightmap.Biome.Mistlands, true, 0f, 8f, name);
            }
            // the rest of the scene's prefabs, those not mapped yet
            foreach (var prefab in scene.m_prefabs)
            {
                // Prefabs mapped by vegetation or built pieces are skipped, so those earlier
                // classifications and biomes stand.
                if (prefab == null || ByPrefab.ContainsKey(StringExtensionMethods.GetStableHashCode(prefab.name))) continue;
                Heightmap.Biome biome;
                // TryGetValue leaves biome as None when the prefab is not in homes.
                homes.TryGetValue(prefab.name, out biome);
                var pickable = prefab.GetComponent<Pickable>();
                if (pickable != null) { AddPickup(prefab, pickable, biome); continue; }
                // A non-tombstone container with "Chest" in its name that is not a "piece_" prefab
                // maps onto the shared chest entry.
                if (prefab.GetComponent<Container>() != null && prefab.GetComponent<TombStone>() == null
                    && prefab.name.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0 && !prefab.name.StartsWith("piece_", StringComparison.OrdinalIgnoreCase)) { ByPrefab[StringExtensionMethods.GetStableHashCode(prefab.name)] = chest; continue; }
                // Checked after pickables and chests, so a piece carrying either was already
                // handled above.
                if (prefab.GetComponent<Piece>() != null) continue;
                // Shares the "beehive" id with vegetation hives, so both merge into one entry.
                if (WildBeehive(prefab)) ByPrefab[StringExtensionMethods.GetStableHashCode(prefab.name)] =
                    Add("beehive", "Beehive", "$piece_beehive", Kind.Beehive, Heightmap.Biome.Meadows, true, 0f, 15f, "Honey");
                else if (prefab.GetComponent<SpawnArea>() != null || prefab.GetComponent<CreatureSpawner>() != null) AddSpawner(prefab, biome, creatures);
                else if (prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<MineRock>() != null || Fractured(prefab) != null || Props.Contains(prefab.name)) AddDeposit(prefab, biome, true);
            }
        }

        /// <summary>
        /// Pickables with an item become plants (Plain items default off), beehives share one
        /// entry, SpawnArea prefabs become spawners, and anything else is tried as a deposit, which
        /// may be skipped for lack of a notable drop.
        /// </summary>
        static void AddVegetation(GameObject prefab, Heightmap.Biome biome)
        {
            var pickable = prefab.GetComponent<Pickable>();
            if (pickable != null && pickable.m_itemPrefab != null)
            {
                var item = pickable.m_itemPrefab.GetComponent<ItemDrop>();
                // Returns without mapping the prefab, so the scene pass looks at it again with
                // only the disabled-vegetation biome.
                if (item == null) return;
                var plant = Add("plant:" + item.name, Localized(item.m_itemData.m_shared.m_name, Pretty(item.name)), item.m_itemData.m_shared.m_name, Kind.Plant, biome,
                    !Plain.Contains(item.name), pickable.m_respawnTimeMinutes, 12f, item.name);
                ByPrefab[StringExtensionMethods.GetStableHashCode(prefab.name)] = plant;
                // The pickable's override name also resolves to this plant through ForName.
                Named(pickable.m_overrideName, plant);
                return;
            }
            var hive = prefab.GetComponent<Beehive>();
            if (hive != null) { ByPrefab[StringExtensionMethods.GetStableHashCode(prefab.name)] =
                Add("beehive", "Beehive", string.IsNullOrEmpty(hive.m_name) ? "$piece_beehive" : hive.m_name, Kind.Beehive, biome, true, 0f, 15f, "Honey"); return; }
            // No creature table is passed, so the spawner's biome is the vegetation entry's own.
            if (prefab.GetComponent<SpawnArea>() != null) { AddSpawner(prefab, biome, null); return; }
            // No Homes fallback here: the vegetation entry's biome is used as given.
            AddDeposit(prefab, biome, false);
        }

        /// <summary>A wild beehive drops its queen when it is broken.</summary>
        static bool WildBeehive(GameObject prefab)
        {
            // Any missing level in the chain gives null and so false.
            var drops = prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed?.m_drops;
            return drops != null && drops.Any(drop => drop.m_item != null && drop.m_item.name == "QueenBee");
        }

        /// <summary>The biomes each creature's spawn tables allow it in. A creature found in
        /// more than three biomes gets none.</summary>
        static Dictionary<string, Heightmap.Biome> CreatureHomes(ZoneSystem zones)
        {
            var homes = new Dictionary<string, Heightmap.Biome>();
            // The spawn lists come from the SpawnSystem on the zone control prefab; without one
            // the result is empty.
            var system = zones.m_zoneCtrlPrefab != null ? zones.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
            if (system?.m_spawnLists == null) return homes;
            foreach (var list in system.m_spawnLists)
                if (list?.m_spawners != null)
                    foreach (var data in list.m_spawners)
                        if (data != null && data.m_enabled && data.m_prefab != null)
                        { Heightmap.Biome prior; homes[data.m_prefab.name] = (prior = homes.TryGetValue(data.m_prefab.name, out prior) ? prior : Heightmap.Biome.None) | (data.m_biome & AllBiomes); }
            foreach (var name in homes.Keys.ToList()) // a creature of that many biomes says nothing about where its spawner is
                if (Biomes.Count(biome => (homes[name] & biome) != 0) > 3) homes[name] = Heightmap.Biome.None;
            return homes;
        }

        static void AddSpawner(GameObject prefab, Heightmap.Biome biome, Dictionary<string, Heightmap.Biome> creatures)
        {
            var id = StringExtensionMethods.GetStableHashCode(prefab.name);
            // Takes the first SpawnArea prefab that has a Character; if there is none, the ??
            // falls back to the CreatureSpawner's creature.
            var spawned = prefab.GetComponent<SpawnArea>()?.m_prefabs?.Select(data => data?.m_prefab).FirstOrDefault(p => p != null && p.GetComponent<Character>() != null) ?? prefab.GetComponent<CreatureSpawner>()?.m_creaturePrefab;
            var creature = spawned != null ? spawned.GetComponent<Character>()?.m_name : null;
            if (string.IsNullOrEmpty(creature)) { ByPrefab[id] = Get(SpawnerId); return; } // a spawner with no creature in it
            // The creature tables are consulted only when the prefab had no biome, and not at all
            // on the vegetation path.
            if (biome == Heightmap.Biome.None && creatures != null) creatures.TryGetValue(spawned.name, out biome);
            var drop = spawned.GetComponent<CharacterDrop>()?.m_drops?.Select(d => d?.m_prefab).FirstOrDefault(p => p != null && p.name.StartsWith("Trophy", StringComparison.Ordinal)); // its trophy stands in as its icon
            // The id drops the token's leading '$', and every spawner prefab of the same creature
            // shares it; example: prefab "Troll" with no translation is named "Troll spawner".
            var thing = Add("spawner:" + creature.TrimStart('$'), Localized(creature, Pretty(spawned.name)) + " spawner", creature, Kind.Spawner, biome, !TameCreatures.Contains(creature), 0f, 20f, null);
            // Add passes no icon, so the first rebuild sighting clears IconItem and the trophy
            // then fills it in again.
            if (thing.IconItem == null && drop != null) thing.IconItem = drop.name;
            ByPrefab[id] = thing;
        }

        /// <summary>Records of spawners the catalog does not know are handed to the shared spawner entry.</summary>
        internal static void ForgetUnknownSpawners()
        {
            // Only records whose entry id starts with "spawner:" and is missing from ById are
            // moved, and moving any marks the records dirty.
            foreach (var record in Records.All)
                if (record.Thing.StartsWith("spawner:", StringComparison.Ordinal) && !ById.ContainsKey(record.Thing))
                { record.Thing = SpawnerId; Records.Dirty = true; }
        }

        static void AddPickup(GameObject prefab, Pickable pickable, Heightmap.Biome biome)
        {
            var item = pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            // Unlike vegetation, Plain items found only in the scene are not cataloged at all.
            if (item == null || Plain.Contains(item.name)) return;
            // The Homes fallback applies only when neither the vegetation lists nor homes gave a
            // biome.
            if (biome == Heightmap.Biome.None) Homes.TryGetValue(item.name, out biome);
            var plant = Add("plant:" + item.name, Localized(item.m_itemData.m_shared.m_name, Pretty(item.name)), item.m_itemData.m_shared.m_name, Kind.Plant, biome,
                !Minor.Contains(item.name), pickable.m_respawnTimeMinutes, 12f, item.name);
            ByPrefab[StringExtensionMethods.GetStableHashCode(prefab.name)] = plant;
            Named(pickable.m_overrideName, plant);
        }

        static void AddDeposit(GameObject prefab, Heightmap.Biome biome, bool insideLocations)
        {
            var drop = NotableDrop(prefab, out var deposit, out var fractured);
            if (drop == null) return;
            // The Homes fallback applies only to deposits from the scene pass, not vegetation
            // ones.
            if (insideLocations && biome == Heightmap.Biome.None) Homes.TryGetValue(drop.name, out biome);
            // A rock named by a "$piece_" token is keyed by the rest of the token after those 7
            // characters, so "$piece_abc" gives "deposit:abc"; any other deposit is keyed by its
            // drop, so rocks dropping the same item share one entry.
            var tag = deposit != null && deposit.StartsWith("$piece_", StringComparison.Ordinal);
            var thing = Add("deposit:" + (tag ? deposit.Substring(7) : drop.name),
                Localized(tag ? deposit : drop.m_itemData.m_shared.m_name, Pretty(drop.name)), string.IsNullOrEmpty(deposit) ? drop.m_itemData.m_shared.m_name : deposit,
                Kind.Deposit, biome, !Minor.Contains(drop.name), 0f, 10f, drop.name);
            ByPrefab[StringExtensionMethods.GetStableHashCode(prefab.name)] = thing;
            if (fractured != null) ByPrefab[StringExtensionMethods.GetStableHashCode(fractured.name)] = thing; // what is left behind when it breaks carries the same pin
        }

        /// <summary>The mineable rock an outcrop turns into when destroyed, null otherwise
        /// (the common case).</summary>
        static GameObject Fractured(GameObject prefab)
        {
            var spawn = prefab.GetComponent<Destructible>()?.m_spawnWhenDestroyed;
            // Only an object spawned on destruction that is itself a mine rock counts; anything
            // else gives null.
            return spawn != null && (spawn.GetComponent<MineRock5>() != null || spawn.GetComponent<MineRock>() != null) ? spawn : null;
        }

        /// <summary>The deposit's name (a rock's name tag) and the first
        /// notable item it drops.</summary>
        static ItemDrop NotableDrop(GameObject prefab, out string name, out GameObject fractured)
        {
            // Stays null for deposits read from a plain destruction drop table, which carries no
            // name.
            name = null;
            // an outcrop is read through the rock it breaks into
            fractured = Fractured(prefab);
            if (fractured != null) prefab = fractured;
            DropTable table = null;
            var rock = prefab.GetComponent<MineRock5>();
            var outcrop = prefab.GetComponent<MineRock>();
            var destroyed = prefab.GetComponent<DropOnDestroyed>();
            // MineRock5 is tried first, then MineRock, then a destruction drop table, which needs
            // a Destructible as well.
            if (rock != null) { table = rock.m_dropItems; name = rock.m_name; }
            else if (outcrop != null) { table = outcrop.m_dropItems; name = outcrop.m_name; }
            else if (destroyed != null && prefab.GetComponent<Destructible>() != null) table = destroyed.m_dropWhenDestroyed;
            if (table?.m_drops == null) return null;
            // The first drop in table order whose item has an ItemDrop and is not Plain wins; null
            // when every drop is plain or lacks an item.
            foreach (var drop in table.m_drops)
            {
                var item = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
                if (item != null && !Plain.Contains(item.name)) return item;
            }
            return null;
        }

        /// <summary>The game's words when it has them, else the fallback.</summary>
        static string Localized(string token, string fallback)
        {
            // Only '$' tokens are translated, and only once localization exists.
            if (string.IsNullOrEmpty(token) || token[0] != '$' || Localization.instance == null) return fallback;
            var text = NoTags(Localization.instance.Localize(token));
            // A translation that is empty or starts with '[' is not used, and the fallback is
            // returned instead.
            return !string.IsNullOrEmpty(text) && text[0] != '[' ? text : fallback;
        }

        static void AddLocation(string prefabName, Heightmap.Biome biome)
        {
            if (Skip.IsMatch(prefabName)) return;
            // numbered variants of a location share one entry
            var stem = Regex.Replace(prefabName, @"[_\d]+$", "");
            // The stem is looked up first, then the full prefab name.
            if (!Places.TryGetValue(stem, out var known))
                if (!Places.TryGetValue(prefabName, out known))
                {
                    var runestone = Runestone.IsMatch(stem);
                    // unknown locations are named from their prefab, without the biome prefix
                    known = new Known { Name = runestone ? "Runestone" : Pretty(Regex.Replace(stem, @"^(Mistlands|Ashlands|AshLands|DeepNorth|Meadows|BlackForest|Swamp|Mountain|Plains)_", "")), On = runestone || Dungeon.IsMatch(stem) };
                    if (runestone) stem = "Runestone";
                }
            // Every variant's full name maps to the same Thing; the label falls back to the name,
            // and places use a spacing of 40.
            ByLocation[prefabName] = Add("place:" + stem, known.Name, known.Label ?? known.Name, Kind.Place, biome, known.On, 0f, 40f, known.Icon);
        }

        /// <summary>
        /// Outside a rebuild a repeated id only ORs in the new biome; in a rebuild its first
        /// sighting overwrites every field but Id, Name, colour and Learned, with Learned kept
        /// among the biomes.
        /// </summary>
        static Thing Add(string id, string name, string label, Kind kind, Heightmap.Biome biome, bool on, float respawn, float spacing, string icon)
        {
            Thing found;
            if (ById.TryGetValue(id, out found))
            {
                if (_building && Fresh.Add(id)) // the first sighting in a rebuild replaces the cached definition
                { found.Label = label; found.Kind = kind; found.Biomes = biome | found.Learned; found.DefaultOn = on; found.RespawnMinutes = respawn; found.Spacing = spacing; found.IconItem = icon; }
                else found.Biomes |= biome; // another generator of the same thing
                return found;
            }
            // New ids are marked fresh too, so their later sightings in the same build merge
            // instead of resetting.
            if (_building) Fresh.Add(id);
            found = new Thing { Id = id, Name = name, Label = label, Kind = kind, Biomes = biome, DefaultOn = on, RespawnMinutes = respawn, Spacing = spacing, IconItem = icon };
            ById[id] = found;
            // Both name and label are indexed, each only if no Thing claimed it first.
            Named(name, found);
            Named(label, found);
            return found;
        }

        static void Named(string name, Thing thing)
        {
            // First come wins, so the order of Add calls decides which Thing a shared name
            // resolves to.
            if (!string.IsNullOrEmpty(name) && !ByName.ContainsKey(name)) ByName[name] = thing;
        }

        internal static Thing ForName(string name)
        {
            // Null for an empty or unknown name.
            return string.IsNullOrEmpty(name) || !ByName.TryGetValue(name, out var thing) ? null : thing;
        }

        static string NoTags(string text)
        {
            // Removes anything between angle brackets, leaving the text between tags.
            return text == null ? null : Regex.Replace(text, "<[^>]*>", "");
        }

        static string Pretty(string name)
        {
            // Underscores become spaces and breaks are put between lower and upper case and before
            // digits: "Mistlands_GuardTower" becomes "Mistlands guard tower" and "Cave2" "Cave 2".
            var spaced = Regex.Replace(name.Replace('_', ' '), "(?<=[a-z])(?=[A-Z])|(?<=[A-Za-z])(?=\\d)", " ").Trim();
            spaced = Regex.Replace(spaced, "\\s+", " ");
            return spaced.Length == 0 ? name : char.ToUpperInvariant(spaced[0]) + spaced.Substring(1).ToLowerInvariant();
        }

        internal static Thing ForPrefab(int prefabHash) { return ByPrefab.TryGetValue(prefabHash, out var thing) ? thing : null; }
        internal static Thing ForLocation(string prefabName) { return ByLocation.TryGetValue(prefabName, out var thing) ? thing : null; }
        internal static Thing Get(string id) { return id != null && ById.TryGetValue(id, out var thing) ? thing : null; }

        #region per-biome toggles

        /// <summary>
        /// A biome not in the list, such as None or a combination of biomes, falls back to index 0,
        /// the Meadows slot.
        /// </summary>
        static int IndexOf(Heightmap.Biome biome)
        {
            for (int i = 0; i < Biomes.Length; i++) if (Biomes[i] == biome) return i;
            return 0;
        }
        // each biome lives in its own section; a name already used in a section gets its kind appended
        static void BindThing(Heightmap.Biome biome, Thing thing)
        {
            int index = IndexOf(biome);
            // Each thing is bound at most once per biome slot.
            if (thing.Slots[index] != null) return;
            // Normalizes to the listed biome, so a biome that fell back in IndexOf is bound under
            // Meadows.
            biome = Biomes[index];
            var slot = new Slot();
            var section = Section(biome);
            var key = thing.Name;
            // Example: a plant and a deposit both named "Amber" in one section give keys "Amber"
            // and "Amber (deposit)"; a suffixed plant key reads "(pickup)".
            if (!UsedKeys.Add(section + "|" + key)) { key = thing.Name + " (" + (thing.Kind == Kind.Plant ? "pickup" : thing.Kind.ToString().ToLowerInvariant()) + ")"; UsedKeys.Add(section + "|" + key); }
            slot.Toggle = _config.Bind(section, key,
                Defaults.On(biome, thing),
                new ConfigDescription("Pin " + thing.Name.ToLowerInvariant() + " found in the " + BiomeName(biome) + ".", null,
                    new ConfigurationManagerAttributes { CustomDrawer = e => Icons.DrawSwitch(e, thing, slot) }));
            // The default colour is the thing's colour at binding time; the entry only shows among
            // advanced settings.
            slot.Color = _config.Bind(section, key + " color", thing.AutoColor,
                new ConfigDescription("Colour of the " + thing.Name.ToLowerInvariant() + " pin in the " + BiomeName(biome) + " with the white icon style.", null,
                    new ConfigurationManagerAttributes { IsAdvanced = true }));
            // a stored pick whose default has changed is put back to the new default
            if (NewDefaults && Defaults.Changed.TryGetValue(((Heightmap.Biome)biome).ToString() + "|" + thing.Id, out bool preference) && slot.Toggle.Value != preference) slot.Toggle.Value = preference;
            slot.Toggle.SettingChanged += (_, __) => Changed?.Invoke();
            slot.Icon = _config.Bind(section, key + " icon", "",
                new ConfigDescription("Icon of the " + thing.Name.ToLowerInvariant() + " pin in the " + BiomeName(biome) + ": empty = by the icon style, \"game\" = its game icon, else a white icon's name. Picked by clicking its icon in F1.", null,
                    new ConfigurationManagerAttributes { Browsable = false })); // picked from the toggle's drawer only
            slot.Color.SettingChanged += (_, __) => Recolored?.Invoke();
            slot.Icon.SettingChanged += (_, __) => Changed?.Invoke();
            // The slot is stored last, so until this line the thing counts as unbound for this
            // biome.
            thing.Slots[index] = slot;
        }

        /// <summary>Whether the world should show this thing on this biome; binds its toggle on first asking.</summary>
        internal static bool IsOn(Heightmap.Biome biome, Thing thing)
        {
            if (thing == null) return false;
            int i = IndexOf(biome);
            if (thing.Slots[i] == null)
            {
                BindThing(Biomes[i], thing);
                // A thing seen in a biome its tables left out gains it in Biomes and Learned; the
                // cache is marked dirty only after the build, since TryBuild saves anyway.
                if ((thing.Biomes & Biomes[i]) == 0) { thing.Biomes |= Biomes[i]; thing.Learned |= Biomes[i]; _cacheDirty = Built; } // found where the tables said it is not
            }
            return thing.Slots[i].Toggle.Value;
        }

        /// <summary>The pin's colour on this biome's page.</summary>
        internal static Color ColorOf(Heightmap.Biome biome, Thing thing)
        {
            var slot = thing != null ? thing.Slots[IndexOf(biome)] : null;
            // Without a bound slot the thing's own colour is used, and white when there is no
            // thing.
            return slot != null ? slot.Color.Value : (thing != null ? thing.AutoColor : Color.white);
        }

        /// <summary>The icon picked on this biome's page: "game" for the game's icon, else a white icon's name, "" for what the icon style says; null when there is no page yet.</summary>
        internal static string IconChoice(Heightmap.Biome biome, Thing thing)
        {
            if (thing == null) return null;
            var slot = thing.Slots[IndexOf(biome)];
            // Unlike IsOn, this never binds a slot.
            return slot != null ? slot.Icon.Value : null;
        }

        #endregion
    }
}
