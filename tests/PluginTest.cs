// Each test starts the plug-in as BepInEx would, on a fresh engine and config folder, and the example's
// world when it asks for one. The catalog is built once per process, as in one game session.
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class PluginTest : IDisposable
{
    protected readonly string Config = Path.Combine(Path.GetTempPath(), "automappins-tests", Guid.NewGuid().ToString("N"));
    protected GameObject Plugin;

    protected PluginTest()
    {
        Demo.Reset();
        Demo.PlayerSettings(Config);
        Plugin = Demo.LoadPlugin(Config);
    }

    // The example's world, loaded and looked at by the plug-in for a couple of seconds.
    protected static Player World(string name = "Demo world", bool server = true)
    {
        Player player = Demo.BuildWorld(name, 7, server);
        Demo.Wait(2);
        return player;
    }

    public virtual void Dispose()
    {
        if (Plugin != null) UnityEngine.Object.Destroy(Plugin);
        Demo.Reset();
        try { Directory.Delete(Config, true); } catch (IOException) { }
    }
}
