/*
 * Moves the pin records saved by another map-pin mod for the current world and character into this
 * mod's own records. Run finds that mod's text file, reads it line by line and maps each line's
 * category to a catalogue Thing through Map and its helpers. A line that maps to a Thing replaces
 * its matching game pin with a record, and a line that does not leaves the game pin in place.
 * Records are saved once after the loop and only then is the marker written, so an exception
 * mid-loop means the import runs again next time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace AutoMapPins
{
    // Takes over the pins saved by Cartur's Map Pins for the current world and
    // character. A marker file next to the records holds the version of the
    // last run, so the import runs once per records key and version.
    internal static class CarturImport
    {
        private const int Version = 5;

        internal static void Run()
        {
            // Each guard here and below returns before the marker is written, so a call made too
            // early is simply retried on a later call.
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile == null || ZNet.instance == null || Minimap.instance == null || Records.Key == null)
                return;

            string mark = Path.Combine(Records.Folder, Records.Key + ".cartur");
            int seen;
            // A marker holding 4 is below Version 5, so the import runs again; an unreadable
            // marker also fails TryParse and lets it run.
            if (File.Exists(mark) && int.TryParse(File.ReadAllText(mark).Trim(), out seen) && seen >= Version)
                return;

            string file = Find(ZNet.instance.GetWorldUID(), profile.GetFilename());
            if (file == null)
                return;

            List<Minimap.PinData> pins = MapPins.GamePins();
            if (pins == null)
                return;

            int converted = 0, kept = 0;
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (string line in File.ReadAllLines(file))
            {
                // Field 0 is the category, 1 to 3 the position, 4 the other mod's key and 5 the
                // name; short or unparsable lines are skipped and counted in neither total.
                string[] f = line.Split('|');
                if (f.Length < 6)
                    continue;
                float x, z, y;
                if (!float.TryParse(f[1], NumberStyles.Float, inv, out x) ||
                    !float.TryParse(f[2], NumberStyles.Float, inv, out z) ||
                    !float.TryParse(f[3], NumberStyles.Float, inv, out y))
                    continue;

                // Fields 1 to 3 are stored in the order x, z, y; the height y is the Vector3's
                // second axis.
                Vector3 pos = new Vector3(x, y, z);
                string token = f[4], name = f[5];
                // A game pin counts as the same one only if it is saved, lies under one unit away
                // in the XZ plane and is named with either the key or the name.
                Minimap.PinData pin = pins.FirstOrDefault(p => p.m_save && Utils.DistanceXZ(p.m_pos, pos) < 1f &&
                                                               (p.m_name == token || p.m_name == name));

                Thing thing = Map(f[0], name);
                if (thing == null)
                {
                    // Not a kind this mod pins: the game pin stays, and one
                    // still showing the other mod's key gets its name instead.
                    if (pin != null && pin.m_name.StartsWith("$carturpins"))
                    {
                        Minimap.instance.RemovePin(pin);
                        // Removing and adding again is how the name changes; position, type and
                        // checked state are copied from the old pin.
                        Minimap.instance.AddPin(pin.m_pos, pin.m_type, name, true, pin.m_checked, 0, default(Splatform.PlatformUserID));
                    }
                    // Every unmapped line is counted here, whether or not a matching game pin was
                    // found.
                    kept++;
                    continue;
                }

                // The record will stand for this place, so the old game pin is dropped to avoid
                // showing it twice.
                if (pin != null)
                    Minimap.instance.RemovePin(pin);

                // A record close by is reused, otherwise a new one is added.
                Record existing = thing.Kind == Kind.Spawner
                    ? Records.ClosestSpawner(pos, thing.Spacing, null)
                    : Records.Closest(pos, thing.Spacing, thing.Id);

                if (existing != null)
                {
                    // The generic spawner never overwrites a more specific id already stored;
                    // clearing Label and Icon makes the changed record take the new thing's
                    // defaults.
                    if (existing.Thing != thing.Id && thing.Id != "spawner")
                    {
                        existing.Thing = thing.Id;
                        existing.Label = null;
                        existing.Icon = null;
                        Records.Dirty = true;
                    }
                }
                else
                {
                    // Only new records add to converted, and only places keep the imported name as
                    // their label.
                    Records.Add(new Record
                    {
                        Thing = thing.Id,
                        Biome = WorldGenerator.instance.GetBiome(pos),
                        Pos = pos,
                        Label = thing.Kind == Kind.Place ? name : null,
                        Checked = pin != null && pin.m_checked
                    });
                    converted++;
                }
            }
            Records.Save();

            File.WriteAllText(mark, Version.ToString(CultureInfo.InvariantCulture));
            Plugin.Log?.LogInfo("Took over " + converted + " pins from Cartur's Map Pins (" +
                                Path.GetFileName(file) + "); " + kept +
                                " of a kind this mod does not pin stay as normal pins.");
        }

        /// <summary>
        /// For world 123 and character "bob", a file matches if its name contains "-123." and ends
        /// with ".bob.pins.txt", ignoring case; the first match in directory order wins.
        /// </summary>
        private static string Find(long worldUid, string character)
        {
            string root = Paths.ConfigPath;
            if (!Directory.Exists(root))
                return null;
            string worldPart = "-" + worldUid.ToString(CultureInfo.InvariantCulture) + ".";
            return Directory.GetFiles(root, "com.jekkle.valheim.carturmappins.*.pins.txt")
                .FirstOrDefault(path =>
                {
                    string file = Path.GetFileName(path);
                    return file.Contains(worldPart) &&
                           file.EndsWith("." + character + ".pins.txt", StringComparison.OrdinalIgnoreCase);
                });
        }

        private static Thing Map(string category, string name)
        {
            // "Ore:Iron" gives head "Ore" and sub "Iron", while a bare "Chest" has no sub and
            // falls back to the pin's name; any third part is ignored.
            string[] split = category.Split(new[] { ':' });
            string head = split[0];
            string sub = split.Length > 1 ? split[1] : name;

            switch (head)
            {
                case "Chest":
                    return Catalog.Get("chest");
                case "Spawner":
                    // A spawner with a creature label is matched to that creature's spawner, and
                    // otherwise falls back to the generic one.
                    return (split.Length > 1 ? Spawning(split[1]) : null) ?? Catalog.Get("spawner");
                case "Beehive":
                    return Catalog.Get("beehive");
                case "Ore":
                    return Ore(sub);
                case "Pickable":
                    return ByName(Kind.Plant, sub);
                case "LoreStone":
                    return Catalog.Get("place:Runestone");
                case "BossAltar":
                    // The name with " altar" appended is tried first, then the name alone.
                    return ByName(Kind.Place, sub + " altar") ?? ByName(Kind.Place, sub);
                case "Dungeon":
                    if (Norm(sub) == "crypt") return Catalog.Get("place:Crypt");
                    if (Norm(sub) == "sunkencrypt") return Catalog.Get("place:SunkenCrypt");
                    return ByName(Kind.Place, sub);
                case "Home":
                    // Home pins map to nothing, so Run keeps them as normal game pins.
                    return null;
                default:
                    return ByName(Kind.Place, sub) ?? ByName(Kind.Place, name);
            }
        }

        private static Thing Ore(string sub)
        {
            // Norm makes "Giant Remains" the key "giantremains", so spacing and case in the file
            // do not matter.
            switch (Norm(sub))
            {
                case "iron":
                    // The fixed id is tried first, then the first deposit whose icon item starts
                    // with "ironscrap".
                    return Catalog.Get("deposit:mudpile") ?? ByItem(Kind.Deposit, "IronScrap");
                case "sulfur":
                    return ByItem(Kind.Plant, "SulfurStone") ?? ByItem(Kind.Deposit, "SulfurStone");
                case "giantremains":
                    return Catalog.Get("place:Mistlands_Giant");
                default:
                    return ByName(Kind.Deposit, sub) ?? ByItem(Kind.Deposit, sub);
            }
        }

        // A spawner's label is a creature, so it is matched by that name
        // against the creature-labelled spawners.
        private static Thing Spawning(string creature)
        {
            string wanted = Norm(creature);
            if (wanted.Length == 0 || Localization.instance == null)
                return null;
            // Labels are localized before comparing, since the stored label is a key and not the
            // text the other mod saved.
            return Catalog.ById.Values.FirstOrDefault(t =>
                t.Kind == Kind.Spawner && t.Id != "spawner" &&
                Norm(Localization.instance.Localize(t.Label)) == wanted);
        }

        private static Thing ByItem(Kind kind, string item)
        {
            string wanted = Norm(item);
            // Matching is by prefix, so "Copper" finds an icon item such as "CopperOre" once both
            // are normalised.
            return wanted.Length == 0
                ? null
                : Catalog.ById.Values.FirstOrDefault(t => t.Kind == kind && Norm(t.IconItem).StartsWith(wanted));
        }

        private static Thing ByName(Kind kind, string name)
        {
            string wanted = Norm(name);
            if (wanted.Length == 0)
                return null;
            // An exact normalised name wins; otherwise the first name containing the wanted text
            // is used, which depends on catalogue order.
            List<Thing> things = Catalog.ById.Values.Where(t => t.Kind == kind).ToList();
            return things.FirstOrDefault(t => Norm(t.Name) == wanted) ??
                   things.FirstOrDefault(t => Norm(t.Name).Contains(wanted));
        }

        // Reduces text to its letters, in lower case.
        private static string Norm(string text)
        {
            // "Sunken Crypt!" becomes "sunkencrypt", and null becomes the empty string, which the
            // callers treat as no match.
            return new string((text ?? "").Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
        }
    }
}
