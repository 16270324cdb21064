// Hand-placed pins, deleted pins, cartography tables and the import of the other mod's pins.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoMapPins;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Record = AutoMapPins.Record;

public class HandPinTests : PluginTest
{
    /// <summary>
    /// Bind hands back the entry the plugin already bound under this section and key, so reading or
    /// setting Value here acts on the plugin's own setting; the false default applies only if the
    /// plugin never bound it.
    /// </summary>
    static ConfigEntry<bool> Setting(string key) =>
        Chainloader.PluginInfos[WelmeTix.Plugin.Guid].Instance.Config.Bind("01 - General", key, false);

    // The settings window's part: a pass of the drawer, then a click on the control labelled so and another pass.
    static GUIControl Click(string label)
    {
        // Every hand-pin button is drawn by the one custom drawer attached to this entry, so each
        // click goes through it; the cast throws if the entry's first tag is not
        // ConfigurationManagerAttributes.
        ConfigEntry<bool> entry = Setting("Hand-placed pins");
        var draw = ((ConfigurationManagerAttributes)entry.Description.Tags[0]).CustomDrawer;
        GUI.BeginLayout(new Rect(0, 0, 600, 40));
        // The Repaint pass only lays the controls out so Find can locate them by label; the second
        // pass, with a mouse-down at the control's centre, is the one that acts. The control
        // returned is the one from the first pass, so its state is from before the click.
        Event.current = new Event { type = EventType.Repaint };
        draw(entry);
        GUIControl control = GUI.Find(label);
        Assert.True(control.label != null, $"no '{label}' among {string.Join(", ", GUI.Controls)}");
        Event.current = Event.MouseDown(control.rect.center);
        GUI.BeginLayout(new Rect(0, 0, 600, 40));
        draw(entry);
        return control;
    }

    /// <summary>
    /// The backup sits beside the mod's records, one file per world key.
    /// </summary>
    static string Backup => Path.Combine(Records.Folder, Records.Key + ".hand-pins.txt");
    /// <summary>
    /// Only pins with m_save set count; the mod's own pins are never saved, so this is the player's
    /// pins alone.
    /// </summary>
    static Minimap.PinData[] Saved => Minimap.instance.Pins.Where(pin => pin.m_save).ToArray();

    /// <summary>
    /// Reaches private static methods by name; a wrong name gives a null method and the Invoke
    /// throws.
    /// </summary>
    static T Call<T>(Type type, string method, params object[] args) =>
        (T)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    /// <summary>
    /// Builds table pins at height 30 with a non-zero owner by default, unlike the mod's own pins
    /// that come back from a table owned by no one.
    /// </summary>
    static Minimap.PinData Pin(string name, float x, float z, Minimap.PinType type = Minimap.PinType.Icon3, long owner = 5) =>
        new() { m_name = name, m_pos = new Vector3(x, 30f, z), m_type = type, m_ownerID = owner };

    // A portal standing far out, not loaded and not yet known to this mod.
    static ZDO FarPortal(string tag)
    {
        // The portal is placed 2000 m out and only its ZDO exists; the tag set on it is the label
        // the imported pin is expected to pick up.
        ValheimHost.Prefab("TestPortal", typeof(TeleportWorld));
        ZDO zdo = ZNetScene.instance.Place("TestPortal", new Vector3(2000f, 30f, 2000f));
        zdo.Set(ZDOVars.s_tag, tag);
        return zdo;
    }

    [Fact]
    public void HandPlacedPinsGoOnTheSecondClickAndComeBackOnce()
    {
        World();
        Minimap map = Minimap.instance;
        // Three hand pins of icons 0 to 2 and a death pin; the button counts 3, so death pins are
        // never offered for removal.
        for (int i = 0; i < 3; i++) map.AddPin(new Vector3(20f * i, 30f, 40f), Minimap.PinType.Icon0 + i, "Mine " + i, true, false);
        map.AddPin(new Vector3(5f, 30f, 5f), Minimap.PinType.Death, "Died", true, false);
        // The first click only arms the removal; after the wait the button reads "Remove all (3)"
        // again, so the arming lapses. The second arming still removes nothing, hence 4 saved
        // pins.
        Click("Remove all (3)");
        Demo.Wait(6);
        Click("Remove all (3)");
        Assert.Equal(4, Saved.Length);
        Click("Sure? Click again to remove 3");
        Assert.Equal(new[] { "Died" }, Saved.Select(pin => pin.m_name));
        // One backup line per removed pin, none for the death pin.
        Assert.Equal(3, File.ReadAllLines(Backup).Length);

        Click("Bring back");
        Assert.Equal(new[] { "Died", "Mine 0", "Mine 1", "Mine 2" }, Saved.Select(pin => pin.m_name).OrderBy(n => n));
        Assert.False(File.Exists(Backup));
        // Once the backup is used up the button is disabled, and a further click adds no pin.
        Assert.False(Click("Bring back").enabled);
        Assert.Equal(4, Saved.Length);
    }

