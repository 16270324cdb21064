// The start: loads the plug-in, builds a small world, walks the player past it, prints the pins on the map,
// then unloads the plug-in so it saves. Run it twice: the second run reads the records and the catalog back.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

string config = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "automappins-example"));
Demo.PlayerSettings(config);
GameObject plugin = Demo.LoadPlugin(config);
Demo.BuildWorld();
Demo.Wait(2);
Console.WriteLine($"Pins once the world has loaded: {Minimap.instance.Pins.Count}");

foreach (Vector3 spot in new[] { Demo.Bushes, Demo.Chest, Demo.Altar, Demo.Hive, Demo.Sap, Demo.Nest, Demo.Copper, Demo.Crypt, Demo.Haldor })
    Demo.WalkTo(spot);

// The lone bush is picked on the way back, and the chest emptied.
Demo.WalkTo(Demo.LoneBush);
Demo.Near<Pickable>(Demo.LoneBush).Pick();
Demo.WalkTo(Demo.Chest);
Demo.Near<Container>(Demo.Chest).GetInventory().RemoveAll();
Demo.Wait(3);

// The portal by the start is pinned under its tag, and its pin follows a new tag.
string PortalPin() => Minimap.instance.Pins.FirstOrDefault(pin => Utils.DistanceXZ(pin.m_pos, Demo.Portal) < 1f)?.m_name ?? "(none)";
Console.WriteLine($"Portal pin: {PortalPin()}");
Demo.Near<TeleportWorld>(Demo.Portal).SetText("Home");
Demo.Wait(1);
Console.WriteLine($"Portal pin after retagging it \"Home\": {PortalPin()}");

Minimap.instance.SetMapMode(Minimap.MapMode.Large);
Minimap.instance.SetLargeZoom(0.1f);
Minimap.instance.SetMapCentre(new Vector3(125f, 0f, 0f));
Demo.Wait(1);
Console.WriteLine("Pins on the map:");
foreach (Minimap.PinData pin in Minimap.instance.Pins)
{
    bool shown = pin.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy;
    float alpha = pin.m_iconElement != null ? pin.m_iconElement.color.a : 1f;
    Console.WriteLine($"  {Localization.instance.Localize(pin.m_name),-24} {pin.m_type,-6} ({pin.m_pos.x:0}, {pin.m_pos.z:0})  icon {pin.m_icon?.name ?? "-",-20} {(shown ? "shown" : "not shown")}{(alpha < 1f ? $", faded to {alpha:0.00}" : "")}");
}

UnityEngine.Object.Destroy(plugin);
Console.WriteLine("Records: " + string.Join(", ", Directory.GetFiles(Path.Combine(config, "FentetorAutoMapPins")).Select(Path.GetFileName)));
Console.WriteLine("in " + Path.Combine(config, "FentetorAutoMapPins"));

