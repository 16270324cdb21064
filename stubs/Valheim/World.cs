// Stand-in for Valheim (the game, host, not rebuilt): the networked world - ZDOs, ZDOMan, ZNetView, ZNetScene, ZNet, ZoneSystem, WorldGenerator, Heightmap, Utils.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // The game's deterministic string hash (prefab names, ZDO keys).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i + 1 < str.Length) hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    // "Rock_3(Clone)" and "Rock_3 (1)" both give "Rock_3".
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static readonly Vector2i zero = new(0, 0);
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
}

// A networked object's data: prefab, position and key/value pairs keyed by stable hashes.
public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    internal bool m_valid = true;
    private readonly Dictionary<int, int> m_ints = new();
    private readonly Dictionary<int, long> m_longs = new();
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, string> m_strings = new();

    public ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; m_position = position; m_prefab = prefab; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;

    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int def = 0) => m_ints.TryGetValue(hash, out int v) ? v : def;
    public int GetInt(string name, int def = 0) => GetInt(name.GetStableHashCode(), def);
    public long GetLong(int hash, long def = 0) => m_longs.TryGetValue(hash, out long v) ? v : def;
    public long GetLong(string name, long def = 0) => GetLong(name.GetStableHashCode(), def);
    public float GetFloat(int hash, float def = 0f) => m_floats.TryGetValue(hash, out float v) ? v : def;
    public float GetFloat(string name, float def = 0f) => GetFloat(name.GetStableHashCode(), def);
    public string GetString(int hash, string def = "") => m_strings.TryGetValue(hash, out string v) ? v : def;
    public string GetString(string name, string def = "") => GetString(name.GetStableHashCode(), def);
    public bool GetBool(int hash, bool def = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : def;
    public bool GetBool(string name, bool def = false) => GetBool(name.GetStableHashCode(), def);

    public override string ToString() => $"ZDO {m_uid} prefab {m_prefab} at {m_position}";
}

// Every ZDO of the world, loaded or not. Not a component: ZDOMan.Create() / ZDOMan.Reset() by the host.
public class ZDOMan
{
    private static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    // Prefab hashes counted as portals besides prefabs with a TeleportWorld or named portal*.
    public readonly HashSet<int> m_portalPrefabs = new();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public static ZDOMan Create(long sessionID = 1) => s_instance = new ZDOMan(sessionID);
    public static void Reset() => s_instance = null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Gone from the world: the ZDO leaves the table and its instance, if loaded, is destroyed.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        ZNetScene.instance?.RemoveObject(zdo);
    }

    public List<ZDO> GetPortalList() => m_objectsByID.Values.Where(zdo => IsPortal(zdo.GetPrefab())).ToList();

    public IEnumerable<ZDO> AllZDOs => m_objectsByID.Values;

    private bool IsPortal(int prefabHash)
    {
        if (m_portalPrefabs.Contains(prefabHash)) return true;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
        return prefab != null && (prefab.GetComponent<TeleportWorld>() != null
            || prefab.name.StartsWith("portal", StringComparison.OrdinalIgnoreCase));
    }
}

public class ZNetView : MonoBehaviour
{
    // The ZDO the next ZNetView to wake takes (set by ZNetScene around Instantiate, as the game does).
    internal static ZDO m_initZDO;
    private ZDO m_zdo;

