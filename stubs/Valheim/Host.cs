// Stand-in for Valheim (the game, host, not rebuilt): the host's setup - not part of the game's API. Builds a small world in a few calls
// (ValheimHost.Start, Prefab, Item, PickablePrefab...) and tears it down (ValheimHost.Stop) for the example and the tests.
using System;
using UnityEngine;

public static class ValheimHost
{
    private static GameObject s_prefabRoot;

    // The objects Start made.
    public static GameObject Main { get; private set; }

    // A fresh world: ZNet, ZDOMan, ZNetScene, ZoneSystem (with a zone-control prefab carrying a SpawnSystem), ObjectDB,
    // Game with a profile, WorldGenerator, Localization, Minimap and the local Player at playerPos.
    public static Player Start(string worldName = "Test world", long worldUID = 42, bool server = true,
        string profile = "player", long playerID = 1, Vector3 playerPos = default)
    {
        Stop();
        ZDOMan.Create(playerID);
        WorldGenerator.Create();
        Main = new GameObject("_GameMain");
        ZNet net = Main.AddComponent<ZNet>();
        net.m_worldName = worldName;
        net.m_worldUID = worldUID;
        net.m_isServer = server;
        Main.AddComponent<ZNetScene>();
        ZoneSystem zones = Main.AddComponent<ZoneSystem>();
        zones.m_zoneCtrlPrefab = Template("_ZoneCtrl", typeof(SpawnSystem));
        Main.AddComponent<ObjectDB>();
        Main.AddComponent<Game>().m_playerProfile = new PlayerProfile(profile, "Player", playerID);
        Main.AddComponent<Minimap>();

        var body = new GameObject("Player");
        body.transform.position = playerPos;
        Player player = body.AddComponent<Player>();
        player.m_playerID = playerID;
        player.m_name = "Player";
        return player;
    }

    // Destroys what Start made and empties the game's static state (safe to call after Engine.Reset too).
    public static void Stop()
    {
        if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        if (Main != null) UnityEngine.Object.Destroy(Main);
        if (s_prefabRoot != null) UnityEngine.Object.Destroy(s_prefabRoot);
        Main = null;
        s_prefabRoot = null;
        Player.m_localPlayer = null;
        ZDOMan.Reset();
        WorldGenerator.Reset();
        Localization.Reset();
        Heightmap.ResetAll();
        Location.s_allLocations.Clear();
        EffectArea.s_allAreas.Clear();
        ZInput.pointerPosition = Vector3.zero;
    }

    // A template GameObject that never wakes (it sits under an inactive root, as an asset would), not registered anywhere.
    public static GameObject Template(string name, params Type[] components)
    {
        if (s_prefabRoot == null)
        {
            s_prefabRoot = new GameObject("_Prefabs");
            s_prefabRoot.SetActive(false);
        }
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    // A networked prefab (a ZNetView first, then the components) registered in ZNetScene.m_prefabs.
    public static GameObject Prefab(string name, params Type[] components)
    {
        GameObject go = Template(name, typeof(ZNetView));
        foreach (Type type in components) go.AddComponent(type);
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    // An item prefab with ItemDrop (shared name token, e.g. "$item_copperore", and a plain icon) in ObjectDB and ZNetScene.
    public static GameObject Item(string name, string token = null, Sprite icon = null)
    {
        GameObject go = Prefab(name, typeof(ItemDrop));
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token ?? "$item_" + name.ToLowerInvariant();
        if (icon == null) { icon = Minimap.BlankSprite(32, Color.white); icon.name = name; }
        drop.m_itemData.m_shared.m_icons = new[] { icon };
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    // A pickable prefab giving an item.
    public static GameObject PickablePrefab(string name, GameObject item, float respawnMinutes = 0f)
    {
        GameObject go = Prefab(name, typeof(Pickable));
        Pickable pickable = go.GetComponent<Pickable>();
        pickable.m_itemPrefab = item;
        pickable.m_respawnTimeMinutes = respawnMinutes;
        return go;
    }

    // Registers a vegetation entry (what the catalog reads to learn plants and deposits and their biomes).
    public static ZoneSystem.ZoneVegetation AddVegetation(GameObject prefab, Heightmap.Biome biome, bool enable = true)
    {
        var entry = new ZoneSystem.ZoneVegetation { m_name = prefab.name, m_prefab = prefab, m_biome = biome, m_enable = enable };
        ZoneSystem.instance.m_vegetation.Add(entry);
        return entry;
    }

    // A location kind known to ZoneSystem (place it with ZoneSystem.instance.PlaceLocation).
    public static ZoneSystem.ZoneLocation AddLocation(string prefabName, Heightmap.Biome biome, float exteriorRadius = 10f, bool iconAlways = false)
    {
        var location = new ZoneSystem.ZoneLocation { m_prefabName = prefabName, m_biome = biome, m_exteriorRadius = exteriorRadius, m_iconAlways = iconAlways };
        ZoneSystem.instance.m_locations.Add(location);
        return location;
    }

    // A spawn table entry of the zone-control prefab's SpawnSystem (creatures' biomes).
    public static void AddWorldSpawn(GameObject creature, Heightmap.Biome biome)
    {
        SpawnSystem system = ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>();
        SpawnSystemList list = system.m_spawnLists.Count > 0 ? system.m_spawnLists[0] : null;
        if (list == null)
        {
            list = Template("_SpawnList", typeof(SpawnSystemList)).GetComponent<SpawnSystemList>();
            system.m_spawnLists.Add(list);
        }
        list.m_spawners.Add(new SpawnSystem.SpawnData { m_name = creature.name, m_prefab = creature, m_biome = biome });
    }

    // An area of effect (by default a player base) at pos.
    public static EffectArea AddArea(Vector3 pos, float radius, EffectArea.Type type = EffectArea.Type.PlayerBase)
    {
        var go = new GameObject("_EffectArea");
        go.transform.position = pos;
        EffectArea area = go.AddComponent<EffectArea>();
        area.m_radius = radius;
        area.m_type = type;
        return area;
    }

    // Moves the local player.
    public static void MovePlayer(Vector3 pos) => Player.m_localPlayer.transform.position = pos;
}
