// The host's part (BepInEx and the game): loads the plug-in as BepInEx would and builds a small world
// through the game's stand-in. The tests build on the same calls.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Demo
{
    // Where the things of the small world stand.
    public static readonly Vector3 Start = new(0f, 30f, 0f);
    public static readonly Vector3 Copper = new(-400f, 31f, 10f);
    public static readonly Vector3 Bushes = new(120f, 30f, 0f);
    public static readonly Vector3 LoneBush = new(170f, 30f, 30f);
    public static readonly Vector3 Chest = new(240f, 30f, 0f);
    public static readonly Vector3 Nest = new(-340f, 32f, -20f);
    public static readonly Vector3 Crypt = new(-520f, 33f, 20f);
    public static readonly Vector3 Altar = new(360f, 30f, 20f);
    public static readonly Vector3 Haldor = new(-650f, 30f, 0f);
    public static readonly Vector3 Hive = new(480f, 30f, 0f);
    public static readonly Vector3 Sap = new(900f, 40f, 0f);
    public static readonly Vector3 Morkhalla = new(2000f, 30f, 2000f);
    public static readonly Vector3 Portal = new(40f, 30f, -30f);
    public static readonly Vector3 Runestone = new(0f, 30f, 200f);

    // BepInEx's part: the config folder, then the plug-in on its own object (Awake binds and patches).
    public static GameObject LoadPlugin(string configPath)
    {
        Directory.CreateDirectory(configPath);
        Paths.ConfigPath = configPath;
        var host = new GameObject("BepInEx_Manager");
        host.AddComponent<WelmeTix.Plugin>();
        return host;
    }

    // The player's own settings in F1: chests, raspberries and copper start off in these biomes.
    public static void PlayerSettings(string configPath)
    {
        string file = Path.Combine(configPath, WelmeTix.Plugin.Guid + ".cfg");
        if (File.Exists(file)) return;
        Directory.CreateDirectory(configPath);
        File.WriteAllText(file, "[01 - General]\nNames - plants and pickups = true\n\n[03 - Meadows]\nRaspberries = true\nTreasure chests = true\n\n[04 - Black Forest]\nCopper deposit = true\n");
    }

    // The game's part: a world with its definitions, then the things standing in it.
    public static Player BuildWorld(string world = "Demo world", long uid = 7, bool server = true)
    {
        Player player = ValheimHost.Start(world, uid, server, "viking", 1, Start);
        WorldGenerator.instance.AddBiome(new Rect(-800f, -300f, 500f, 600f), Heightmap.Biome.BlackForest);
        WorldGenerator.instance.AddBiome(new Rect(800f, -300f, 300f, 600f), Heightmap.Biome.Mistlands);
        Localization loc = Localization.instance;
        loc.AddWord("item_raspberries", "Raspberries");
        loc.AddWord("item_copperore", "Copper ore");
        loc.AddWord("piece_deposit_copper", "Copper deposit");
        loc.AddWord("enemy_greydwarf", "Greydwarf");
        loc.AddWord("piece_chestwood", "Chest");
        loc.AddWord("piece_beehive", "Beehive");
        loc.AddWord("piece_sapcollector", "Sap extractor");

        GameObject raspberry = ValheimHost.Item("Raspberry", "$item_raspberries");
        GameObject ore = ValheimHost.Item("CopperOre", "$item_copperore");
        ValheimHost.Item("Honey");
        ValheimHost.Item("QueenBee");
        ValheimHost.Item("AncientSeed");
        GameObject trophy = ValheimHost.Item("TrophyGreydwarf");

        ValheimHost.AddVegetation(ValheimHost.PickablePrefab("RaspberryBush", raspberry, 300f), Heightmap.Biome.Meadows);
        GameObject rock = ValheimHost.Prefab("rock4_copper", typeof(MineRock5));
        rock.GetComponent<MineRock5>().m_name = "$piece_deposit_copper";
        rock.GetComponent<MineRock5>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore });
        ValheimHost.AddVegetation(rock, Heightmap.Biome.BlackForest);
        ValheimHost.AddVegetation(ValheimHost.Prefab("Beehive", typeof(Beehive)), Heightmap.Biome.Meadows);
        ValheimHost.Prefab("TreasureChest_meadows", typeof(Container));

        GameObject greydwarf = ValheimHost.Template("Greydwarf", typeof(Character), typeof(CharacterDrop));
        greydwarf.GetComponent<Character>().m_name = "$enemy_greydwarf";
        greydwarf.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy });
        GameObject nest = ValheimHost.Prefab("Spawner_GreydwarfNest", typeof(SpawnArea), typeof(Destructible), typeof(DropOnDestroyed));
        nest.GetComponent<SpawnArea>().m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = greydwarf });
        nest.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("AncientSeed") });
        ValheimHost.AddVegetation(nest, Heightmap.Biome.BlackForest);
        ValheimHost.AddWorldSpawn(greydwarf, Heightmap.Biome.BlackForest);

        GameObject sap = ValheimHost.Prefab("piece_sapcollector", typeof(Piece));
        sap.GetComponent<Piece>().m_name = "$piece_sapcollector";

        ZoneSystem zones = ZoneSystem.instance;
        zones.PlaceLocation(ValheimHost.AddLocation("Crypt2", Heightmap.Biome.BlackForest), Crypt);
        zones.PlaceLocation(ValheimHost.AddLocation("Eikthyrnir", Heightmap.Biome.Meadows), Altar);
        zones.PlaceLocation(ValheimHost.AddLocation("Vendor_BlackForest", Heightmap.Biome.BlackForest), Haldor);
        zones.PlaceLocation(ValheimHost.AddLocation("MorkBorg", Heightmap.Biome.Swamp), Morkhalla, false);
        // A runestone off the path: an advanced kind, off by default.
        zones.PlaceLocation(ValheimHost.AddLocation("Runestone", Heightmap.Biome.Meadows), Runestone);

        ZNetScene scene = ZNetScene.instance;
        scene.Spawn("rock4_copper", Copper);
        for (int i = 0; i < 3; i++) scene.Spawn("RaspberryBush", Bushes + new Vector3(i * 4f, 0f, i * 3f));
        scene.Spawn("RaspberryBush", LoneBush);
        Container chest = scene.Spawn("TreasureChest_meadows", Chest).GetComponent<Container>();
        chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Honey"), 3);
        scene.Spawn("Spawner_GreydwarfNest", Nest);
        scene.Spawn("Beehive", Hive);
        // A sap extractor someone built: builds are pinned whoever made them.
        scene.Spawn("piece_sapcollector", Sap).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 99L);
        // A wooden portal the player built by the start, tagged "Meadows".
        GameObject portal = ValheimHost.Prefab("portal_wood", typeof(TeleportWorld), typeof(Piece));
        portal.GetComponent<Piece>().m_name = "$piece_portal";
        portal.GetComponent<Piece>().m_icon = Minimap.BlankSprite(32, new Color(0.6f, 0.4f, 0.2f));
        portal.GetComponent<Piece>().m_icon.name = "portal_wood";
        ZDO portalZdo = scene.Spawn("portal_wood", Portal).GetComponent<ZNetView>().GetZDO();
        portalZdo.Set(ZDOVars.s_creator, 1L);
        portalZdo.Set(ZDOVars.s_tag, "Meadows");
        return player;
    }

    // Walks the player to a spot, one frame a second.
    public static void WalkTo(Vector3 target, float step = 40f)
    {
        Transform player = Player.m_localPlayer.transform;
        while (Utils.DistanceXZ(player.position, target) > 0.5f)
        {
            Vector3 to = target - player.position;
            player.position = to.magnitude <= step ? target : player.position + to.normalized * step;
            Engine.Frame(1f);
        }
    }

    // The loaded object of a kind standing at a spot.
    public static T Near<T>(Vector3 at) where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(thing => Utils.DistanceXZ(thing.transform.position, at) < 1f);

    // Frames of one second each.
    public static void Wait(int seconds)
    {
        for (int i = 0; i < seconds; i++) Engine.Frame(1f);
    }

    // Back to an empty engine and plug-in table (tests call it between runs).
    public static void Reset()
    {
        Engine.Reset();
        ValheimHost.Stop();
        Chainloader.PluginInfos.Clear();
    }
}
