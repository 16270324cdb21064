using System;
using System.Collections.Generic;
using System.Linq;
using FentetorShared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Window = FentetorShared.Windows.Window;

namespace AutoMapPins
{
    // The map's menu: every kind of pin, with a switch to show or hide each one, in all biomes at once,
    // the way F1 does.
    internal static class PinList
    {
        // The window's size, with the list tall enough to scroll through many kinds.
        private const float Width = 760f;
        private const float Height = 820f;
        private const float RowHeight = 46f;
        private const float HeaderHeight = 40f;
        private const float ListTop = 156f; // the rows' top, under the filter boxes the window itself adds

        private static Window _window;     // the window showing, when it is showing
        private static string _query = ""; // the search box's text, kept between openings

        /// <summary>
        /// _window is never cleared on close, so the window only counts as open while it is still
        /// the current one.
        /// </summary>
        internal static bool IsOpen => _window != null && Windows.IsOpen && Windows.Current == _window;

        // Opens it, beside the map.
        internal static void OpenFromMap(Minimap map)
        {
            if (IsOpen)
            {
                Windows.Close(); // a second press closes it
                return;
            }
            Window w = Windows.Open(Lang.T("Kinds of pins"),
                Lang.T("Each kind on or off, in all biomes at once (as in F1)."), Width, Height,
                Lang.T("Off: its pins hidden, none added. Partly: on in some biomes. Esc closes."), 92f, null, ListTop);
            if (w == null) return;
            w.OverMap = true;
            _window = w;

            // Beside the map: the middle of the screen is the map itself, so the list sits off to its left.
            Canvas canvas = w.Panel.GetComponentInParent<Canvas>();
            // With no canvas found, a 1920-wide screen is assumed.
            float half = canvas != null ? ((RectTransform)canvas.transform).rect.width / 2f : 960f;
            // This slides the panel left, clear of the map. On a 1920-wide canvas: 960 - 380 - 70
            // = 510 to the left. Max keeps a narrow canvas from pushing it right.
            w.Panel.anchoredPosition = new Vector2(-Mathf.Max(0f, half - Width / 2f - 70f), 0f);

            TMP_InputField field = Windows.SearchBox(w.Panel, 24f, 104f, 340f, 38f, Lang.T("Search a kind..."));
            w.Search = field;
            // The saved query is restored before the listener is added, so it does not trigger an
            // extra Fill. The Fill below builds the rows once.
            field.text = _query;
            field.onValueChanged.AddListener(delegate(string text)
            {
                // Kept non-null so Fill can trim it.
                _query = text ?? "";
                Fill(); // rebuilds the rows
            });

            Fill();
        }

