// The start, the catalog, auto pinning, the records and keeping up.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AutoMapPins;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Record = AutoMapPins.Record;

/// <summary>
/// Each test drives the demo world through the PluginTest base (Plugin, Config, World, Engine) and
/// then checks records, map pins and files. Records are matched by their Thing id and found again
/// with Records.Closest.
/// </summary>
public class StartTests : PluginTest
{
    /// <summary>
    /// Single throws on zero or several matches, so every call also asserts that exactly one record
    /// has that Thing id.
    /// </summary>
    private static Record Only(string thing) => Records.All.Single(record => record.Thing == thing);
    private static bool Pinned(Record record) => MapPins.PinOf(record) != null;
    /// <summary>
    /// Portal records are left out, so the emptiness and count checks below are not affected by
    /// portals read from a records file.
    /// </summary>
    private static IEnumerable<Record> Things => Records.All.Where(record => !record.IsPortal);

    /// <summary>
    /// The plugin object is destroyed before Demo.Reset, and a new one is loaded on the same Config
    /// folder. Files written by the first start are therefore read by the second, as a real restart
    /// would.
    /// </summary>
    private void Restart()
    {
        UnityEngine.Object.Destroy(Plugin);
        Demo.Reset();
        Plugin = Demo.LoadPlugin(Config);
    }

