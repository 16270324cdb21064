using System.Diagnostics;
using System.IO;
using System.Linq;
using AutoMapPins;
using BepInEx.Bootstrap;
using Xunit;

public class StartTests : PluginTest
{
    [Fact]
    public void LoadsThroughTheFrameworkBindsAndPatches()
    {
        Assert.NotNull(Plugin.GetComponent<AutoMapPins.Plugin>());
        Assert.True(Chainloader.PluginInfos.ContainsKey(WelmeTix.Plugin.Guid));
        Assert.Contains("[02 - Portals]", File.ReadAllText(Path.Combine(Config, WelmeTix.Plugin.Guid + ".cfg")));
        Assert.False(AutoMapPins.Plugin.Waiting);
        World();
        Assert.Contains(Records.All, record => record.Thing == "place:Eikthyrnir" || record.Thing == "plant:Raspberry");
    }
}
