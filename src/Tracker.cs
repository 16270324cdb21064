/*
 * Finds things worth a map pin as the game loads them, and keeps the saved pin records in line
 * with the world. Harmony postfixes on object, location and portal loading add entries to static
 * queues. Tick runs Second once a second, and Second moves queued entries within Plugin.Radius
 * into records through Found. When the world changes, Second saves and clears everything. When a
 * new records key appears, it loads that key's records and runs a one-off pass in a fixed order:
 * the server-only world scan, then spawner naming, merging, adding builds and Morkhalla already on
 * the explored map, and pruning. The scan results last only from ScanWorld to ClearScan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AutoMapPins;

/// <summary>
/// Watches everything that appears in the loaded world and keeps the pin records up to date.
///
/// Discovery is the loading events: ObjectLoaded for every networked object, LocationLoaded for
/// every location and PortalLoaded for every portal. What loads is queued as a candidate and pinned
/// once you come near it. Everything loaded before the mod was ready is added in a sweep on the
/// first second.
///
/// Once a second the records around you are checked: whether their objects are still there, picked,
/// or emptied.
/// </summary>
internal static class Tracker
{
    /// <summary>
    /// Loaded things that are not yet within the radius. Discover walks this list backwards and
    /// removes an entry once it is found or destroyed.
    /// </summary>
    private static readonly List<Candidate> Candidates = new();
    /// <summary>
    /// A set, so a portal reported by both PortalLoaded and the sweep is held only once. Destroyed
    /// portals are dropped in UpdatePortals.
    /// </summary>
    private static readonly HashSet<TeleportWorld> Portals = new();

    /// <summary>
    /// Reads ZNetScene's private map of live instances. SweepLoaded replays each entry through
    /// ObjectLoaded.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
    /// <summary>
    /// Reads ZDOMan's private map of every object it knows. ScanWorld walks all of its values.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> AllObjects =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    /// <summary>
    /// Reads Location's static list of loaded locations, so SweepLoaded can replay them.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<Location>> AllLocations =
        AccessTools.StaticFieldRefAccess<List<Location>>(AccessTools.Field(typeof(Location), "s_allLocations"));

    /// <summary>
    /// Collects frame time for Tick. Tick sets it back to zero on each run, so the part of a second
    /// above 1 is dropped.
    /// </summary>
    private static float _timer;
    /// <summary>
    /// Counts calls to Second, which run about once a second. At 20, records and catalog are saved.
    /// </summary>
    private static float _saveTimer;
    /// <summary>
    /// Set once SweepLoaded has run for the current world. Reset clears it, so the next world is
    /// swept again.
    /// </summary>
    private static bool _swept;

    /// <summary>Seconds since the portal list of the world was last read.</summary>
    private static float _portalTimer = 999f;

    /// <summary>
    /// Whether a spot is explored on your map (Minimap.IsExplored).
    /// </summary>
    private static readonly Func<Minimap, Vector3, bool> Explored =
        AccessTools.MethodDelegate<Func<Minimap, Vector3, bool>>(AccessTools.Method(
            typeof(Minimap), "IsExplored", new[] { typeof(Vector3) }), null, true);

    /// <summary>
    /// Dungeon chests, while they are loaded.
    /// </summary>
    private static readonly List<ZNetView> DungeonChests = new();
    /// <summary>
    /// Seconds spent in a row inside an interior. It goes back to zero as soon as you are outside.
    /// </summary>
    private static float _insideFor;

    /// <summary>
    /// Reused every second. Maintain copies the nearby records in here, so that Gone can remove
    /// records from Records while the loop runs.
    /// </summary>
    private static readonly List<Record> Nearby = new();
    /// <summary>
    /// Reused by Check to collect member IDs whose objects are missing or are picked for good.
    /// </summary>
    private static readonly List<ZDOID> Missing = new();

    /// <summary>
    /// The mark the game puts on a buried treasure map chest.
    /// </summary>
    private static readonly int MapChestMark = StringExtensionMethods.GetStableHashCode("TreasureMapChest.Biome");

    /// <summary>
    /// Filled by ScanWorld: world spawners that have no creator and a specific (not generic)
    /// spawner thing. IdentifySpawners reads it.
    /// </summary>
    private static readonly List<ZDO> ScannedSpawners = new();
    /// <summary>
    /// Filled by ScanWorld with every object whose thing is of kind Built. KnownBuilds reads it.
    /// </summary>
    private static readonly List<ZDO> ScannedBuilds = new();
    /// <summary>
    /// Scan key from KeyOf, then grid cell key, then the positions of objects found in that cell.
    /// PruneGone searches it.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<long, List<Vector3>>> ScannedObjects = new();

    /// <summary>
    /// The ZNet instance last seen by Second. A different instance is taken as a change of world.
    /// </summary>
    private static ZNet _session;
    /// <summary>
    /// Counts exceptions from Second. Only the first three are logged (values 0, 1 and 2 before the
    /// increment).
    /// </summary>
    private static int _errors;

    /// <summary>
    /// Width of a scan grid cell. For example, x = 130 falls in cell floor(130 / 64) = 2 and x =
    /// -10 in cell -1.
    /// </summary>
    private const float ScanCell = 64f;

    /// <summary>
    /// True only after ScanWorld ran through on the server. PruneGone does nothing while it is
    /// false.
    /// </summary>
    private static bool _scanned;
    /// <summary>
    /// Makes the portal count be logged once per world. Reset clears it.
    /// </summary>
    private static bool _portalsLogged;

    /// <summary>
    /// Clears the per-world loading state. _portalTimer goes back to 999 so that the next second
    /// runs KnownPortals at once. It leaves _timer, _saveTimer, _session and the scan results
    /// alone.
    /// </summary>
    internal static void Reset()
    {
        Candidates.Clear();
        Portals.Clear();
        DungeonChests.Clear();
        _swept = false;
        _portalTimer = 999f;
        _portalsLogged = false;
        _insideFor = 0f;
    }

    /// <summary>Every loaded object that could be pinned. Things placed by players are skipped,
    /// except builds and buried map chests.</summary>
    [HarmonyPatch(typeof(ZNetScene), "AddInstance")]
    [HarmonyPostfix]
    private static void ObjectLoaded(ZDO zdo, ZNetView nview)
    {
        // Loads that come before the catalog is built are ignored here. SweepLoaded picks them up
        // later.
        if (!Catalog.Built || zdo == null || nview == null) return;

        // Objects that have a creator were placed by a player. They are skipped unless their thing
        // is of kind Built or they are a buried map chest.
        Thing thing = Catalog.ForPrefab(zdo.GetPrefab());
        if (thing == null || (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L && thing.Kind != Kind.Built
            && !IsMapChest(thing, zdo))) return;

        // Nothing inside an interior becomes a candidate. Only chests are kept there, so
        // CrossOffLooted can check them.
        if (Character.InInterior(zdo.GetPosition()))
        {
            // Inside: a chest is dungeon treasure.
            if (thing.Kind == Kind.Chest) DungeonChests.Add(nview);

            return;
        }

        // Queued with its view. Discover pins it once you are within the radius.
        Candidates.Add(new Candidate { Thing = thing, View = nview });
    }

    /// <summary>
    /// A chest counts as a map chest when its ZDO holds a non-empty string under MapChestMark.
    /// </summary>
    private static bool IsMapChest(Thing thing, ZDO zdo) =>
        thing.Kind == Kind.Chest && !string.IsNullOrEmpty(zdo.GetString(MapChestMark, ""));

    /// <summary>Every loaded location the catalog knows.</summary>
    [HarmonyPatch(typeof(Location), "Awake")]
    [HarmonyPostfix]
    private static void LocationLoaded(Location __instance)
    {
        // The catalog must be built first, as for objects. Locations the catalog does not know are
        // ignored.
        if (!Catalog.Built || __instance == null) return;

        Thing thing = Catalog.ForLocation(Utils.GetPrefabName(__instance.gameObject));
        if (thing != null) Candidates.Add(new Candidate { Thing = thing, Location = __instance });
    }

    /// <summary>Every loaded portal.</summary>
    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    [HarmonyPostfix]
    private static void PortalLoaded(TeleportWorld __instance)
    {
        // Portals are taken whether or not the catalog is built. Whether they are pinned is
        // decided later, in UpdatePortals.
        if (__instance != null) Portals.Add(__instance);
    }

    /// <summary>
    /// Runs the once-a-second work.
    /// </summary>
    internal static void Tick(float deltaTime)
    {
        // For example, frames of 0.4 s give 0.4, 0.8, 1.2. The third frame runs Second and sets
        // the timer to 0, so the 0.2 above the second is lost.
        _timer += deltaTime;
        if (_timer < 1f) return;

        _timer = 0f;

        // An exception in Second is caught here, so one bad second does not stop the following
        // ones.
        try { Second(); }
        catch (Exception error)
        {
            if (_errors++ < 3) Plugin.Log?.LogError($"Auto Map Pins: {error}");
        }
    }

    /// <summary>Everything that was loaded before the mod was ready.</summary>
    private static void SweepLoaded()
    {
        // Set before the walk. The sweep is only tried once per world, even if a step in it fails.
        _swept = true;

        // Walks a ToList snapshot of the instance map, not the live map.
        if (ZNetScene.instance != null)
            foreach (KeyValuePair<ZDO, ZNetView> instance in Instances(ZNetScene.instance).ToList())
                ObjectLoaded(instance.Key, instance.Value);

        // The static list can be null. In that case only objects and portals are swept.
        List<Location> locations = AllLocations();
        if (locations != null)
            foreach (Location location in locations.ToList()) LocationLoaded(location);

        // Finds the portals already present. The set removes any duplicates with those reported by
        // Awake.
        foreach (TeleportWorld portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            PortalLoaded(portal);
    }

    /// <summary>
    /// Does the once-a-second work, but only when the local player and all the game singletons it
    /// uses exist.
    /// </summary>
    private static void Second()
    {
        Player player = Player.m_localPlayer;
        if (player == null || Minimap.instance == null || ZNet.instance == null || WorldGenerator.instance == null
                || ZoneSystem.instance == null || ZDOMan.instance == null) return;

        // Stays on the first world until a new ZNet instance appears. Only a world that follows an
        // earlier one is cleared.
        if (ZNet.instance != _session)
        {
            // A different world: the old one's markers and records go first - every
            // record carries that world's coordinates.
            if (_session != null)
            {
                Records.Save();
                MapPins.Clear();
                Records.Clear();
                Reset();
                Lairs.Reset();
            }
            _session = ZNet.instance;
        }

        // Must succeed before the sweep, because ObjectLoaded and LocationLoaded drop everything
        // while the catalog is not built.
        if (!Catalog.TryBuild()) return;

        if (!_swept) SweepLoaded();

        // With no key, no records can be loaded, so nothing else runs this second.
        string world = Records.CurrentKey();
        if (world == null) return;

        // The order matters. UncoverPlaces runs before markers are redrawn. ScanWorld fills the
        // lists read by IdentifySpawners, KnownBuilds and PruneGone. MergeDoubles comes after
        // IdentifySpawners, because renamed spawner records may now share an ID with a neighbour.
        // ClearScan then frees the scan before everything is redrawn.
        if (world != Records.Key)
        {
            Records.Save();
            MapPins.Clear();
            Records.Load(world);
            Catalog.ForgetUnknown();
            CarturImport.Run();
            ForgetInside();
            UncoverPlaces();
            ScanWorld();
            IdentifySpawners();
            MergeDoubles();
            KnownBuilds();
            KnownMorkhalla();
            PruneGone();
            ClearScan();
            MapPins.RefreshAll();
        }

        // Redraws places when MapPins reports a change to them.
        if (MapPins.PlacesChanged) MapPins.RefreshPlaces();

        Vector3 pos = player.transform.position;
        // Turns queued candidates within the radius into records.
        Discover(pos);

        // Runs every second for loaded portals. KnownPortals, below, reads the world's portal list
        // every five seconds.
        UpdatePortals();

        // Counts seconds. Reset sets it to 999, so the first second of a world passes the check at
        // once.
        _portalTimer++;
        if (_portalTimer >= 5f)
        {
            _portalTimer = 0f;
            KnownPortals();
        }

        // Maintain checks the records near you, then CrossOffLooted looks at dungeon chests. Both
        // use the same player position.
        Maintain(pos);
        CrossOffLooted(pos);

        _saveTimer++;
        if (_saveTimer >= 20f)
        {
            _saveTimer = 0f;
            Records.Save();
            Catalog.SaveIfChanged();
        }
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not skip the entry after the one removed.
    /// </summary>
    private static void Discover(Vector3 pos)
    {
        float radius = Plugin.Radius;

        for (int index = Candidates.Count - 1; index >= 0; index--)
        {
            Candidate candidate = Candidates[index];
            // A candidate whose location or view was destroyed, or whose view is no longer valid,
            // is dropped without being pinned.
            bool gone = candidate.Location != null ? !candidate.Location : candidate.View == null || !candidate.View.IsValid();
            if (gone) { Candidates.RemoveAt(index); continue; }

            Vector3 at = candidate.Location != null ? candidate.Location.transform.position : candidate.View.transform.position;

            // Locations are measured flat (XZ) and objects in 3D. An object 40 to the side and 30
            // below is 50 away, so it stays queued with a radius of 45.
            float distance = candidate.Location != null ? Utils.DistanceXZ(at, pos) : Vector3.Distance(at, pos);
            if (distance > radius) continue;

            // Removed before Found, so each candidate is handled at most once.
            Candidates.RemoveAt(index);
            Found(candidate, at);
        }
    }

    /// <summary>
    /// Tries three things in turn. First a record that already holds this object's ID. Next, the
    /// closest record of the same thing within its spacing, or a generic "spawner" record for
    /// spawners. Only then, with auto-pinning on, a new record.
    /// </summary>
    private static void Found(Candidate candidate, Vector3 at)
    {
        Thing thing = candidate.Thing;
        ZDO zdo = candidate.View != null ? candidate.View.GetZDO() : null;

        // Someone else's buried map chest is not your marker.
        if (zdo != null && IsMapChest(thing, zdo))
        {
            // Only a map chest created by the local player is pinned. Those of other players stop
            // here.
            if (zdo.GetLong(ZDOVars.s_creator, 0L) != Player.m_localPlayer.GetPlayerID()) return;
            // Pinned under the "treasuremap" thing when the catalog has one; otherwise under the
            // chest's own thing.
            thing = Catalog.Get("treasuremap") ?? thing;
        }

        // Locations have no view, so their ID is None. They can only match records by position.
        ZDOID id = zdo != null ? zdo.m_uid : ZDOID.None;

        Record mine = !id.IsNone() ? Records.OfMember(id) : null;
        if (mine != null)
        {
            Identify(mine, thing);
            return;
        }

        Record here = Records.Closest(at, thing.Spacing, thing.Id)
            ?? (thing.Kind == Kind.Spawner ? Records.Closest(at, thing.Spacing, "spawner") : null);
        if (here != null)
        {
            Identify(here, thing);
            // Seeing the thing sets back the unseen count that Maintain and Check use to remove
            // records.
            here.UnseenFor = 0f;
            if (!id.IsNone())
            {
                // Count only grows here. For example, Count 2 and a third member gives Count 3,
                // and the pin is redrawn.
                Records.AddMember(here, id);

                // One more than the record counted: show the count.
                if (here.Members.Count > here.Count)
                {
                    here.Count = here.Members.Count;
                    MapPins.Refresh(here);
                }
            }
            return;
        }

        // Existing records are still joined and named when auto-pinning is off. Only new records
        // need it to be on.
        if (!Plugin.AutoPinning) return;

        // Crops you planted are no find.
        if (thing.Kind == Kind.Plant && Planted(at)) return;

        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(at);
        // Things the catalog does not allow in this biome are not pinned.
        if (!Catalog.IsOn(biome, thing)) return;

        Record record = new() { Thing = thing.Id, Biome = biome, Pos = at };
        if (!id.IsNone()) record.Members.Add(id);
        // A spawner record gets an icon from Catalog.NestIcon, chosen from its prefab.
        if (thing.Kind == Kind.Spawner && zdo != null) record.Icon = Catalog.NestIcon(zdo.GetPrefab(), thing);

        Pickable pickable = thing.Kind == Kind.Plant && candidate.View != null ? candidate.View.GetComponent<Pickable>() : null;
        // A plant whose Pickable has an override name is labelled with that name.
        if (pickable != null && !string.IsNullOrEmpty(pickable.m_overrideName)) record.Label = pickable.m_overrideName;

        // A place that already has a pin of yours nearby is hidden; a boss altar keeps its pin beside
        // the game's boss pin.
        if (thing.Kind == Kind.Place && MapPins.OtherPinNear(at, 25f, bossPins: !Catalog.IsBoss(thing))) record.Deleted = true;

        Records.Add(record);
        MapPins.Refresh(record);
    }

    /// <summary>
    /// Names unnamed spawner pins after the nearest spawner the world scan found.
    /// </summary>
    private static void IdentifySpawners()
    {
        // Only records still under the generic "spawner" thing and not deleted can be named.
        List<Record> unnamed = Records.All.Where(record => record.Thing == "spawner" && !record.Deleted).ToList();
        if (unnamed.Count == 0) return;

        // For each record, the distance to the closest scanned spawner within that spawner's
        // spacing, and the spawner itself.
        Dictionary<Record, KeyValuePair<float, ZDO>> matched = new();

        // ScannedSpawners is filled only on the server. On a client nothing matches, and the log
        // reports 0 named.
        foreach (ZDO zdo in ScannedSpawners)
        {
            // Never null here: ScanWorld adds only objects that have a catalog thing.
            Thing thing = Catalog.ForPrefab(zdo.GetPrefab());
            Vector3 at = zdo.GetPosition();

            foreach (Record record in unnamed)
            {
                float distance = Utils.DistanceXZ(record.Pos, at);
                if (distance > thing.Spacing) continue;
                // Keeps the closer spawner. With hits at 12 and then 7, the one at 7 is kept.
                if (!matched.TryGetValue(record, out KeyValuePair<float, ZDO> held) || distance < held.Key)
                    matched[record] = new KeyValuePair<float, ZDO>(distance, zdo);
            }
        }

        int doubles = 0;
        foreach (KeyValuePair<Record, KeyValuePair<float, ZDO>> match in matched)
        {
            Record record = match.Key;
            ZDO zdo = match.Value.Value;

            // When Records.ClosestSpawner returns a record for this spot and spacing, this record
            // is removed as a double instead of being named.
            if (Records.ClosestSpawner(record.Pos, Catalog.ForPrefab(zdo.GetPrefab()).Spacing, record) != null)
            {
                Gone(record);
                doubles++;
                continue;
            }

            Identify(record, Catalog.ForPrefab(zdo.GetPrefab()));
            Records.AddMember(record, zdo.m_uid);
        }

        // The number named is the number matched less the doubles removed.
        Plugin.Log?.LogInfo(string.Format("Named {0} of {1} spawner pins after what they spawn", matched.Count - doubles, unnamed.Count) +
            (doubles > 0 ? string.Format(", removed {0} doubles.", doubles) : "."));
    }

    /// <summary>
    /// Builds already on your explored map that have no pin yet.
    /// </summary>
    private static void KnownBuilds()
    {
        if (!Plugin.AutoPinning) return;

        int added = 0;
        foreach (ZDO zdo in ScannedBuilds)
        {
            Thing thing = Catalog.ForPrefab(zdo.GetPrefab());
            // Builds already held by a record are skipped.
            if (Records.OfMember(zdo.m_uid) != null) continue;

            Vector3 at = zdo.GetPosition();
            // Only builds on your explored map are pinned. When the IsExplored delegate is null,
            // none are.
            if (Explored == null || !Explored(Minimap.instance, at)) continue;

            // A record of the same thing within spacing takes the build as a member. Its Count is
            // raised to at least the number of members.
            Record near = Records.Closest(at, thing.Spacing, thing.Id);
            if (near != null)
            {
                Records.AddMember(near, zdo.m_uid);
                near.Count = Math.Max(near.Count, near.Members.Count);
                MapPins.Refresh(near);
                continue;
            }

            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(at);
            if (!Catalog.IsOn(biome, thing)) continue;

            // A new build record starts with the build's ID as its only member.
            Record record = new() { Thing = thing.Id, Biome = biome, Pos = at, Members = { zdo.m_uid } };
            Records.Add(record);
            MapPins.Refresh(record);
            added++;
        }

        if (added > 0) Plugin.Log?.LogInfo(string.Format("Pinned {0} sap extractors already on your map.", added));
    }

    /// <summary>
    /// Morkhalla locations already on your explored map that have no pin yet.
    /// </summary>
    private static void KnownMorkhalla()
    {
        if (!Plugin.AutoPinning || Explored == null) return;

        Thing thing = Catalog.Get("place:MorkBorg");
        if (thing == null) return;

        int added = 0;
        // Goes through the zone system's location instances, so Morkhalla that have never loaded
        // are also found.
        foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.m_locationInstances.Values)
        {
            if (instance.m_location == null || Catalog.ForLocation(instance.m_location.m_prefabName) != thing) continue;

            Vector3 at = instance.m_position;
            // Skips a spot that is not explored or that already has a record of this thing within
            // its spacing.
            if (!Explored(Minimap.instance, at) || Records.Closest(at, thing.Spacing, thing.Id) != null) continue;

            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(at);
            if (!Catalog.IsOn(biome, thing)) continue;

            Record record = new() { Thing = thing.Id, Biome = biome, Pos = at };
            // Hidden when another pin lies within 25. Unlike Found, there is no exception for boss
            // pins here.
            if (MapPins.OtherPinNear(at, 25f)) record.Deleted = true;

            Records.Add(record);
            MapPins.Refresh(record);
            added++;
        }

        if (added > 0) Plugin.Log?.LogInfo(string.Format("Pinned {0} Morkhalla already on your map.", added));
    }

    /// <summary>
    /// Removes pins whose thing the world scan no longer finds near them.
    /// </summary>
    private static void PruneGone()
    {
        // Runs only after a server scan. On a client, records are never pruned here.
        if (!_scanned) return;

        List<Record> gone = new();
        foreach (Record record in Records.All)
        {
            Thing thing = Catalog.Get(record.Thing);
            // A record is kept when its thing is unknown or not scannable. It is also kept when
            // the scan found no object at all under its key, since the key then has no entry.
            if (thing == null || !Scannable(thing) || !ScannedObjects.TryGetValue(KeyOf(thing), out Dictionary<long, List<Vector3>> cells)) continue;

            // A reach of at least 6, even for things with a smaller spacing.
            float reach = Mathf.Max(thing.Spacing, 6f);
            // Searches the record's own cell and its eight neighbours (3 × 3). This covers any
            // position within one cell width (64) of the record.
            int cellX = Mathf.FloorToInt(record.Pos.x / ScanCell);
            int cellZ = Mathf.FloorToInt(record.Pos.z / ScanCell);
            bool found = false;

            for (int x = cellX - 1; x <= cellX + 1 && !found; x++)
                for (int z = cellZ - 1; z <= cellZ + 1 && !found; z++)
                {
                    // Same cell key as ScanWorld: x shifted into the high 32 bits, XOR z as an
                    // unsigned 32-bit value. For x = 2, z = -1 that is (2 << 32) ^ 0xFFFFFFFF.
                    if (!cells.TryGetValue((long)x << 32 ^ (uint)z, out List<Vector3> spots)) continue;

                    foreach (Vector3 spot in spots)
                        if (Utils.DistanceXZ(spot, record.Pos) <= reach)
                        {
                            found = true;
                            break;
                        }
                }

            if (!found) gone.Add(record);
        }

        // Removed after the loop, because Gone changes Records.All, which the loop walks.
        foreach (Record record in gone) Gone(record);

        if (gone.Count > 0)
            Plugin.Log?.LogInfo(string.Format("Removed {0} pins of things no longer in the world (mined, destroyed, picked).", gone.Count));
    }

    /// <summary>Kinds whose presence the world scan can confirm.</summary>
    private static bool Scannable(Thing thing) =>
        thing.Kind == Kind.Deposit || thing.Kind == Kind.Beehive || thing.Kind == Kind.Plant ||
        thing.Kind == Kind.Spawner || thing.Kind == Kind.Chest || thing.Kind == Kind.Built;

    /// <summary>The scan key of a thing - deposits are all one, and so are spawners.</summary>
    private static string KeyOf(Thing thing)
    {
        // All spawners share one key and all deposits share one key. A record of any spawner or
        // deposit is therefore confirmed by any object of that group.
        if (thing.Kind == Kind.Spawner) return "spawner";
        if (thing.Kind == Kind.Deposit) return "deposit";
        return thing.Id;
    }

    /// <summary>
    /// Reads every object of the world, on the server only: spawners, builds, and the positions of
    /// every kind a record of yours has.
    /// </summary>
    private static void ScanWorld()
    {
        // Clears old results first. On a client it returns with _scanned false, so spawner naming,
        // build pinning and pruning find nothing to work on.
        ClearScan();
        if (!ZNet.instance.IsServer()) return;

        // Positions are kept only for keys that some record uses. Spawners and builds are
        // collected no matter what.
        HashSet<string> wanted = new();
        foreach (Record record in Records.All)
        {
            Thing thing = Catalog.Get(record.Thing);
            if (thing != null && Scannable(thing)) wanted.Add(KeyOf(thing));
        }

        foreach (ZDO zdo in AllObjects(ZDOMan.instance).Values)
        {
            Thing thing = Catalog.ForPrefab(zdo.GetPrefab());
            if (thing == null) continue;

            // Map chests are scanned under the "treasuremap" thing when there is one, to match how
            // Found records them.
            if (IsMapChest(thing, zdo)) thing = Catalog.Get("treasuremap") ?? thing;

            // Only spawners with no creator and a specific thing can name records. A generic
            // "spawner" has nothing to name them after.
            if (thing.Kind == Kind.Spawner && thing.Id != "spawner" && zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                ScannedSpawners.Add(zdo);

            // Builds are collected whatever their creator, because KnownBuilds pins player-made
            // builds.
            if (thing.Kind == Kind.Built) ScannedBuilds.Add(zdo);

            if (!Scannable(thing)) continue;

            string key = KeyOf(thing);
            if (!wanted.Contains(key)) continue;

            // A picked thing that never grows back is gone.
            if (thing.Kind == Kind.Plant && thing.RespawnMinutes <= 0f && zdo.GetBool(ZDOVars.s_picked, false)) continue;

            Vector3 at = zdo.GetPosition();
            if (!ScannedObjects.TryGetValue(key, out Dictionary<long, List<Vector3>> cells))
                ScannedObjects[key] = cells = new Dictionary<long, List<Vector3>>();

            // The cell of the position, built the same way as the lookup in PruneGone.
            long cell = (long)Mathf.FloorToInt(at.x / ScanCell) << 32 ^ (uint)Mathf.FloorToInt(at.z / ScanCell);
            if (!cells.TryGetValue(cell, out List<Vector3> spots))
                cells[cell] = spots = new List<Vector3>();

            spots.Add(at);
        }

        _scanned = true;
    }

    private static void ClearScan()
    {
        _scanned = false;
        ScannedSpawners.Clear();
        ScannedBuilds.Clear();
        ScannedObjects.Clear();
    }

    /// <summary>Removes pins that lie inside dungeons.</summary>
    private static void ForgetInside()
    {
        // Portal records are kept even when they lie inside an interior.
        List<Record> inside = Records.All.Where(record => !record.IsPortal && Character.InInterior(record.Pos)).ToList();
        foreach (Record record in inside) Gone(record);

        if (inside.Count > 0) Plugin.Log?.LogInfo(string.Format("Removed {0} pins inside dungeons.", inside.Count));
    }

    /// <summary>
    /// Once per world: places that were hidden because of a pin of yours nearby come back.
    /// </summary>
    private static void UncoverPlaces()
    {
        // A marker file per world. It is written after the pass, so the pass runs once per world,
        // whatever it finds.
        string done = Path.Combine(Records.Folder, Records.Key + ".uncovered");
        if (File.Exists(done)) return;

        List<Vector3> handPins = new();
        // Reads a tab-separated file. Fields 1 and 3 are x and z. Lines with fewer than four
        // fields, or with numbers that do not parse, are skipped. Height is set to 0 because only
        // flat distance is used.
        string handPinsFile = Path.Combine(Records.Folder, Records.Key + ".hand-pins.txt");
        if (File.Exists(handPinsFile))
            foreach (string line in File.ReadAllLines(handPinsFile))
            {
                string[] parts = line.Split('\t');
                if (parts.Length > 3 &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                    float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    handPins.Add(new Vector3(x, 0f, z));
            }

        int uncovered = 0;
        foreach (Record record in Records.All)
        {
            // Only hidden place records can come back. Portals and other kinds are left as they
            // are.
            if (!record.Deleted || record.IsPortal) continue;
            if (Catalog.Get(record.Thing)?.Kind != Kind.Place) continue;

            // A place comes back when it lies within 25 (flat) of another map pin or of a listed
            // hand pin.
            if (MapPins.OtherPinNear(record.Pos, 25f) || handPins.Any(at => Utils.DistanceXZ(at, record.Pos) < 25f))
            {
                record.Deleted = false;
                Records.Dirty = true;
                uncovered++;
            }
        }

        File.WriteAllText(done, "1");

        if (uncovered > 0) Plugin.Log?.LogInfo(string.Format("{0} places that were hidden by a pin of yours are back.", uncovered));
    }

    /// <summary>
    /// Inside a dungeon for five seconds: when every loaded chest near the dungeon's pin is empty,
    /// the pin is crossed off.
    /// </summary>
    private static void CrossOffLooted(Vector3 pos)
    {
        // Drops chests whose views were destroyed or are no longer valid before counting them.
        DungeonChests.RemoveAll(view => view == null || !view.IsValid());

        // Stepping outside sets the count back, so the five seconds must be spent inside in a row.
        if (!Character.InInterior(pos))
        {
            _insideFor = 0f;
            return;
        }

        _insideFor++;
        // The count keeps rising while crossing off is switched off. Switching it on while inside
        // acts at once.
        if (_insideFor < 5f || !Plugin.CrossOffLooted) return;

        // The closest unchecked, non-portal dungeon record within 150 of you.
        Record dungeon = null;
        float nearest = 150f;
        foreach (Record record in Records.Near(pos, 150f, null))
        {
            if (record.Checked || record.IsPortal || !Catalog.IsDungeon(Catalog.Get(record.Thing))) continue;

            float distance = Utils.DistanceXZ(record.Pos, pos);
            if (distance < nearest)
            {
                nearest = distance;
                dungeon = record;
            }
        }

        if (dungeon == null) return;

        // Any loaded chest within 150 of the dungeon pin that still holds items stops the check. A
        // chest with a null inventory counts as empty, because null > 0 is false.
        int chests = 0;
        foreach (ZNetView view in DungeonChests)
        {
            Container container = view.GetComponent<Container>();
            if (container == null || Utils.DistanceXZ(view.transform.position, dungeon.Pos) >= 150f) continue;

            chests++;
            if (container.GetInventory()?.NrOfItems() > 0) return;
        }

        // With no loaded chests near the pin, there is nothing to judge, so the dungeon is left as
        // it is.
        if (chests == 0) return;

        dungeon.Checked = true;
        Records.Dirty = true;
        MapPins.Refresh(dungeon);
        Plugin.Log?.LogInfo("Crossed off " + Catalog.Get(dungeon.Thing)?.Name + ": no loot left inside.");
    }

    /// <summary>
    /// Merges records of the same thing that lie within its spacing of each other.
    /// </summary>
    private static void MergeDoubles()
    {
        // Walks a copy of Records.All, because Gone removes records during the loop.
        int merged = 0;

        foreach (Record record in Records.All.ToList())
        {
            // Skips a record that was already merged into an earlier one.
            if (!Records.All.Contains(record)) continue;

            Thing thing = record.IsPortal ? null : Catalog.Get(record.Thing);
            if (thing == null && !record.IsPortal) continue;

            // Portals merge with another portal record within 1. Other records merge with a record
            // of the same thing within its spacing. Only the first match is merged on each pass.
            Record other = record.IsPortal
                ? Records.Near(record.Pos, 1f, "portal").FirstOrDefault(near => near != record)
                : Records.Near(record.Pos, thing.Spacing, thing.Id).FirstOrDefault(near => near != record);
            if (other == null) continue;

            // Takes the members before the other record is removed. The survivor is hidden if
            // either of the two was hidden.
            List<ZDOID> members = other.Members.ToList();
            record.Deleted |= other.Deleted;
            Gone(other);
            foreach (ZDOID id in members) Records.AddMember(record, id);

            MapPins.Refresh(record);
            merged++;
        }

        if (merged > 0) Plugin.Log?.LogInfo(string.Format("Merged {0} double pins.", merged));
    }

    /// <summary>
    /// Names an unnamed spawner record after what it spawns.
    /// </summary>
    private static void Identify(Record record, Thing thing)
    {
        // Only turns a generic "spawner" record into a specific spawner thing. Label and Icon are
        // cleared so the pin follows the new thing.
        if (thing.Kind != Kind.Spawner || record.Thing != "spawner" || thing.Id == "spawner") return;

        record.Thing = thing.Id;
        record.Label = null;
        record.Icon = null;
        Records.Dirty = true;
        MapPins.Refresh(record);
    }

    /// <summary>Whether a spot is cultivated ground or inside a player base.</summary>
    private static bool Planted(Vector3 at)
    {
        // True when the heightmap at the spot is cultivated, or when the spot lies inside a
        // PlayerBase effect area.
        Heightmap heightmap = Heightmap.FindHeightmap(at);
        return (heightmap != null && heightmap.IsCultivated(at)) ||
            EffectArea.IsPointInsideArea(at, EffectArea.Type.PlayerBase, 0f) != null;
    }

    /// <summary>Pins every loaded portal and keeps its name up to date.</summary>
    private static void UpdatePortals()
    {
        // Destroyed portals compare equal to null in Unity, so they leave the set here.
        Portals.RemoveWhere(portal => portal == null);
        if (!Plugin.PortalsOn) return;

        foreach (TeleportWorld portal in Portals)
        {
            ZNetView view = portal.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;

            ZDO zdo = view.GetZDO();
            string tag = zdo.GetString(ZDOVars.s_tag, "");

            // Matches by member ID first. If none, a memberless portal record within 3 takes this
            // portal as its member.
            Record record = Records.OfMember(zdo.m_uid);
            if (record == null)
            {
                record = Records.Near(portal.transform.position, 3f, "portal").FirstOrDefault(near => near.Members.Count == 0);
                if (record != null) Records.AddMember(record, zdo.m_uid);
            }

            // With no match, a new portal record is made, labelled with the portal's tag.
            if (record == null)
            {
                Vector3 at = portal.transform.position;
                record = new Record { Thing = "portal", Biome = WorldGenerator.instance.GetBiome(at), Pos = at, Label = tag };
                record.Members.Add(zdo.m_uid);
                Records.Add(record);
                MapPins.Refresh(record);
            }
            else if ((record.Label ?? "") != tag)
            {
                // A changed tag is handled first. PortalLink.Update is asked only when the label
                // is already current.
                record.Label = tag;
                Records.Dirty = true;
                MapPins.Refresh(record);
            }
            else if (PortalLink.Update(record)) MapPins.Refresh(record);
        }
    }

    /// <summary>
    /// Pins the world's portals that lie on your explored map, and on the server removes
    /// portal pins whose portals are all gone.
    /// </summary>
    private static void KnownPortals()
    {
        // Reads the world's portal list, so portals far away are pinned once their spot is
        // explored.
        if (!Plugin.PortalsOn) return;

        bool server = ZNet.instance.IsServer();
        List<ZDO> portals = ZDOMan.instance.GetPortalList();

        // Logs the totals once per world.
        if (!_portalsLogged)
        {
            _portalsLogged = true;
            Plugin.Log?.LogInfo(string.Format("Portals: {0} in the world, {1} on your explored map.", portals.Count,
                portals.Count(zdo => zdo != null && Explored != null && Explored(Minimap.instance, zdo.GetPosition()))));
        }

        foreach (ZDO zdo in portals)
        {
            if (zdo == null) continue;

            string tag = zdo.GetString(ZDOVars.s_tag, "");
            Record record = Records.OfMember(zdo.m_uid);
            if (record == null)
            {
                Vector3 at = zdo.GetPosition();
                // Portals on spots you have not explored are skipped until you explore them.
                if (Explored == null || !Explored(Minimap.instance, at)) continue;

                // A memberless portal record within 3 takes the portal. Otherwise a new record is
                // made and the label check is skipped.
                record = Records.Near(at, 3f, "portal").FirstOrDefault(near => near.Members.Count == 0);
                if (record != null) Records.AddMember(record, zdo.m_uid);
                else
                {
                    record = new Record { Thing = "portal", Biome = WorldGenerator.instance.GetBiome(at), Pos = at, Label = tag };
                    record.Members.Add(zdo.m_uid);
                    Records.Add(record);
                    MapPins.Refresh(record);
                    continue;
                }
            }

            // Same rule as UpdatePortals: the label is updated first, otherwise the link is
            // checked.
            if ((record.Label ?? "") != tag)
            {
                record.Label = tag;
                Records.Dirty = true;
                MapPins.Refresh(record);
            }
            else if (PortalLink.Update(record)) MapPins.Refresh(record);
        }

        // Only the server removes portal records, and only those whose members all return a null
        // ZDO. Records with no members are kept.
        if (!server) return;

        foreach (Record gone in Records.All.Where(record => record.IsPortal && record.Members.Count > 0 &&
                record.Members.All(id => ZDOMan.instance.GetZDO(id) == null)).ToList())
            Gone(gone);
    }

    /// <summary>
    /// Checks the records around you whose zone is loaded. A record without objects that stays
    /// unseen for five seconds close to you is removed.
    /// </summary>
    private static void Maintain(Vector3 pos)
    {
        // Game time in ticks, the unit Check compares with pickedTime.
        float radius = Plugin.Radius;
        long now = ZNet.instance.GetTime().Ticks;

        Nearby.Clear();
        Nearby.AddRange(Records.Near(pos, radius, null));

        foreach (Record record in Nearby)
        {
            // Records in zones that are not loaded cannot be judged, so they are skipped.
            if (!ZoneSystem.instance.IsZoneLoaded(record.Pos)) continue;

            Thing thing = record.IsPortal ? null : Catalog.Get(record.Thing);
            // Places and unknown things are never removed here. Portals are checked with a null
            // thing.
            if (!record.IsPortal && (thing == null || thing.Kind == Kind.Place)) continue;

            // A memberless record counts only when within 80% of the radius (80 for a radius of
            // 100). The count is not set back when you walk away; Found sets it back. At 5 the
            // record is removed.
            if (record.Members.Count == 0)
            {
                if (Utils.DistanceXZ(record.Pos, pos) > radius * 0.8f) continue;

                record.UnseenFor++;
                if (record.UnseenFor >= 5f) Gone(record);
            }
            else Check(record, thing, now);
        }
    }

    /// <summary>
    /// Whether a record's objects are still there, picked, or emptied.
    /// </summary>
    private static void Check(Record record, Thing thing, long now)
    {
        // Decides whether the record's objects are missing, picked or emptied, and updates the
        // record to match.
        List<ZDOID> missing = Missing;
        missing.Clear();

        int present = 0;
        // The earliest regrow time among picked members. long.MaxValue means no member is picked.
        long regrowsAt = long.MaxValue;
        bool anyUnpicked = false;
        // Starts true for chests. Any member whose container is not loaded, or has no inventory,
        // or holds items, makes it false.
        bool emptied = thing != null && thing.Kind == Kind.Chest;

        foreach (ZDOID id in record.Members)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // A member whose ZDO is not found counts as missing.
            if (zdo == null)
            {
                missing.Add(id);
                continue;
            }

            if (thing != null && thing.Kind == Kind.Plant)
            {
                // Picked and never regrowing counts as missing. Picked and regrowing adds
                // pickedTime plus the respawn time: 30 minutes adds 30 × 60 × 10,000,000 =
                // 18,000,000,000 ticks.
                bool picked = zdo.GetBool(ZDOVars.s_picked, false);
                if (picked && thing.RespawnMinutes <= 0f)
                {
                    missing.Add(id);
                    continue;
                }

                if (picked)
                    regrowsAt = Math.Min(regrowsAt, zdo.GetLong(ZDOVars.s_pickedTime, 0L) + TimeSpan.FromMinutes(thing.RespawnMinutes).Ticks);
                else
                    anyUnpicked = true;
            }

            if (emptied)
            {
                // Needs the live instance. An unloaded chest counts as not emptied.
                GameObject instance = ZNetScene.instance.FindInstance(id);
                Container container = instance != null ? instance.GetComponent<Container>() : null;
                if (container == null || container.GetInventory() == null || container.GetInventory().NrOfItems() > 0)
                    emptied = false;
            }

            present++;
        }

        // After three seconds in a row with missing members, they are removed. Without missing
        // members the count goes back to 0.
        if (missing.Count > 0)
        {
            record.UnseenFor++;
            if (record.UnseenFor >= 3f)
            {
                foreach (ZDOID id in missing) Records.RemoveMember(record, id);
                record.UnseenFor = 0f;

                // When no member was present, the whole record is removed.
                if (present == 0)
                {
                    Gone(record);
                    return;
                }

                // Count shrinks to the remaining members, but not below 1. For example, Count 4
                // with 2 members left gives 2.
                if (thing != null && record.Count > record.Members.Count)
                {
                    record.Count = Math.Max(1, record.Members.Count);
                    MapPins.Refresh(record);
                }
            }
        }
        else record.UnseenFor = 0f;

        if (thing != null && thing.Kind == Kind.Plant && thing.RespawnMinutes > 0f)
        {
            // Faded until the earliest regrow time only while every present member is picked. It
            // is 0 when any is unpicked or none is picked.
            long fadedUntil = anyUnpicked || regrowsAt == long.MaxValue ? 0L : regrowsAt;
            if (fadedUntil != record.FadedUntil)
            {
                record.FadedUntil = fadedUntil;
                Records.Dirty = true;
                MapPins.Redraw();
            }
        }

        // The emptied flag changes only while at least one chest member is present.
        if (thing != null && thing.Kind == Kind.Chest && present > 0 && emptied != record.Emptied)
        {
            record.Emptied = emptied;
            Records.Dirty = true;
            MapPins.Refresh(record);
            MapPins.Redraw();
        }
    }

    /// <summary>
    /// Removes the record's marker from the map before removing the record itself.
    /// </summary>
    private static void Gone(Record record)
    {
        MapPins.Forget(record);
        Records.Remove(record);
    }

    /// <summary>
    /// One queued find. Locations fill Location, and objects fill View.
    /// </summary>
    private sealed class Candidate
    {
        public Thing Thing;
        public ZNetView View;
        public Location Location;
    }
}
