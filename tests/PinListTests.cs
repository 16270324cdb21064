// The pin list window, opened from the list box at the end of the large map's filter bar.
using System;
using System.Linq;
using System.Reflection;
using AutoMapPins;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Record = AutoMapPins.Record;

public class PinListTests : PluginTest
{
    // The search text is kept between openings for the session: each test starts as a new session.
    public PinListTests() => typeof(PinList).GetField("_query", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");

    private static Transform Root => Minimap.instance.m_largeRoot.transform;

    private static Button ListBox()
    {
        Transform bar = Root.Find("FentetorPinFilters");
        Transform box = bar.GetChild(bar.childCount - 1);
        Assert.Equal("Kinds list", box.name);
        return box.GetComponent<Button>();
    }

    private static void Open()
    {
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        Demo.Wait(1);
        ListBox().onClick.Invoke();
        Assert.True(PinList.IsOpen);
    }

    private static void Type(string text) => Root.Find("FentetorWindow/Search").GetComponent<TMP_InputField>().text = text;

    // The list's lines, in order: each group's title, each kind's name, or "Nothing found".
    private static string[] Lines()
    {
        Transform content = Root.Find("FentetorWindow/List/Content");
        return Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).GetComponentInChildren<TMP_Text>().text).ToArray();
    }

    // A kind's row: its name, count and switch texts, and its switch.
    private static (string Count, string State, Button Switch) Row(string name)
    {
        Transform content = Root.Find("FentetorWindow/List/Content");
        Transform row = Enumerable.Range(0, content.childCount).Select(content.GetChild)
            .Single(r => r.name == "Kind" && r.GetComponentInChildren<TMP_Text>().text == name);
        TMP_Text[] texts = row.GetComponentsInChildren<TMP_Text>();
        Button button = row.GetComponentInChildren<Button>();
        return (texts[2].text, button.GetComponentInChildren<TMP_Text>().text, button);
    }

    private static Record[] Of(string thing) => Records.All.Where(record => record.Thing == thing).ToArray();
    private static bool[] Switches(string thing) => Catalog.Get(thing).Slots.Where(s => s?.Toggle != null).Select(s => s.Toggle.Value).ToArray();

    [Fact]
    public void ListBoxOpensEveryKindToSearchAndSwitchInAllBiomesAndClosesAgain()
    {
        World();
        Demo.WalkTo(Demo.Bushes);
        Demo.WalkTo(Demo.LoneBush);
        Open();
        // The world's kinds under the filters' titles (an earlier test's cached catalog may add more).
        string[] world = { "Bosses and traders", "Eikthyr", "Haldor", "Dungeons and caves", "Burial Chambers", "Morkhalla",
            "Other places", "Sap extractor", "Ore and deposits", "Copper deposit", "Plants and pickups", "Beehive", "Raspberries",
            "Spawners", "Greydwarf", "Chests", "Chest" };
        Assert.Equal(world, Lines().Where(world.Contains));
        Assert.Equal(Of("plant:Raspberry").Count(record => MapPins.PinOf(record) != null).ToString(), Row("Raspberries").Count);

        Type("rasp");
        Assert.Equal(new[] { "Plants and pickups", "Raspberries" }, Lines());
        Row("Raspberries").Switch.onClick.Invoke();
        Assert.Equal("Off", Row("Raspberries").State);
        Assert.All(Switches("plant:Raspberry"), Assert.False);
        Assert.All(Of("plant:Raspberry"), record => Assert.Null(MapPins.PinOf(record)));
        Row("Raspberries").Switch.onClick.Invoke();
        Assert.Equal("On", Row("Raspberries").State);
        Assert.All(Of("plant:Raspberry"), record => Assert.NotNull(MapPins.PinOf(record)));

        Type("no such kind");
        Assert.Equal(new[] { "Nothing found" }, Lines());
        ListBox().onClick.Invoke();
        Assert.False(PinList.IsOpen);
        Assert.Null(Root.Find("FentetorWindow"));
        Assert.Empty(Engine.Errors);
    }

    // Treasure chests have a switch in each of the nine biomes: none on is Off, all on is On, else Partly;
    // a click switches every biome on unless all are on already, then every one off.
    [Theory]
    [InlineData(0, "Off", "On", true)]
    [InlineData(3, "Partly", "On", true)]
    [InlineData(9, "On", "Off", false)]
    public void StateAndClickFollowTheSwitchesOfEveryBiome(int on, string before, string after, bool allOn)
    {
        World();
        Slot[] slots = Catalog.Get("chest").Slots.Where(s => s?.Toggle != null).ToArray();
        for (int i = 0; i < slots.Length; i++) slots[i].Toggle.Value = i < on;
        Open();
        Assert.Equal(before, Row("Chest").State);
        Row("Chest").Switch.onClick.Invoke();
        Assert.Equal(after, Row("Chest").State);
        Assert.All(Switches("chest"), value => Assert.Equal(allOn, value));
    }

    // The search matches the shown name anywhere, in any case, trimmed; only groups with a match show;
    // the text stays for the next opening.
    [Theory]
    [InlineData("  RASP ", "Plants and pickups|Raspberries")]
    [InlineData("ha", "Bosses and traders|Haldor|Dungeons and caves|Burial Chambers|Morkhalla")]
    [InlineData("item_rasp", "Nothing found")]
    public void SearchKeepsTheKindsWhoseShownNameHoldsTheText(string query, string lines)
    {
        World();
        Open();
        Type(query);
        Assert.Equal(lines.Split('|'), Lines());
        ListBox().onClick.Invoke();
        ListBox().onClick.Invoke();
        Assert.Equal(query, Root.Find("FentetorWindow/Search").GetComponent<TMP_InputField>().text);
        Assert.Equal(lines.Split('|'), Lines());
    }

    // An advanced kind (the runestone) is listed only while it has pins that are not deleted; the others always.
    [Fact]
    public void AdvancedKindsOnlyWithACount()
    {
        World();
        Open();
        Assert.DoesNotContain("Runestone", Lines());
        Assert.Equal("", Row("Morkhalla").Count);
        Catalog.Get("place:Runestone").Slots.First(s => s != null).Toggle.Value = true;
        Demo.WalkTo(Demo.Runestone);
        ListBox().onClick.Invoke();
        ListBox().onClick.Invoke();
        Assert.Equal("1", Row("Runestone").Count);
        Of("place:Runestone").Single().Deleted = true;
        ListBox().onClick.Invoke();
        ListBox().onClick.Invoke();
        Assert.DoesNotContain("Runestone", Lines());
    }
}