    [Fact]
    public void AHandDeletedPinStaysGoneAfterARestartUntilRestored()
    {
        World();
        Demo.WalkTo(Demo.Bushes);
        Vector3 at = Records.Closest(Demo.Bushes, 12f, "plant:Raspberry").Pos;
        // The hand pin is 6.7 m from the bushes' pin and 7.2 m from the right-click spot, while
        // the bushes' pin is 1 m away.
        Minimap.instance.AddPin(at + new Vector3(-3f, 0f, -6f), Minimap.PinType.Icon0, "Mine", true, false);
        // A right-click beside the bushes' pin: the game's closest pin (the hand-placed one), then this mod's pick.
        Minimap.PinData pin = Minimap.instance.GetClosestPin(at + new Vector3(1f, 0f, 0f), 10f);
        Assert.True(MapPins.Shown.ContainsKey(pin));
        // The removed pin is the mod's, so the bushes' record is marked deleted and the hand pin
        // stays.
        Minimap.instance.RemovePin(pin);

        // Destroying the plugin and loading it again over the same config folder stands for a
        // restart, so the deleted mark has to come from stored records.
        UnityEngine.Object.Destroy(Plugin);
        Demo.Reset();
        Plugin = Demo.LoadPlugin(Config);
        World();
        Demo.WalkTo(Demo.Bushes);
        Record bushes = Records.Closest(Demo.Bushes, 12f, "plant:Raspberry");
        Assert.True(bushes.Deleted);
        Assert.Null(MapPins.PinOf(bushes));
        // Walking to the bushes again must not detect them as a new record beside the deleted one.
        Assert.Single(Records.All, r => r.Thing == "plant:Raspberry" && Utils.DistanceXZ(r.Pos, Demo.Bushes) < 12f);

        // Setting the toggle restores the record's pin at once and the plugin turns the toggle
        // back off, so it acts as a one-shot button.
        Setting("Restore deleted pins").Value = true;
        Assert.False(bushes.Deleted);
        Assert.NotNull(MapPins.PinOf(bushes));
        Assert.False(Setting("Restore deleted pins").Value);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void TablesGetThisModsPinsUnderSharedNamesAndGiveTheirsOnce()
    {
        World();
        Demo.WalkTo(Demo.Bushes);
        Record bushes = Records.Closest(Demo.Bushes, 12f, "plant:Raspberry");
        var portal = new Record { Thing = "portal", Pos = new Vector3(30f, 30f, 0f), Label = "Home" };
        Records.Add(portal);
        MapPins.Refresh(portal);

        // These are the bytes a cartography table receives: the shared copies carry readable
        // names, the count as " x3" and real icon types. On the map itself the same pins have type
        // None and are unsaved, so the game never stores them.
        byte[] lent = Minimap.instance.GetSharedMapData(null);
        var shared = Minimap.UnpackPins(lent);
        Assert.Contains(shared, p => p.m_name == "$item_raspberries x3" && p.m_type == Minimap.PinType.Icon3);
        Assert.Contains(shared, p => p.m_name == "Home" && p.m_type == Minimap.PinType.Icon4);
        Assert.All(MapPins.Shown.Keys, p => Assert.False(p.m_save));
        Assert.Equal(Minimap.PinType.None, MapPins.PinOf(bushes).m_type);
        Assert.Equal(Minimap.PinType.None, MapPins.PinOf(portal).m_type);

        ZDO far = FarPortal("Far");
        // The unnamed Icon4 pin lies about 1.4 m from the far portal, and the copper pin has no
        // record yet.
        byte[] table = Minimap.PackPins(new[] { Pin("Copper deposit x2", -420f, 40f), Pin("", 2001f, 2001f, Minimap.PinType.Icon4) });
        int before = Records.All.Count;
        // Adding the same table twice yields only two new records, the copper deposit with its
        // count 2 and the far portal, so a second pass adds nothing.
        for (int i = 0; i < 2; i++) Minimap.instance.AddSharedMapData(table);
        Assert.Equal(before + 2, Records.All.Count);
        Record copper = Records.Closest(new Vector3(-420f, 30f, 40f), 1f, "deposit:deposit_copper");
        Assert.Equal(2, copper.Count);
        // The unnamed portal pin is tied to the portal's ZDO and takes its tag as label.
        Assert.Equal("Far", Records.OfMember(far.m_uid).Label);
        // Table pins the mod understands become records, not saved game pins.
        Assert.Empty(Saved);

        // Re-adding the mod's own shared pins creates no saved raspberry pin, and the bushes keep
        // their own pin.
        Minimap.instance.AddSharedMapData(lent); // our own pins come back from the table, owned by no one
        Demo.Wait(1);
        Assert.DoesNotContain(Saved, p => p.m_type == Minimap.PinType.Icon3);
        Assert.NotNull(MapPins.PinOf(bushes));
    }

    [Fact]
    public void TheOtherModsPinsOfThisWorldAndCharacterAreTakenOverOnce()
    {
        // The other mod's file for this world and character holds four entries; the last has a
        // kind that maps to no thing.
        File.WriteAllLines(Path.Combine(Config, "com.jekkle.valheim.carturmappins.Demo world-7.viking.pins.txt"), new[]
        {
            "Chest|240|0|30|$carturpins_chest|Chest",
            "Ore:Copper|-400|10|31|$carturpins_ore|Copper",
            "Dungeon:Crypt|-520|20|33|$carturpins_dungeon|Crypt",
            "Home|10|10|30|$carturpins_home|My house",
        });
        Demo.BuildWorld();
        // The same pins also stand on the map as the other mod's hand pins; the chest one is
        // checked.
        Minimap.instance.AddPin(Demo.Chest, Minimap.PinType.Icon2, "$carturpins_chest", true, true);
        Minimap.instance.AddPin(new Vector3(10f, 30f, 10f), Minimap.PinType.Icon1, "$carturpins_home", true, false);
        Demo.Wait(2);

        // The checked state of the other mod's chest pin carries over to the record.
        Assert.True(Records.Closest(Demo.Chest, 1f, "chest").Checked);
        Assert.NotNull(Records.Closest(Demo.Copper, 1f, "deposit:deposit_copper"));
        Assert.NotNull(Records.Closest(Demo.Crypt, 1f, "place:Crypt"));
        // Entries that map to a thing replace the other mod's pins; Home maps to nothing and stays
        // a saved pin, named from the file.
        Assert.Equal(new[] { "My house" }, Saved.Select(pin => pin.m_name));
        Assert.Equal("5", File.ReadAllText(Path.Combine(Records.Folder, Records.Key + ".cartur")));
        int count = Records.All.Count;
        // A marker file under the world key holds the import's result, so running the import again
        // adds no record.
        CarturImport.Run();
        Assert.Equal(count, Records.All.Count);
    }

    [Fact]
    public void TablePinNamesAreReadWithTheirCounts()
    {
        World();
        (string name, string thing, int count)[] cases =
        {
            ("Copper deposit x3", "deposit:deposit_copper", 3), ("$piece_deposit_copper", "deposit:deposit_copper", 1),
            ("Copper deposit x99999999999", "deposit:deposit_copper", 1), ("Greydwarf spawner x2", "spawner:enemy_greydwarf", 2),
            ("Troll spawner", "spawner", 1), ("Copper deposits", null, 0), (" x2", null, 0), ("", null, 0),
        };
        // One pin per case, 60 m apart on a line at x = -750.
        Minimap.instance.AddSharedMapData(Minimap.PackPins(cases.Select((c, i) => Pin(c.name, -750f, -250f + 60f * i))));
        var read = cases.Select((c, i) => Records.Near(new Vector3(-750f, 30f, -250f + 60f * i), 1f).FirstOrDefault());
        // A missing record reads as (null, 0). An overflowing count falls back to 1, a bare label
        // key counts 1, and plural or empty names give no record.
        Assert.Equal(cases.Select(c => (c.thing, c.count)), read.Select(r => (r?.Thing, r?.Count ?? 0)));
        // The three names that are not understood stay as ordinary saved pins.
        Assert.Equal(3, Saved.Length);
    }

    [Fact]
    public void SharedNamesFollowTheKindOfThing()
    {
        World();
        (string thing, string label, int count, string shared)[] cases =
        {
            ("portal", "Home", 1, "Home"), ("portal", null, 1, ""), ("spawner:enemy_greydwarf", "Greydwarf", 2, "Greydwarf spawner x2"),
            ("place:Eikthyrnir", "My altar", 1, "Eikthyr"), ("chest", "Mine", 1, "$piece_chestwood"),
            ("deposit:deposit_copper", "Big one", 3, "Big one x3"), ("deposit:deposit_copper", null, 1, "$piece_deposit_copper"), ("gone", "Old", 1, ""),
        };
        // Portals share their label or nothing; places and chests share a fixed name and ignore
        // the label; spawners and deposits add " xN" only when the count exceeds 1; an unknown
        // thing shares nothing.
        Assert.Equal(cases.Select(c => c.shared),
            cases.Select(c => Call<string>(typeof(MapPins), "SharedName", new Record { Thing = c.thing, Label = c.label, Count = c.count })));
    }

    [Fact]
    public void TheOtherModsKindsMapToThings()
    {
        World();
        (string category, string name, string thing)[] cases =
        {
            ("Chest", "Loot", "chest"), ("Ore:Copper", "Rock", "deposit:deposit_copper"), ("Ore", "Copper", "deposit:deposit_copper"),
            ("Ore:Iron", "Iron", null), ("Spawner:Greydwarf", "", "spawner:enemy_greydwarf"), ("Spawner", "Greydwarf", "spawner"),
            ("Pickable:Raspberries", "", "plant:Raspberry"), ("Beehive", "", "beehive"), ("BossAltar:Eikthyr", "", "place:Eikthyrnir"),
            ("Dungeon:Crypt", "", "place:Crypt"), ("Dungeon", "Burial Chambers", "place:Crypt"), ("Home", "Crypt", null), ("Trader", "Haldor", "place:Vendor_BlackForest"),
        };
        // A subtype after the colon decides; a bare category falls back on the name, except
        // Spawner, which stays generic. An unknown subtype, or the Home kind whatever its name,
        // maps to nothing.
        Assert.Equal(cases.Select(c => c.thing), cases.Select(c => Call<Thing>(typeof(CarturImport), "Map", c.category, c.name)?.Id));
    }

    [Fact]
    public void TheOtherModsFileIsFoundByWorldIdAndCharacter()
    {
        // Empty files suffice, since only the names are matched.
        foreach (string file in new[] { "World-123.viking", "World-12.other", "World-12.viking", "World-1.viking" })
            File.WriteAllText(Path.Combine(Config, $"com.jekkle.valheim.carturmappins.{file}.pins.txt"), "");
        string Find(long world, string character) => Path.GetFileName(Call<string>(typeof(CarturImport), "Find", world, character));
        // The world id must match whole: 12 picks neither the file for 123 nor the one for 1.
        Assert.Equal("com.jekkle.valheim.carturmappins.World-12.viking.pins.txt", Find(12, "viking"));
        // The character is matched without regard to case.
        Assert.Equal("com.jekkle.valheim.carturmappins.World-123.viking.pins.txt", Find(123, "Viking"));
        Assert.Null(Find(23, "viking"));
        Assert.Null(Find(1, "other"));
    }

    [Fact]
    public void TheBackupKeepsEachPinOnOneInvariantLine()
    {
        World();
        CultureInfo culture = CultureInfo.CurrentCulture;
        // German formatting writes decimals with a comma; the backup must not follow the current
        // culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Minimap.instance.AddPin(new Vector3(1.5f, 30f, -2.25f), Minimap.PinType.Icon1, "Tab\there\nand", true, true, 42L);
            Click("Remove all (1)");
            Click("Sure?");
            // Seven tab-separated fields per line: type, position, checked as 1, owner, name. The
            // tab and newline in the name become spaces, so the pin stays on one line and the
            // fields stay apart.
            Assert.Equal(new[] { "Icon1\t1.5\t30\t-2.25\t1\t42\tTab here and" }, File.ReadAllLines(Backup));
            Click("Bring back");
        }
        finally { CultureInfo.CurrentCulture = culture; }
        Minimap.PinData pin = Assert.Single(Saved);
        // The restored pin keeps its position, checked flag and owner; only the name differs,
        // cleaned as in the backup.
        Assert.Equal((Minimap.PinType.Icon1, "Tab here and", new Vector3(1.5f, 30f, -2.25f), true, 42L),
            (pin.m_type, pin.m_name, pin.m_pos, pin.m_checked, pin.m_ownerID));
    }

    [Fact]
    public void BringBackAddsNoPinTwice()
    {
        World();
        Minimap.instance.AddPin(new Vector3(10.3f, 30f, 10f), Minimap.PinType.Icon0, "Camp", true, false);
        Minimap.instance.AddPin(new Vector3(50f, 30f, 10f), Minimap.PinType.Icon0, "Camp", true, false);
        // The backup repeats existing Camp pins, adds a Camp of another icon and a Tent, and has
        // two lines that cannot be read.
        File.WriteAllLines(Backup, new[]
        {
            "Icon0\t10\t30\t10\t0\t0\tCamp", "Icon0\t50.6\t30\t10\t0\t0\tCamp", "Icon2\t10\t30\t10\t0\t0\tCamp",
            "Icon0\t10\t30\t10\t0\t0\tTent", "Icon9\tx\t30\t10\t0\t0\tBad", "short",
        });
        Click("Bring back");
        // Two pins on the map plus three new ones: a line repeating a pin already there adds
        // nothing, and unreadable lines are skipped.
        Assert.Equal(5, Saved.Length);
        // The file is removed even though some of its lines were unusable.
        Assert.False(File.Exists(Backup));
    }
}