        // The window's rows again: every kind there is, with the switch each one turns pins on and off by.
        private static void Fill()
        {
            Window w = _window;
            if (w == null || w.Content == null) return;
            // The rows are rebuilt from nothing rather than rearranged.
            for (int i = w.Content.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(w.Content.GetChild(i).gameObject);

            Dictionary<string, int> counts = new Dictionary<string, int>(); // counts per kind, like F1
            foreach (Record record in Records.All)
                if (!record.Deleted && !record.IsPortal && record.Thing != null)
                {
                    counts.TryGetValue(record.Thing, out int c);
                    counts[record.Thing] = c + 1;
                }

            string query = _query.Trim();
            float y = 0;
            // Groups follow the filters' order, starting from 1.
            for (int filter = 1; filter < MapView.Filters; filter++)
            {
                List<Entry> group = Catalog.ById.Values
                    .Where(t => t.Kind != Kind.Portal && MapView.FilterOf(t) == filter
                        && (!t.Advanced || counts.ContainsKey(t.Id))
                        && t.Slots.Any(s => s != null))
                    .Select(t => new Entry { Thing = t, Name = NameOf(t) })
                    .Where(e => query.Length == 0 || e.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                if (group.Count == 0) continue;

                Header(w, filter, y);
                y += HeaderHeight;
                // Shading restarts with the even colour in each group.
                bool odd = false;
                foreach (Entry entry in group)
                {
                    counts.TryGetValue(entry.Thing.Id, out int count);
                    Row(w, entry, count, y, odd);
                    y += RowHeight;
                    odd = !odd;
                }
            }
            // y is still 0 only when no group had a row.
            if (y == 0) Windows.Place(Windows.Text(w.Content, Lang.T("Nothing found"), 20, Windows.Dim, TextAlignmentOptions.Left).rectTransform,
                12, 8, w.RowWidth - 24, 32);
            // The content's height adapts to the rows: too tall for the panel, and the scroll catches them.
            Windows.Done(w, Mathf.Max(y, HeaderHeight));
        }

        // One group's label, with its gold icon.
        private static void Header(Window w, int filter, float y)
        {
            RectTransform panel = Windows.Rect("Group", w.Content);
            Windows.Place(panel, 0, y, w.RowWidth, HeaderHeight);
            Windows.Picture(panel, WhiteIcons.Get(MapView.FilterIcon(filter)), 10, 7, 26, 26).color = Windows.Gold;
            Windows.Place(Windows.Text(panel, Lang.T(MapView.FilterTitle(filter)), 22, Windows.Gold,
                TextAlignmentOptions.Left).rectTransform, RowHeight, 0, w.RowWidth - 60, HeaderHeight);
        }

        // One kind's row: its picture, its name, the biomes it turns up in, what F1 counts of it now,
        // and one switch to show or hide it wherever it sits on the map.
        private static void Row(Window w, Entry entry, int count, float y, bool odd)
        {
            Thing thing = entry.Thing;
            RectTransform panel = Windows.Rect("Kind", w.Content);
            Windows.Place(panel, 0, y, w.RowWidth, RowHeight);
            panel.gameObject.AddComponent<Image>().color = odd ? Windows.RowOdd : Windows.RowEven;

            // (46 - 34) / 2 = 6 centres the 34-high picture in the row.
            Image picture = Windows.Picture(panel, null, 12f, (RowHeight - 34f) / 2f, 34f, 34f);
            Look(thing, picture);

            TextMeshProUGUI name = Windows.Text(panel, entry.Name, 21, Windows.Body, TextAlignmentOptions.Left);
            name.overflowMode = TextOverflowModes.Ellipsis;
            // The name starts after the picture: 12 + 34 = 46, plus a gap of 10.
            Windows.Place(name.rectTransform, 46 + 10, 0, 250, RowHeight);
            TextMeshProUGUI biomes = Windows.Text(panel, Biomes(thing), 16, Windows.Dim, TextAlignmentOptions.Left);
            biomes.overflowMode = TextOverflowModes.Ellipsis;
            Windows.Place(biomes.rectTransform, 312, 0, 170, RowHeight);

            // A count of zero shows as an empty cell rather than "0".
            Windows.Place(Windows.Text(panel, count > 0 ? count.ToString() : "", 17, Windows.Dim,
                TextAlignmentOptions.Right).rectTransform, w.RowWidth - 186, 0, 60, RowHeight);
            Button button = null;
            // The button is declared first so the delegate can relabel this same button after the
            // click changes the switches.
            button = Windows.Button(panel, State(thing), w.RowWidth - 118, (RowHeight - 34f) / 2f, 110f, 34f, delegate
            {
                Click(thing);
                Windows.SetLabel(button, State(thing));
            });
        }

        // The icon a kind is drawn with: the picture its pin takes in its first biome.
        private static void Look(Thing thing, Image image)
        {
            Heightmap.Biome biome = FirstBiome(thing);
            // The icon is prepared only once per kind.
            if (!thing.IconTried) Icons.Prepare(thing);
            Sprite sprite = Icons.Resolve(thing, biome, false, null, out bool tinted);
            image.sprite = sprite;
            // No picture: a faint placeholder. A tinted one takes the kind's colour in that biome,
            // any other keeps its own colours.
            image.color = sprite == null ? new Color(0f, 0f, 0f, 0.3f) : tinted ? Opaque(Catalog.ColorOf(biome, thing)) : Color.white;
        }

        /// <summary>
        /// The colour keeps its hue but becomes fully opaque.
        /// </summary>
        private static Color Opaque(Color c) => new Color(c.r, c.g, c.b, 1f);

        // The first biome the kind's pins turn up in, for its picture and its colour.
        private static Heightmap.Biome FirstBiome(Thing thing)
        {
            // Slots is read by the same index as Catalog.Biomes.
            for (int i = 0; i < Catalog.Biomes.Length; i++)
                if (thing.Slots[i] != null) return Catalog.Biomes[i];
            // Listed kinds always have a slot, so this is only a fallback.
            return Heightmap.Biome.Meadows;
        }

        // The biomes a kind has pins in: "Meadows, Swamp", or "Meadows +3" for one in many.
        private static string Biomes(Thing thing)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < Catalog.Biomes.Length; i++)
                if (thing.Slots[i] != null) names.Add(BiomeName(Catalog.Biomes[i]));
            // Up to two biomes are listed by name. With four: the first name and " +3". With none:
            // an empty string.
            return names.Count <= 2 ? string.Join(", ", names) : names[0] + string.Format(" +{0}", names.Count - 1);
        }

        // The game's name for a biome, or the catalog's when the game has none.
        private static string BiomeName(Heightmap.Biome biome)
        {
            string key = "$biome_" + biome.ToString().ToLowerInvariant();
            string text = Localization.instance != null ? Localization.instance.Localize(key) : key;
            // An empty result, or one starting with "[", is treated as having no translation.
            return string.IsNullOrEmpty(text) || text.StartsWith("[", StringComparison.Ordinal) ? Catalog.BiomeName(biome) : text;
        }

        // Its name for this language.
        private static string NameOf(Thing thing)
        {
            string label = thing.Label ?? thing.Name ?? thing.Id;
            // Only labels containing "$" are sent to the game's localization.
            if (Localization.instance == null || !label.Contains("$")) return label;
            string text = Localization.instance.Localize(label);
            // On a failed lookup, the kind's Name is used before the raw label.
            return string.IsNullOrEmpty(text) || text.StartsWith("[", StringComparison.Ordinal) ? (thing.Name ?? label) : text;
        }

        // How many of the kind's switches are on, and how many it has at all.
        private static void Switches(Thing thing, out int total, out int on)
        {
            on = total = 0;
            // Slots without a switch count toward neither total.
            foreach (Slot slot in thing.Slots) if (slot?.Toggle != null) { total++; if (slot.Toggle.Value) on++; }
        }

        // Off: none of its pins. On: every one should show. Partly: some.
        private static string State(Thing thing)
        {
            Switches(thing, out int total, out int on);
            return on == 0 ? Lang.T("Off") : on == total ? Lang.T("On") : Lang.T("Partly");
        }

        // One switch for the whole kind, in every biome at once, like a filter's switch: on unless
        // everything is on already.
        private static void Click(Thing thing)
        {
            Switches(thing, out int total, out int on);
            // Only everything on counts as on, so Partly and Off both switch every biome on, and
            // On switches every biome off. A kind with no switches has total 0, so nothing
            // changes.
            bool show = on < total;
            foreach (Slot slot in thing.Slots) if (slot?.Toggle != null) slot.Toggle.Value = show;
        }

        // A kind in the list, with the name it is shown and sorted by.
        private sealed class Entry
        {
            public Thing Thing;
            public string Name;
        }
    }
}
