using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AutoMapPins
{
    /// Puts this mod's records on the map as ordinary pins, never saved with the
    /// character, and keeps their look, names and clicks as this mod wants them.
    internal static class MapPins
    {
        /// <summary>
        /// Pins and ByPin always hold the same pairs in both directions. Take and Removing update
        /// both.
        /// </summary>
        static readonly Dictionary<Record, Minimap.PinData> Pins = new Dictionary<Record, Minimap.PinData>();
        static readonly Dictionary<Minimap.PinData, Record> ByPin = new Dictionary<Minimap.PinData, Record>();
        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> AllPins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        static readonly AccessTools.FieldRef<Minimap, bool> UpdateRequired =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
        /// <summary>
        /// This splits a count suffix. "Troll cave x3" gives "Troll cave" and 3.
        /// </summary>
        static readonly Regex Counted = new Regex("^(.*) x(\\d+)$");
        /// <summary>
        /// This starts true, so the first UpdatePins styles every pin.
        /// </summary>
        static bool _restyle = true;
        static Minimap _map;
        // Set while this mod itself adds or removes a pin, so our own work is not
        // taken for a player's.
        static bool _internal;
        /// Set when a plain pin appeared or went: the idle scan then looks for newly
        /// discovered places to take over.
        internal static bool PlacesChanged;

        static bool Ready()
        {
            var m = Minimap.instance;
            if (m == null) return false;
            // A new Minimap instance means the old pins went with the old map. The tables are
            // emptied without removing anything.
            if (m != _map) { Pins.Clear(); ByPin.Clear(); _map = m; }
            return true;
        }

        /// Whether a record's pin should be on the map at all right now.
        static bool Visible(Record r)
        {
            if (r.Deleted) return false;
            // Private portals never get a pin, whatever the settings.
            if (r.IsPortal) return Plugin.PortalsOn && !r.PortalPrivate;
            var t = Catalog.Get(r.Thing);
            if (t == null || !Catalog.IsOn(r.Biome, t)) return false;
            if (t.Kind == Kind.Place)
                // The game's own mark usually stands where the place is: keeping both
                // would be two icons stacked. A boss place keeps its pin beside the
                // game's boss pin, which is hidden instead.
                return !OtherPinNear(r.Pos, 25, bossPins: !Catalog.IsBoss(t));
            // With lair spawners off, spawners near a lair get no pin.
            return t.Kind != Kind.Spawner || Plugin.LairSpawners || !Lairs.Near(r.Pos);
        }

        static string LabelOf(Record r)
        {
            if (r.IsPortal) return Plugin.PortalNames ? r.Label ?? "" : "";
            var t = Catalog.Get(r.Thing);
            if (t == null || !Plugin.NamesFor(t)) return "";
            // A place always shows its thing's label, even when its record has its own label.
            string name = (t.Kind == Kind.Place ? null : r.Label) ?? t.Label ?? "";
            return r.Count > 1 ? $"{name} x{r.Count}" : name;
        }

        static Sprite IconOf(Record r)
        {
            Sprite s = r.IsPortal ? Icons.PortalIcon(r, out bool direct)
                : Icons.Resolve(Catalog.Get(r.Thing), r.Biome, r.Emptied, r.Icon, out direct);
            r.Tinted = direct;
            return s ?? Icons.PinSprite(Minimap.PinType.Icon3);
        }

        static void Style(Record r)
        {
            var t = r.IsPortal ? null : Catalog.Get(r.Thing);
            r.Tint = r.Tinted ? (r.IsPortal ? Plugin.PortalColor : Catalog.ColorOf(r.Biome, t)) : Color.white;
            r.Scale = r.IsPortal ? Plugin.PortalSize : Plugin.SizeFor(t);
            r.OnMinimap = r.IsPortal ? Plugin.PortalsOnMinimap : Plugin.OnMinimap(t);
            // A non-portal record whose thing is unknown gets level 2.
            r.Level = r.IsPortal || t != null ? Plugin.LevelFor(t) : 2;
            r.Filter = MapView.FilterOf(r, t);
            r.NearOnly = !r.IsPortal && t != null && Plugin.NearOnlyFor(t);
        }

        /// The pins this mod has on the map, with their records.
        internal static Dictionary<Minimap.PinData, Record> Shown => ByPin;

        /// The record's pin on the map right now, or null. Read-only: for sharing.
        internal static Minimap.PinData PinOf(Record r)
        {
            return Pins.TryGetValue(r, out var pin) ? pin : null;
        }

        /// Puts this record's pin on the map, changing nothing else.
        internal static void Refresh(Record r)
        {
            if (!Ready()) return;
            MapView.Dirty = true;
            if (r.IsPortal) PortalLink.Update(r);
            Pins.TryGetValue(r, out var pin);
            // A record that should not show loses its pin entirely rather than having it hidden.
            if (!Visible(r)) { if (pin != null) Take(r, pin); return; }
            string label = LabelOf(r);
            // IconOf must run before Style, because Style reads r.Tinted, which IconOf sets.
            var icon = IconOf(r);
            Style(r);
            // Same name and icon means the pin can stay, and only its crossing is updated.
            // Anything else means removing it and adding it afresh.
            if (pin != null && pin.m_name == label && pin.m_icon == icon)
            {
                pin.m_checked = r.Checked;
                return;
            }
            if (pin != null) Take(r, pin);
            // Never saved with the character: the pin exists only while this
            // session has the record.
            _internal = true;
            // _internal makes the Added postfix ignore this pin. PinType.None with save false
            // keeps it out of the saved pins.
            try { pin = Minimap.instance.AddPin(r.Pos, Minimap.PinType.None, label, false, r.Checked, 0L, default(Splatform.PlatformUserID)); }
            finally { _internal = false; }
            // The sprite from IconOf is set after AddPin, so it replaces whatever the None type
            // gives.
            pin.m_icon = icon;
            Pins[r] = pin;
            ByPin[pin] = r;
            MapView.Dirty = true;
        }

        /// Settings changed its mind about a group of pins.
        internal static void RefreshAll()
        {
            if (!Ready()) return;
            // A record that is gone takes its pin with it.
            var known = new HashSet<Record>(Records.All);
            // The keys are copied because Take removes entries from Pins while the loop runs.
            foreach (var r in new List<Record>(Pins.Keys))
                if (!known.Contains(r)) Take(r, Pins[r]);
            foreach (var r in Records.All) Refresh(r);
            Restyle();
        }

        /// Leaves the map: the record may stay, its pin goes.
        internal static void Forget(Record r)
        {
            if (Pins.TryGetValue(r, out var pin)) Take(r, pin);
        }

        /// Takes off every pin this mod has put on the map, and shows again the
        /// game's own pins it had hidden.
        internal static void Clear()
        {
            foreach (var pin in HiddenGamePins)
                if (pin.m_uiElement != null) pin.m_uiElement.gameObject.SetActive(true);
            HiddenGamePins.Clear();
            // Pins are only removed from the map they were added to. After a map change they are
            // already gone and only the tables are emptied.
            if (Minimap.instance != null && Minimap.instance == _map)
                foreach (var kv in new List<KeyValuePair<Record, Minimap.PinData>>(Pins)) Take(kv.Key, kv.Value);
            Pins.Clear();
            ByPin.Clear();
        }

        static void Take(Record r, Minimap.PinData pin)
        {
            _internal = true;
            // Without a map, the record still leaves both tables.
            try { if (Minimap.instance != null) Minimap.instance.RemovePin(pin); }
            finally { _internal = false; }
            Pins.Remove(r);
            ByPin.Remove(pin);
            MapView.Forget(r);
        }

        /// Asks the map to refresh the pins' look, for a style change that
        /// does not touch any record (tint, label color, size).
        internal static void Restyle()
        {
            _restyle = true;
            // Setting m_pinUpdateRequired makes the game run UpdatePins, where Styled applies the
            // new style.
            if (Minimap.instance != null) UpdateRequired(Minimap.instance) = true;
        }

        /// Distances changed: the merged copies must be redone.
        internal static void Redraw()
        {
            if (Minimap.instance != null) UpdateRequired(Minimap.instance) = true;
        }

        /// Map opened or places changed: saved plain pins that copy one of this
        /// mod's records are dropped, and every place record's pin is put back.
        internal static void RefreshPlaces()
        {
            // The flag is cleared even without a map, so the idle scan does not retry until a pin
            // changes again.
            PlacesChanged = false;
            if (!Ready()) return;
            DropCopies();
            foreach (var r in Records.All.ToList())
                if (!r.IsPortal && Catalog.Get(r.Thing)?.Kind == Kind.Place) Refresh(r);
        }

        /// Takes off saved plain pins named like one of this mod's records at the
        /// same place, and puts the records' own pins there instead. A crossed-off
        /// pin leaves its record crossed off.
        static void DropCopies()
        {
            var map = Minimap.instance;
            if (map == null) return;
            var copies = new List<Minimap.PinData>();
            var adopt = new List<Record>();
            foreach (var p in AllPins(map))
            {
                // Only saved, named Icon3 pins that are not this mod's are considered. Icon3 is
                // the type this mod's non-portal pins are lent under.
                if (p.m_type != Minimap.PinType.Icon3 || !p.m_save || ByPin.ContainsKey(p)
                    || string.IsNullOrEmpty(p.m_name)) continue;
                var r = CopyOf(p);
                if (r == null) continue;
                copies.Add(p);
                // Crossing carries over only one way: a crossed-off copy crosses off the record,
                // never the reverse.
                if (p.m_checked && !r.Checked) { r.Checked = true; Records.Dirty = true; }
                adopt.Add(r);
            }
            if (copies.Count == 0) return;
            _internal = true;
            // Removal waits until after the scan, because RemovePin changes the list being
            // enumerated.
            try { foreach (var p in copies) map.RemovePin(p); }
            finally { _internal = false; }
            foreach (var r in adopt) Refresh(r);
            Plugin.Log?.LogInfo($"{copies.Count} plain pins named like this mod's pins at the same place were replaced by this mod's own.");
        }

        // The record this pin copies: a thing known by the pin's name (a count
        // suffix aside), found within 5 to 25 m by its spacing. None for portals
        // or deleted records.
        static Record CopyOf(Minimap.PinData pin)
        {
            string name = pin.m_name;
            var m = Counted.Match(name);
            if (m.Success) name = m.Groups[1].Value;
            // An unknown name ending in " spawner" falls back to the generic spawner thing.
            // Spawners are shared under the thing's Name.
            var t = Catalog.ForName(name) ?? (name.EndsWith(" spawner") ? Catalog.Get("spawner") : null);
            if (t == null || t.Kind == Kind.Portal) return null;
            // The search radius is Spacing held to 5 to 25 m. Spacing 2 gives 5, 12 gives 12, and
            // 40 gives 25.
            float radius = Mathf.Min(Mathf.Max(t.Spacing, 5), 25);
            var r = t.Kind == Kind.Spawner ? Records.ClosestSpawner(pin.m_pos, radius) : Records.Closest(pin.m_pos, radius, t.Id);
            return r == null || r.Deleted ? null : r;
        }

        /// Whether one of the game's marks stands close by; boss pins count only
        /// with bossPins. The pins this mod has put there do not count.
        internal static bool OtherPinNear(Vector3 pos, float radius, bool bossPins = true)
        {
            if (Minimap.instance == null) return false;
            foreach (var p in AllPins(Minimap.instance))
                if (!ByPin.ContainsKey(p) && Utils.DistanceXZ(p.m_pos, pos) < radius)
                    if (Marks(p) && (bossPins || p.m_type != Minimap.PinType.Boss)) return true;
            return false;
        }

        /// The game's whole pin list, or null without a map.
        internal static List<Minimap.PinData> GamePins()
        {
            return Minimap.instance == null ? null : AllPins(Minimap.instance);
        }

        /// The game's pins hidden by this mod: shown again once the reason is gone.
        static readonly HashSet<Minimap.PinData> HiddenGamePins = new HashSet<Minimap.PinData>();
        static readonly List<Vector3> Bosses = new List<Vector3>();
        static readonly List<Vector3> Epic = new List<Vector3>();

        /// The game's own pin labels are this big; the setting scales from there.
        static float _gameNameSize = -1;
        static readonly AccessTools.FieldRef<Minimap, GameObject> NamePrefab =
            AccessTools.FieldRefAccess<Minimap, GameObject>("m_pinNamePrefab");

        /// Puts each pin's chosen look back (the game rebuilds its pins every time the
        /// map opens or changes size, and picks their own colors then).
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        [HarmonyPostfix]
        static void Styled()
        {
            if (ByPin.Count == 0) return;
            var map = Minimap.instance;
            if (_restyle)
            {
                _restyle = false;
                foreach (var r in ByPin.Values) Style(r);
                MapView.Dirty = true;
            }
            long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;
            bool large = map.m_mode == Minimap.MapMode.Large;
            int step = MapView.Step(map);
            if (large) MapView.Merge(map, ByPin.Values, step);
            foreach (var kv in ByPin)
            {
                var pin = kv.Key;
                var r = kv.Value;
                // The game's crossing-off is copied into the record before the UI check, so it is
                // kept even for pins without UI elements.
                if (pin.m_checked != r.Checked) { r.Checked = pin.m_checked; Records.Dirty = true; }
                if (pin.m_uiElement == null || pin.m_iconElement == null) continue;
                // On the large map the merging decides; on the minimap the pin's own
                // setting and the filter.
                bool shown = large ? MapView.ShownLarge(r, step) : r.OnMinimap && !MapView.Filtered(r);
                if (pin.m_uiElement.gameObject.activeSelf != shown)
                    pin.m_uiElement.gameObject.SetActive(shown);
                // The name shows only where the map view allows it, unless Tidy Pins
                // handles the names.
                var title = pin.m_NamePinData?.PinNameGameObject;
                r.NameOk = shown && large && MapView.NameShown(r, step);
                if (title != null && title.activeSelf && !r.NameOk && !TidyPins) title.SetActive(false);
                MapView.Badge(pin, r, large && shown);
                if (!shown) continue;
                var tint = r.Tint;
                if (r.Emptied || r.FadedUntil > now) tint.a *= Plugin.FadedOpacity;
                pin.m_iconElement.color = tint;
                // Portal names show the color of their link.
                var text = pin.m_NamePinData?.PinNameText;
                if (text != null)
                {
                    var c = r.IsPortal ? PortalLink.ColorOf(r) ?? Color.white : Color.white;
                    // The name's alpha follows the icon's, so faded pins fade their names too.
                    text.color = new Color(c.r, c.g, c.b, tint.a);
                    NameSize(text);
                }
                if (!Mathf.Approximately(pin.m_uiElement.localScale.x, r.Scale))
                    pin.m_uiElement.localScale = new Vector3(r.Scale, r.Scale, 1);
                if (r.IsPortal)
                {
                    // Portals are moved last among their siblings so they draw above the other
                    // pins.
                    pin.m_uiElement.SetAsLastSibling();
                    pin.m_NamePinData?.PinNameRectTransform?.SetAsLastSibling();
                }
            }
            // OtherPins and SideBySide run after this loop because they rely on the visibility and
            // scale just set. SideBySide measures with localScale.
            OtherPins(map);
            // On the large map a portal pin on top of a place pin moves beside it.
            if (large) SideBySide(map);
        }

        /// <summary>
        /// Width is the on-screen width. A 32-wide rect at scale 1.5 gives 48.
        /// </summary>
        static float Width(RectTransform ui) => ui.rect.width * ui.localScale.x;

        // A portal pin standing almost on top of a place pin would cover it: the two
        // are moved side by side instead.
        static readonly List<Minimap.PinData> PortalPins = new List<Minimap.PinData>();
        static readonly List<Minimap.PinData> PlacePins = new List<Minimap.PinData>();
        static readonly HashSet<Minimap.PinData> Paired = new HashSet<Minimap.PinData>();

        static void SideBySide(Minimap map)
        {
            PortalPins.Clear();
            PlacePins.Clear();
            Paired.Clear();
            foreach (var kv in ByPin)
            {
                var ui = kv.Key.m_uiElement;
                if (ui == null || !ui.gameObject.activeSelf) continue;
                if (kv.Value.IsPortal) PortalPins.Add(kv.Key);
                else if (Catalog.Get(kv.Value.Thing)?.Kind == Kind.Place) PlacePins.Add(kv.Key);
            }
            // Without a portal showing, nothing can be paired, so the game's pins are not scanned.
            if (PortalPins.Count == 0) return;
            // The game's own location icons count as places too.
            foreach (var p in AllPins(map))
                if (p.m_uiElement != null && p.m_uiElement.gameObject.activeSelf && LocationIcon(p)) PlacePins.Add(p);
            foreach (var pin in PortalPins)
            {
                var ui = pin.m_uiElement;
                float w = Width(ui);
                Minimap.PinData partner = null;
                float best = float.MaxValue;
                foreach (var o in PlacePins)
                {
                    // A place pairs with at most one portal. Portals take turns in ByPin order, so
                    // an earlier portal takes the nearer place.
                    if (Paired.Contains(o)) continue;
                    float d = Vector2.Distance(ui.anchoredPosition, o.m_uiElement.anchoredPosition);
                    // Two pins overlap when their centres are closer than 40% of their summed
                    // widths, for example under 32 for widths 48 and 32. The nearest place that is
                    // not yet paired wins.
                    if (d < (w + Width(o.m_uiElement)) * 0.4f && d < best) { partner = o; best = d; }
                }
                if (partner == null) continue;
                Paired.Add(partner);
                var other = partner.m_uiElement;
                float w2 = Width(other);
                Vector2 mid = (ui.anchoredPosition + other.anchoredPosition) * 0.5f;
                // The pair is laid out as one row centred on their midpoint, with a 2-unit gap.
                // Example: mid.x 100, w 48, w2 32 gives left 59, so the portal sits at 83 and the
                // place at 125, leaving a 2-unit gap between their edges.
                float left = mid.x - (w + 2 + w2) * 0.5f;
                ui.anchoredPosition = new Vector2(left + w * 0.5f, mid.y);
                other.anchoredPosition = new Vector2(left + w + 2 + w2 * 0.5f, mid.y);
                var name = pin.m_NamePinData?.PinNameRectTransform;
                if (name != null) name.anchoredPosition = mid;
                // The portal's name stands between the two: the place's goes
                if (ByPin.TryGetValue(partner, out var r))
                {
                    r.NameOk = false;
                    var title = partner.m_NamePinData?.PinNameGameObject;
                    if (title != null && title.activeSelf && !TidyPins) title.SetActive(false);
                }
            }
        }

        /// The game's own pins: location icons get the trader size, boss pins near
        /// one of this mod's boss records are hidden, and with epic pins hidden so
        /// are those and the event areas on them. Hidden ones come back once the
        /// reason is gone.
        static void OtherPins(Minimap map)
        {
            // The trader size setting is halved, so 2 gives scale 1.
            float size = Plugin.TraderSize / 2;
            bool epicHidden = MapView.EpicHidden;
            Bosses.Clear();
            Epic.Clear();
            foreach (var r in ByPin.Values)
                if (Catalog.IsBoss(Catalog.Get(r.Thing))) Bosses.Add(r.Pos);
            var pins = AllPins(map);
            if (epicHidden)
                foreach (var p in pins)
                    if (!ByPin.ContainsKey(p) && MapView.IsEpicPin(p)) Epic.Add(p.m_pos);
            foreach (var pin in pins)
            {
                if (ByPin.ContainsKey(pin)) continue;
                if (pin.m_uiElement != null && LocationIcon(pin) && !Mathf.Approximately(pin.m_uiElement.localScale.x, size))
                    pin.m_uiElement.localScale = new Vector3(size, size, 1);
                // The && operators bind first. A boss pin is hidden within 30 m of this mod's boss
                // record. With epic pins hidden, epic pins are hidden too, along with event areas
                // within 1 m of one.
                bool hide = pin.m_type == Minimap.PinType.Boss && Near(Bosses, pin.m_pos, 30)
                    || epicHidden && (MapView.IsEpicPin(pin)
                        || pin.m_type == Minimap.PinType.EventArea && Near(Epic, pin.m_pos, 1));
                if (hide) HiddenGamePins.Add(pin);
                else if (!HiddenGamePins.Remove(pin)) continue;
                if (pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf != !hide)
                    pin.m_uiElement.gameObject.SetActive(!hide);
                var title = pin.m_NamePinData?.PinNameGameObject;
                if (hide && title != null && title.activeSelf && !TidyPins)
                    title.SetActive(false);
            }
        }

        static bool Near(List<Vector3> spots, Vector3 pos, float radius)
        {
            foreach (var s in spots) if (Utils.DistanceXZ(s, pos) < radius) return true;
            return false;
        }

        /// Sizes a pin's name: the game's own label size times the setting.
        static void NameSize(TMPro.TMP_Text text)
        {
            // The game's label size is read once. If no label is found it stays 0, and names keep
            // their own size.
            if (_gameNameSize < 0)
            {
                var prefab = Minimap.instance != null ? NamePrefab(Minimap.instance) : null;
                var t = prefab != null ? prefab.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
                // With auto-sizing the prefab's maximum size is the one that counts.
                _gameNameSize = t != null ? (t.enableAutoSizing ? t.fontSizeMax : t.fontSize) : 0;
            }
            if (_gameNameSize <= 0) return;
            float wanted = _gameNameSize * Plugin.NameSize;
            if (text.enableAutoSizing)
            {
                if (!Mathf.Approximately(text.fontSizeMax, wanted)) text.fontSizeMax = wanted;
            }
            else if (!Mathf.Approximately(text.fontSize, wanted)) text.fontSize = wanted;
        }

        /// Every frame on the large map: names this mod does not show stay hidden,
        /// and so do those of the game's pins it has hidden.
        internal static void KeepNamesHidden()
        {
            var map = Minimap.instance;
            // With Tidy Pins present, names are left to it and AfterTidyPins.
            if (TidyPins || map == null || map.m_mode != Minimap.MapMode.Large || ByPin.Count == 0) return;
            foreach (var kv in ByPin)
            {
                var go = kv.Key.m_NamePinData?.PinNameGameObject;
                if (go != null && !kv.Value.NameOk && go.activeSelf) go.SetActive(false);
            }
            foreach (var p in HiddenGamePins)
            {
                var go = p.m_NamePinData?.PinNameGameObject;
                if (go != null && go.activeSelf) go.SetActive(false);
            }
        }

        // -- Tidy Pins: shows the names of pins under the pointer ------------------
        // Patched after its own pass; not a dependency, found only when it is
        // installed.
        internal static bool TidyPins { get; private set; }
        internal const string TidyPinsGuid = "com.example.tidypins";
        static ConfigEntry<float> _tidyLarge, _tidySmall, _tidyCrossed;
        static ConfigEntry<bool> _tidyHover;

        internal static void HookTidyPins(Harmony harmony)
        {
            TidyPins = false;
            if (!Chainloader.PluginInfos.TryGetValue(TidyPinsGuid, out var info) || info.Instance == null) return;
            // Found through its C# type: its assembly name is whatever the author gave
            // the file.
            var asm = info.Instance.GetType().Assembly;
            var plugin = asm.GetType("TidyPins.TidyPinsPlugin");
            var patch = asm.GetType("TidyPins.PinsPatch");
            var apply = patch != null ? AccessTools.Method(patch, "Apply", new[] { typeof(Minimap) }) : null;
            _tidyLarge = TidySetting<float>(plugin, "IconScale");
            _tidySmall = TidySetting<float>(plugin, "MinimapIconScale");
            _tidyCrossed = TidySetting<float>(plugin, "CheckedAlpha");
            _tidyHover = TidySetting<bool>(plugin, "HoverNames");
            // All five members must be found, or nothing is patched and TidyPins stays false.
            if (apply == null || _tidyLarge == null || _tidySmall == null || _tidyCrossed == null || _tidyHover == null)
            {
                Plugin.Log?.LogWarning("Tidy Pins is loaded, but not a version this mod knows: its sizes and names apply to this mod's pins as they are.");
                return;
            }
            harmony.Patch(apply, postfix: new HarmonyMethod(typeof(MapPins), nameof(AfterTidyPins)));
            TidyPins = true;
            Plugin.Log?.LogInfo("Tidy Pins found: it shows the names of this mod's pins under the mouse; their sizes and fading stay this mod's.");
        }

        /// <summary>
        /// The Harmony patch stays in place. AfterTidyPins returns at once while TidyPins is false.
        /// </summary>
        internal static void UnhookTidyPins() { TidyPins = false; }

        static ConfigEntry<T> TidySetting<T>(Type type, string field) =>
            type == null ? null : AccessTools.Field(type, field)?.GetValue(null) as ConfigEntry<T>;

        /// After Tidy Pins has sized the pins: this mod's pins get their own size
        /// times Tidy Pins' factor, their own tint and fading, and names only where
        /// wanted; the game's location icons get the trader size.
        static void AfterTidyPins(Minimap __0)
        {
            // __0 takes Apply's first argument by position.
            var map = __0;
            if (!TidyPins || map == null || Plugin.Waiting) return;
            bool large = map.m_mode == Minimap.MapMode.Large;
            // The clamp keeps the divisor away from 0 below.
            float baseSize = Mathf.Clamp(large ? _tidyLarge.Value : _tidySmall.Value, 0.3f, 3f);
            float checkedAlpha = Mathf.Clamp01(_tidyCrossed.Value);
            bool hover = _tidyHover.Value;
            long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;
            foreach (var kv in ByPin)
            {
                var pin = kv.Key;
                var r = kv.Value;
                var ui = pin.m_uiElement;
                if (ui == null) continue;
                bool visible = ui.gameObject.activeSelf;
                // No name on hidden pins or the minimap; on the large map, without
                // Tidy Pins' hover names, only where this mod shows them.
                if (!visible || !large || (!hover && !r.NameOk)) NoName(pin);
                if (!visible || pin.m_iconElement == null) continue;
                // This is the factor Tidy Pins applied over its base size. Base 1.2 and scale 1.8
                // give 1.5, so an r.Scale of 0.8 becomes 1.2.
                float tidy = ui.localScale.x / baseSize;
                float size = r.Scale * tidy;
                if (!Mathf.Approximately(ui.localScale.x, size)) ui.localScale = new Vector3(size, size, 1);
                var tint = r.Tint;
                if (r.Emptied || r.FadedUntil > now) tint.a *= Plugin.FadedOpacity;
                // Crossed-off pins take Tidy Pins' fading, unless it has enlarged them
                if (pin.m_checked && tidy < 1.01f) tint.a *= checkedAlpha;
                pin.m_iconElement.color = tint;
            }
            // The game's location icons, at the trader size
            float traderSize = Plugin.TraderSize / 2;
            foreach (var pin in AllPins(map))
            {
                if (pin == null || pin.m_uiElement == null || ByPin.ContainsKey(pin)) continue;
                if (HiddenGamePins.Contains(pin)) { NoName(pin); continue; }
                if (!LocationIcon(pin)) continue;
                // Location icons get the same factor applied to the trader size.
                float size = traderSize * pin.m_uiElement.localScale.x / baseSize;
                if (!Mathf.Approximately(pin.m_uiElement.localScale.x, size))
                    pin.m_uiElement.localScale = new Vector3(size, size, 1);
            }
        }

        /// Hides a pin's name through its canvas group.
        static void NoName(Minimap.PinData pin)
        {
            var go = pin.m_NamePinData?.PinNameGameObject;
            if (go == null) return;
            var cg = go.GetComponent<CanvasGroup>();
            if (cg != null && cg.alpha != 0) cg.alpha = 0;
        }

        /// Of this mod's pins only those showing can be picked: the closest one in
        /// reach wins over the game's pick when it is nearer.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetClosestPin))]
        [HarmonyPostfix]
        static void Closest(Vector3 pos, float radius, bool mustBeVisible, ref Minimap.PinData __result)
        {
            // Only lookups for visible pins are changed, and only pins active in the hierarchy
            // compete.
            if (!mustBeVisible || ByPin.Count == 0) return;
            var pin = __result;
            float distance = pin != null ? Utils.DistanceXZ(pos, pin.m_pos) : float.MaxValue;
            foreach (var p in ByPin.Keys)
            {
                if (p.m_uiElement == null || !p.m_uiElement.gameObject.activeInHierarchy) continue;
                float d = Utils.DistanceXZ(pos, p.m_pos);
                // The game's pick must be strictly farther to lose, so a tie keeps the game's pin.
                if (d < radius && d < distance) { pin = p; distance = d; }
            }
            __result = pin;
        }

        /// The name a record's pin is shared under: a portal's own label; a
        /// spawner's thing name; a place's or chest's thing label; anything else
        /// its own label or the thing's. A count is added when above one.
        static string SharedName(Record r)
        {
            if (r.IsPortal) return r.Label ?? "";
            var t = Catalog.Get(r.Thing);
            if (t == null) return "";
            // Spawners use Name and places and chests their thing's Label. For anything else the
            // record's own label wins over the thing's.
            string name = t.Kind == Kind.Spawner ? t.Name : t.Kind == Kind.Place || t.Kind == Kind.Chest ? t.Label : r.Label ?? t.Label;
            return r.Count > 1 ? $"{name} x{r.Count}" : name;
        }

        /// While a cartography table takes the map, this mod's pins (treasure maps
        /// aside) are lent to it as saved pins under their shared names.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
        [HarmonyPrefix]
        static void LendPins()
        {
            LentPins.Clear();
            if (!Plugin.ShareAtTables) return;
            foreach (var kv in ByPin)
            {
                var pin = kv.Key;
                // Treasure map records are never lent.
                if (kv.Value.Thing == "treasuremap") continue;
                // The pin's own name and type are kept first, so that ReturnPins can put them
                // back.
                LentPins.Add(new Lent { Pin = pin, Name = pin.m_name, Type = pin.m_type });
                pin.m_save = true;
                // Portals go out as Icon4 and everything else as Icon3. Adopt tells a table's
                // portal pins apart by Icon4, and DropCopies only looks at saved Icon3 pins.
                pin.m_type = kv.Value.IsPortal ? Minimap.PinType.Icon4 : Minimap.PinType.Icon3;
                pin.m_name = SharedName(kv.Value);
            }
        }

        /// <summary>
        /// A finalizer runs even when GetSharedMapData throws, so lent pins never stay saved or
        /// renamed. The exception is handed back unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
        [HarmonyFinalizer]
        static Exception ReturnPins(Exception __exception)
        {
            foreach (var l in LentPins)
            {
                l.Pin.m_save = false;
                l.Pin.m_type = l.Type;
                l.Pin.m_name = l.Name;
            }
            LentPins.Clear();
            return __exception;
        }

        sealed class Lent { public Minimap.PinData Pin; public string Name; public Minimap.PinType Type; }
        static readonly List<Lent> LentPins = new List<Lent>();

        /// Remembers which pins were already there when the table's records land.
        static HashSet<Minimap.PinData> _beforeTable;

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
        [HarmonyPrefix]
        static void BeforeTable()
        {
            // This snapshot lets AfterTable tell which pins the table added. It is null without a
            // map, and then AfterTable does nothing.
            _beforeTable = Minimap.instance != null ? new HashSet<Minimap.PinData>(AllPins(Minimap.instance)) : null;
        }

        /// A cartography table's pins that read as one of this mod's own marks
        /// become this mod's records, or are found to be known already; the table's
        /// pin then leaves the map, as the record's pin stands instead. Only pins
        /// added by the table, and owned by someone, are looked at.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
        [HarmonyFinalizer]
        static Exception AfterTable(Exception __exception)
        {
            var before = _beforeTable;
            // The snapshot is used once, so a later call never compares against an old pin set.
            _beforeTable = null;
            if (__exception != null || before == null || Minimap.instance == null || Records.Key == null)
                return __exception;
            try
            {
                // Only pins new since the snapshot and with a nonzero owner count. ToList is
                // needed because RemovePin below changes the list being read.
                var gained = AllPins(Minimap.instance).Where(p => !before.Contains(p) && p.m_ownerID != 0).ToList();
                int adopted = 0;
                foreach (var pin in gained)
                    if (Adopt(pin))
                    {
                        // The record's pin stands in its place.
                        _internal = true;
                        // _internal keeps Removing from treating this as a hand removal and
                        // setting PlacesChanged.
                        try { Minimap.instance.RemovePin(pin); }
                        finally { _internal = false; }
                        adopted++;
                    }
                if (adopted > 0) Plugin.Log?.LogInfo($"Cartography table: {adopted} pins became auto pins (or were known already).");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Could not take over the table's pins: " + e.Message); }
            return __exception;
        }

        /// Takes one table pin as a record of the thing its name reads as; a pin
        /// whose record is already there counts as taken.
        static bool Adopt(Minimap.PinData pin)
        {
            string name = pin.m_name ?? "";
            int count = 1;
            var m = Counted.Match(name);
            if (m.Success)
            {
                name = m.Groups[1].Value;
                // A count that fails to parse, for example one too large for int, leaves 0.
                // Math.Max below then turns it into 1.
                int.TryParse(m.Groups[2].Value, out count);
            }
            // Portals are checked before the empty-name test, so unnamed portal pins can still be
            // taken.
            if (pin.m_type == Minimap.PinType.Icon4) return AdoptPortal(pin);
            if (name.Length == 0 || Character.InInterior(pin.m_pos)) return false;
            var t = Catalog.ForName(name) ?? (name.EndsWith(" spawner") ? Catalog.Get("spawner") : null);
            if (t == null || t.Kind == Kind.Portal) return false;
            // This uses the thing's Spacing unclamped, unlike CopyOf's 5 to 25 m radius.
            bool known = t.Kind == Kind.Spawner ? Records.ClosestSpawner(pin.m_pos, t.Spacing) != null
                : Records.Closest(pin.m_pos, t.Spacing, t.Id) != null;
            if (known) return true;
            var r = new Record { Thing = t.Id, Biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pin.m_pos) : Heightmap.Biome.Meadows,
                Pos = pin.m_pos, Count = Math.Max(1, count), Checked = pin.m_checked,
                Label = t.Kind == Kind.Place && name != t.Label ? name : null };
            Records.Add(r);
            Refresh(r);
            return true;
        }

        /// A portal pin from the table: taken as the portal standing within 5 m of
        /// it, unless a record has it already.
        static bool AdoptPortal(Minimap.PinData pin)
        {
            if (Records.Closest(pin.m_pos, 5, "portal") != null) return true;
            var zdo = ZDOMan.instance?.GetPortalList().FirstOrDefault(z => z != null && Utils.DistanceXZ(z.GetPosition(), pin.m_pos) < 5);
            if (zdo == null) return false;
            // A portal already listed as a member of some record counts as taken, and no second
            // record is made.
            if (Records.OfMember(zdo.m_uid) != null) return true; // a route already claimed there
            var p = zdo.GetPosition();
            var r = new Record { Thing = "portal", Biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.Meadows,
                Pos = p, Label = zdo.GetString(ZDOVars.s_tag, "") };
            r.Members.Add(zdo.m_uid);
            Records.Add(r);
            Refresh(r);
            return true;
        }

        /// A pin removed by hand: one of this mod's marks its record deleted, and
        /// one of the game's marks going makes the idle scan look again.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), new[] { typeof(Minimap.PinData) })]
        [HarmonyPrefix]
        static void Removing(Minimap.PinData pin)
        {
            // A removed pin always leaves the hidden set, even when removed by this mod.
            if (pin != null) HiddenGamePins.Remove(pin);
            if (_internal || pin == null) return;
            if (!ByPin.TryGetValue(pin, out var r))
            {
                if (Marks(pin)) PlacesChanged = true;
                return;
            }
            // The record is kept but marked deleted, so Visible and CopyOf skip it from now on.
            r.Deleted = true;
            Records.Dirty = true;
            ByPin.Remove(pin);
            Pins.Remove(r);
        }

        /// A pin added by someone else: one of the game's marks, or an unsaved pin
        /// without an icon type, makes the idle scan look again.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
        [HarmonyPostfix]
        static void Added(Minimap.PinData __result)
        {
            if (_internal || __result == null) return;
            // Unsaved pins of type None are what the game's location icons are added as, so a new
            // one may be a new place.
            if (Marks(__result) || (__result.m_type == Minimap.PinType.None && !__result.m_save))
                PlacesChanged = true;
        }

        /// Whether a pin is one of the game's marks on the maps.
        static bool Marks(Minimap.PinData pin)
        {
            var t = pin.m_type;
            // Boss and Hildir pins, any other saved pin but deaths and beds, and the
            // game's location icons.
            return t == Minimap.PinType.Boss || t == Minimap.PinType.Hildir1 || t == Minimap.PinType.Hildir2
                || t == Minimap.PinType.Hildir3
                || (pin.m_save && t != Minimap.PinType.Death && t != Minimap.PinType.Bed)
                || LocationIcon(pin);
        }

        /// One of the game's location icons: an unsaved double-size pin without an
        /// icon type, not one of this mod's.
        internal static bool LocationIcon(Minimap.PinData pin) =>
            pin.m_type == Minimap.PinType.None && pin.m_doubleSize && !pin.m_save && !ByPin.ContainsKey(pin);
    }
}
