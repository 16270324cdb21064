// Stand-in for Valheim (the game, host, not rebuilt): the Minimap - pins with their UI elements on the small and large map, zoom, explored areas, location icons and a cartography table's pin data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    private static Minimap s_instance;
    public static Minimap instance => s_instance;

    public enum MapMode { None, Small, Large }

    public enum PinType
    {
        Icon0 = 0, Icon1 = 1, Icon2 = 2, Icon3 = 3, Death = 4, Bed = 5, Icon4 = 6, Shout = 7, None = 8, Boss = 9,
        Player = 10, RandomEvent = 11, Ping = 12, EventArea = 13, Hildir1 = 14, Hildir2 = 15, Hildir3 = 16
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public bool m_doubleSize;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public GameObject m_checkedElement;
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public readonly PinData ParentPin;
        public TMP_Text PinNameText { get; private set; }
        public GameObject PinNameGameObject { get; private set; }
        public RectTransform PinNameRectTransform { get; private set; }

        public PinNameData(PinData pin) { ParentPin = pin; }

        internal void SetTextAndGameObject(GameObject go)
        {
            PinNameGameObject = go;
            PinNameRectTransform = go.transform as RectTransform;
            PinNameText = go.GetComponentInChildren<TMP_Text>(true);
        }

        internal void DestroyMapMarker()
        {
            if (PinNameGameObject != null) Destroy(PinNameGameObject);
            PinNameGameObject = null;
            PinNameText = null;
            PinNameRectTransform = null;
        }
    }

    [Serializable]
    public struct LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public MapMode m_mode = MapMode.None;
    public GameObject m_largeRoot;
    public GameObject m_smallRoot;
    public RawImage m_mapImageLarge;
    public RawImage m_mapImageSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinRootSmall;
    public TMP_Text m_biomeNameLarge;
    public GameObject m_pinPrefab;
    private GameObject m_pinNamePrefab;
    public List<SpriteData> m_icons = new();
    public List<LocationSpriteData> m_locationIcons = new();
    public float m_pinSizeSmall = 20f;
    public float m_pinSizeLarge = 32f;
    public float m_pixelSize = 12f;
    public int m_textureSize = 2048;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public float m_showNamesZoom = 0.5f;
    public float m_smallZoom = 0.01f;
    public float m_largeZoom = 0.1f;
    // The large map's centre is the player's position plus this.
    public Vector3 m_mapOffset;

    private List<PinData> m_pins = new();
    private bool m_pinUpdateRequired;
    private readonly List<(Vector3 centre, float radius)> m_explored = new();
    private bool m_exploredAll;
    private readonly Dictionary<Vector3, PinData> m_locationPins = new();
    private readonly Dictionary<Vector3, string> m_tempIcons = new();
    private GameObject m_canvas;
    private MapMode m_shownMode = MapMode.None;
    private Rect m_shownView;

    public float LargeZoom { get => m_largeZoom; set => SetLargeZoom(value); }

    // Host-facing: the pin list as it is.
    public List<PinData> Pins => m_pins;

    private void Awake()
    {
        s_instance = this;
        // When no icons are set, every PinType gets the same plain white 32-pixel square, so pins
        // of all types look alike here; the game's minimap gives each type its own sprite.
        if (m_icons.Count == 0)
            foreach (PinType type in Enum.GetValues(typeof(PinType)))
                m_icons.Add(new SpriteData { m_name = type, m_icon = BlankSprite(32, Color.white) });
        // With no scene-given UI, this builds a bare canvas whose map images carry no texture and
        // no fog, so only the pins and the biome label show, unlike the game's drawn map.
        if (m_largeRoot == null) BuildUI();
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
        if (m_canvas != null) Destroy(m_canvas);
    }

    private void Update()
    {
        UpdateLocationPins();
        UpdateView();
        Rect view = (m_mode == MapMode.Large ? m_mapImageLarge : m_mapImageSmall).uvRect;
        if (m_pinUpdateRequired || m_mode != m_shownMode || view != m_shownView)
        {
            m_pinUpdateRequired = false;
            m_shownMode = m_mode;
            m_shownView = view;
            UpdatePins();
        }
        if (m_biomeNameLarge != null && Player.m_localPlayer != null && WorldGenerator.instance != null)
        {
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(Player.m_localPlayer.transform.position);
            m_biomeNameLarge.text = Localization.instance.Localize("$biome_" + biome.ToString().ToLowerInvariant());
        }
    }

    // ---- pins ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_type = type, m_name = name ?? "", m_pos = pos, m_icon = GetSprite(type), m_save = save, m_checked = isChecked,
            m_ownerID = ownerID, m_author = author
        };
        if (!string.IsNullOrEmpty(pin.m_name)) pin.m_NamePinData = new PinNameData(pin);
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        float bestDistance = float.MaxValue;
        foreach (PinData pin in m_pins)
        {
            float d = Utils.DistanceXZ(pos, pin.m_pos);
            // The game picks among saved pins only; a mod's unsaved pins are not its own.
            if (pin.m_save && d < radius && d < bestDistance
                && (!mustBeVisible || (pin.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy)))
            {
                best = pin;
                bestDistance = d;
            }
        }
        return best;
    }

    private Sprite GetSprite(PinType type)
    {
        foreach (SpriteData data in m_icons)
            if (data.m_name == type) return data.m_icon;
        return null;
    }

    private Sprite GetLocationIcon(string name)
    {
        foreach (LocationSpriteData data in m_locationIcons)
            if (data.m_name == name) return data.m_icon;
        return null;
    }

    // The game's location icons: an unsaved, unnamed, double-size pin of type None per placed location with an icon.
    private void UpdateLocationPins()
    {
        if (ZoneSystem.instance == null) return;
        ZoneSystem.instance.GetLocationIcons(m_tempIcons);
        foreach (KeyValuePair<Vector3, string> icon in m_tempIcons)
        {
            if (m_locationPins.ContainsKey(icon.Key)) continue;
            Sprite sprite = GetLocationIcon(icon.Value);
            if (sprite == null) continue;
            PinData pin = AddPin(icon.Key, PinType.None, "", false, false);
            pin.m_icon = sprite;
            pin.m_doubleSize = true;
            m_locationPins[icon.Key] = pin;
        }
        List<Vector3> gone = null;
        foreach (KeyValuePair<Vector3, PinData> held in m_locationPins)
            if (!m_tempIcons.ContainsKey(held.Key)) (gone ??= new List<Vector3>()).Add(held.Key);
        if (gone == null) return;
        foreach (Vector3 at in gone)
        {
            RemovePin(m_locationPins[at]);
            m_locationPins.Remove(at);
        }
    }

    // Puts every pin on the map of the current mode: a UI element (icon, crossed-off mark, name) placed by the view.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        bool large = m_mode == MapMode.Large;
        RawImage image = large ? m_mapImageLarge : m_mapImageSmall;
        RectTransform root = large ? m_pinRootLarge : m_pinRootSmall;
        float size = large ? m_pinSizeLarge : m_pinSizeSmall;
        bool names = large && m_largeZoom < m_showNamesZoom;
        foreach (PinData pin in m_pins)
        {
            if (m_mode == MapMode.None || !IsPointVisible(pin.m_pos, image))
            {
                DestroyPinMarker(pin);
                continue;
            }
            float pinSize = pin.m_doubleSize ? size * 2f : size;
            if (pin.m_uiElement == null || pin.m_uiElement.parent != root)
            {
                DestroyPinMarker(pin);
                GameObject marker = Instantiate(m_pinPrefab, root);
                pin.m_uiElement = (RectTransform)marker.transform;
                pin.m_iconElement = marker.GetComponent<Image>();
                pin.m_checkedElement = marker.transform.Find("Checked")?.gameObject;
                pin.m_uiElement.sizeDelta = new Vector2(pinSize, pinSize);
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_ownerID != 0 ? new Color(0.7f, 0.7f, 0.7f, 0.8f) : Color.white;
            Vector2 at = MapPointToLocal(pin.m_pos, image);
            pin.m_uiElement.anchoredPosition = at;
            if (pin.m_checkedElement != null) pin.m_checkedElement.SetActive(pin.m_checked);

            if (names && !string.IsNullOrEmpty(pin.m_name))
            {
                pin.m_NamePinData ??= new PinNameData(pin);
                if (pin.m_NamePinData.PinNameGameObject == null || pin.m_NamePinData.PinNameRectTransform.parent != root)
                {
                    pin.m_NamePinData.DestroyMapMarker();
                    GameObject label = Instantiate(m_pinNamePrefab, root);
                    pin.m_NamePinData.SetTextAndGameObject(label);
                }
                GameObject name = pin.m_NamePinData.PinNameGameObject;
                if (!name.activeSelf) name.SetActive(true);
                pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(pin.m_name);
                pin.m_NamePinData.PinNameRectTransform.anchoredPosition = at + new Vector2(0f, -(pinSize / 2f + 10f));
            }
            else if (pin.m_NamePinData?.PinNameGameObject != null && pin.m_NamePinData.PinNameGameObject.activeSelf)
                pin.m_NamePinData.PinNameGameObject.SetActive(false);
        }
    }

    private static void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_checkedElement = null;
        pin.m_NamePinData?.DestroyMapMarker();
    }

    // ---- view ----

    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        m_mode = mode;
        if (m_largeRoot != null) m_largeRoot.SetActive(mode == MapMode.Large);
        if (m_smallRoot != null) m_smallRoot.SetActive(mode == MapMode.Small);
        m_pinUpdateRequired = true;
    }

    // 1 shows the whole map's height, 0.01 about 250 m.
    public void SetLargeZoom(float zoom) => m_largeZoom = Mathf.Clamp(zoom, m_minZoom, m_maxZoom);

    // Host-facing: centres the large map on a world position (an offset from the player, as the game keeps it).
    public void SetMapCentre(Vector3 pos) => m_mapOffset = pos - PlayerPosition();

    private static Vector3 PlayerPosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    private void UpdateView()
    {
        Vector3 player = PlayerPosition();
        SetView(m_mapImageLarge, player + m_mapOffset, m_largeZoom);
        SetView(m_mapImageSmall, player, m_smallZoom);
    }

    private void SetView(RawImage image, Vector3 centre, float zoom)
    {
        if (image == null) return;
        WorldToMapPoint(centre, out float mx, out float my);
        Rect r = image.rectTransform.rect;
        float aspect = r.height > 0f ? r.width / r.height : 1f;
        var view = new Rect(mx - zoom * aspect / 2f, my - zoom / 2f, zoom * aspect, zoom);
        if (image.uvRect != view) image.uvRect = view;
    }

    private void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float half = m_textureSize / 2f;
        mx = (p.x / m_pixelSize + half) / m_textureSize;
        my = (p.z / m_pixelSize + half) / m_textureSize;
    }

    private bool IsPointVisible(Vector3 p, RawImage image)
    {
        if (image == null) return false;
        WorldToMapPoint(p, out float mx, out float my);
        Rect uv = image.uvRect;
        return mx > uv.xMin && mx < uv.xMax && my > uv.yMin && my < uv.yMax;
    }

    // A world position in the pin root's local space (the root and the map image share one rect, pivot in the centre).
    private Vector2 MapPointToLocal(Vector3 p, RawImage image)
    {
        WorldToMapPoint(p, out float mx, out float my);
        Rect uv = image.uvRect, r = image.rectTransform.rect;
        return new Vector2(((mx - uv.xMin) / uv.width - 0.5f) * r.width, ((my - uv.yMin) / uv.height - 0.5f) * r.height);
    }

    // Host-facing: where a world position shows on the screen on the current map (for ZInput.pointerPosition).
    public Vector2 ScreenPointOf(Vector3 pos)
    {
        UpdateView();
        bool large = m_mode == MapMode.Large;
        RectTransform root = large ? m_pinRootLarge : m_pinRootSmall;
        return root.TransformPoint(MapPointToLocal(pos, large ? m_mapImageLarge : m_mapImageSmall));
    }

    // ---- exploration ----

    private bool IsExplored(Vector3 p)
    {
        if (m_exploredAll) return true;
        foreach (var area in m_explored)
            if (Utils.DistanceXZ(area.centre, p) <= area.radius) return true;
        return false;
    }

    /// <summary>
    /// Explored ground is only a list of circles in this stub, and nothing on the map changes; the
    /// game paints the explored pixels into its fog texture, and the map then shows them uncovered.
    /// </summary>
    public void Explore(Vector3 centre, float radius) => m_explored.Add((centre, radius));
    public void ExploreAll() => m_exploredAll = true;

    // ---- cartography table ----

    // The table's data: its old pins merged with this map's saved pins (deaths aside).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        // Only pins travel in this data; the game's cartography table data also carries the
        // explored map, which this stub neither writes nor merges.
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        var pins = new List<PinData>();
        foreach (PinData pin in m_pins)
            if (pin.m_save && pin.m_type != PinType.Death)
                pins.Add(new PinData { m_name = pin.m_name, m_pos = pin.m_pos, m_type = pin.m_type, m_checked = pin.m_checked,
                    m_ownerID = pin.m_ownerID != 0 ? pin.m_ownerID : me });
        if (oldMapData != null)
            foreach (PinData old in UnpackPins(oldMapData))
                if (!pins.Exists(p => p.m_type == old.m_type && Utils.DistanceXZ(p.m_pos, old.m_pos) < 1f)) pins.Add(old);
        return PackPins(pins);
    }

    // Takes in a table's pins not on this map yet, as saved pins of their owner (this player's own come back as own).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSharedMapData(byte[] dataArray)
    {
        // Only pins are taken in here, and no area becomes explored, as it would with the game's
        // table data.
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        bool added = false;
        foreach (PinData pin in UnpackPins(dataArray))
        {
            if (m_pins.Exists(p => p.m_type == pin.m_type && Utils.DistanceXZ(p.m_pos, pin.m_pos) < 1f)) continue;
            AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked, pin.m_ownerID == me ? 0 : pin.m_ownerID);
            added = true;
        }
        return added;
    }

    // The data format: version, count, then per pin name, x, y, z, type, checked, owner.
    public static byte[] PackPins(IEnumerable<PinData> pins)
    {
        // This byte layout is the stub's own and differs from the game's map data, which holds
        // explored-area data ahead of its pins, so the two do not read as each other.
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            var list = new List<PinData>(pins);
            writer.Write(1);
            writer.Write(list.Count);
            foreach (PinData pin in list)
            {
                writer.Write(pin.m_name ?? "");
                writer.Write(pin.m_pos.x);
                writer.Write(pin.m_pos.y);
                writer.Write(pin.m_pos.z);
                writer.Write((int)pin.m_type);
                writer.Write(pin.m_checked);
                writer.Write(pin.m_ownerID);
            }
        }
        return stream.ToArray();
    }

    public static List<PinData> UnpackPins(byte[] data)
    {
        var pins = new List<PinData>();
        if (data == null || data.Length == 0) return pins;
        using var reader = new BinaryReader(new MemoryStream(data));
        reader.ReadInt32();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
            pins.Add(new PinData
            {
                m_name = reader.ReadString(),
                m_pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                m_type = (PinType)reader.ReadInt32(), m_checked = reader.ReadBoolean(), m_ownerID = reader.ReadInt64(), m_save = true
            });
        return pins;
    }

    // ---- the UI, built when no scene gave one ----

    private void BuildUI()
    {
        m_canvas = new GameObject("Minimap canvas", typeof(RectTransform), typeof(Canvas));
        m_canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        RectTransform canvas = (RectTransform)m_canvas.transform;

        RectTransform large = Child("large", canvas, Vector2.zero, Vector2.one, Vector2.zero);
        m_largeRoot = large.gameObject;
        m_mapImageLarge = Child("map", large, Vector2.zero, Vector2.one, Vector2.zero).gameObject.AddComponent<RawImage>();
        m_pinRootLarge = Child("pins", large, Vector2.zero, Vector2.one, Vector2.zero);
        RectTransform biome = Child("biome", large, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(400f, 40f));
        biome.anchoredPosition = new Vector2(0f, -30f);
        m_biomeNameLarge = biome.gameObject.AddComponent<TextMeshProUGUI>();
        m_biomeNameLarge.fontSize = 24f;
        m_biomeNameLarge.alignment = TextAlignmentOptions.Center;

        RectTransform small = Child("small", canvas, Vector2.one, Vector2.one, new Vector2(256f, 256f));
        small.pivot = Vector2.one;
        small.anchoredPosition = new Vector2(-20f, -20f);
        m_smallRoot = small.gameObject;
        m_mapImageSmall = Child("map", small, Vector2.zero, Vector2.one, Vector2.zero).gameObject.AddComponent<RawImage>();
        m_pinRootSmall = Child("pins", small, Vector2.zero, Vector2.one, Vector2.zero);

        // Templates, kept inactive.
        var templates = new GameObject("templates");
        templates.SetActive(false);
        templates.transform.SetParent(transform, false);
        m_pinPrefab = new GameObject("Pin", typeof(RectTransform));
        m_pinPrefab.transform.SetParent(templates.transform, false);
        m_pinPrefab.AddComponent<Image>();
        RectTransform check = Child("Checked", (RectTransform)m_pinPrefab.transform, Vector2.zero, Vector2.one, Vector2.zero);
        check.gameObject.AddComponent<Image>().color = new Color(1f, 0.2f, 0.2f, 1f);
        check.gameObject.SetActive(false);

        m_pinNamePrefab = new GameObject("PinName", typeof(RectTransform));
        m_pinNamePrefab.transform.SetParent(templates.transform, false);
        ((RectTransform)m_pinNamePrefab.transform).sizeDelta = new Vector2(200f, 30f);
        RectTransform text = Child("Text", (RectTransform)m_pinNamePrefab.transform, Vector2.zero, Vector2.one, Vector2.zero);
        TextMeshProUGUI label = text.gameObject.AddComponent<TextMeshProUGUI>();
        label.fontSize = 18f;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
    }

    private static RectTransform Child(string name, RectTransform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = sizeDelta;
        rect.anchoredPosition = Vector2.zero;
        return rect;
    }

    public static Sprite BlankSprite(int size, Color color)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var pixels = new Color32[size * size];
        Array.Fill(pixels, (Color32)color);
        texture.SetPixels32(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
    }
}
