/*
 * Draws a settings row that counts the player's own saved icon pins and removes them all after two
 * clicks within five seconds. Before anything is removed, each pin is appended as a tab-separated
 * line to a copy file for the loaded world. The row's other button reads that file back, adds the
 * pins that are not already on the map, and then deletes the file.
 */
namespace AutoMapPins;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

// Pins you put on the map yourself: removed all at once after a second click, with a copy kept in a file from
// which they can be brought back.
internal static class HandPins
{
    /// <summary>
    /// Only pins of these five types that are also marked to be saved count as hand-placed.
    /// </summary>
    private static readonly HashSet<Minimap.PinType> Types = new()
    {
        Minimap.PinType.Icon0,
        Minimap.PinType.Icon1,
        Minimap.PinType.Icon2,
        Minimap.PinType.Icon3,
        Minimap.PinType.Icon4
    };

    // The remove button wants a second click within five seconds.
    private static float _armedUntil;

    // Counted at most once a second: the page is drawn every frame.
    private static int _count;
    private static float _countedAt = -10f;

    /// <summary>
    /// One copy file per world key keeps pins from different worlds apart; the path is null while
    /// no world is loaded.
    /// </summary>
    private static string BackupPath => Records.Key == null ? null : Path.Combine(Records.Folder, Records.Key + ".hand-pins.txt");

    private static List<Minimap.PinData> Find()
    {
        return MapPins.GamePins()?.Where(pin => pin.m_save && Types.Contains(pin.m_type)).ToList()
               ?? new List<Minimap.PinData>();
    }

    internal static void Draw(ConfigEntryBase entry)
    {
        GUILayout.BeginHorizontal();
        if (Minimap.instance == null || Records.Key == null)
        {
            GUILayout.Label("Load a world first.");
            GUILayout.EndHorizontal();
            return;
        }

        // The count is at most a second old, so a pin added or removed elsewhere shows up in the
        // label after a short delay.
        if (Time.unscaledTime - _countedAt > 1f)
        {
            _count = Find().Count;
            _countedAt = Time.unscaledTime;
        }

        // The first click arms the button for five seconds, and a second click inside that window
        // removes the pins; after the window ends the button asks again.
        bool armed = Time.unscaledTime < _armedUntil;
        bool wasEnabled = GUI.enabled;
        // The remove button is disabled while there is nothing to remove, and the caller's enabled
        // state is restored at the end of the row.
        GUI.enabled = wasEnabled && _count > 0;
        if (GUILayout.Button(armed ? $"Sure? Click again to remove {_count}" : $"Remove all ({_count})"))
        {
            if (armed)
            {
                Remove();
            }
            else
            {
                _armedUntil = Time.unscaledTime + 5f;
            }
        }

        GUI.enabled = wasEnabled && File.Exists(BackupPath);
        if (GUILayout.Button("Bring back", GUILayout.ExpandWidth(false)))
        {
            Restore();
        }
        GUI.enabled = wasEnabled;
        GUILayout.EndHorizontal();
    }

    private static void Remove()
    {
        _armedUntil = 0f;
        // Resetting the time makes the next Draw count again at once.
        _countedAt = -10f;
        List<Minimap.PinData> pins = Find();
        // The copy is written first; when that fails nothing is removed.
        CultureInfo culture = CultureInfo.InvariantCulture;
        try
        {
            // Appending keeps copies from earlier removals. Each line holds the type, x, y, z, 1
            // or 0 for checked, the owner and the name, with tabs and line breaks in the name
            // turned into spaces so that a line always splits into seven fields.
            File.AppendAllLines(
                BackupPath,
                pins.Select(pin => string.Join(
                    "\t",
                    pin.m_type,
                    pin.m_pos.x.ToString(culture),
                    pin.m_pos.y.ToString(culture),
                    pin.m_pos.z.ToString(culture),
                    pin.m_checked ? "1" : "0",
                    pin.m_ownerID.ToString(culture),
                    (pin.m_name ?? "").Replace('\t', ' ').Replace('\n', ' '))));
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("Hand-placed pins not removed, could not keep a copy: " + ex.Message);
            return;
        }

        foreach (Minimap.PinData pin in pins)
        {
            Minimap.instance.RemovePin(pin);
        }
        Plugin.Log?.LogInfo($"Removed {pins.Count} hand-placed pins (a copy is in {Path.GetFileName(BackupPath)}).");
    }

    private static void Restore()
    {
        _countedAt = -10f;
        string path = BackupPath;
        CultureInfo culture = CultureInfo.InvariantCulture;
        List<Minimap.PinData> onMap = Find();
        int brought = 0;
        foreach (string line in File.ReadAllLines(path))
        {
            // Lines with fewer than seven fields or with a type, coordinate or owner that cannot
            // be read are skipped and are not counted.
            string[] parts = line.Split('\t');
            if (parts.Length < 7
                || !Enum.TryParse(parts[0], out Minimap.PinType type)
                || !float.TryParse(parts[1], NumberStyles.Float, culture, out float x)
                || !float.TryParse(parts[2], NumberStyles.Float, culture, out float y)
                || !float.TryParse(parts[3], NumberStyles.Float, culture, out float z)
                || !long.TryParse(parts[5], NumberStyles.Integer, culture, out long owner))
            {
                continue;
            }
            Vector3 pos = new(x, y, z);
            // A pin of the same type and name within half a unit on the ground is taken to be the
            // same pin, so pins still on the map are not doubled.
            if (onMap.Any(pin => pin.m_type == type && pin.m_name == parts[6] && Utils.DistanceXZ(pin.m_pos, pos) < 0.5f))
            {
                continue;
            }
            // The pin comes back marked to be saved, with its checked mark and owner taken from
            // the line.
            Minimap.instance.AddPin(pos, type, parts[6], true, parts[4] == "1", owner);
            brought++;
        }
        // The whole file is deleted after restoring, including any lines that were skipped, which
        // also disables the button until the next removal.
        File.Delete(path);
        Plugin.Log?.LogInfo($"Brought back {brought} hand-placed pins.");
    }
}
