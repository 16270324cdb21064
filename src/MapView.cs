/*
 * Runs the large map's presentation layer for tracked pin records. At each zoom it decides which
 * records get a pin and a readable name, and it folds nearby records of the same thing into one
 * anchor pin that carries a count badge. It also draws a row of filter buttons that flip bits in
 * Plugin.HiddenKinds, and a hover tip for tracked pins, game location icons and those buttons.
 * Update is the per-frame entry: it rebinds to a new Minimap, refreshes the bar, then picks the
 * tip text. Merge re-runs only when Dirty is set or when its remembered zoom, step, hidden mask or
 * merge setting moves.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AutoMapPins;

/// <summary>
/// All state here is static and shared by every caller, so Clear is what resets the UI objects when
/// the Minimap instance changes.
/// </summary>
internal static class MapView
{
    // Epic Loot's bounty maps and treasure maps, the two things it puts on the map itself.
    private const int EpicFilter = 8;

    // Which named places this zoom still shows.
    internal static int Step(Minimap map)
    {
        // Step runs from 0 (farthest out) to 3 (closest). Away from the large map it returns 3,
        // the most permissive step.
        if (map == null || map.m_mode != Minimap.MapMode.Large) return 3;
        float zoom = map.LargeZoom;
        // The thresholds are tested from ZoomOut down, and the first one the zoom reaches wins.
        // With ZoomOut 0.5, ZoomIn 0.2 and ZoomNames 0.1, a LargeZoom of 0.3 gives step 1.
        if (zoom >= Plugin.ZoomOut) return 0;
        if (zoom >= Plugin.ZoomIn) return 1;
        if (zoom >= Plugin.ZoomNames) return 2;
        return 3;
    }

    /// <summary>
    /// A record of Level L passes once step is at least L, so a Level 1 record is dropped at step 0
    /// and kept at step 1. With ZoomLevels off, every level passes.
    /// </summary>
    private static bool LevelOk(Record record, int step) => !Plugin.ZoomLevels || step >= record.Level;

    // Whether a record has a pin at all at the current zoom: not hidden, not near-only, not merged away.
    internal static bool ShownLarge(Record record, int step) => record.MergedInto == null && !Filtered(record) && LevelOk(record, step);

    // Whether its name can be read at this zoom.
    internal static bool NameShown(Record record, int step) => !Plugin.ZoomLevels || step >= record.Level + 1;

    private static bool EpicLoot
    {
        get
        {
            // _epicLoot caches a tri-state: -1 means not looked up yet, then 1 or 0. The plugin
            // table is consulted only on the first read.
            if (_epicLoot < 0) _epicLoot = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot") ? 1 : 0;
            return _epicLoot == 1;
        }
    }

    /// <summary>
    /// Without Epic Loot only filters 0 to 7 exist, so the ninth title, the ninth icon and bit 8 go
    /// unused.
    /// </summary>
    private static int FilterCount => EpicLoot ? FilterTitles.Length : EpicFilter;

    /// <summary>
    /// True only when Epic Loot is loaded and bit 8 of HiddenKinds is set.
    /// </summary>
    internal static bool EpicHidden => EpicLoot && (Plugin.HiddenKinds & (1 << EpicFilter)) != 0;

    /// <summary>
    /// The index must be below Filters, since both arrays are read directly.
    /// </summary>
    internal static string FilterTitle(int filter) => FilterTitles[filter];

    internal static string FilterIcon(int filter) => FilterIcons[filter];

    internal static int Filters => FilterCount;

    // Epic Loot's own pin types.
    internal static bool IsEpicPin(Minimap.PinData pin)
    {
        int t = (int)pin.m_type;
        // Returns false without Epic Loot, whatever the type number is.
        return EpicLoot && (t == 18 || t == 19 || t == 800 || t == 801);
    }

    // Which filter button a pin sits behind.
    internal static int FilterOf(Record record, Thing thing) => record.IsPortal || thing == null ? 0 : FilterOf(thing);

    internal static int FilterOf(Thing thing)
    {
        // Treasure maps go to the Epic filter only when Epic Loot is loaded; otherwise they fall
        // through to the group switch.
        if (thing.Id == "treasuremap" && EpicLoot) return EpicFilter;
        // Filter 0 belongs to portals and is given out by the other overload. Any group not named
        // here, chests included, lands on 7.
        switch (Plugin.GroupOf(thing))
        {
            case Plugin.Group.Bosses:
            case Plugin.Group.Traders: return 1;
            case Plugin.Group.Dungeons: return 2;
            case Plugin.Group.Places:
            case Plugin.Group.Builds: return 3;
            case Plugin.Group.Deposits: return 4;
            case Plugin.Group.Plants: return 5;
            case Plugin.Group.Spawners: return 6;
            default: return 7;
        }
    }

    /// <summary>
    /// Hidden when the record's filter bit is set in HiddenKinds, for example Filter 4 with
    /// HiddenKinds 16. A near-only record is also hidden when it lies farther than NearRadius from
    /// the player position FollowPlayer last stored, which is not the live position.
    /// </summary>
    internal static bool Filtered(Record record)
        => ((Plugin.HiddenKinds >> record.Filter) & 1) != 0
        || (record.NearOnly && Utils.DistanceXZ(record.Pos, _playerPos) > Plugin.NearRadius);

    /// <summary>
    /// Starts at the world origin and moves only when FollowPlayer updates it.
    /// </summary>
    private static Vector3 _playerPos;

    // The near-only filter is measured from you, so the list has to catch up as you walk. Cheap: one distance.
    internal static void FollowPlayer()
    {
        if (!Plugin.AnyNearOnly) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 pos = player.transform.position;
        // The refresh threshold is the larger of 10 m and a tenth of NearRadius. With NearRadius
        // 300, the list catches up every 30 m walked.
        if (Utils.DistanceXZ(pos, _playerPos) < Mathf.Max(10f, Plugin.NearRadius * 0.1f)) return;
        _playerPos = pos;
        // Setting Dirty makes the next Merge run in full, since the near-only filter changes what
        // may be grouped.
        Dirty = true;
        MapPins.Redraw();
    }

    // Merging depends on the zoom, the size of each pin, the distance in metres a map pixel stands for, and the filter, so any of those
    // changing means groups that were apart have come together, or the other way round.
    internal static bool Dirty = true;
    /// <summary>
    /// These hold the inputs of the last completed merge. They are compared on every call to decide
    /// whether the result still holds.
    /// </summary>
    private static float _mergedZoom = -1f;
    private static int _mergedStep = -1;
    private static int _mergedHidden = -1;
    private static bool _mergedOn;

    private static readonly Dictionary<string, List<Record>> Groups = new();

    internal static void Merge(Minimap map, ICollection<Record> records, int step)
    {
        float zoom = map.LargeZoom;
        bool merge = Plugin.MergePins;
        int hidden = Plugin.HiddenKinds;
        // Zoom counts as unchanged within 2% of the last merged value. After a merge at 1.0, a
        // zoom of 1.015 is skipped and 1.03 merges again.
        if (!Dirty && merge == _mergedOn && step == _mergedStep && hidden == _mergedHidden && Mathf.Abs(zoom - _mergedZoom) <= _mergedZoom * 0.02f) return;
        Dirty = false;
        _mergedZoom = zoom;
        _mergedStep = step;
        _mergedHidden = hidden;
        _mergedOn = merge;

        // Every record is reset before anything else, so merge links from a previous pass never
        // survive a bail-out or merging being switched off.
        foreach (Record record in records)
        {
            record.MergedInto = null;
            record.Total = record.Count;
            record.Pins = 1;
        }
        if (!merge) return;

        RawImage image = map.m_mapImageLarge;
        float rectHeight = image != null ? image.rectTransform.rect.height : 0f;
        // Before the large image has a laid-out rect there is no scale to measure, and records
        // stay unmerged. Dirty is already cleared, so a later zoom, step, filter or Dirty change
        // is needed to try again.
        if (rectHeight <= 0f) return;
        // Metres per UI pixel is the visible share of the texture, times the texture size, times
        // the metres per texture pixel, over the image's height. For example, 0.1 × 2048 × 12 /
        // 1000 comes to about 2.46.
        float worldPerPixel = image.uvRect.height * map.m_textureSize * map.m_pixelSize / rectHeight;

        // Lists are cleared and reused between merges, and keys from earlier merges stay with
        // empty lists.
        foreach (List<Record> group in Groups.Values) group.Clear();
        foreach (Record record in records)
        {
            // Portals, filtered records and records below the zoom level are never grouped, so
            // they neither absorb other records nor get absorbed. Grouping by Thing keeps merges
            // to one kind.
            if (record.IsPortal || Filtered(record) || !LevelOk(record, step)) continue;
            if (!Groups.TryGetValue(record.Thing, out List<Record> list)) Groups[record.Thing] = list = new List<Record>();
            list.Add(record);
        }
        // Biggest pin of a group anchors it, so the number on the badge is a full pile rather than whatever straggled in. Each
        // anchor then sweeps up every pin within most of its own width: far enough to take in what sits on a blob of ore, near
        // enough that two separate ruins stay two pins.
        foreach (List<Record> group in Groups.Values)
        {
            if (group.Count < 2) continue;
            group.Sort(Biggest);
            for (int a = 0; a < group.Count; a++)
            {
                Record anchor = group[a];
                // An absorbed record cannot anchor, so there are no chains: every absorbed record
                // lies within radius of its own anchor.
                if (anchor.MergedInto != null) continue;
                // For example, pin size 32, scale 1 and 2.46 m per pixel give 32 × 0.8 × 2.46,
                // about 63 m.
                float radius = map.m_pinSizeLarge * anchor.Scale * 0.8f * worldPerPixel;
                for (int b = a + 1; b < group.Count; b++)
                {
                    Record other = group[b];
                    if (other.MergedInto != null || Utils.DistanceXZ(anchor.Pos, other.Pos) > radius) continue;
                    other.MergedInto = anchor;
                    // other.Count is added rather than other.Total, because every record after the
                    // anchor still holds its reset Total.
                    anchor.Total += other.Count;
                    anchor.Pins++;
                }
            }
        }
    }

    /// <summary>
    /// Sorts by Count descending, then by x and then by z ascending. Ties therefore fall in a fixed
    /// order whatever the collection order, and the same anchor wins on every merge.
    /// </summary>
    private static int Biggest(Record a, Record b)
    {
        int order = b.Count.CompareTo(a.Count);
        if (order != 0) return order;
        order = a.Pos.x.CompareTo(b.Pos.x);
        return order != 0 ? order : a.Pos.z.CompareTo(b.Pos.z);
    }

    // One number on a merged pin: the total the sweep gathered up, the anchor included.
    private static readonly Dictionary<Record, TMP_Text> Badges = new();

    internal static void Badge(Minimap.PinData pin, Record record, bool show)
    {
        Badges.TryGetValue(record, out TMP_Text badge);
        // The count is 0 when show or ShowCounts is off. A total of 1 is also hidden, since a lone
        // pin needs no number.
        int count = show && Plugin.ShowCounts ? record.Total : 0;
        if (count <= 1)
        {
            // The badge is only deactivated, so it can be reused when the total grows again.
            if (badge != null && badge.gameObject.activeSelf) badge.gameObject.SetActive(false);
            return;
        }

        // The pin gets re-parented when pins are rebuilt, which leaves the badge stranded back on the root.
        if (badge == null || badge.transform.parent != pin.m_uiElement)
        {
            // The stranded badge is destroyed before a new one is parented to the pin's current UI
            // element.
            if (badge != null) UnityEngine.Object.Destroy(badge.gameObject);
            badge = NewText(pin.m_uiElement, "FentetorPinCount", 19f, false);
            // NewText gives null when the pin has no UI element, and then no badge is made.
            if (badge == null) return;
            RectTransform badgeRect = badge.rectTransform;
            // The badge is anchored at the pin's bottom-right corner and lifted 3 px.
            badgeRect.anchorMin = badgeRect.anchorMax = new Vector2(1f, 0f);
            badgeRect.pivot = new Vector2(0.5f, 0.5f);
            badgeRect.anchoredPosition = new Vector2(0f, 3f);
            badgeRect.sizeDelta = new Vector2(40f, 20f);
            badge.alignment = TextAlignmentOptions.Center;
            badge.fontStyle = FontStyles.Bold;
            // The badge is stored so that later calls, Forget and Clear can find it.
            Badges[record] = badge;
        }
        if (!badge.gameObject.activeSelf) badge.gameObject.SetActive(true);
        string text = count.ToString();
        // The text is assigned only when it differs, so an unchanged count is not re-set on every
        // call.
        if (badge.text != text) badge.text = text;
    }

    private static TMP_Text NewText(Transform parent, string name, float size, bool plain)
    {
        // Callers must handle the null return.
        if (parent == null) return null;
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        Minimap map = Minimap.instance;
        GameObject prefab = map != null ? NamePrefab(map) : null;
        // Plain text, used for the tooltip, borrows the biome name label's font. Other text
        // borrows the pin name prefab's text. If neither is found, the new text keeps
        // TextMeshPro's default font.
        TMP_Text source = plain && map != null && map.m_biomeNameLarge != null ? map.m_biomeNameLarge : prefab != null ? prefab.GetComponentInChildren<TMP_Text>(true) : null;
        if (source != null)
        {
            text.font = source.font;
            text.fontSharedMaterial = source.fontSharedMaterial;
        }
        text.fontSize = size;
        text.color = Color.white;
        // With raycastTarget off, the text never catches pointer clicks meant for the map.
        text.raycastTarget = false;
        // The text stays on one line and may spill out of its rect; MakeTip turns wrapping back on
        // for the tooltip.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.richText = true;
        return text;
    }

    /// <summary>
    /// Reads Minimap's m_pinNamePrefab by name through Harmony's field accessor, built once.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, GameObject> NamePrefab = AccessTools.FieldRefAccess<Minimap, GameObject>("m_pinNamePrefab");

    internal static void Forget(Record record)
    {
        // Destroys the record's badge object and drops the record's entry, so a removed record
        // leaves nothing behind.
        if (Badges.TryGetValue(record, out TMP_Text badge) && badge != null) UnityEngine.Object.Destroy(badge.gameObject);
        Badges.Remove(record);
    }

    /// <summary>
    /// _uiMap is the Minimap the UI objects were built for, and _camera is the camera used for
    /// screen-to-rect conversions. The _pointed fields cache the current tip text.
    /// </summary>
    private static Minimap _uiMap;
    private static Camera _camera;
    private static RectTransform _tip;
    private static TMP_Text _tipText;
    private static object _pointed;
    private static string _pointedText;
    private static float _pointedUntil;

    internal static void Update()
    {
        Minimap map = Minimap.instance;
        if (map == null || map.m_largeRoot == null) return;
        if (map != _uiMap)
        {
            // UI objects made for the old Minimap are destroyed before rebinding to the new one.
            Clear();
            _uiMap = map;
            Canvas canvas = map.m_largeRoot.GetComponentInParent<Canvas>();
            // A screen-space-overlay canvas needs a null camera for RectTransformUtility; other
            // render modes use the canvas's own camera.
            _camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }

        bool large = map.m_mode == Minimap.MapMode.Large;
        // The bar is updated before the large-map check, so it is hidden as soon as the map leaves
        // large mode.
        UpdateBar(map, large);
        if (!large) { HideTip(); return; }
        // With the list open, a hover tip would sit behind it half the time and follow the pointer across the table.
        if (PinList.IsOpen) { HideTip(); return; }

        Vector2 pointer = ZInput.pointerPosition;
        // A button tip wins over a pin tip, and pin tips appear only with HoverInfo on.
        string tip = ButtonTip(pointer) ?? (Plugin.HoverInfo ? PinTip(pointer) : null);
        if (tip == null) { HideTip(); return; }
        ShowTip(map, tip, pointer);
    }

    internal static void Clear()
    {
        foreach (TMP_Text badge in Badges.Values) if (badge != null) UnityEngine.Object.Destroy(badge.gameObject);
        Badges.Clear();
        if (_bar != null) UnityEngine.Object.Destroy(_bar.gameObject);
        if (_tip != null) UnityEngine.Object.Destroy(_tip.gameObject);
        _bar = null;
        _tip = null;
        _tipText = null;
        Buttons.Clear();
        _uiMap = null;
        _pointed = null;
        // Marking Dirty makes the next Merge rebuild every group.
        Dirty = true;
    }

    private static string PinTip(Vector2 pointer)
    {
        // A tracked pin itself, if the pointer rests on one.
        Record best = null;
        float bestDistance = float.MaxValue;
        RectTransform root = Minimap.instance != null ? Minimap.instance.m_pinRootLarge : null;
        // The pointer is converted once into the pin root's local space, and every pin is compared
        // in that space.
        if (root != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(root, pointer, _camera, out Vector2 local))
        {
            foreach (KeyValuePair<Minimap.PinData, Record> shown in MapPins.Shown)
            {
                RectTransform element = shown.Key.m_uiElement;
                if (element == null || !element.gameObject.activeSelf) continue;
                // The hit area is a square of half the pin's scaled width on each side. Among
                // overlapping pins, the nearest centre wins.
                float reach = element.rect.width * element.localScale.x * 0.5f;
                Vector2 away = (Vector2)element.localPosition - local;
                if (away.x > reach || away.x < -reach || away.y > reach || away.y < -reach) continue;
                float distance = away.sqrMagnitude;
                if (distance < bestDistance) { best = shown.Value; bestDistance = distance; }
            }
        }
        // The record itself is the cache key, so moving onto another pin rebuilds the text at
        // once.
        if (best != null) return Cached(best, () => Describe(best));

        // Otherwise a map location's own icon: ask the game what it is.
        string location = LocationAt(pointer, out Vector3 at);
        return location == null ? null : Cached(location, () => DescribeLocation(location, at));
    }

    // The text for what is pointed at is made once and kept for half a second, so hovering does not rebuild it every frame.
    private static string Cached(object pointed, Func<string> make)
    {
        // object.Equals compares location names by value. The text is still rebuilt after half a
        // second on the same target, so counters such as grow-back minutes keep moving.
        if (!object.Equals(pointed, _pointed) || Time.unscaledTime >= _pointedUntil)
        {
            _pointed = pointed;
            _pointedText = make();
            _pointedUntil = Time.unscaledTime + 0.5f;
        }
        return _pointedText;
    }

    /// <summary>
    /// A null text comes back as "". Empty text, or text read while no Localization instance
    /// exists, comes back unchanged.
    /// </summary>
    private static string Localize(string text) => string.IsNullOrEmpty(text) || Localization.instance == null ? text ?? "" : Localization.instance.Localize(text);

    // An item name read off its prefab, so a mod's items come out translated too.
    // Anything that is not an item is left out rather than printed raw.
    private static string ItemName(string item)
    {
        // Names starting with "loc:", and ids without an item prefab, give null, and the caller
        // then leaves the line out.
        if (string.IsNullOrEmpty(item) || item.StartsWith("loc:", StringComparison.Ordinal)) return null;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop == null ? null : Localize(drop.m_itemData.m_shared.m_name);
    }

    private static readonly Dictionary<Vector3, string> LocationNames = new();
    /// <summary>
    /// It starts at -10, so the first hover reads the location table at once.
    /// </summary>
    private static float _locationsRead = -10f;

    // Where, in plain words: the biome the game computes for that spot, and how far it is from you.
    private static string Where(Vector3 pos, Heightmap.Biome biome, string kind)
    {
        Player player = Player.m_localPlayer;
        string line = kind;
        // Pieces are joined with commas. For example, kind "Dungeon" at 1234 m gives "Dungeon,
        // <biome>, 1.2 km away", and at 850 m gives "850 m away".
        if (biome != Heightmap.Biome.None) line = (line.Length > 0 ? line + ", " : "") + Catalog.BiomeName(biome);
        if (player != null)
        {
            float metres = Utils.DistanceXZ(player.transform.position, pos);
            line += (line.Length > 0 ? ", " : "") + (metres >= 1000f ? $"{metres / 1000f:0.0} km" : $"{Mathf.RoundToInt(metres)} m") + " away";
        }
        // The leading newline puts this line under the bold title, in grey at 85% size.
        return "\n<color=#a8a8a8><size=85%>" + line + "</size></color>";
    }

    private static string KindName(Thing thing) => Plugin.GroupOf(thing) switch
    {
        Plugin.Group.Bosses => "Boss altar",
        Plugin.Group.Traders => "Trader",
        Plugin.Group.Dungeons => "Dungeon",
        Plugin.Group.Places => "Place",
        Plugin.Group.Deposits => "Deposit",
        Plugin.Group.Spawners => "Spawner",
        Plugin.Group.Chests => "Chest",
        Plugin.Group.Builds => "Built",
        _ => thing.Kind == Kind.Beehive ? "Beehive" : "Pickup",
    };

    private static string Describe(Record record)
    {
        // Portals have no catalog entry, so thing stays null for them.
        Thing thing = record.IsPortal ? null : Catalog.Get(record.Thing);
        StringBuilder sb = new();

        string name;
        if (record.IsPortal)
        {
            name = string.IsNullOrEmpty(record.Label) ? "Portal without a name" : record.Label;
        }
        else if (thing == null)
        {
            name = record.Thing;
        }
        else if (thing.Kind == Kind.Spawner)
        {
            name = thing.Name;
        }
        else
        {
            // Places always take the catalog label. Other kinds prefer the record's own label, and
            // Localize turns either into display text.
            name = Localize(thing.Kind == Kind.Place ? thing.Label : record.Label ?? thing.Label);
        }

        sb.Append("<b>").Append(name).Append("</b>");
        // A merged anchor shows its gathered total, for example " x5".
        if (record.Total > 1) sb.Append(" x").Append(record.Total);

        List<string> extra = new();
        if (thing != null)
        {
            // Without ZNet, now is 0, so any plant with a later FadedUntil reads as still growing.
            long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;
            if (thing.Kind == Kind.Plant && thing.RespawnMinutes > 0)
                extra.Add(record.FadedUntil > now
                    ? $"<color=#ffcf70>Picked: grows back in {Mathf.Max(1, Mathf.CeilToInt((record.FadedUntil - now) / (float)TimeSpan.TicksPerMinute))} min</color>"
                    : "<color=#9be07a>Ready to pick</color>");
            if (thing.Kind == Kind.Chest && record.Emptied) extra.Add("<color=#ffcf70>Emptied</color>");
            if (record.Checked) extra.Add(Catalog.IsDungeon(thing) ? "<color=#ffcf70>Looted (crossed off)</color>" : "<color=#ffcf70>Crossed off</color>");
            if (thing.Kind == Kind.Spawner)
            {
                // The record's own Icon item is tried first, then the thing's icon item unless it
                // is a trophy.
                string drop = ItemName(record.Icon ?? (thing.IconItem != null && !thing.IconItem.StartsWith("Trophy", StringComparison.Ordinal) ? thing.IconItem : null));
                if (drop != null) extra.Add("Destroy it for: " + drop);
            }
            if (thing.Kind == Kind.Place && thing.IconItem != null && !thing.IconItem.StartsWith("Trophy", StringComparison.Ordinal))
            {
                string item = ItemName(thing.IconItem);
                if (item != null) extra.Add("Found here: " + item);
            }
        }
        // Pins is above 1 only on an anchor that Merge gave extra records.
        if (record.Pins > 1) extra.Add($"<color=#a8d8ff>{record.Pins} pins here: zoom in to see each</color>");
        foreach (string line in extra) sb.Append('\n').Append(line);

        sb.Append(Where(record.Pos, record.Biome, record.IsPortal ? "Portal" : thing != null ? KindName(thing) : ""));
        return sb.ToString();
    }

    // A map location's own icon: the game itself knows its name and where it is.
    private static string LocationAt(Vector2 pointer, out Vector3 at)
    {
        at = Vector3.zero;
        List<Minimap.PinData> pins = MapPins.GamePins();
        if (pins == null || ZoneSystem.instance == null) return null;
        foreach (Minimap.PinData pin in pins)
        {
            RectTransform element = pin.m_uiElement;
            // Only active game location icons under the pointer are considered.
            if (element == null || !MapPins.LocationIcon(pin) || !element.gameObject.activeInHierarchy) continue;
            if (!RectTransformUtility.RectangleContainsScreenPoint(element, pointer, _camera)) continue;
            // The zone system's icon table is re-read at most every 5 s, and only while an icon is
            // being hovered.
            if (Time.unscaledTime - _locationsRead > 5f)
            {
                _locationsRead = Time.unscaledTime;
                LocationNames.Clear();
                ZoneSystem.instance.GetLocationIcons(LocationNames);
            }
            foreach (KeyValuePair<Vector3, string> location in LocationNames)
            {
                // An icon matches a location within 1 m on the ground plane, and the first match
                // is returned along with the pin's position.
                if (Utils.DistanceXZ(location.Key, pin.m_pos) >= 1f) continue;
                at = pin.m_pos;
                return location.Value;
            }
        }
        return null;
    }

    private static string DescribeLocation(string prefab, Vector3 at)
    {
        Thing thing = Catalog.ForLocation(prefab);
        // The name is the catalog name when known, a fixed name for StartTemple, and otherwise the
        // raw prefab name.
        string name = thing != null ? thing.Name
            : prefab == "StartTemple" ? "The sacrificial stones"
            : prefab;
        Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.None;
        return "<b>" + name + "</b>" + Where(at, biome, thing != null && thing.Trader ? "Trader" : "");
    }

    private static void ShowTip(Minimap map, string text, Vector2 pointer)
    {
        // The tip object is created lazily on first use.
        if (_tip == null) MakeTip(map);
        if (_tip == null) return;

        // Wrapped and sized by the text itself.
        if (_tipText.text != text)
        {
            _tipText.text = text;
            // The size is measured with a 360 px width limit. The box is the text width capped at
            // 360, plus 20 px, by the text height plus 12 px, which matches the 10 and 6 px insets
            // set in MakeTip.
            Vector2 p = _tipText.GetPreferredValues(text, 360f, 0f);
            _tip.sizeDelta = new Vector2(Mathf.Min(p.x, 360f) + 20f, p.y + 12f);
        }

        RectTransform parent = (RectTransform)_tip.parent;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, pointer, _camera, out Vector2 local)) return;

        Rect bounds = parent.rect;
        Vector2 size = _tip.sizeDelta;
        // Below and to the right of the pointer, the way a game tooltip sits, and flipped if that would leave the map.
        Vector2 at = local + new Vector2(22f, -22f);
        // For example, with xMax 960, a pointer at x 800 and a 200 px box, 1022 overflows, so x
        // becomes 800 − 22 − 200 = 578.
        if (at.x + size.x > bounds.xMax) at.x = local.x - 22f - size.x;
        if (at.y - size.y < bounds.yMin) at.y = local.y + 22f + size.y;
        _tip.localPosition = new Vector3(at.x, at.y, 0f);

        if (!_tip.gameObject.activeSelf) _tip.gameObject.SetActive(true);
        // Moving the tip to last sibling draws it above the filter bar and the map's other
        // children.
        if (_tip.GetSiblingIndex() != _tip.parent.childCount - 1) _tip.SetAsLastSibling();
    }

    internal static void HideTip()
    {
        if (_tip != null && _tip.gameObject.activeSelf) _tip.gameObject.SetActive(false);
        // Clearing _pointed makes the next show rebuild its text even on the same target.
        _pointed = null;
    }

    private static void MakeTip(Minimap map)
    {
        GameObject go = new("FentetorPinInfo", typeof(RectTransform));
        _tip = (RectTransform)go.transform;
        // Anchored at the centre of the large root, so its localPosition shares the space of the
        // parent's local pointer point.
        _tip.SetParent(map.m_largeRoot.transform, false);
        _tip.anchorMin = _tip.anchorMax = new Vector2(0.5f, 0.5f);
        _tip.pivot = new Vector2(0f, 1f);

        Image background = go.AddComponent<Image>();
        background.color = new Color(0f, 0f, 0f, 0.82f);
        background.raycastTarget = false;

        _tipText = NewText(_tip, "Text", 18f, true);
        RectTransform textRect = _tipText.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(10f, 6f);
        textRect.offsetMax = new Vector2(-10f, -6f);
        _tipText.alignment = TextAlignmentOptions.TopLeft;
        _tipText.textWrappingMode = TextWrappingModes.Normal;
        go.SetActive(false);
    }

    // The filter buttons along the top of the big map. Clicking one switches that kind of pin off.
    private sealed class FilterButton
    {
        public RectTransform Rect;
        public Image Back;
        public Image Icon;
    }
    /// <summary>
    /// Both arrays are indexed by filter number, which is also the bit number in HiddenKinds. The
    /// icon strings are WhiteIcons keys.
    /// </summary>
    private static readonly string[] FilterTitles = { "Portals", "Bosses and traders", "Dungeons and caves", "Other places", "Ore and deposits", "Plants and pickups", "Spawners", "Chests", "Epic Loot bounties and treasure maps" };
    private static readonly string[] FilterIcons = { "lorc/magic-portal", "lorc/crowned-skull", "delapouite/crypt-entrance", "delapouite/position-marker", "faithtoken/ore", "delapouite/raspberry", "lorc/skull-crossed-bones", "lorc/locked-chest", "lorc/treasure-map" };
    private static int _epicLoot = -1;
    private static RectTransform _bar;
    private static readonly List<FilterButton> Buttons = new();
    /// <summary>
    /// When set, the next UpdateBar recolours every button.
    /// </summary>
    private static bool _barStale = true;

    /// <summary>
    /// Sizes scale with ButtonScale: at 1.5, boxes are 51 px with 6 px gaps.
    /// </summary>
    private static float ButtonSize => 34f * Plugin.ButtonScale;
    private static float ButtonGap => 4f * Plugin.ButtonScale;

    // Something about the buttons changed: their colours are redone on the next update.
    internal static void ButtonsChanged() => _barStale = true;

    internal static void RebuildBar()
    {
        // The bar is only dropped here; the next UpdateBar on the large map builds it again.
        if (_bar != null) UnityEngine.Object.Destroy(_bar.gameObject);
        _bar = null;
        Buttons.Clear();
        _barStale = true;
    }

    private static void UpdateBar(Minimap map, bool large)
    {
        if (!large || !Plugin.FilterButtons)
        {
            if (_bar != null && _bar.gameObject.activeSelf) _bar.gameObject.SetActive(false);
            return;
        }
        if (_bar == null) MakeBar(map);
        if (_bar == null) return;
        if (!_bar.gameObject.activeSelf) _bar.gameObject.SetActive(true);
        // Colours are redone only when something marked the bar stale.
        if (!_barStale) return;
        _barStale = false;
        int hidden = Plugin.HiddenKinds;
        // The bound of FilterCount keeps the list box at the end out of the filter colouring.
        for (int i = 0; i < Buttons.Count && i < FilterCount; i++)
        {
            bool off = (hidden & (1 << i)) != 0;
            Buttons[i].Icon.color = off ? new Color(1f, 1f, 1f, 0.22f) : Color.white;
            Buttons[i].Back.color = off ? new Color(0.25f, 0.05f, 0.05f, 0.75f) : new Color(0f, 0f, 0f, 0.6f);
        }
    }

    // One box per filter, then the same kind of box at the end that opens the full list.
    private static void MakeBar(Minimap map)
    {
        _bar = new GameObject("FentetorPinFilters", typeof(RectTransform)).transform as RectTransform;
        _bar.SetParent(map.m_largeRoot.transform, false);
        _bar.anchorMin = _bar.anchorMax = new Vector2(0.5f, 1f);
        _bar.pivot = new Vector2(0.5f, 1f);
        // FilterCount + 1 boxes with FilterCount gaps between them. With 9 filters at scale 1,
        // that is 10 × 38 − 4 = 376 px.
        _bar.sizeDelta = new Vector2((FilterCount + 1) * (ButtonSize + ButtonGap) - ButtonGap, ButtonSize);
        _bar.anchoredPosition = new Vector2(0f, -70f);
        Buttons.Clear();
        // Using <= adds the extra list box at index FilterCount.
        for (int i = 0; i <= FilterCount; i++)
        {
            // The lambda needs a per-iteration copy; capturing the shared loop variable would
            // leave every button toggling FilterCount + 1.
            int index = i;
            bool list = i == FilterCount;
            GameObject go = new(list ? "Kinds list" : "Filter " + FilterTitles[i], typeof(RectTransform));
            RectTransform rect = go.transform as RectTransform;
            rect.SetParent(_bar, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            rect.anchoredPosition = new Vector2(i * (ButtonSize + ButtonGap), 0f);

            Image back = go.AddComponent<Image>();
            back.color = new Color(0f, 0f, 0f, 0.6f);
            Button button = go.AddComponent<Button>();
            // With transition off, the button never changes its colours by itself, so only
            // UpdateBar colours it.
            button.transition = Selectable.Transition.None;
            button.targetGraphic = back;
            if (list) button.onClick.AddListener(() => PinList.OpenFromMap(map));
            else button.onClick.AddListener(() => Toggle(index));

            GameObject icon = new("Icon", typeof(RectTransform));
            RectTransform iconRect = icon.transform as RectTransform;
            iconRect.SetParent(rect, false);
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(5f, 5f) * Plugin.ButtonScale;
            iconRect.offsetMax = new Vector2(-5f, -5f) * Plugin.ButtonScale;
            Image image = icon.AddComponent<Image>();
            image.sprite = WhiteIcons.Get(list ? "delapouite/checklist" : FilterIcons[i]);
            image.preserveAspect = true;
            image.raycastTarget = false;

            Buttons.Add(new FilterButton { Rect = rect, Back = back, Icon = image });
        }
        _barStale = true;
    }

    private static void Toggle(int index)
    {
        // Flips one bit, so a second click restores the filter. Merge notices the new mask through
        // _mergedHidden.
        Plugin.HiddenKinds ^= 1 << index;
        _barStale = true;
        // Forgetting the pointed target makes the tooltip describe the new state at once.
        _pointed = null;
        MapPins.Restyle();
    }

    // Tells what a box does while it is pointed at, and for the list box how to reach the list.
    private static string ButtonTip(Vector2 pointer)
    {
        if (_bar == null || !_bar.gameObject.activeInHierarchy) return null;
        int hidden = Plugin.HiddenKinds;
        for (int i = 0; i < Buttons.Count; i++)
        {
            if (!RectTransformUtility.RectangleContainsScreenPoint(Buttons[i].Rect, pointer, _camera)) continue;
            // Index FilterCount is the list box, which has no bit of its own.
            if (i >= FilterCount) return "<b>" + Lang.T("Every kind of pin") + "</b>\n<color=#a8a8a8><size=85%>" + Lang.T("Click for the list: switch each kind on or off") + "</size></color>";
            bool off = (hidden & (1 << i)) != 0;
            return "<b>" + Lang.T(FilterTitles[i]) + "</b>: " + (off ? "<color=#ff9a7a>" + Lang.T("hidden") + "</color>" : Lang.T("shown"))
                + "\n<color=#a8a8a8><size=85%>" + Lang.T(off ? "Click to show these pins" : "Click to hide these pins") + "</size></color>";
        }
        return null;
    }
}
