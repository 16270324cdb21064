// The large map: zoom steps, merged pins, portals beside places, the game's boss pins,
// Tidy Pins, the filter buttons and the hover tip, their translations; then the rules they rest on.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AutoMapPins;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Record = AutoMapPins.Record;

public class MapTests : PluginTest
{
    private static Minimap Map => Minimap.instance;

    // The large map open at a zoom, centred on a spot, one frame later.
    private static void Look(float zoom, Vector3 centre)
    {
        // The one-frame wait lets the mod lay its pins out for the new zoom and centre.
        Map.SetMapMode(Minimap.MapMode.Large);
        Map.SetLargeZoom(zoom);
        Map.SetMapCentre(centre);
        Demo.Wait(1);
    }

    private static Minimap.PinData PinAt(Vector3 at, string thing) =>
        MapPins.Shown.First(kv => kv.Value.Thing == thing && Utils.DistanceXZ(kv.Value.Pos, at) < 15f).Key;
    private static bool Shown(Minimap.PinData pin) => pin.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy;
    /// <summary>
    /// The go != null test is Unity's check for a destroyed name label.
    /// </summary>
    private static bool Named(Minimap.PinData pin) => pin.m_NamePinData?.PinNameGameObject is GameObject go && go != null && go.activeInHierarchy;
    private static int ShownPlants() => MapPins.Shown.Count(kv => kv.Value.Thing == "plant:Raspberry" && Shown(kv.Key));

    // The pointer on a filter button, and the tip one frame later.
    private static string PointAtButton(string title)
    {
        var button = (RectTransform)Map.m_largeRoot.transform.Find("FentetorPinFilters/Filter " + title);
        // The button's centre is turned into world space, where the pointer position is read.
        ZInput.pointerPosition = button.TransformPoint(button.rect.center);
        Demo.Wait(1);
        return Tip();
    }
    private static string Tip()
    {
        Transform tip = Map.m_largeRoot.transform.Find("FentetorPinInfo");
        // Null when the tip is absent or hidden.
        return tip != null && tip.gameObject.activeSelf ? tip.GetComponentInChildren<TMP_Text>().text : null;
    }

    /// <summary>
    /// The value is passed both as default and as new value, so the setting takes it whether or not
    /// the plugin bound it first.
    /// </summary>
    private void Setting<T>(string key, T value) => Plugin.GetComponent<WelmeTix.Plugin>().Config.Bind("01 - General", key, value).Value = value;