    /// <summary>
    /// A view that wakes without m_initZDO keeps no ZDO in this stub, so GetZDO stays null and
    /// IsValid stays false; the game's ZNetView normally makes a new ZDO for itself in that case.
    /// </summary>
    private void Awake()
    {
        if (m_initZDO == null) return;
        m_zdo = m_initZDO;
        m_initZDO = null;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
}

// Prefabs and the loaded instances of ZDOs.
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (!m_namedPrefabs.TryGetValue(hash, out GameObject prefab) || prefab == null || prefab.name.GetStableHashCode() != hash)
        {
            m_namedPrefabs.Clear();
            foreach (GameObject p in m_prefabs)
                if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
            m_namedPrefabs.TryGetValue(hash, out prefab);
        }
        return prefab;
    }

    // Called by ZNetView.Awake when an object is spawned or loaded (patched by name).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView held) && ReferenceEquals(held, nview)) m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    internal void RemoveObject(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null) Destroy(view.gameObject);
        }
    }

    // ---- host-facing ----

    // A new object in the world: its ZDO, then its instance (AddInstance runs as it wakes).
    public GameObject Spawn(string prefabName, Vector3 pos)
    {
        GameObject prefab = GetPrefab(prefabName) ?? throw new ArgumentException("No prefab named " + prefabName);
        return Spawn(prefab, pos);
    }

    public GameObject Spawn(GameObject prefab, Vector3 pos)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        return Load(ZDOMan.instance.CreateNewZDO(pos, prefab.name.GetStableHashCode()));
    }

    // An object only in the world's data, not loaded (for instance a portal far away).
    public ZDO Place(string prefabName, Vector3 pos) => ZDOMan.instance.CreateNewZDO(pos, prefabName.GetStableHashCode());

    // Loads a ZDO's object into the scene, as when its zone comes into range. Returns the loaded one if already there.
    public GameObject Load(ZDO zdo)
    {
        ZNetView loaded = FindInstance(zdo);
        if (loaded != null) return loaded.gameObject;
        GameObject prefab = GetPrefab(zdo.GetPrefab()) ?? throw new ArgumentException("No prefab for " + zdo);
        // The clone is made inactive so that it is in place before it wakes, as Instantiate(prefab, pos, rot) is in the game.
        bool active = prefab.activeSelf;
        prefab.SetActive(false);
        GameObject go;
        try { go = Instantiate(prefab); }
        finally { prefab.SetActive(active); }
        go.transform.position = zdo.GetPosition();
        ZNetView.m_initZDO = zdo;
        try
        {
            go.SetActive(true);
            if (go.GetComponent<ZNetView>() == null) go.AddComponent<ZNetView>();
        }
        finally { ZNetView.m_initZDO = null; }
        return go;
    }

    // The object leaves the scene (zone unloaded); its ZDO stays in the world.
    public void Unload(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null) m_instances.Remove(view.GetZDO());
        if (go != null) Destroy(go);
    }

    // The object is gone from the world: instance and ZDO (mined, picked, destroyed).
    public void Despawn(GameObject go)
    {
        ZDO zdo = go != null ? go.GetComponent<ZNetView>()?.GetZDO() : null;
        if (zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        if (go != null) Destroy(go);
    }

    public int InstanceCount => m_instances.Count;
}

public class ZNet : MonoBehaviour
{
    private static ZNet s_instance;
    public static ZNet instance => s_instance;

    public string m_worldName = "World";
    public long m_worldUID = 1;
    public bool m_isServer = true;
    // World time in seconds; advances with the frames (Time.deltaTime).
    public double m_netTime = 3600.0;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }
    private void Update() => m_netTime += Time.deltaTime;

    public DateTime GetTime() => new((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double seconds) => m_netTime = seconds;
    public void SkipTime(double seconds) => m_netTime += seconds;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    public bool IsServer() => m_isServer;
}

