/*
 * Stores every discovery in three forms kept in step: the All list, a grid of 64 m cells for
 * nearby lookups, and a map from member object ID to its record. Add, Remove, AddMember and
 * RemoveMember update all three together and set Dirty. Load fills them from a tab-separated text
 * file named by the world and character key, and Save writes that file back only when Dirty. Clear
 * empties everything, so Load has to run again before the next Save writes anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace AutoMapPins
{
    // Where every discovery is: a list, and a grid so that "near me" stays quick while there are a lot of them.
    internal static class Records
    {
        internal static readonly List<Record> All = new List<Record>();

        private const float Cell = 64f;
        private static readonly Dictionary<long, List<Record>> Grid = new Dictionary<long, List<Record>>();
        private static readonly Dictionary<ZDOID, Record> ByMember = new Dictionary<ZDOID, Record>();
        private static string _path;

        internal static string Key { get; private set; }
        internal static bool Dirty;

        // One file per character and world, under BepInEx's config folder.
        internal static string Folder
        {
            get { return Path.Combine(Paths.ConfigPath, "FentetorAutoMapPins"); }
        }

        private static long CellOf(Vector3 pos)
        {
            // Packs the x cell into the high 32 bits and the z cell into the low 32; the uint cast
            // keeps a negative z from spilling into the x bits. Position (-10, 0, 130) gives cells
            // -1 and 2, so key 0xFFFFFFFF00000002. Near builds the same key by hand, so the two
            // must change together.
            return ((long)Mathf.FloorToInt(pos.x / Cell) << 32) ^ (uint)Mathf.FloorToInt(pos.z / Cell);
        }

        internal static void Add(Record record)
        {
            All.Add(record);
            long cell = CellOf(record.Pos);
            List<Record> bucket;
            if (!Grid.TryGetValue(cell, out bucket))
            {
                Grid[cell] = bucket = new List<Record>();
            }
            bucket.Add(record);
            foreach (ZDOID id in record.Members) ByMember[id] = record;
            Dirty = true;
        }

        /// <summary>
        /// Finds the bucket from the current Pos, so a record's Pos must not change while it is
        /// added; remove it, move it and add it again.
        /// </summary>
        internal static void Remove(Record record)
        {
            All.Remove(record);
            List<Record> bucket;
            if (Grid.TryGetValue(CellOf(record.Pos), out bucket)) bucket.Remove(record);
            foreach (ZDOID id in record.Members)
            {
                Record owner;
                // Add overwrites the index, so another record may now own this ID; the owner check
                // leaves that mapping alone.
                if (ByMember.TryGetValue(id, out owner) && owner == record) ByMember.Remove(id);
            }
            Dirty = true;
        }

        internal static void AddMember(Record record, ZDOID id)
        {
            // Returns without a change for a none ID or an ID some record already owns, this one
            // included, so Members gets no duplicates and the first owner keeps it.
            if (id.IsNone() || ByMember.ContainsKey(id)) return;
            record.Members.Add(id);
            ByMember[id] = record;
            Dirty = true;
        }

        internal static void RemoveMember(Record record, ZDOID id)
        {
            record.Members.Remove(id);
            Record owner;
            if (ByMember.TryGetValue(id, out owner) && owner == record) ByMember.Remove(id);
            Dirty = true;
        }

        internal static Record OfMember(ZDOID id)
        {
            Record record;
            return ByMember.TryGetValue(id, out record) ? record : null;
        }

        // Everything within the radius, one by one.
        internal static IEnumerable<Record> Near(Vector3 pos, float radius, string thing = null)
        {
            // Scans a square of cells that covers the circle, then checks the real distance on X
            // and Z only, ignoring height. Radius 50 gives reach 1, a 3×3 block; radius 150 gives
            // reach 3, a 7×7 block.
            int reach = Mathf.CeilToInt(radius / Cell);
            int cx = Mathf.FloorToInt(pos.x / Cell);
            int cz = Mathf.FloorToInt(pos.z / Cell);
            // Runs lazily: adding or removing records in a bucket while a caller is still
            // iterating makes the List enumerator throw.
            for (int x = cx - reach; x <= cx + reach; x++)
            {
                for (int z = cz - reach; z <= cz + reach; z++)
                {
                    List<Record> bucket;
                    if (!Grid.TryGetValue(((long)x << 32) ^ (uint)z, out bucket)) continue;
                    foreach (Record record in bucket)
                    {
                        if (thing != null && record.Thing != thing) continue;
                        if (Utils.DistanceXZ(record.Pos, pos) <= radius) yield return record;
                    }
                }
            }
        }

        // The closest spawner around a place (the fulings of a village).
        internal static Record ClosestSpawner(Vector3 pos, float radius, Record except = null)
        {
            Record best = null;
            float bestDistance = float.MaxValue;
            foreach (Record record in Near(pos, radius))
            {
                // Matches any thing whose name starts with "spawner", and skips the record given
                // as except.
                if (record == except || !record.Thing.StartsWith("spawner", StringComparison.Ordinal)) continue;
                float distance = Utils.DistanceXZ(record.Pos, pos);
                // The strict comparison keeps the first record found when two are the same
                // distance away; Closest below does the same.
                if (distance < bestDistance)
                {
                    best = record;
                    bestDistance = distance;
                }
            }
            return best;
        }

        internal static Record Closest(Vector3 pos, float radius, string thing)
        {
            Record best = null;
            float bestDistance = float.MaxValue;
            foreach (Record record in Near(pos, radius, thing))
            {
                float distance = Utils.DistanceXZ(record.Pos, pos);
                if (distance < bestDistance)
                {
                    best = record;
                    bestDistance = distance;
                }
            }
            return best;
        }

        internal static string CurrentKey()
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // Null until the game, the network, the profile, the local player and a world name all
            // exist.
            if (ZNet.instance == null || profile == null || Player.m_localPlayer == null || ZNet.instance.GetWorldName() == null) return null;
            // Example: world "My World" with UID 123 and profile file "hero" gives
            // "My_World-123.hero".
            return Clean(ZNet.instance.GetWorldName()) + "-" + ZNet.instance.GetWorldUID() + "." + Clean(profile.GetFilename());
        }

        // Only letters, digits, - and _: the names are free text, the file name is not.
        private static string Clean(string name)
        {
            StringBuilder sb = new StringBuilder();
            // Any other character becomes '_'; a null name gives an empty string.
            foreach (char c in name ?? "") sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            return sb.ToString();
        }

        internal static void Load(string key)
        {
            // Clears first, so records of an earlier world or character never mix in.
            Clear();
            Key = key;
            Directory.CreateDirectory(Folder);
            _path = Path.Combine(Folder, key + ".txt");
            // A leftover .tmp with no main file means a Save stopped between its delete and its
            // move, so that copy is taken as the file.
            if (!File.Exists(_path) && File.Exists(_path + ".tmp")) File.Move(_path + ".tmp", _path);
            if (!File.Exists(_path)) return;
            foreach (string line in File.ReadAllLines(_path))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                Record record = Parse(line);
                // Lines Parse cannot read are skipped without a word.
                if (record != null) Add(record);
            }
            // Each Add above set Dirty; a freshly loaded file has nothing to save.
            Dirty = false;
        }

        internal static bool Exists(string key)
        {
            return File.Exists(Path.Combine(Folder, key + ".txt"));
        }

        internal static void Save()
        {
            // Nothing is written before a Load has set the path, or when nothing has changed
            // since.
            if (_path == null || !Dirty) return;
            List<string> lines = new List<string>();
            lines.Add("# Fentetor's Auto Map Pins: thing, biome, x, y, z, count, flags (D deleted, C crossed off, E emptied), faded until, label, icon, (unused)");
            lines.AddRange(System.Linq.Enumerable.Select(All, Format));
            // Written next to it and moved over at the end.
            File.WriteAllLines(_path + ".tmp", lines);
            // The delete has to come first, because File.Move here throws if the target exists. A
            // crash between the delete and the move leaves the .tmp that Load recovers.
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(_path + ".tmp", _path);
            Dirty = false;
        }

        internal static void Clear()
        {
            All.Clear();
            Grid.Clear();
            ByMember.Clear();
            Key = null;
            _path = null;
            Dirty = false;
        }

        // The columns: thing, biome, x, y, z, count, flags (D deleted, C crossed off, E emptied), faded until, label, icon, (unused).
        private static string Format(Record r)
        {
            // The invariant culture keeps a '.' decimal point whatever the player's locale.
            // Positions keep at most two decimals: 12.3456 is written as "12.35". Members, Tint,
            // Scale, OnMinimap, UnseenFor and Tinted are not written and come back at their
            // defaults after Load.
            CultureInfo culture = CultureInfo.InvariantCulture;
            string flags = (r.Deleted ? "D" : "") + (r.Checked ? "C" : "") + (r.Emptied ? "E" : "");
            return string.Join("\t", r.Thing, ((int)r.Biome).ToString(culture), r.Pos.x.ToString("0.##", culture), r.Pos.y.ToString("0.##", culture), r.Pos.z.ToString("0.##", culture), r.Count.ToString(culture), flags, r.FadedUntil.ToString(culture), Text(r.Label), Text(r.Icon), "");
        }

        // Names go on one tab-separated line: the odd stray tab or line end comes out as a space.
        private static string Text(string value)
        {
            return (value ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        private static Record Parse(string line)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            string[] parts = line.Split('\t');
            // A line with fewer than 11 columns is dropped.
            if (parts.Length < 11) return null;
            try
            {
                // The flag letters count in any order. An empty label or icon reads back as null,
                // matching Text, which writes null as empty.
                return new Record
                {
                    Thing = parts[0],
                    Biome = (Heightmap.Biome)int.Parse(parts[1], culture),
                    Pos = new Vector3(float.Parse(parts[2], culture), float.Parse(parts[3], culture), float.Parse(parts[4], culture)),
                    Count = int.Parse(parts[5], culture),
                    Deleted = parts[6].Contains("D"),
                    Checked = parts[6].Contains("C"),
                    Emptied = parts[6].Contains("E"),
                    FadedUntil = long.Parse(parts[7], culture),
                    Label = parts[8].Length > 0 ? parts[8] : null,
                    Icon = parts[9].Length > 0 ? parts[9] : null,
                };
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
