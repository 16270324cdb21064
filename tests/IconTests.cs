// The settings drawers, own icons and the white icon style, and the rules they rest on.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using AutoMapPins;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

public class IconTests : PluginTest
{
    static readonly int Meadows = Array.IndexOf(Catalog.Biomes, Heightmap.Biome.Meadows);
    static readonly Color32 Grey = new(128, 128, 128, 255), Red = new(200, 30, 30, 255);

    // The settings window's part (the Configuration Manager): the drawer read off the setting's tags and
    // called in a repaint pass, then again with the click or key the host puts into Event.current.
    static void Pass(ConfigEntryBase entry, Event e)
    {
        object tags = entry.Description.Tags.First(t => t.GetType().Name == "ConfigurationManagerAttributes");
        GUI.BeginLayout(new Rect(0, 0, 600, 4000));
        Event.current = e;
        ((Action<ConfigEntryBase>)tags.GetType().GetField("CustomDrawer").GetValue(tags))(entry);
    }
    // The pointer is off the drawer in these passes, so nothing counts as pointed at.
    static Rect Find(ConfigEntryBase entry, string label) { Pass(entry, new Event { mousePosition = -Vector2.one }); return GUI.Find(label).rect; }
    static void Click(ConfigEntryBase entry, string label) => Click(entry, Find(entry, label));
    static void Click(ConfigEntryBase entry, Rect at) { Assert.True(at.width > 0); Pass(entry, Event.MouseDown(at.center)); }
    static void Key(ConfigEntryBase entry, string label, char c, KeyCode key = KeyCode.None) =>
        Pass(entry, Event.KeyDown(Find(entry, label).center, c, key));
    static void CloseEditor() => typeof(Icons).GetField("_editing", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    static Minimap.PinData Berry() => MapPins.Shown.First(kv => kv.Value.Thing == "plant:Raspberry").Key;
    static void Same(Color want, Color got) => Assert.True(want == got, $"{want} != {got}");
    ConfigFile Settings => Plugin.GetComponent<WelmeTix.Plugin>().Config;
    void WhiteStyle() => Settings.Bind("01 - General", "Icon style", AutoMapPins.Plugin.IconStyle.GameIcons).Value = AutoMapPins.Plugin.IconStyle.WhiteIcons;

    // A PNG file of RGBA pixels, row by row.
    static void Png(string path, int width, int height, Func<int, Color32> pixel)
    {
        var raw = new MemoryStream();
        for (int i = 0; i < width * height; i++)
        {
            if (i % width == 0) raw.WriteByte(0);
            Color32 c = pixel(i);
            raw.Write(new[] { c.r, c.g, c.b, c.a });
        }
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) raw.WriteTo(z);
        var file = new MemoryStream();
        file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        foreach (var (type, data) in new[] { ("IHDR", Be(width).Concat(Be(height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray()),
                     ("IDAT", packed.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = ~0u;
            foreach (byte b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1))); }
            file.Write(Be(data.Length)); file.Write(body); file.Write(Be((int)~crc));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, file.ToArray());
    }
    static byte[] Be(int n) => new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };

    [Fact]
    public void SwitchDrawerEditsColourAndIconAndTurnsTheThingOff()
    {
        World();
        Demo.WalkTo(Demo.Bushes);
        Thing berry = Catalog.Get("plant:Raspberry");
        Slot slot = berry.Slots[Meadows];
        Color auto = berry.AutoColor;
        berry.AutoColor = new Color(0.2f, 0.6f, 1f);
        try
        {
            Click(slot.Toggle, "Click to change the colour");
            Click(slot.Toggle, "wolf head");
            Assert.Equal("lorc/wolf-head", slot.Icon.Value);
            Demo.Wait(1);
            Assert.Same(WhiteIcons.Get("lorc/wolf-head"), Berry().m_icon);

            for (int i = 0; i < 8; i++) Key(slot.Toggle, "#", '\0', KeyCode.Backspace);
            foreach (char c in "C00") Key(slot.Toggle, "#", c);
            Same(new Color(0.8f, 0f, 0f), slot.Color.Value);
            Key(slot.Toggle, "0.800", '5');
            Click(slot.Toggle, GUI.Controls.Where(c => c.kind == "Slider").ElementAt(1).rect);
            Same(new Color(0.8005f, 0.5f, 0f), slot.Color.Value);
            Demo.Wait(1);
            Same(slot.Color.Value, Berry().m_iconElement.color);

            Click(slot.Toggle, "Reset");
            Same(berry.AutoColor, slot.Color.Value);

            Click(slot.Toggle, "Honey");
            Assert.Equal("item:Honey", slot.Icon.Value);
            Demo.Wait(1);
            Assert.Equal("Honey", Berry().m_icon.name);
            Same(Color.white, Berry().m_iconElement.color);
            Click(slot.Toggle, "Auto");
            Assert.Equal("", slot.Icon.Value);

            // Pointing at an icon (the white one) for a second shows it big.
            Find(slot.Toggle, "");
            Rect icon = GUI.Controls.Where(c => c.label.StartsWith("Click to change")).ElementAt(1).rect;
            Pass(slot.Toggle, new Event { mousePosition = icon.center });
            Demo.Wait(1);
            Pass(slot.Toggle, new Event { mousePosition = icon.center });
            Assert.Contains(GUI.Draws, d => d.rect.width == 96f);

            Click(slot.Toggle, "Click to change the colour");
            Assert.Equal(0f, Find(slot.Toggle, "Reset").width);
            Click(slot.Toggle, " On");
            Assert.False(slot.Toggle.Value);
            Assert.DoesNotContain(MapPins.Shown.Values, r => r.Thing == "plant:Raspberry");

            // The portal icon row: one pick for every portal pin.
            ZNetScene.instance.Spawn("portal_wood", Demo.Bushes + new Vector3(10f, 0f, 0f));
            ZNetScene.instance.Spawn("portal_wood", Demo.Bushes - new Vector3(10f, 0f, 0f));
            Demo.Wait(1);
            ConfigEntry<string> portalIcon = Settings.Bind("02 - Portals", "Portal icon", "");
            Click(portalIcon, "Click to pick another icon");
            Click(portalIcon, "magic portal");
            Assert.Equal("lorc/magic-portal", portalIcon.Value);
            Demo.Wait(1);
            var portals = MapPins.Shown.Where(kv => kv.Value.IsPortal).ToList();
            Assert.Equal(3, portals.Count);
            Assert.All(portals, kv => Assert.Same(WhiteIcons.Get("lorc/magic-portal"), kv.Key.m_icon));
            Assert.Empty(Engine.Errors);
        }
        finally
        {
            berry.AutoColor = auto;
            slot.Icon.Value = "";
            slot.Color.Value = (Color)slot.Color.DefaultValue;
            slot.Toggle.Value = true;
            CloseEditor();
        }
    }