    [Fact]
    public void StartsThroughTheFrameworkBindsPatchesAndPins()
    {
        // Four checks: the component is present, the settings file has both section headers, a
        // Harmony postfix sits on ZNetScene.AddInstance, and walking to the altar pins it without
        // any engine error.
        Assert.NotNull(Plugin.GetComponent<AutoMapPins.Plugin>());
        string settings = File.ReadAllText(Path.Combine(Config, WelmeTix.Plugin.Guid + ".cfg"));
        Assert.Contains("[01 - General]", settings);
        Assert.Contains("[02 - Portals]", settings);
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), "AddInstance")).Postfixes);
        World();
        Demo.WalkTo(Demo.Altar);
        Assert.True(Pinned(Only("place:Eikthyrnir")));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void StepsBackForASessionWhileTheOtherMapPinsPluginIsLoaded()
    {
        UnityEngine.Object.Destroy(Plugin);
        // Registering a PluginInfo under this GUID before the load puts the plugin into its
        // waiting state. It keeps no records and adds no minimap pins, even after the player walks
        // to the altar.
        Chainloader.PluginInfos["com.jekkle.valheim.carturmappins"] = new BepInEx.PluginInfo();
        Plugin = Demo.LoadPlugin(Config);
        World();
        Demo.WalkTo(Demo.Altar);
        Assert.True(AutoMapPins.Plugin.Waiting);
        Assert.Empty(Records.All);
        Assert.Empty(Minimap.instance.Pins);
    }

    [Fact]
    public void CatalogIsBuiltAtWorldLoadWithSettingsPerBiome()
    {
        World();
        Thing raspberry = Catalog.Get("plant:Raspberry");
        Assert.Equal("Raspberries", raspberry.Name);
        // Slots is indexed by a biome's position in Catalog.Biomes, not by the enum value, so each
        // lookup goes through Array.IndexOf.
        Slot meadows = raspberry.Slots[Array.IndexOf(Catalog.Biomes, Heightmap.Biome.Meadows)];
        Assert.True(meadows.Toggle.Value);
        Assert.NotNull(meadows.Color);
        Assert.NotNull(meadows.Icon);
        Assert.Equal("Burial Chambers", Catalog.ForLocation("Crypt2").Name);
    }

    [Fact]
    public void CachedRowsAreReadBackAtTheNextStartAndNewDefaultsApplyOnce()
    {
        // NewDefaults holds on a first start with no cached catalog. After a start that reads
        // catalog.txt it is false.
        Assert.True(Catalog.NewDefaults);
        Directory.CreateDirectory(Records.Folder);
        // The header line is followed by one full tab-separated row and one row with only two
        // fields. Catalog.Get returns null for the short row, so it is skipped.
        File.WriteAllLines(Path.Combine(Records.Folder, "catalog.txt"), new[]
        {
            "# Fentetor's Auto Map Pins v5: cached",
            "plant:Cloudberry\tCloudberries\t$item_cloudberries\tPlant\t4\t1\t300\t12\tCloudberry\tFFAA00\t0",
            "plant:Short\tToo short",
        });
        Restart();
        Assert.False(Catalog.NewDefaults);
        Thing cloudberry = Catalog.Get("plant:Cloudberry");
        Assert.Equal("Cloudberries", cloudberry.Name);
        // The hex field FFAA00 becomes the colour: FF gives 255/255 = 1, AA gives 170/255, and 00
        // gives 0.
        Assert.Equal(new Color(1f, 170f / 255f, 0f), cloudberry.AutoColor);
        Assert.NotNull(cloudberry.Slots[Array.IndexOf(Catalog.Biomes, Heightmap.Biome.Mountain)]);
        Assert.Null(Catalog.Get("plant:Short"));
    }

    /// <summary>
    /// In these examples trailing digits and the suffix after an underscore are dropped, as in
    /// Crypt2 → Crypt and Runestone_Boars → Runestone. The last two prefabs keep their full names.
    /// </summary>
    [Theory]
    [InlineData("Crypt2", "Crypt")]
    [InlineData("TrollCave02", "TrollCave")]
    [InlineData("Runestone_Boars", "Runestone")]
    [InlineData("MWL_BlackForestBlacksmith1", "MWL_BlackForestBlacksmith1")]
    [InlineData("Hildir_crypt", "Hildir_crypt")]
    public void PlacesFoldIntoTheirGroup(string prefab, string group) => Assert.Equal(group, Catalog.PlaceGroup(prefab));

    [Fact]
    public void DefaultsTakeTheListedSwitchElseTheThingsOwn()
    {
        // For raspberries a listed switch turns Meadows off even though DefaultOn is true. Plains
        // is not listed, so there the result follows DefaultOn and flips when DefaultOn flips.
        var thing = new Thing { Id = "plant:Raspberry", DefaultOn = true };
        Assert.False(Defaults.On(Heightmap.Biome.Meadows, thing));
        Assert.True(Defaults.On(Heightmap.Biome.Plains, thing));
        thing.DefaultOn = false;
        Assert.False(Defaults.On(Heightmap.Biome.Plains, thing));
    }

    [Fact]
    public void PinsWithinTheRadiusCountedAndOnlyWhereSwitchedOn()
    {
        World();
        // The chest is spawned before the player comes near. The empty Things check shows that
        // nothing is recorded until the player walks up, and the chest is expected never to get a
        // record at all.
        ZNetScene.instance.Spawn("TreasureChest_meadows", Demo.Copper + new Vector3(20f, 0f, 0f));
        Assert.Empty(Things);
        Demo.WalkTo(Demo.Bushes);
        // The bushes around this point are counted into one record with Count 3, and the pin name
        // gets the suffix " x3".
        Record bushes = Records.Closest(Demo.Bushes, 12f, "plant:Raspberry");
        Assert.Equal(3, bushes.Count);
        Assert.Equal("$item_raspberries x3", MapPins.PinOf(bushes).m_name);
        Demo.WalkTo(Demo.Copper);
        Assert.DoesNotContain(Records.All, record => record.Thing == "chest" && record.Pos.x < -300f);
        Assert.True(Pinned(Only("deposit:deposit_copper")));
        // Every greydwarf nest drops AncientSeed: the spawner's icon, so the record needs none of its own.
        Record nest = Only("spawner:enemy_greydwarf");
        Assert.Null(nest.Icon);
        Assert.Equal("AncientSeed", MapPins.PinOf(nest).m_icon.name);
    }

    [Fact]
    public void SpawnersBesideALairArePinnedOnlyWithTheLairSwitch()
    {
        World();
        Vector3 beside = Demo.Crypt + new Vector3(15f, 0f, 0f);
        // The nest is placed 15 units from the crypt. While the setting "Spawners at dungeons and
        // camps" is false, its record exists but has no pin.
        ZNetScene.instance.Spawn("Spawner_GreydwarfNest", beside);
        Demo.WalkTo(beside);
        Record nest = Records.Closest(beside, 1f, "spawner:enemy_greydwarf");
        Assert.False(Pinned(nest));
        // Bind returns the existing entry for this section and key, so setting Value changes the
        // live setting. The pin appears without any wait.
        Plugin.GetComponent<WelmeTix.Plugin>().Config.Bind("01 - General", "Spawners at dungeons and camps", false).Value = true;
        Assert.True(Pinned(nest));
    }

    [Fact]
    public void DiscoversInRadiusButNotInsideCropsBasesOrInteriorsNorWhatPlayersPlaced()
    {
        World();
        // Worked distances from at = (0, 30, 300). The bush at +49 on z is kept. The bush at (30,
        // 40, 30) is only 42.4 away on the ground but 58.3 away in 3D, and it is left out, so
        // height counts. Bushes on cultivated ground or inside the added area are skipped, as is
        // the hive 5000 units up.
        Vector3 at = new(0f, 30f, 300f);
        ZNetScene scene = ZNetScene.instance;
        scene.Spawn("RaspberryBush", at + new Vector3(0f, 0f, 49f));
        scene.Spawn("RaspberryBush", at + new Vector3(30f, 40f, 30f));
        Heightmap.Cultivate(at + new Vector3(-40f, 0f, 0f), 5f);
        scene.Spawn("RaspberryBush", at + new Vector3(-40f, 0f, 0f));
        ValheimHost.AddArea(at + new Vector3(40f, 0f, 0f), 5f);
        scene.Spawn("RaspberryBush", at + new Vector3(40f, 0f, 0f));
        scene.Spawn("Beehive", at + new Vector3(0f, 5000f, 0f));
        ZDO placed = scene.Place("Beehive", at + new Vector3(0f, 0f, -30f));
        // A non-zero creator marks this hive as placed by a player, so it must not be recorded.
        placed.Set(ZDOVars.s_creator, 5L);
        scene.Load(placed);
        Demo.WalkTo(at);
        Demo.Wait(1);
        Assert.Equal(new[] { at.z + 49f }, Things.Select(record => record.Pos.z));
    }

    [Fact]
    public void RecordsAreReadBackByTheNextRunOfTheStart()
    {
        // Two runs in separate processes share one folder. The first writes the settings file and
        // has 1 pin after the world loads. The second reads back the records and catalog written
        // by the first and has 11 pins.
        string dir = Path.Combine(Config, "example");
        string first = RunExample(dir);
        Assert.Contains("[11 - Ocean]", File.ReadAllText(Path.Combine(dir, WelmeTix.Plugin.Guid + ".cfg")));
        string second = RunExample(dir);
        Assert.Contains("Pins once the world has loaded: 1", first);
        Assert.Contains("Pins once the world has loaded: 11", second);
        Assert.Contains("Raspberries x3", second);
        string[] records = File.ReadAllLines(Path.Combine(dir, "FentetorAutoMapPins", "Demo_world-7.viking.txt"));
        Assert.Equal(12, records.Length);
        Assert.True(File.Exists(Path.Combine(dir, "FentetorAutoMapPins", "catalog.txt")));
    }

    private static string RunExample(string dir)
    {
        // Example.dll is run with dotnet from the test output folder, with the folder passed as a
        // quoted argument. A non-zero exit code fails the test.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" \"{dir}\"")
        { RedirectStandardOutput = true, UseShellExecute = false };
        using Process run = Process.Start(start);
        // Standard output is read to its end before WaitForExit, so a full pipe cannot block the
        // child process.
        string output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        return output;
    }

    // Another character in the same world, and the same character in another world, start with none of the
    // first's records and write their own file; back in the first, its records are read again.
    [Fact]
    public void RecordsAreKeptPerWorldAndCharacter()
    {
        World();
        Demo.WalkTo(Demo.Bushes);
        // Changing the profile changes the record key. After a second, the records switch to the
        // other character's file, which starts empty.
        Game.instance.m_playerProfile = new PlayerProfile("other", "Player", 1);
        Demo.Wait(1);
        Assert.Empty(Things);
        World("Other world");
        Assert.Empty(Things);
        World();
        Assert.NotNull(Records.Closest(Demo.Bushes, 12f, "plant:Raspberry"));
        // File names follow world-7.character.txt, with the space in "Other world" written as an
        // underscore. One file exists for each world and character pair that was visited.
        Assert.Equal(new[] { "Demo_world-7.other.txt", "Demo_world-7.viking.txt", "Other_world-7.viking.txt" },
            Directory.GetFiles(Records.Folder, "*-7.*.txt").Select(Path.GetFileName).Order());
    }

    [Fact]
    public void SavesEveryTwentySecondsInTheRecordFormat()
    {
        World();
        Demo.WalkTo(Demo.Bushes);
        // The label holds a tab, which is the field separator, so it is saved with a space in its
        // place.
        Records.Add(new Record { Thing = "chest", Biome = Heightmap.Biome.Meadows, Pos = new Vector3(-10f, 1f, 130f), Deleted = true, Checked = true, Emptied = true, Label = "a\tb", Icon = "Honey" });
        Demo.Wait(20);
        string path = Path.Combine(Records.Folder, Records.Key + ".txt");
        // The three set flags give "DCE". The biome is written as its number, and the label and
        // icon come last.
        Assert.Contains("chest\t1\t-10\t1\t130\t1\tDCE\t0\ta b\tHoney\t", File.ReadAllLines(path));
        // Of the two appended rows, one has only four fields and the other has a non-numeric x.
        // Things.Count staying at 2 shows that neither row is loaded.
        File.AppendAllLines(path, new[] { "plant:Raspberry\t1\t1\t2", "chest\t1\tx\t1\t1\t1\t\t0\t\t\t" });
        string key = Records.Key;
        Records.Load(key);
        // The saved chest at (-10, 1, 130) is about 5.5 units from this point, which is within the
        // radius of 10.
        Record chest = Records.Closest(new Vector3(-5f, 0f, 128f), 10f, "chest");
        Assert.True(chest.Deleted && chest.Checked && chest.Emptied);
        Assert.Equal("a b", chest.Label);
        Assert.Equal(2, Things.Count());
        Assert.Null(Records.Closest(new Vector3(-5f, 0f, 120f), 5f, "chest"));
    }

    [Fact]
    public void WorldLoadNamesSpawnersRegroupsAndForgetsMergesDoublesPrunesAndPinsWhatTheMapKnows()
    {
        Directory.CreateDirectory(Records.Folder);
        // Each seeded row tests one load rule. The bare "spawner" row 5 units from the nest gets
        // its spawner type, and the raspberry rows 5 units apart merge. The copper row goes,
        // Eikthyrnir loses its D flag, Crypt3 regroups to Crypt, plant:Gone is forgotten, and the
        // portal keeps its label.
        File.WriteAllLines(Path.Combine(Records.Folder, "Demo_world-7.viking.txt"), new[]
        {
            $"spawner\t8\t{Demo.Nest.x + 5f}\t32\t{Demo.Nest.z}\t1\t\t0\t\t\t",
            $"plant:Raspberry\t1\t{Demo.Bushes.x}\t30\t{Demo.Bushes.z}\t1\t\t0\t\t\t",
            $"plant:Raspberry\t1\t{Demo.Bushes.x + 5f}\t30\t{Demo.Bushes.z}\t1\t\t0\t\t\t",
            "deposit:deposit_copper\t8\t-600\t30\t200\t1\t\t0\t\t\t",
            $"place:Eikthyrnir\t1\t{Demo.Altar.x}\t30\t{Demo.Altar.z}\t1\tD\t0\t\t\t",
            "place:Crypt3\t2\t-600\t30\t-250\t1\t\t0\t\t\t",
            "plant:Gone\t1\t50\t30\t50\t1\t\t0\t\t\t",
            "portal\t1\t1500\t30\t1500\t1\t\t0\tFar\t\t",
        });
        File.WriteAllLines(Path.Combine(Records.Folder, "Demo_world-7.viking.hand-pins.txt"), new[] { $"Icon3\t{Demo.Altar.x + 3f}\t30\t{Demo.Altar.z}\t0\t0\tmine" });
        Demo.BuildWorld();
        // Exploring the map around these two points is enough for the things there to be pinned,
        // without the player walking to them.
        Minimap.instance.Explore(Demo.Sap, 50f);
        Minimap.instance.Explore(Demo.Morkhalla, 50f);
        Demo.Wait(2);
        Record nest = Records.Closest(Demo.Nest, 20f, null);
        Assert.Equal("spawner:enemy_greydwarf", nest.Thing);
        Assert.Equal("AncientSeed", MapPins.PinOf(nest).m_icon.name);
        Assert.Single(Records.All, record => record.Thing == "plant:Raspberry");
        Assert.DoesNotContain(Records.All, record => record.Thing == "deposit:deposit_copper");
        Assert.False(Only("place:Eikthyrnir").Deleted);
        Assert.NotNull(Records.Closest(new Vector3(-600f, 30f, -250f), 1f, "place:Crypt"));
        Assert.DoesNotContain(Records.All, record => record.Thing == "plant:Gone");
        Assert.Contains(Records.All, record => record.IsPortal && record.Label == "Far");
        Assert.True(File.Exists(Path.Combine(Records.Folder, "Demo_world-7.viking.uncovered")));
        Assert.True(Pinned(Only("built:piece_sapcollector")));
        Assert.True(Pinned(Only("place:MorkBorg")));
    }

    [Fact]
    public void PickedPlantsFadeUntilTheyRegrowEmptiedChestsFadeAndGoneThingsLoseTheirPins()
    {
        World();
        Demo.WalkTo(Demo.LoneBush);
        // Picking the lone bush sets FadedUntil to a later tick. Skipping 301 minutes of game time
        // clears it back to 0.
        Demo.Near<Pickable>(Demo.LoneBush).Pick();
        Demo.Wait(1);
        Record lone = Records.Closest(Demo.LoneBush, 5f, "plant:Raspberry");
        Assert.True(lone.FadedUntil > ZNet.instance.GetTime().Ticks);
        ZNet.instance.SkipTime(301 * 60);
        Demo.Wait(2);
        Assert.Equal(0, lone.FadedUntil);

        // With other bushes of the group still unpicked, picking one leaves the group record
        // unfaded.
        Demo.Near<Pickable>(Demo.Bushes).Pick();
        Demo.Wait(1);
        Assert.Equal(0, Records.Closest(Demo.Bushes, 12f, "plant:Raspberry").FadedUntil);

        Demo.WalkTo(Demo.Chest);
        Demo.Near<Container>(Demo.Chest).GetInventory().RemoveAll();
        Demo.Wait(1);
        Assert.True(Only("chest").Emptied);

        Demo.WalkTo(Demo.Hive);
        Record hive = Only("beehive");
        // After the despawn the record is still there at two seconds and gone one second later,
        // and its pin is removed along with it.
        ZNetScene.instance.Despawn(Demo.Near<Beehive>(Demo.Hive).gameObject);
        Demo.Wait(2);
        Assert.Contains(hive, Records.All);
        Demo.Wait(1);
        Assert.DoesNotContain(hive, Records.All);
        Assert.Null(MapPins.PinOf(hive));
    }

    [Fact]
    public void ALootedDungeonIsCrossedOffFromInsideAfterFiveSeconds()
    {
        World();
        Demo.WalkTo(Demo.Crypt);
        Record crypt = Only("place:Crypt");
        // A point 5000 units up is inside the crypt's interior. The chests there are never
        // recorded, which is what the final y > 3000 check confirms.
        Vector3 inside = Demo.Crypt + new Vector3(10f, 5000f, 0f);
        Container full = ZNetScene.instance.Spawn("TreasureChest_meadows", inside).GetComponent<Container>();
        full.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Honey"), 1);
        Container empty = ZNetScene.instance.Spawn("TreasureChest_meadows", inside + new Vector3(5f, 0f, 0f)).GetComponent<Container>();
        ValheimHost.MovePlayer(inside);
        // The crypt stays unchecked while a filled chest remains. After more than five seconds
        // inside, emptying that chest crosses the crypt off within one second, both on the record
        // and on its pin.
        Demo.Wait(6);
        Assert.False(crypt.Checked);
        full.GetInventory().RemoveAll();
        Demo.Wait(1);
        Assert.True(crypt.Checked);
        Assert.True(MapPins.PinOf(crypt).m_checked);
        Assert.DoesNotContain(Records.All, record => record.Pos.y > 3000f);
    }
}
