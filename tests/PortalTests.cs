using System.Linq;
using System.Reflection;
using AutoMapPins;
using UnityEngine;
using Xunit;

public class PortalTests : PluginTest
{
    static readonly Vector3 Far = new(600f, 30f, -600f);

    // Portal List is looked for once per session: each test starts without having looked.
    public PortalTests() => ForgetPortalList();

    public override void Dispose()
    {
        base.Dispose();
        ForgetPortalList();
    }

    static void ForgetPortalList() =>
        typeof(PortalLink).GetField("_tried", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

    static Minimap.PinData PinAt(Vector3 pos) =>
        Minimap.instance.Pins.FirstOrDefault(pin => Utils.DistanceXZ(pin.m_pos, pos) < 1f);

    static int PortalRecordsNear(Vector3 pos) => Records.Near(pos, 10f, "portal").Count();

    static TeleportWorld Build(Vector3 pos, string tag, long creator = 1)
    {
        TeleportWorld portal = ZNetScene.instance.Spawn("portal_wood", pos).GetComponent<TeleportWorld>();
        portal.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
        portal.SetText(tag);
        return portal;
    }

    [Fact]
    public void PortalsArePinnedUnderTheirTagRenamedAndRemovedWithThem()
    {
        World();
        Assert.Equal("Meadows", PinAt(Demo.Portal)?.m_name);

        // Built after the world loaded: found as it wakes.
        Vector3 at = Demo.Start + new Vector3(-30f, 0f, 20f);
        TeleportWorld portal = Build(at, "Mine");
        Demo.Wait(1);
        Assert.Equal("Mine", PinAt(at)?.m_name);

        portal.SetText("Swamp run");
        Demo.Wait(1);
        Assert.Equal("Swamp run", PinAt(at)?.m_name);

        ZNetScene.instance.Despawn(portal.gameObject);
        Demo.Wait(5);
        Assert.Null(PinAt(at));
        Assert.Equal(0, PortalRecordsNear(at));
        Assert.Empty(Engine.Errors);
    }

    // A portal that never loaded is pinned once it lies on the explored map and follows its tag; when it
    // is destroyed only the server, which holds every portal, drops its pin.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PortalsOnTheExploredMapArePinnedAndFollowTheirTag(bool server)
    {
        World(server: server);
        ZDO zdo = ZNetScene.instance.Place("portal_wood", Far);
        zdo.Set(ZDOVars.s_tag, "Far away");
        Demo.Wait(5);
        Assert.Null(PinAt(Far));

        Minimap.instance.Explore(Far, 100f);
        Demo.Wait(5);
        Assert.Equal("Far away", PinAt(Far)?.m_name);

        zdo.Set(ZDOVars.s_tag, "Farther");
        Demo.Wait(5);
        Assert.Equal("Farther", PinAt(Far)?.m_name);

        ZDOMan.instance.DestroyZDO(zdo);
        Demo.Wait(5);
        Assert.Equal(server, PinAt(Far) == null);
    }

    // A pin standing where a portal loads (one read back from the log has no objects yet) is the portal's
    // within 3 m, keeping its hidden state; farther off the portal gets its own.
    [Theory]
    [InlineData(2f, 1, false)]
    [InlineData(4f, 2, true)]
    public void APortalTakesOverAnEmptyPortalPinWithin3m(float distance, int records, bool shown)
    {
        World();
        Vector3 at = Demo.Start + new Vector3(20f, 0f, 40f);
        Assert.True(PortalPins.SetHidden(at, true));
        Build(at + new Vector3(distance, 0f, 0f), "Next door");
        Demo.Wait(1);
        Assert.Equal(records, PortalRecordsNear(at));
        Assert.Equal(shown, PinAt(at + new Vector3(distance, 0f, 0f)) != null);
        Assert.Single(Records.Near(at, 10f, "portal"), record => record.Members.Count == 1);
    }

    // With Portal List, a portal someone else made and did not share gets no pin; sharing it brings it.
    [Theory]
    [InlineData(2L, 0, true, false)]
    [InlineData(2L, 1, true, true)]
    [InlineData(1L, 0, true, true)]
    [InlineData(0L, 0, true, true)]
    [InlineData(2L, 0, false, true)]
    public void PrivatePortalsAreHiddenWithPortalList(long creator, int shared, bool portalList, bool shown)
    {
        if (portalList) new GameObject("Portal List").AddComponent<PortalList.Plugin>();
        World();
        Vector3 at = Demo.Start + new Vector3(-40f, 0f, -20f);
        ZDO zdo = Build(at, "Theirs", creator).GetComponent<ZNetView>().GetZDO();
        zdo.Set("fentetor_portal_shared", shared);
        Demo.Wait(1);
        Assert.Equal(shown, PinAt(at) != null);
        if (shown) return;

        zdo.Set("fentetor_portal_shared", 1);
        Demo.Wait(1);
        Assert.Equal("Theirs", PinAt(at)?.m_name);
    }

    // The pin of a private portal far off, read back from the log of an earlier session, stays away.
    [Fact]
    public void APrivatePortalReadBackFromTheLogStaysHidden()
    {
        new GameObject("Portal List").AddComponent<PortalList.Plugin>();
        System.IO.Directory.CreateDirectory(Records.Folder);
        System.IO.File.WriteAllText(System.IO.Path.Combine(Records.Folder, "Demo_world-7.viking.txt"), $"portal\t1\t{Far.x}\t{Far.y}\t{Far.z}\t1\t\t0\tTheirs\t\t\n");
        World();
        ZDO zdo = ZNetScene.instance.Place("portal_wood", Far);
        zdo.Set(ZDOVars.s_creator, 2L);
        zdo.Set(ZDOVars.s_tag, "Theirs");
        Minimap.instance.Explore(Far, 100f);
        Demo.Wait(5);
        Assert.Single(Records.Near(Far, 10f, "portal"), record => record.Members.Count == 1);
        Assert.Null(PinAt(Far));
    }

    [Fact]
    public void SetHiddenHidesAPortalAndHiddenAnswers()
    {
        Assert.Equal(-1, PortalPins.Hidden(Demo.Portal));
        World();
        Assert.Equal(0, PortalPins.Hidden(Demo.Portal));
        Assert.True(PortalPins.SetHidden(Demo.Portal + new Vector3(1f, 0f, 1f), true));
        Assert.Equal(1, PortalPins.Hidden(Demo.Portal));
        Demo.Wait(1);
        Assert.Null(PinAt(Demo.Portal));

        // A portal with no pin yet (far off, unexplored) gets a hidden record under its tag, which
        // showing again pins at once.
        ZNetScene.instance.Place("portal_wood", Far).Set(ZDOVars.s_tag, "Far away");
        Assert.Equal(0, PortalPins.Hidden(Far));
        Assert.True(PortalPins.SetHidden(Far + new Vector3(0.5f, 0f, 0f), true));
        Assert.Equal(1, PortalPins.Hidden(Far));
        Minimap.instance.Explore(Far, 100f);
        Demo.Wait(5);
        Assert.Null(PinAt(Far));
        Assert.Equal(1, PortalRecordsNear(Far));

        Assert.True(PortalPins.SetHidden(Far, false));
        Assert.Equal("Far away", PinAt(Far)?.m_name);
        Assert.Equal(0, PortalPins.Hidden(Far));
    }
}