    [Fact]
    public void OwnIconsAreWatchedAndPickedAndTheWhiteStyleTintsEveryPin()
    {
        World();
        Demo.WalkTo(Demo.Chest);
        Demo.WalkTo(Demo.Hive);
        Slot slot = Catalog.Get("plant:Raspberry").Slots[Meadows];
        try
        {
            Click(slot.Toggle, "Click to change the colour");
            string file = Path.Combine(CustomIcons.Folder, "Mark.png");
            Png(file, 8, 8, i => Grey);
            Demo.Wait(1);
            Click(slot.Toggle, "Mark");
            Assert.Equal("file:Mark", slot.Icon.Value);
            Demo.Wait(1);
            Assert.Same(CustomIcons.Sprite("Mark"), Berry().m_icon);
            Assert.True(MapPins.Shown[Berry()].Tinted);

            // A new picture under the same name, seen while the picker is open: in its own colours now.
            Png(file, 8, 8, i => Red);
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
            Demo.Wait(1);
            Find(slot.Toggle, "Mark");
            Assert.Same(CustomIcons.Sprite("Mark"), Berry().m_icon);
            Assert.False(MapPins.Shown[Berry()].Tinted);
            Click(slot.Toggle, "Click to change the colour");
            // Redrawn while the editor is closed: on the pin as soon as the editor opens.
            Png(file, 8, 8, i => Grey);
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(2));
            Click(slot.Toggle, "Click to change the colour");
            Assert.Same(CustomIcons.Sprite("Mark"), Berry().m_icon);
            Click(slot.Toggle, "Click to change the colour");

            slot.Icon.Value = "";
            slot.Color.Value = new Color(0.1f, 0.9f, 0.3f);
            WhiteStyle();
            Demo.Wait(1);
            // Spawners keep their game picture (Icons.Resolve says so).
            var pins = MapPins.Shown.Where(kv => !kv.Value.IsPortal && Catalog.Get(kv.Value.Thing).Kind != Kind.Spawner).ToList();
            Assert.Equal(new[] { "beehive", "chest", "place:Eikthyrnir", "plant:Raspberry" }, pins.Select(kv => kv.Value.Thing).Distinct().Order());
            foreach (var (pin, r) in pins)
            {
                Thing thing = Catalog.Get(r.Thing);
                Assert.Same(WhiteIcons.For(thing), pin.m_icon);
                Assert.True(r.Tinted);
                Same(Catalog.ColorOf(r.Biome, thing), r.Tint);
            }
            Demo.WalkTo(Demo.Bushes);
            Same(slot.Color.Value, Berry().m_iconElement.color);
            Assert.Empty(Engine.Errors);
        }
        finally
        {
            slot.Icon.Value = "";
            slot.Color.Value = (Color)slot.Color.DefaultValue;
            CloseEditor();
        }
    }

    // A pick wins over the record's own item; a pick that finds nothing falls through to the game picture; an
    // empty choice takes the record's own item, or in the white style the thing's white icon (the open chest once
    // emptied), where "game" still gives the game picture.
    [Fact]
    public void ResolveTakesTheChoicesInOrder()
    {
        World();
        Thing berry = Catalog.Get("plant:Raspberry");
        Slot slot = berry.Slots[Meadows];
        void Check(string choice, string own, bool emptied, Sprite want, bool tinted)
        {
            slot.Icon.Value = choice;
            // By name: item pictures are found once a session, and each test builds its world anew.
            Assert.Equal(want.name, Icons.Resolve(berry, Heightmap.Biome.Meadows, emptied, own, out bool got)?.name);
            Assert.Equal(tinted, got);
        }
        try
        {
            Sprite game = berry.Icon, honey = Icons.Find("Honey");
            Check("game", "Honey", false, game, false);
            Check("item:Nothing", null, false, game, false);
            Check("file:Gone", null, false, game, false);
            Check("", "Honey", false, honey, false);
            WhiteStyle();
            Check("", "Honey", false, WhiteIcons.Get("delapouite/raspberry"), true);
            Check("", null, true, WhiteIcons.Get("skoll/open-chest"), true);
            Check("game", null, false, game, false);
        }
        finally { slot.Icon.Value = ""; }
    }

    // White: every pixel white keeping its alpha, read from the sprite's part of its texture only; the colour
    // is the average of the pixels over 30% opaque, brightest channel at 1, near black giving white.
    // Halo: an opaque pixel keeps its colour, see-through ones around take the halo's colour fading as
    // (1 - d / (reach + 1))², reach 3 on a small picture; nothing past the reach.
    [Fact]
    public void WhiteAndHaloWorkOnThePixels()
    {
        var sheet = new Texture2D(8, 4, TextureFormat.RGBA32, false);
        Color32[] pixels = Enumerable.Range(0, 32).Select(i => i % 8 < 4 ? new Color32(0, 255, 0, 255) : default).ToArray();
        pixels[1 * 8 + 5] = new Color32(102, 51, 25, 255);
        pixels[2 * 8 + 6] = new Color32(0, 0, 255, 70);
        sheet.SetPixels32(pixels);
        Sprite sprite = Sprite.Create(sheet, new Rect(4, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
        Color32[] white = Icons.White(sprite).texture.GetPixels32();
        Assert.Equal(new[] { 255, 70, 0 }, new[] { white[1 * 4 + 1].a, white[2 * 4 + 2].a, white[0].a }.Select(a => (int)a));
        Assert.All(white, p => Assert.Equal((255, 255, 255), (p.r, p.g, p.b)));
        Same(new Color(1f, 0.5f, 25f / 102f), Icons.Average(sprite));
        var dark = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        dark.SetPixels32(Enumerable.Repeat(new Color32(10, 5, 5, 255), 4).ToArray());
        Same(Color.white, Icons.Average(Sprite.Create(dark, new Rect(0, 0, 2, 2), Vector2.zero, 100f)));

        var texture = new Texture2D(9, 9, TextureFormat.RGBA32, false);
        pixels = new Color32[81];
        pixels[4 * 9 + 4] = new Color32(255, 0, 0, 255);
        texture.SetPixels32(pixels);
        var halo = (Sprite)typeof(Icons).GetMethod("Halo", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { Sprite.Create(texture, new Rect(0, 0, 9, 9), Vector2.zero, 100f), new Color(0f, 0f, 1f, 1f) });
        Color32[] result = halo.texture.GetPixels32();
        Assert.Equal(new Color32(255, 0, 0, 255), result[4 * 9 + 4]);
        Assert.Equal(new Color32(0, 0, 255, 143), result[4 * 9 + 5]);
        Assert.Equal(new Color32(0, 0, 255, 16), result[4 * 9 + 7]);
        Assert.Equal(new Color32(0, 0, 255, 16), result[1 * 9 + 4]);
        Assert.Equal(default, result[4 * 9 + 8]);
        Assert.Equal(default, result[1 * 9 + 1]);
    }

    // Plain (drawn in the pin's colour): at most one coloured pixel (channels over 30 apart) in 33 opaque ones;
    // pixels under alpha 80 are not judged, and a picture with no opaque pixel is not plain.
    [Theory]
    [InlineData(32, 1, 31, 255, true)]
    [InlineData(31, 1, 31, 255, false)]
    [InlineData(0, 1, 30, 255, true)]
    [InlineData(4, 4, 200, 79, true)]
    [InlineData(0, 1, 200, 79, false)]
    public void PlainIconsHaveHardlyAnyColour(int grey, int coloured, int spread, int alpha, bool plain)
    {
        Png(Path.Combine(CustomIcons.Folder, "Test.png"), grey + coloured, 1,
            i => i < grey ? Grey : new Color32(100, (byte)(100 + spread), 100, (byte)alpha));
        CustomIcons.Rescan();
        Assert.NotNull(CustomIcons.Sprite("Test"));
        Assert.Equal(plain, CustomIcons.Plain("Test"));
    }

    // Pictures over 1024 pixels a side, and files that are no picture, are left out; 1024 is taken.
    [Fact]
    public void TooLargeAndBrokenPicturesAreRefused()
    {
        Png(Path.Combine(CustomIcons.Folder, "Wide.png"), 1025, 1, i => Grey);
        Png(Path.Combine(CustomIcons.Folder, "Tall.png"), 1, 1025, i => Grey);
        Png(Path.Combine(CustomIcons.Folder, "Edge.png"), 1024, 1, i => Grey);
        File.WriteAllText(Path.Combine(CustomIcons.Folder, "Broken.png"), "not a picture");
        CustomIcons.Rescan();
        Assert.Equal(new[] { "Edge" }, CustomIcons.All);
        Assert.Null(CustomIcons.Get("file:Wide", out _));
        Assert.Equal(1024, CustomIcons.Sprite("Edge").texture.width);
    }

    // A thing's white icon: its exact id, else a mod place's icon from the catalog, else the first word found in
    // its id (case ignored), else its kind's.
    [Theory]
    [InlineData("place:Hildir_crypt", (int)Kind.Place, "lorc/tombstone")]
    [InlineData("place:MWL_MeadowsTower", (int)Kind.Place, "delapouite/watchtower")]
    [InlineData("place:MWL_MeadowsTower", (int)Kind.Deposit, "lorc/stone-tower")]
    [InlineData("place:Mistlands_House2", (int)Kind.Place, "kier-heyl/dwarf-helmet")]
    [InlineData("place:oldstonehenge", (int)Kind.Place, "delapouite/dolmen")]
    [InlineData("plant:Nothing", (int)Kind.Plant, "lorc/sprout")]
    [InlineData("chest:Nothing", (int)Kind.Chest, null)]
    public void WhiteIconNamesGoByIdThenCatalogThenWordThenKind(string id, int kind, string name)
    {
        Assert.Equal(name, WhiteIcons.NameFor(new Thing { Id = id, Kind = (Kind)kind }));
        if (name != null) Assert.NotNull(WhiteIcons.Get(name));
    }

    // A number box reads what is typed in the invariant culture (here under a comma culture) and clamps it to
    // 0..1; text that does not read keeps the value.
    [Theory]
    [InlineData(1f, '5', 1f)]
    [InlineData(0.5f, '9', 0.5009f)]
    [InlineData(0.5f, 'x', 0.5f)]
    public void NumberBoxesClampAndReadInvariant(float value, char typed, float result)
    {
        MethodInfo number = typeof(Icons).GetMethod("Number", BindingFlags.NonPublic | BindingFlags.Static);
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            GUI.BeginLayout(new Rect(0, 0, 600, 100));
            Event.current = new Event();
            number.Invoke(null, new object[] { "R", value });
            Rect box = GUI.Controls.First(c => c.kind == "TextField").rect;
            GUI.BeginLayout(new Rect(0, 0, 600, 100));
            Event.current = Event.KeyDown(box.center, typed);
            Assert.Equal(result, (float)number.Invoke(null, new object[] { "R", value }), 1e-5f);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
