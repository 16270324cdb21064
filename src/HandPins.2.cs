/*
 * Removes and restores saved map pins of the five hand-placed icon types from a two-button row.
 * Draw caches the pin count, refreshing it at most once a second. A removal needs two clicks
 * within five seconds. Remove writes every pin to a per-world tab-separated file before taking any
 * off the map. Restore reads that file back, adds the pins that are missing, then deletes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace AutoMapPins
{
    /// <summary>
    /// Remove/restore for pins the player placed on the map. Removed pins are kept as a tab-separated copy
    /// beside the world's records and can be brought back from there.
    /// </summary>
    internal static class HandPins
    {
        // The saved pin icons a player places by hand.
        private static readonly HashSet<Minimap.PinType> Types = new HashSet<Minimap.PinType>
        {
            Minimap.PinType.Icon0,
            Minimap.PinType.Icon1,
            Minimap.PinType.Icon2,
            Minimap.PinType.Icon3,
            Minimap.PinType.Icon4,
        };

        /// <summary>
        /// Starting at -10 puts the last count in the past, so the first Draw counts at once.
        /// Remove and Restore set it back to force a recount.
        /// </summary>
        private static float _countedAt = -10f;
        /// <summary>
        /// Unscaled time until which the remove button is armed; zero disarms it.
        /// </summary>
        private static float _armedUntil;
        private static int _count;

        /// <summary>
        /// Null with no world key, but Draw returns before any button when the key is null, so
        /// Remove and Restore run with a real path.
        /// </summary>
        private static string BackupPath =>
            Records.Key == null ? null : Path.Combine(Records.Folder, Records.Key + ".hand-pins.txt");

        private static List<Minimap.PinData> Find() =>
            MapPins.GamePins()?.Where(pin => pin.m_save && Types.Contains(pin.m_type)).ToList()
            ?? new List<Minimap.PinData>();

        internal static void Draw(ConfigEntryBase entry)
        {
            GUILayout.BeginHorizontal();
            if (Minimap.instance == null || Records.Key == null)
            {
                GUILayout.Label("Load a world first.");
                GUILayout.EndHorizontal();
                return;
            }

            // Finding pins walks every game pin, so it is redone at most once a second; counted at
            // 12.3 s, the next count comes after 13.3 s.
            if (Time.unscaledTime - _countedAt > 1f)
            {
                _count = Find().Count;
                _countedAt = Time.unscaledTime;
            }

            bool armed = Time.unscaledTime < _armedUntil;
            bool enabled = GUI.enabled;

            // The caller's GUI.enabled is ANDed in and put back after the buttons, so a row
            // disabled from outside stays disabled.
            GUI.enabled = enabled && _count > 0;
            if (GUILayout.Button(armed ? $"Sure? Click again to remove {_count}" : $"Remove all ({_count})"))
            {
                // The first click arms for five seconds; armed at 20 s, a click before 25 s
                // removes, and a later one only re-arms.
                if (armed) Remove();
                else _armedUntil = Time.unscaledTime + 5f;
            }

            GUI.enabled = enabled && File.Exists(BackupPath);
            if (GUILayout.Button("Bring back", new GUILayoutOption[] { GUILayout.ExpandWidth(false) })) Restore();
            GUI.enabled = enabled;

            GUILayout.EndHorizontal();
        }

        private static void Remove()
        {
            _armedUntil = 0;
            _countedAt = -10f;
            var found = Find();

            var culture = CultureInfo.InvariantCulture;
            try
            {
                // Appending keeps earlier copies, so pins from several removals all come back.
                // Invariant culture keeps the decimal point stable. Tabs and newlines in names
                // become spaces, so each pin stays one line of seven fields: type, x, y, z,
                // checked flag, owner and name.
                File.AppendAllLines(BackupPath, found.Select(pin => string.Join("\t",
                    pin.m_type.ToString(),
                    pin.m_pos.x.ToString(culture), pin.m_pos.y.ToString(culture), pin.m_pos.z.ToString(culture),
                    pin.m_checked ? "1" : "0", pin.m_ownerID.ToString(culture),
                    (pin.m_name ?? "").Replace('\t', ' ').Replace('\n', ' ')
                )));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Hand-placed pins not removed, could not keep a copy: " + e.Message);
                // If the copy cannot be written, no pin is removed.
                return;
            }

            foreach (var pin in found) Minimap.instance.RemovePin(pin);
            Plugin.Log?.LogInfo($"Removed {found.Count} hand-placed pins (a copy is in {Path.GetFileName(BackupPath)}).");
        }

        private static void Restore()
        {
            _countedAt = -10f;
            string path = BackupPath;
            var culture = CultureInfo.InvariantCulture;
            var existing = Find();
            int added = 0;
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split('\t');
                // Lines with fewer than seven fields, or with a type or number that fails to
                // parse, are skipped.
                if (parts.Length < 7) continue;
                if (!Enum.TryParse(parts[0], out Minimap.PinType type)) continue;
                if (!float.TryParse(parts[1], NumberStyles.Float, culture, out float x)
                    || !float.TryParse(parts[2], NumberStyles.Float, culture, out float y)
                    || !float.TryParse(parts[3], NumberStyles.Float, culture, out float z)
                    || !long.TryParse(parts[5], NumberStyles.Integer, culture, out long owner)) continue;

                var pos = new Vector3(x, y, z);
                // Put back what is missing, not a second copy of a pin still sitting where it was.
                if (existing.Any(pin => pin.m_type == type && pin.m_name == parts[6] && Utils.DistanceXZ(pin.m_pos, pos) < 0.5f))
                    continue;
                Minimap.instance.AddPin(pos, type, parts[6], save: true, isChecked: parts[4] == "1", owner, default);
                added++;
            }

            // The file is deleted once every line is read, including any that were skipped or
            // matched a pin already present.
            File.Delete(path);
            Plugin.Log?.LogInfo($"Brought back {added} hand-placed pins.");
        }
    }
}