    [Fact]
    public void LargeMapShowsPinsByZoomMergesThemAndMakesRoom()
    {
        World();
        // Two more bushes 25 m off the first, and a portal 4 m beside the crypt.
        ZNetScene.instance.Spawn("RaspberryBush", Demo.Bushes + new Vector3(0f, 0f, -25f));
        ZNetScene.instance.Spawn("RaspberryBush", Demo.Bushes + new Vector3(-25f, 0f, 0f));
        ZNetScene.instance.Spawn("portal_wood", Demo.Crypt + new Vector3(4f, 0f, 0f));
        // The game's own boss pin beside the altar, which the mod's altar pin is expected to hide.
        Minimap.PinData boss = Map.AddPin(Demo.Altar + new Vector3(5f, 0f, 5f), Minimap.PinType.Boss, "$enemy_eikthyr", true, false);
        foreach (Vector3 spot in new[] { Demo.Bushes, Demo.Altar, Demo.Crypt, Demo.Haldor }) Demo.WalkTo(spot);
        Minimap.PinData altar = PinAt(Demo.Altar, "place:Eikthyrnir"), haldor = PinAt(Demo.Haldor, "place:Vendor_BlackForest");
        Minimap.PinData crypt = PinAt(Demo.Crypt, "place:Crypt"), portal = PinAt(Demo.Crypt, "portal");
        Minimap.PinData bushes = PinAt(Demo.Bushes, "plant:Raspberry"), lone = PinAt(Demo.LoneBush, "plant:Raspberry");

        // Zoom 0.5 is step 0: only level-0 pins show, and no name shows before the step after a
        // pin's level.
        Look(0.5f, Vector3.zero);
        Assert.True(Shown(altar) && Shown(haldor) && Shown(portal));
        Assert.False(Shown(crypt) || Shown(bushes) || Named(altar) || Shown(boss));

        // Zoom 0.2 is step 1: the crypt appears and the trader's name shows.
        Look(0.2f, Demo.Crypt);
        Assert.True(Shown(crypt) && Named(haldor) && !Shown(bushes));
        // The portal stands 4 m off the crypt, here under a unit apart: the two are moved side by side.
        RectTransform p = portal.m_uiElement, c = crypt.m_uiElement;
        Assert.True(Mathf.Abs(p.anchoredPosition.x - c.anchoredPosition.x) >= (p.rect.width * p.localScale.x + c.rect.width * c.localScale.x) / 2f);

        // Five bushes in four records, the lone one 48 m off: one pin for the four within reach at this zoom.
        Look(0.09f, Demo.Bushes);
        Assert.True(Shown(bushes) && Shown(lone) && !Named(bushes));
        Assert.Equal(2, ShownPlants());
        TMP_Text badge = bushes.m_uiElement.Find("FentetorPinCount").GetComponent<TMP_Text>();
        Assert.Equal("5", badge.text);

        // At step 3 no pins are merged: every raspberry record has its own pin and name, and the
        // badge shows the record's own count of 3.
        Look(0.02f, Demo.Bushes);
        Assert.Equal(4, ShownPlants());
        Assert.True(Named(bushes));
        Assert.Equal("3", badge.text);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void WithTidyPinsThisModsPinsKeepTheirSizeTimesItsFactor()
    {
        // The scaling mod must exist before the world loads so the mod detects it.
        new GameObject("Tidy Pins").AddComponent<TidyPins.TidyPinsPlugin>();
        TidyPins.TidyPinsPlugin.IconScale.Value = 1.5f;
        World();
        Demo.WalkTo(Demo.Bushes);
        Minimap.PinData own = Map.AddPin(Demo.Bushes + new Vector3(0f, 0f, 30f), Minimap.PinType.Icon0, "mine", true, false);
        Look(0.03f, Demo.Bushes);
        Assert.True(MapPins.TidyPins);
        // A hand pin takes the scaling mod's factor, while each of this mod's pins has exactly its
        // record's Scale.
        Assert.Equal(1.5f, own.m_uiElement.localScale.x, 3);
        Assert.All(MapPins.Shown.Where(kv => Shown(kv.Key)), kv => Assert.Equal(kv.Value.Scale, kv.Key.m_uiElement.localScale.x, 3));
    }

    [Fact]
    public void FilterButtonHidesAKindOverARestartAndTheTipTellsWhatIsPointedAt()
    {
        World();
        Demo.WalkTo(Demo.LoneBush);
        Look(0.03f, Demo.Bushes);
        // A little off the pin's centre, within its reach (12.8 units at scale 0.8).
        ZInput.pointerPosition = Map.ScreenPointOf(Demo.LoneBush) + new Vector2(8f, -6f);
        Demo.Wait(1);
        string tip = Tip();
        foreach (string part in new[] { "<b>Raspberries</b>", "Ready to pick", "Pickup, Meadows, ", " m away" }) Assert.Contains(part, tip);

        Assert.Contains("<b>Plants and pickups</b>: shown", PointAtButton("Plants and pickups"));
        // Invokes the button directly; the pointer stays on it, so the tip then reports the kind
        // as hidden.
        Map.m_largeRoot.transform.Find("FentetorPinFilters/Filter Plants and pickups").GetComponent<Button>().onClick.Invoke();
        Demo.Wait(1);
        Assert.Equal(0, ShownPlants());
        Assert.Contains("hidden", Tip());

        Object.Destroy(Plugin);
        Demo.Reset();
        Plugin = Demo.LoadPlugin(Config);
        World();
        Look(0.03f, Demo.Bushes);
        // The hidden kinds survive the restart as one bit per button; plants are button 5.
        Assert.Equal(1 << 5, AutoMapPins.Plugin.HiddenKinds);
        // Hiding keeps the records and their entries; only their pins stay off.
        Assert.Contains(MapPins.Shown.Values, record => record.Thing == "plant:Raspberry");
        Assert.Equal(0, ShownPlants());
    }

    [Fact]
    public void TheBarSpeaksTheGamesLanguage()
    {
        World();
        // The buttons' tip follows the game's current language.
        Localization.instance.SetLanguage("German");
        Look(0.5f, Demo.Start);
        string tip = PointAtButton("Portals");
        Assert.Contains("<b>Portale</b>: sichtbar", tip);
        Assert.Contains("Klicken, um diese Pins auszublenden", tip);
    }

    // ---- the rules ----

    private static Minimap LargeMap(float zoom)
    {
        Minimap map = new GameObject("Map").AddComponent<Minimap>();
        map.SetMapMode(Minimap.MapMode.Large);
        map.SetLargeZoom(zoom);
        // The image shows zoom × 16/9 by zoom of the map, matching the zoom at a 16:9 aspect.
        map.m_mapImageLarge.uvRect = new Rect(0f, 0f, zoom * 16f / 9f, zoom);
        return map;
    }

    [Theory]
    [InlineData(1f, 0)]
    [InlineData(0.35f, 0)]
    [InlineData(0.3f, 1)]
    [InlineData(0.12f, 1)]
    [InlineData(0.1f, 2)]
    [InlineData(0.05f, 2)]
    [InlineData(0.04f, 3)]
    public void ZoomStepRisesAtEachThresholdAndTheMinimapTakesTheLast(float zoom, int step)
    {
        Minimap map = LargeMap(zoom);
        // The steps change between 0.35 and 0.3, 0.12 and 0.1, 0.05 and 0.04.
        Assert.Equal(step, MapView.Step(map));
        map.SetMapMode(Minimap.MapMode.Small);
        // The small map always takes the last step, whatever the zoom.
        Assert.Equal(3, MapView.Step(map));
    }

    [Theory]
    [InlineData(0, 0, true, false)]
    [InlineData(0, 1, true, true)]
    [InlineData(1, 0, false, false)]
    [InlineData(1, 1, true, false)]
    public void PinsShowFromTheirLevelAndNamesOneStepLater(int level, int step, bool shown, bool named)
    {
        var record = new Record { Level = level };
        // A pin shows from the step equal to its level, its name one step later.
        Assert.Equal(shown, MapView.ShownLarge(record, step));
        Assert.Equal(named, MapView.NameShown(record, step));
        Setting("Zoom levels", false);
        // With zoom levels off, every pin and name shows at every step.
        Assert.True(MapView.ShownLarge(record, step) && MapView.NameShown(record, step));
    }

    [Fact]
    public void MergeAnchorsOnTheBiggestPileAndSweepsMostOfItsWidth()
    {
        // 0.1 × 2048 × 12 m over 1080 units: a 32-unit pin at scale 1 sweeps 0.8 × 32 × 2.28 = 58 m.
        Minimap map = LargeMap(0.1f);
        static Record At(float x, int count = 1, string thing = "plant:Raspberry") => new() { Thing = thing, Count = count, Pos = new Vector3(x, 0f, 0f) };
        Record near = At(55f), beyond = At(62f), portal = At(1f, 1, "portal"), chest = At(2f, 1, "chest"), big = At(0f, 4);
        Record[] records = { near, beyond, portal, chest, big };
        // Dirty forces Merge to work the piles out again instead of keeping the last result.
        MapView.Dirty = true;
        MapView.Merge(map, records, 3);
        // The record counting 4 anchors; near lies 55 m off, inside the 58 m sweep, and joins it.
        Assert.Same(big, near.MergedInto);
        // Out of the anchor's reach, and a swept pin never anchors (near is 7 m off).
        Assert.Null(beyond.MergedInto);
        // A portal and a chest 1 and 2 m from the anchor stay apart, since only the same thing
        // merges.
        Assert.Null(portal.MergedInto);
        Assert.Null(chest.MergedInto);
        // Total adds near's 1 to the anchor's 4, over two records.
        Assert.Equal((5, 2), (big.Total, big.Pins));

        // Half the scale halves the sweep to about 29 m, so near stays apart and the total drops
        // to 4.
        big.Scale = 0.5f;
        MapView.Dirty = true;
        MapView.Merge(map, records, 3);
        Assert.Null(near.MergedInto);
        Assert.Equal(4, big.Total);
    }

    [Fact]
    public void FilteredByTheButtonsBitAndNearOnlyByDistance()
    {
        new GameObject("Player").AddComponent<Player>().transform.position = new Vector3(5000f, 0f, 0f);
        Setting("Nearby only - plants and pickups", true);
        // The player's position is read now, so it must be set before.
        MapView.FollowPlayer();
        var inside = new Record { Filter = 5, NearOnly = true, Pos = new Vector3(5290f, 0f, 0f) };
        var outside = new Record { Filter = 5, NearOnly = true, Pos = new Vector3(5000f, 0f, 310f) };
        var everywhere = new Record { Filter = 5, Pos = outside.Pos };
        // 290 m off is within reach and 310 m is not.
        Assert.False(MapView.Filtered(inside));
        Assert.True(MapView.Filtered(outside));
        Assert.False(MapView.Filtered(everywhere));
        // Bit 5 is the plants button; a record behind button 4 is untouched.
        Setting("Hidden by the filter buttons", 1 << 5);
        Assert.True(MapView.Filtered(everywhere));
        Assert.False(MapView.Filtered(new Record { Filter = 4 }));
        // With the buttons off nothing is hidden by them.
        Setting("Filter buttons on the map", false);
        Assert.False(MapView.Filtered(everywhere));
    }

    [Theory]
    [InlineData("portal", "Portal", false, false, 0)]
    [InlineData("place:Eikthyrnir", "Place", false, false, 1)]
    [InlineData("place:Vendor_BlackForest", "Place", true, false, 1)]
    [InlineData("place:Crypt2", "Place", false, true, 2)]
    [InlineData("place:TarPit1", "Place", false, false, 3)]
    [InlineData("built:piece_sapcollector", "Built", false, false, 3)]
    [InlineData("deposit:deposit_copper", "Deposit", false, false, 4)]
    [InlineData("beehive", "Beehive", false, false, 5)]
    [InlineData("plant:Raspberry", "Plant", false, false, 5)]
    [InlineData("spawner", "Spawner", false, false, 6)]
    [InlineData("chest", "Chest", false, false, 7)]
    [InlineData("treasuremap", "Chest", false, false, 7)]
    public void EachKindSitsBehindItsButton(string id, object kindName, bool trader, bool dungeon, int filter)
    {
        var kind = (Kind)System.Enum.Parse(typeof(Kind), (string)kindName);
        // A portal has no thing, so its id alone has to give its button.
        Thing thing = kind == Kind.Portal ? null : new Thing { Id = id, Kind = kind, Trader = trader, Dungeon = dungeon };
        Assert.Equal(filter, MapView.FilterOf(new Record { Thing = id }, thing));
    }

    [Fact]
    public void LangFallsBackToEnglishForAMissingOrBrokenRowAndCheckFindsIt()
    {
        // Null means every language row has all its texts.
        Assert.Null(Lang.Check());
        var rows = (Dictionary<string, string[]>)typeof(Lang).GetField("Rows", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Dropping one text makes a row too short, which Check reports and T treats as broken.
        rows["Broken"] = rows["German"].Skip(1).ToArray();
        try
        {
            Assert.Equal("Broken: 22 texts, 23 wanted", Lang.Check());
            foreach (var (language, portals) in new[] { ("German", "Portale"), ("Broken", "Portals"), ("Klingon", "Portals"), ("French", "Portails") })
            {
                Localization.instance.SetLanguage(language);
                // A broken row and an unknown language both fall back to English.
                Assert.Equal(portals, Lang.T("Portals"));
            }
            // An unknown key comes back unchanged.
            Assert.Equal("Not a key", Lang.T("Not a key"));
        }
        finally { rows.Remove("Broken"); }
    }
}
