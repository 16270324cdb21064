using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace AutoMapPins
{
    // The accumulated map data. There is one line per thing (pin or location), keyed by world and
    // character. It is kept in <BepInEx>/config/FentetorAutoMapPins/<world>-<uid>.<player>.txt and read
    // back when the world loads, so the world save itself is never written to.
    internal static class Records
    {
        internal static readonly List<Record> All = new List<Record>();

        // spatial grid over the loaded records, for lookups by position
        private const float Cell = 64f;
        private static readonly Dictionary<long, List<Record>> Grid = new Dictionary<long, List<Record>>();
        private static readonly Dictionary<ZDOID, Record> ByMember = new Dictionary<ZDOID, Record>();
        private static string _path;
        internal static bool Dirty;

        // which world this is the log of, null while nothing is loaded
        internal static string Key { get; private set; }
        internal static string Folder => Path.Combine(Paths.ConfigPath, "FentetorAutoMapPins");

        /// <summary>
        /// The x cell goes in the high 32 bits and the z cell, cast to uint, in the low ones, so a
        /// negative z cannot sign-extend over x. Position (100, 0, -10) gives cell (1, -1) and key
        /// 0x1_FFFFFFFF. Near builds the same key inline and must stay in step.
        /// </summary>
        private static long CellOf(Vector3 pos) =>
            ((long)Mathf.FloorToInt(pos.x / Cell) << 32) ^ (uint)Mathf.FloorToInt(pos.z / Cell);

        // additions and removals go through here so the grid and the member index stay in step
        internal static void Add(Record record)
        {
            All.Add(record);
            var cell = CellOf(record.Pos);
            if (!Grid.TryGetValue(cell, out var list)) Grid[cell] = list = new List<Record>();
            list.Add(record);
            // A member already indexed to another record now points at this one.
            foreach (var member in record.Members) ByMember[member] = record;
            Dirty = true;
        }

        internal static void Remove(Record record)
        {
            All.Remove(record);
            // The cell is recomputed from Pos, so Pos must not change while the record is added,
            // or the record stays listed in its old cell.
            if (Grid.TryGetValue(CellOf(record.Pos), out var list)) list.Remove(record);
            foreach (var member in record.Members)
                if (ByMember.TryGetValue(member, out var owner) && owner == record) ByMember.Remove(member);
            Dirty = true;
        }

        // adds an object to a record, unless some record already owns it
        internal static void AddMember(Record record, ZDOID id)
        {
            // None IDs, and IDs owned by any record including this one, are ignored without
            // touching Dirty.
            if (id.IsNone() || ByMember.ContainsKey(id)) return;
            record.Members.Add(id);
            ByMember[id] = record;
            Dirty = true;
        }

        internal static void RemoveMember(Record record, ZDOID id)
        {
            record.Members.Remove(id);
            if (ByMember.TryGetValue(id, out var owner) && owner == record) ByMember.Remove(id);
            Dirty = true;
        }

        // the record that owns the given object, or null
        internal static Record OfMember(ZDOID id) => ByMember.TryGetValue(id, out var record) ? record : null;

        // the records within radius, optionally only those of one thing
        internal static IEnumerable<Record> Near(Vector3 pos, float radius, string thing = null)
        {
            // Scans a square of whole cells, then filters by horizontal distance, so height is
            // ignored. A radius of 3 gives reach 1, so 3 by 3 cells are scanned.
            var reach = Mathf.CeilToInt(radius / Cell);
            var cx = Mathf.FloorToInt(pos.x / Cell);
            var cz = Mathf.FloorToInt(pos.z / Cell);
            for (var x = cx - reach; x <= cx + reach; x++)
                for (var z = cz - reach; z <= cz + reach; z++)
                    if (Grid.TryGetValue(((long)x << 32) ^ (uint)z, out var list))
                        foreach (var record in list)
                            if ((thing == null || record.Thing == thing) && Utils.DistanceXZ(record.Pos, pos) <= radius)
                                yield return record;
        }

        // the nearest spawner record within radius, other than the one given
        internal static Record ClosestSpawner(Vector3 pos, float radius, Record except = null)
        {
            Record best = null;
            var bestD = float.MaxValue;
            foreach (var record in Near(pos, radius))
            {
                // Ordinal, so the match does not depend on the current culture.
                if (record == except || !record.Thing.StartsWith("spawner", System.StringComparison.Ordinal)) continue;
                var d = Utils.DistanceXZ(record.Pos, pos);
                if (d < bestD) { best = record; bestD = d; }
            }
            return best;
        }

        internal static Record Closest(Vector3 pos, float radius, string thing)
        {
            Record best = null;
            var bestD = float.MaxValue;
            foreach (var record in Near(pos, radius, thing))
            {
                var d = Utils.DistanceXZ(record.Pos, pos);
                if (d < bestD) { best = record; bestD = d; }
            }
            return best;
        }

        internal static string CurrentKey()
        {
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // Null until the network, profile, local player and world name all exist. World "My
            // World", UID 42 and profile "bob" give "My_World-42.bob".
            if (ZNet.instance == null || profile == null || Player.m_localPlayer == null ||
                ZNet.instance.GetWorldName() == null) return null;
            return Clean(ZNet.instance.GetWorldName()) + "-" + ZNet.instance.GetWorldUID() +
                   "." + Clean(profile.GetFilename());
        }

        private static string Clean(string name)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var ch in name ?? "") sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
            return sb.ToString();
        }

        // ---- persistence ----

        internal static void Load(string key)
        {
            // Clear first so records of an earlier world do not mix in. Clear also resets Key, so
            // Key is set afterwards.
            Clear();
            Key = key;
            Directory.CreateDirectory(Folder);
            _path = Path.Combine(Folder, key + ".txt");
            // a save cut short before the switch over leaves only the .tmp file, which is taken instead
            if (!File.Exists(_path) && File.Exists(_path + ".tmp")) File.Move(_path + ".tmp", _path);
            // No file means an empty log, with Key and the path still set so a later save creates
            // the file.
            if (!File.Exists(_path)) return;
            foreach (var line in File.ReadAllLines(_path))
            {
                // Blank lines and the header are skipped. Lines Parse rejects are dropped and
                // vanish at the next save.
                if (line.Length == 0 || line[0] == '#') continue;
                var record = Parse(line);
                if (record != null) Add(record);
            }
            // Add marked every loaded record as a change. This reset keeps an unchanged log from
            // being rewritten.
            Dirty = false;
        }

        internal static bool Exists(string key) => File.Exists(Path.Combine(Folder, key + ".txt"));

        internal static void Save()
        {
            if (_path == null || !Dirty) return;
            // Starts with '#' so Load skips it.
            var lines = new List<string> { "# Fentetor's Auto Map Pins: thing, biome, x, y, z, count, flags (D deleted, C crossed off, E emptied), faded until, label, icon, (unused)" };
            lines.AddRange(All.Select(Format));
            // written to one side and switched over once whole, so an interrupted save loses at most
            // the latest changes
            File.WriteAllLines(_path + ".tmp", lines);
            // File.Move fails when the target exists. If the game stops between delete and move,
            // only the .tmp file is left, and Load takes that.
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

        // ---- the record format itself ----

        private static string Format(Record r)
        {
            var inv = CultureInfo.InvariantCulture;
            var flags = (r.Deleted ? "D" : "") + (r.Checked ? "C" : "") + (r.Emptied ? "E" : "");
            // Eleven tab-separated fields, the last one empty, matching the minimum in Parse. The
            // invariant culture keeps '.' as the decimal point in every locale. Positions keep two
            // decimals, so 12.3456 is saved as 12.35.
            return string.Join("\t", r.Thing, ((int)r.Biome).ToString(inv),
                r.Pos.x.ToString("0.##", inv), r.Pos.y.ToString("0.##", inv), r.Pos.z.ToString("0.##", inv),
                r.Count.ToString(inv), flags, r.FadedUntil.ToString(inv), Text(r.Label), Text(r.Icon), "");
        }

        /// <summary>
        /// Tabs and line breaks would split a field or a line, so they become spaces. Null is
        /// written as empty, and Parse reads empty back as null.
        /// </summary>
        private static string Text(string value) => (value ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

        private static Record Parse(string line)
        {
            var inv = CultureInfo.InvariantCulture;
            var f = line.Split('\t');
            // Shorter lines are skipped, and extra fields are ignored.
            if (f.Length < 11) return null;
            try
            {
                return new Record
                {
                    Thing = f[0],
                    Biome = (Heightmap.Biome)int.Parse(f[1], inv),
                    Pos = new Vector3(float.Parse(f[2], inv), float.Parse(f[3], inv), float.Parse(f[4], inv)),
                    Count = int.Parse(f[5], inv),
                    Deleted = f[6].Contains("D"),
                    Checked = f[6].Contains("C"),
                    Emptied = f[6].Contains("E"),
                    FadedUntil = long.Parse(f[7], inv),
                    Label = f[8].Length > 0 ? f[8] : null,
                    Icon = f[9].Length > 0 ? f[9] : null,
                };
            }
            catch (System.FormatException) { return null; }
        }
    }
}