public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public Heightmap.Biome m_biome;
        public float m_exteriorRadius = 10f;
        public bool m_iconAlways;
        public bool m_iconPlaced;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float m_zoneSize = 64f;
    // Zones this many steps from the player's are loaded (the host may widen it).
    public int m_activeArea = 3;
    public List<ZoneVegetation> m_vegetation = new();
    public List<ZoneLocation> m_locations = new();
    public GameObject m_zoneCtrlPrefab;
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new();

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public static Vector2i GetZone(Vector3 point) =>
        new(Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));

    /// <summary>
    /// A zone counts as loaded here only by its distance in zones from the local player's zone (a
    /// square of m_activeArea steps each way), and never when there is no local player; the game
    /// checks which zones it has actually loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        Vector2i at = GetZone(point), centre = GetZone(player.transform.position);
        return Math.Abs(at.x - centre.x) <= m_activeArea && Math.Abs(at.y - centre.y) <= m_activeArea;
    }

    // Positions and prefab names of the placed locations that show an icon on the map.
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        icons.Clear();
        foreach (LocationInstance placed in m_locationInstances.Values)
            if (placed.m_location != null && (placed.m_location.m_iconAlways || (placed.m_location.m_iconPlaced && placed.m_placed)))
                icons[placed.m_position] = placed.m_location.m_prefabName;
    }

    // Host-facing: a location placed in the world at pos (one per zone, as in the game); with spawn its
    // object is loaded too (a GameObject named after the prefab, with a Location, whose Awake registers it).
    public Location PlaceLocation(ZoneLocation location, Vector3 pos, bool spawn = true)
    {
        if (!m_locations.Contains(location)) m_locations.Add(location);
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = spawn };
        return spawn ? SpawnLocation(location, pos) : null;
    }

    /// <summary>
    /// The spawned object is empty apart from its Location; none of the location prefab's content,
    /// such as its buildings or creatures, is made, unlike the game.
    /// </summary>
    public Location SpawnLocation(ZoneLocation location, Vector3 pos)
    {
        var go = new GameObject(location.m_prefabName + "(Clone)");
        go.SetActive(false);
        go.transform.position = pos;
        Location placed = go.AddComponent<Location>();
        placed.m_exteriorRadius = location.m_exteriorRadius;
        go.SetActive(true);
        return placed;
    }
}

// The world's biomes: Meadows unless the host puts areas (later areas win).
public class WorldGenerator
{
    private static WorldGenerator s_instance;
    public static WorldGenerator instance => s_instance;

    public Heightmap.Biome m_defaultBiome = Heightmap.Biome.Meadows;
    private readonly List<(Rect area, Vector3 centre, float radius, Heightmap.Biome biome)> m_areas = new();

    public static WorldGenerator Create() => s_instance = new WorldGenerator();
    public static void Reset() => s_instance = null;

    public void AddBiome(Vector3 centre, float radius, Heightmap.Biome biome) => m_areas.Add((default, centre, radius, biome));
    // area in world x (Rect.x) and z (Rect.y).
    public void AddBiome(Rect area, Heightmap.Biome biome) => m_areas.Add((area, default, -1f, biome));

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        for (int i = m_areas.Count - 1; i >= 0; i--)
        {
            var a = m_areas[i];
            bool inside = a.radius >= 0 ? Utils.DistanceXZ(a.centre, point) <= a.radius : a.area.Contains(new Vector2(point.x, point.z));
            if (inside) return a.biome;
        }
        return m_defaultBiome;
    }
}

// The terrain of loaded zones; cultivated ground is marked by the host.
public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512
    }

    private static readonly Dictionary<Vector2i, Heightmap> s_heightmaps = new();
    private static readonly List<(Vector3 centre, float radius)> s_cultivated = new();
    public Vector2i m_zone;

    /// <summary>
    /// The game's Heightmap is a component on each loaded zone's terrain; here a plain object with
    /// no terrain data is made per zone on its first request and kept until ResetAll.
    /// </summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(point)) return null;
        Vector2i zone = ZoneSystem.GetZone(point);
        if (!s_heightmaps.TryGetValue(zone, out Heightmap heightmap)) s_heightmaps[zone] = heightmap = new Heightmap { m_zone = zone };
        return heightmap;
    }

    /// <summary>
    /// Cultivation in this stub is one shared list of circles, so every heightmap answers for every
    /// marked circle; the game reads the cultivation paint of its own terrain at the point.
    /// </summary>
    public bool IsCultivated(Vector3 point) => s_cultivated.Any(c => Utils.DistanceXZ(c.centre, point) <= c.radius);

    public static void Cultivate(Vector3 centre, float radius) => s_cultivated.Add((centre, radius));
    public static void ResetAll() { s_heightmaps.Clear(); s_cultivated.Clear(); }
}
