// Each test starts the plug-in as BepInEx would, on a fresh engine and config folder, and the example's
// world when it asks for one. The catalog is built once per process, as in one game session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoMapPins;
using BepInEx.Configuration;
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

    // The catalog's per-biome settings as the test found them: they outlive the test, so they are put back.
    private List<(ConfigEntryBase Entry, object Value)> _settings;

    // The example's world, loaded and looked at by the plug-in for a couple of seconds.
    protected Player World(string name = "Demo world", bool server = true)
    {
        Player player = Demo.BuildWorld(name, 7, server);
        Demo.Wait(2);
        _settings ??= Catalog.ById.Values.SelectMany(thing => thing.Slots).Where(slot => slot != null)
            .SelectMany(slot => new ConfigEntryBase[] { slot.Toggle, slot.Color, slot.Icon }).Select(entry => (entry, entry.BoxedValue)).ToList();
        return player;
    }

    public virtual void Dispose()
    {
        if (Plugin != null) UnityEngine.Object.Destroy(Plugin);
        foreach (var (entry, value) in _settings ?? new()) entry.BoxedValue = value;
        Demo.Reset();
        try { Directory.Delete(Config, true); } catch (IOException) { }
    }
}
