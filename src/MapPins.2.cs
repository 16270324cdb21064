/*
 * Keeps one game minimap pin for each visible record, in two mirrored dictionaries that are
 * dropped whenever Minimap.instance changes. Refresh works out a record's visibility, label and
 * icon, and replaces its pin only when the name or icon changed. Harmony patches on Minimap apply
 * tint, scale and minimap visibility after each UpdatePins, and let clicks find these pins. While
 * shared map data is written, the pins are lent out as saved icons and restored in a finalizer;
 * pins a table adds are turned into records and removed. The _internal flag marks this code's own
 * AddPin and RemovePin calls, so the patches treat only other calls as hand edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace AutoMapPins;

/// How records become pins on the map: their order, the styling every frame, and tables.
internal static class MapPins
{
    /// <summary>
    /// Every add and remove touches both tables, and every clear clears both, so a pin in ByPin
    /// always has its record in Pins and the reverse.
    /// </summary>
    private static readonly Dictionary<Record, Minimap.PinData> Pins = new();
    private static readonly Dictionary<Minimap.PinData, Record> ByPin = new();

    /// <summary>
    /// These field refs read and write the minimap's private pin list and pin-update flag by field
    /// name.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> AllPins =
        AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    private static readonly AccessTools.FieldRef<Minimap, bool> UpdateRequired =
        AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

    /// <summary>
    /// The minimap the stored pins were added to.
    /// </summary>
    private static Minimap _map;
    /// <summary>
    /// True only during this code's own AddPin or RemovePin calls, so Removing and Added ignore
    /// them.
    /// </summary>
    private static bool _internal;

    /// Styling must be reapplied on the next pin update.
    private static bool _restyle = true;

    /// A marking pin was removed or added by hand: the map's places reconsider themselves.
    internal static bool PlacesChanged;

    /// <summary>
    /// Pins changed for a shared map write, with their original name and type, so ReturnPins can
    /// put them back.
    /// </summary>
    private static readonly List<Lent> LentPins = new();

    /// <summary>
    /// When the minimap instance differs from the stored one, the stored pins belonged to the old
    /// map, so both tables are emptied without calling RemovePin.
    /// </summary>
    private static bool Ready()
    {
        var map = Minimap.instance;
        if (map == null) return false;
        if (map != _map)
        {
            Pins.Clear();
            ByPin.Clear();
            _map = map;
        }
        return true;
    }

    /// <summary>
    /// Deleted records stay hidden. Portals depend only on a setting. Places hide when a marking
    /// pin that isn't ours lies within 25 units. Spawners hide near a lair unless LairSpawners is
    /// on.
    /// </summary>
    private static bool Visible(Record record)
    {
        if (record.Deleted) return false;
        if (record.IsPortal) return Plugin.PortalsOn;
        var thing = Catalog.Get(record.Thing);
        if (thing == null || !Catalog.IsOn(record.Biome, thing)) return false;
        if (thing.Kind == Kind.Place) return !OtherPinNear(record.Pos, 25f);
        return thing.Kind != Kind.Spawner || Plugin.LairSpawners || !Lairs.Near(record.Pos);
    }

    /// <summary>
    /// Places always use the catalog label, while other kinds prefer the record's own label. For
    /// example, label "Copper" with Count 3 gives "Copper x3".
    /// </summary>
    private static string LabelOf(Record record)
    {
        if (record.IsPortal) return Plugin.PortalNames ? record.Label ?? "" : "";
        var thing = Catalog.Get(record.Thing);
        if (thing == null || !Plugin.NamesFor(thing)) return "";
        var label = (thing.Kind == Kind.Place ? null : record.Label) ?? thing.Label ?? "";
        return record.Count > 1 ? $"{label} x{record.Count}" : label;
    }

    /// <summary>
    /// Stores on the record whether the sprite should be tinted, for Style to read. Falls back to
    /// the Icon3 sprite when nothing resolves.
    /// </summary>
    private static Sprite IconOf(Record record)
    {
        bool tinted;
        var sprite = record.IsPortal
            ? Icons.PortalIcon(out tinted)
            : Icons.Resolve(Catalog.Get(record.Thing), record.Biome, record.Emptied, out tinted);
        record.Tinted = tinted;
        return sprite ?? Icons.PinSprite(Minimap.PinType.Icon3);
    }

    /// <summary>
    /// Untinted records get white, which leaves the icon's colours unchanged when Styled multiplies
    /// it in.
    /// </summary>
    private static void Style(Record record)
    {
        var thing = record.IsPortal ? null : Catalog.Get(record.Thing);
        record.Tint = !record.Tinted ? Color.white : record.IsPortal
            ? Plugin.PortalColor
            : Catalog.ColorOf(record.Biome, thing);
        record.Scale = record.IsPortal ? Plugin.PortalSize : Plugin.SizeFor(thing);
        record.OnMinimap = record.IsPortal ? Plugin.PortalsOnMinimap : Plugin.OnMinimap(thing);
    }

    /// <summary>
    /// Removes the pin of a record that is no longer visible. Otherwise it keeps, or replaces, the
    /// pin to match the current label and icon.
    /// </summary>
    internal static void Refresh(Record record)
    {
        if (!Ready()) return;
        Pins.TryGetValue(record, out var pin);

        if (!Visible(record))
        {
            if (pin != null) Take(record, pin);
            return;
        }

        var name = LabelOf(record);
        var icon = IconOf(record);
        Style(record);

        // With the name and icon unchanged, only the checked state is pushed from the record,
        // which avoids a remove and add.
        if (pin != null && pin.m_name == name && pin.m_icon == icon)
        {
            pin.m_checked = record.Checked;
            return;
        }
        if (pin != null) Take(record, pin);

        // The pin is added with type None and save false, so it is not kept with the player's own
        // pins. Its icon is set afterwards.
        _internal = true;
        try
        {
            pin = Minimap.instance.AddPin(record.Pos, Minimap.PinType.None, name, false, record.Checked);
        }
        finally
        {
            _internal = false;
        }
        pin.m_icon = icon;
        Pins[record] = pin;
        ByPin[pin] = record;
    }

    /// Every record; called whenever the visible world changes shape.
    internal static void RefreshAll()
    {
        if (!Ready()) return;
        // Pins whose records are gone are removed first. The key list is copied because Take edits
        // Pins during the loop.
        var alive = new HashSet<Record>(Records.All);
        foreach (var record in new List<Record>(Pins.Keys))
            if (!alive.Contains(record)) Take(record, Pins[record]);
        foreach (var record in Records.All) Refresh(record);
        Restyle();
    }

    /// One record has gone away.
    internal static void Forget(Record record)
    {
        if (Pins.TryGetValue(record, out var pin)) Take(record, pin);
    }

    /// <summary>
    /// Pins are removed from the minimap only when it is the one they were added to. Otherwise the
    /// tables are just emptied.
    /// </summary>
    internal static void Clear()
    {
        if (Minimap.instance != null && Minimap.instance == _map)
            foreach (var pair in new List<KeyValuePair<Record, Minimap.PinData>>(Pins))
                Take(pair.Key, pair.Value);
        Pins.Clear();
        ByPin.Clear();
    }

    /// <summary>
    /// Removes through the minimap with _internal set, so the Removing patch does not mark the
    /// record deleted. It then drops both table entries.
    /// </summary>
    private static void Take(Record record, Minimap.PinData pin)
    {
        _internal = true;
        try
        {
            if (Minimap.instance != null) Minimap.instance.RemovePin(pin);
        }
        finally
        {
            _internal = false;
        }
        Pins.Remove(record);
        ByPin.Remove(pin);
    }

    /// Asks the minimap to draw its pins again.
    internal static void Restyle()
    {
        _restyle = true;
        if (Minimap.instance != null) UpdateRequired(Minimap.instance) = true;
    }

    /// <summary>
    /// Requests a pin update without recomputing styles.
    /// </summary>
    internal static void Redraw()
    {
        if (Minimap.instance != null) UpdateRequired(Minimap.instance) = true;
    }

    /// Place records reconsider whether a marking pin near them hides them.
    internal static void RefreshPlaces()
    {
        // The flag is reset even when no minimap exists, so a pending change is dropped in that
        // case.
        PlacesChanged = false;
        if (!Ready()) return;
        foreach (var record in Records.All)
        {
            if (record.IsPortal) continue;
            if (Catalog.Get(record.Thing)?.Kind == Kind.Place) Refresh(record);
        }
    }

    /// Is a marking pin that isn't ours already near this spot?
    internal static bool OtherPinNear(Vector3 pos, float radius)
    {
        if (Minimap.instance == null) return false;
        foreach (var pin in AllPins(Minimap.instance))
            if (!ByPin.ContainsKey(pin) && Utils.DistanceXZ(pin.m_pos, pos) < radius && Marks(pin)) return true;
        return false;
    }

    internal static List<Minimap.PinData> GamePins() => Minimap.instance == null ? null : AllPins(Minimap.instance);

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    [HarmonyPostfix]
    private static void Styled()
    {
        // Runs after every UpdatePins and does nothing while this code owns no pins.
        if (ByPin.Count == 0) return;

        if (_restyle)
        {
            _restyle = false;
            foreach (var record in ByPin.Values) Style(record);
        }

        var now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        var large = Minimap.instance.m_mode == Minimap.MapMode.Large;

        foreach (var entry in ByPin)
        {
            var pin = entry.Key;
            var record = entry.Value;
            // Checked state flows from the pin to the record here, because the player toggles it
            // on the map. Refresh pushes it the other way.
            if (pin.m_checked != record.Checked)
            {
                record.Checked = pin.m_checked;
                Records.Dirty = true;
            }
            // Pins whose UI elements are not built yet cannot be styled this frame.
            if (pin.m_uiElement == null || pin.m_iconElement == null) continue;

            // The large map shows every pin, while the minimap shows only records with OnMinimap.
            // Hidden pins skip the rest of the styling.
            var show = large || record.OnMinimap;
            if (pin.m_uiElement.gameObject.activeSelf != show) pin.m_uiElement.gameObject.SetActive(show);
            var label = pin.m_NamePinData?.PinNameGameObject;
            if (label != null && label.activeSelf != show) label.SetActive(show);
            if (!show) continue;

            var tint = record.Tint;
            // Emptied or still-faded records get dimmed alpha. For example, alpha 1 with
            // FadedOpacity 0.4 gives 0.4, and the label text takes the same alpha.
            if (record.Emptied || record.FadedUntil > now) tint.a *= Plugin.FadedOpacity;
            pin.m_iconElement.color = tint;
            var text = pin.m_NamePinData?.PinNameText;
            if (text != null) text.color = new Color(1f, 1f, 1f, tint.a);
            // Scale is written only when it differs, to avoid touching the transform every frame.
            if (!Mathf.Approximately(pin.m_uiElement.localScale.x, record.Scale))
                pin.m_uiElement.localScale = new Vector3(record.Scale, record.Scale, 1f);
            // Portal pins are drawn above the rest.
            if (record.IsPortal)
            {
                pin.m_uiElement.SetAsLastSibling();
                pin.m_NamePinData?.PinNameRectTransform?.SetAsLastSibling();
            }
        }
    }

    /// A click on the map also finds the nearest of our visible pins.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetClosestPin))]
    [HarmonyPostfix]
    private static void Closest(Vector3 pos, float radius, bool mustBeVisible, ref Minimap.PinData __result)
    {
        // Applies only when visible pins are asked for. This code's pins compete with the game's
        // result by distance, and pins whose UI is inactive are skipped. For example, a game pin
        // at 8 and one of these pins at 5, with radius 10, gives this code's pin.
        if (!mustBeVisible || ByPin.Count == 0) return;
        var best = __result;
        var bestDistance = best != null ? Utils.DistanceXZ(pos, best.m_pos) : float.MaxValue;
        foreach (var pin in ByPin.Keys)
        {
            if (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy) continue;
            var distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance < radius && distance < bestDistance)
            {
                best = pin;
                bestDistance = distance;
            }
        }
        __result = best;
    }

    /// The name a record's pin carries onto a shared map, with its count.
    private static string SharedName(Record record)
    {
        // Spawners use the thing's Name, places and chests its Label, and other kinds prefer the
        // record's label. The " xN" suffix is what Counted parses back in Adopt.
        if (record.IsPortal) return record.Label ?? "";
        var thing = Catalog.Get(record.Thing);
        if (thing == null) return "";
        var name = thing.Kind == Kind.Spawner ? thing.Name
            : thing.Kind is Kind.Place or Kind.Chest ? thing.Label
            : record.Label ?? thing.Label;
        return record.Count > 1 ? $"{name} x{record.Count}" : name;
    }

    /// While the shared map data is written, our pins are lent out as saved plain pins.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
    [HarmonyPrefix]
    private static void LendPins()
    {
        // Cleared first so the finalizer never restores pins from an earlier call. Treasure-map
        // records are never lent.
        LentPins.Clear();
        if (!Plugin.ShareAtTables) return;
        foreach (var pair in ByPin)
        {
            var pin = pair.Key;
            if (pair.Value.Thing == "treasuremap") continue;
            LentPins.Add(new Lent { Pin = pin, Name = pin.m_name, Type = pin.m_type });
            pin.m_save = true;
            // The lent pins are saved as plain icons, Icon4 for portals and Icon3 for everything
            // else, so that Adopt can tell portals by type.
            pin.m_type = pair.Value.IsPortal ? Minimap.PinType.Icon4 : Minimap.PinType.Icon3;
            pin.m_name = SharedName(pair.Value);
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
    [HarmonyFinalizer]
    private static Exception ReturnPins(Exception __exception)
    {
        // As a finalizer this runs even when GetSharedMapData throws. It returns the exception
        // unchanged after every lent pin is restored.
        foreach (var lent in LentPins)
        {
            lent.Pin.m_save = false;
            lent.Pin.m_type = lent.Type;
            lent.Pin.m_name = lent.Name;
        }
        LentPins.Clear();
        return __exception;
    }

    // ---- cartography tables ----

    private sealed class Lent
    {
        public Minimap.PinData Pin;
        public string Name;
        public Minimap.PinType Type;
    }

    /// Pins that a table adds to the map are taken over and shown as ours.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
    [HarmonyPrefix]
    private static void BeforeTable() =>
        _beforeTable = Minimap.instance != null ? new HashSet<Minimap.PinData>(AllPins(Minimap.instance)) : null;

    /// <summary>
    /// The set of pins present before AddSharedMapData, used to find the pins a table added.
    /// </summary>
    private static HashSet<Minimap.PinData> _beforeTable;

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
    [HarmonyFinalizer]
    private static Exception AfterTable(Exception __exception)
    {
        var before = _beforeTable;
        _beforeTable = null;
        // Nothing is taken over when the table read failed, no snapshot exists, no minimap exists,
        // or Records.Key is null.
        if (__exception != null || before == null || Minimap.instance == null || Records.Key == null)
            return __exception;
        try
        {
            var added = new List<Minimap.PinData>(AllPins(Minimap.instance));
            // Pins that are new since the snapshot and have an owner ID of 0 are left alone.
            added.RemoveAll(p => before.Contains(p) || p.m_ownerID == 0L);
            int taken = 0;
            // Each adopted table pin is removed, because a record pin now stands for it.
            foreach (var pin in added)
                if (Adopt(pin))
                {
                    _internal = true;
                    try { Minimap.instance.RemovePin(pin); }
                    finally { _internal = false; }
                    taken++;
                }
            if (taken > 0) Plugin.Log?.LogInfo($"Cartography table: {taken} pins became auto pins (or were known already).");
        }
        catch (Exception e) { Plugin.Log?.LogWarning("Could not take over the table's pins: " + e.Message); }
        return __exception;
    }

    /// <summary>
    /// Splits a counted name. For example, "Copper x3" gives "Copper" and 3, and with greedy
    /// matching "a x2 x3" gives "a x2" and 3.
    /// </summary>
    private static readonly Regex Counted = new(@"^(.*) x(\d+)$");

    private static bool Adopt(Minimap.PinData pin)
    {
        var name = pin.m_name ?? "";
        var count = 1;
        var match = Counted.Match(name);
        if (match.Success)
        {
            name = match.Groups[1].Value;
            // A failed parse, such as an overflowing number, leaves count at 0, which Math.Max
            // later raises to 1.
            int.TryParse(match.Groups[2].Value, out count);
        }

        // Portals are checked before the name test, so an unnamed portal pin can still be adopted.
        if (pin.m_type == Minimap.PinType.Icon4) return AdoptPortal(pin);
        if (name.Length == 0 || Character.InInterior(pin.m_pos)) return false;

        // A spawner pin carries a computed name such as “… spawner”, which maps to the generic spawner.
        var thing = Catalog.ForName(name) ?? (name.EndsWith(" spawner") ? Catalog.Get("spawner") : null);
        if (thing == null || thing.Kind == Kind.Portal) return false;
        // Only one pin of this sort at this spot.
        if ((thing.Kind == Kind.Spawner
                ? Records.ClosestSpawner(pin.m_pos, thing.Spacing, null)   // one per camp
                : Records.Closest(pin.m_pos, thing.Spacing, thing.Id)) != null) return true;

        // A custom label is kept only for the default Kind when the name differs from the catalog
        // label.
        var record = new Record
        {
            Thing = thing.Id,
            Biome = WorldGenerator.instance?.GetBiome(pin.m_pos) ?? Heightmap.Biome.Meadows,
            Pos = pin.m_pos,
            Count = Math.Max(1, count),
            Checked = pin.m_checked,
            Label = thing.Kind == default(Kind) && name != thing.Label ? name : null,
        };
        Records.Add(record);
        Refresh(record);
        return true;
    }

    /// A portal pin is recognised by the portal standing at its spot in the world.
    private static bool AdoptPortal(Minimap.PinData pin)
    {
        // An existing portal record within 5 units is enough. Otherwise an actual portal within 5
        // units is required, or the pin stays as the game's own.
        if (Records.Closest(pin.m_pos, 5f, "portal") != null) return true;
        var zdo = ZDOMan.instance?.GetPortalList()
            .FirstOrDefault(z => z != null && Utils.DistanceXZ(z.GetPosition(), pin.m_pos) < 5f);
        if (zdo == null) return false;
        // A portal already tracked by some record is not added twice. A new record takes the
        // portal's own position and tag, and its member uid ties it to that portal.
        if (Records.OfMember(zdo.m_uid) != null) return true;
        var at = zdo.GetPosition();
        var record = new Record
        {
            Thing = "portal",
            Biome = WorldGenerator.instance?.GetBiome(at) ?? Heightmap.Biome.Meadows,
            Pos = at,
            Label = zdo.GetString(ZDOVars.s_tag, ""),
        };
        record.Members.Add(zdo.m_uid);
        Records.Add(record);
        Refresh(record);
        return true;
    }

    // ---- the pins the game adds and removes by itself ----

    /// Does this pin mark a spot on the map, so that a place there needs no pin of ours?
    private static bool Marks(Minimap.PinData pin) => pin.m_type switch
    {
        Minimap.PinType.Boss => true,
        Minimap.PinType.Hildir1 => true,
        Minimap.PinType.Hildir2 => true,
        Minimap.PinType.Hildir3 => true,
        _ => pin.m_save && pin.m_type != Minimap.PinType.Death && pin.m_type != Minimap.PinType.Bed,
    };

    /// <summary>
    /// When a pin of this code is removed from outside, its record is marked Deleted so Visible
    /// keeps it hidden. Both tables are updated here.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), typeof(Minimap.PinData))]
    [HarmonyPrefix]
    private static void Removing(Minimap.PinData pin)
    {
        if (_internal || pin == null) return;
        if (!ByPin.TryGetValue(pin, out var record))
        {
            // A marking pin removed by hand makes places reconsider themselves.
            if (Marks(pin)) PlacesChanged = true;
            return;
        }
        record.Deleted = true;
        Records.Dirty = true;
        ByPin.Remove(pin);
        Pins.Remove(record);
    }

    /// <summary>
    /// A marking pin added from outside sets PlacesChanged, so places near it can hide themselves.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
    [HarmonyPostfix]
    private static void Added(Minimap.PinData __result)
    {
        if (!_internal && __result != null && Marks(__result)) PlacesChanged = true;
    }
}
