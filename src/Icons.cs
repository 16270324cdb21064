using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AutoMapPins
{
    // Everything about choosing which icon a pin shows, and editing the colour and icon of
    // each row in the list: finding an icon once, making it white, reading its colour,
    // and the panel that draws the List tab.
    internal static class Icons
    {
        // Remember each sprite's white copy and its shade.
        private static readonly Dictionary<Sprite, Sprite> WhiteCopies = new Dictionary<Sprite, Sprite>();

        /// <summary>
        /// Filled by White together with WhiteCopies.
        /// </summary>
        private static readonly Dictionary<Sprite, Color> Averages = new Dictionary<Sprite, Color>();

        // The game's own picture of a pin of a type.
        private static readonly MethodInfo GetSprite =
            AccessTools.Method(typeof(Minimap), "GetSprite");

        // Items and pieces found by name, remembered so they are looked up only once.
        private static readonly Dictionary<string, Sprite> Found = new Dictionary<string, Sprite>();

        // The reserved choices: "game" for the thing's own game picture, "item:" followed by
        // the name of an item whose picture is used.
        internal const string GameChoice = "game";
        internal const string ItemChoice = "item:";

        // The items offered as icons in the picker.
        private static readonly string[] GamePicks = new[]
        {
            "SurtlingCore", "Coins", "Ruby", "Amber", "AmberPearl", "SilverNecklace", "Wishbone",
            "BoneFragments", "TrophySkeleton", "TrophyDraugr", "TrophyGreydwarf", "TrophyBoar",
            "TrophyDeer", "TrophyNeck", "TrophyGoblin", "Barley", "Flax", "CarrotSeeds",
            "TurnipSeeds", "Honey", "Resin", "Flint", "Stone", "Wood", "Iron", "Copper", "Tin",
            "Silver"
        };

        // Which row is being edited, and what is half-typed as its hex colour.
        private static ConfigEntryBase _editing;
        private static string _hexText;

        // The big picture opens after pointing this many seconds, at this size in pixels.
        private const float PreviewDelay = 0.8f;
        private const float PreviewSize = 96f;

        // The picture you are pointing at, kept until the preview is drawn over the rows.
        private static string _hoverKey;
        private static float _hoverSince;
        /// <summary>
        /// Starts far below any frame number, so the first hover always starts the timer.
        /// </summary>
        private static int _hoverFrame = -10;
        private static bool _hoverHere;
        private static Rect _hoverRect;
        private static Sprite _hoverSprite;
        private static Color _hoverTint;
        private static Texture2D _frame;

        // A thing's picture and its own colour, found once.
        internal static void Prepare(Thing thing)
        {
            // The icon is looked up on every call but the colour only once: once ColorKnown is
            // set, AutoColor stays even if the icon changes. With no icon the colour is white.
            thing.Icon = Find(thing.IconItem);
            thing.IconTried = true;
            if (thing.ColorKnown) return;

            thing.AutoColor = thing.Icon != null ? Average(thing.Icon) : Color.white;
            thing.ColorKnown = true;
        }

        // An item or piece by name, or one of the world's location pins ("loc:" plus its
        // name).
        internal static Sprite Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            if (name.StartsWith("loc:", StringComparison.Ordinal))
            {
                // Gives null until the map exists. Substring(4) drops the "loc:" prefix.
                if (Minimap.instance == null) return null;
                foreach (Minimap.LocationSpriteData data in Minimap.instance.m_locationIcons)
                    if (data.m_name == name.Substring(4))
                        return data.m_icon;
                return null;
            }

            // Items are tried before pieces, so a name that is both gives the item's icon. Each
            // lookup gives null while its database is not loaded.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item != null) return item.m_itemData.GetIcon();

            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        // The game's own picture of a pin of a type.
        internal static Sprite PinSprite(Minimap.PinType type)
        {
            // The game's method is found by reflection; if it was not found, no picture is
            // returned.
            if (Minimap.instance == null || GetSprite == null) return null;
            return GetSprite.Invoke(Minimap.instance, new object[] { type }) as Sprite;
        }

        // The same picture, all white, and the colour it had all along: putting the second
        // back on the first makes it look as it did before.
        internal static Sprite White(Sprite sprite)
        {
            if (sprite == null) return null;
            Sprite white;
            if (WhiteCopies.TryGetValue(sprite, out white)) return white;

            white = sprite;
            Color color = Color.white;
            try
            {
                Texture2D texture = Read(sprite);
                Color32[] pixels = texture.GetPixels32();
                float r = 0f, g = 0f, b = 0f, weight = 0f;
                for (int i = 0; i < pixels.Length; i++)
                {
                    float visible = pixels[i].a / 255f;
                    // Only pixels more than 30% opaque count toward the colour, so soft edges and
                    // shadows do not pull it.
                    if (visible > 0.3f)
                    {
                        r += pixels[i].r * visible;
                        g += pixels[i].g * visible;
                        b += pixels[i].b * visible;
                        weight += visible;
                    }
                    // Every pixel turns white but keeps its own alpha, so the shape stays and a
                    // tint colours it evenly.
                    pixels[i] = new Color32(255, 255, 255, pixels[i].a);
                }
                texture.SetPixels32(pixels);
                texture.Apply();
                white = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit);
                if (weight > 0f)
                {
                    // This averages the visible pixels, each weighted by its opacity, then scales
                    // the result so the strongest channel is 1: an average of (0.4, 0.2, 0.1)
                    // becomes (1, 0.5, 0.25). A near-black average, with its strongest channel at
                    // 0.05 or less, gives white instead.
                    Color shade = new Color(r / weight / 255f, g / weight / 255f, b / weight / 255f, 1f);
                    float max = Mathf.Max(shade.r, Mathf.Max(shade.g, shade.b));
                    color = max > 0.05f
                        ? new Color(shade.r / max, shade.g / max, shade.b / max, 1f)
                        : Color.white;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Could not make a white icon from " + sprite.name + ": " + e.Message);
            }

            // Both caches are written even after a failure, holding the original sprite and white,
            // so a sprite that cannot be read is tried only once. Because both are always written
            // together, Average finds an entry after calling White.
            WhiteCopies[sprite] = white;
            Averages[sprite] = color;
            return white;
        }

        // The picture's own colour.
        internal static Color Average(Sprite sprite)
        {
            if (sprite == null) return Color.white;
            // Called only to fill Averages.
            White(sprite);
            Color color;
            return Averages.TryGetValue(sprite, out color) ? color : Color.white;
        }

        private static Texture2D Read(Sprite sprite)
        {
            Texture2D source = sprite.texture;
            Rect rect = sprite.textureRect;
            // A rect under one pixel still gets a 1x1 texture, since a zero size cannot be
            // allocated.
            int width = Mathf.Max(1, (int)rect.width), height = Mathf.Max(1, (int)rect.height);
            RenderTexture temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            RenderTexture old = RenderTexture.active;
            try
            {
                // Copies only the sprite's part of its texture onto a temporary render texture,
                // because the texture may be a shared atlas that script cannot read. Scale and
                // offset are fractions of the whole texture: a 64x32 rect at (128, 0) in a 512x512
                // texture gives scale (0.125, 0.0625) and offset (0.25, 0).
                Graphics.Blit(source, temp,
                    new Vector2(rect.width / source.width, rect.height / source.height),
                    new Vector2(rect.x / source.width, rect.y / source.height));
                RenderTexture.active = temp;
                Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // ReadPixels reads from whichever render texture is active, so the temporary one
                // must be made active first.
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                copy.Apply();
                return copy;
            }
            finally
            {
                // The previous target is put back and the temporary texture released even when
                // reading fails.
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(temp);
            }
        }

        // The thing's own game picture.
        internal static Sprite GameIcon(Thing thing)
        {
            return thing.Icon;
        }

        // An item of its own, kept so the same picture is not asked for again and again.
        private static Sprite Own(string item)
        {
            if (string.IsNullOrEmpty(item)) return null;
            Sprite sprite;
            // A null entry is looked up again, so an item missing before the object database
            // loaded is found later. A found sprite is never looked up again.
            if (!Found.TryGetValue(item, out sprite) || sprite == null)
                Found[item] = sprite = Find(item);
            return sprite;
        }

        // The picture a pin shows: the icon chosen for it in this biome, else its own item's
        // picture, else whatever the choice resolves to. Tinted pictures are white and take
        // the pin's colour.
        internal static Sprite Resolve(Thing thing, Heightmap.Biome biome, bool emptied, string own,
            out bool tinted)
        {
            tinted = false;
            if (thing == null) return null;
            // An empty choice outside the white style uses the item named by own. Every other case
            // is decided by the choice.
            string choice = Catalog.IconChoice(biome, thing);
            // Only outside the white style.
            if (string.IsNullOrEmpty(choice) && !Plugin.WhiteStyle)
            {
                Sprite sprite = Own(own);
                if (sprite != null) return Shown(thing, sprite);
            }
            return Resolve(thing, choice, emptied, out tinted);
        }

        /// <summary>
        /// Order of precedence: the game picture, an "item:" pick, a custom icon, a white icon, the
        /// game picture again outside the white style, and last a white picture to tint. A choice
        /// that resolves to nothing falls through to the next step. tinted tells the caller to draw
        /// the result in the pin's colour.
        /// </summary>
        private static Sprite Resolve(Thing thing, string choice, bool emptied, out bool tinted)
        {
            tinted = false;
            if (choice == GameChoice && GameIcon(thing) != null) return Shown(thing, GameIcon(thing));

            if (choice != null && choice.StartsWith(ItemChoice, StringComparison.Ordinal))
            {
                Sprite item = Own(choice.Substring(ItemChoice.Length));
                if (item != null) return Shown(thing, item);
            }
            bool plain;
            Sprite own = CustomIcons.Get(choice, out plain);
            if (own != null)
            {
                // tinted follows the plain flag: such icons are drawn in the pin's colour and get
                // no boss outline.
                tinted = plain;
                return plain ? own : Shown(thing, own);
            }

            Sprite whiteIcon = WhiteIcons.Get(choice);
            if (whiteIcon != null) { tinted = true; return whiteIcon; }

            // Spawners keep their game picture even in the white style.
            if ((!Plugin.WhiteStyle || thing.Kind == Kind.Spawner) && GameIcon(thing) != null)
                return Shown(thing, GameIcon(thing));

            tinted = true;
            // In this last step an emptied pin shows the open chest icon, when that icon exists.
            Sprite icon = emptied ? WhiteIcons.Get("skoll/open-chest") : null;
            return icon ?? WhiteFor(thing, choice);
        }

        // The picture drawn in the pin's colour: a plain custom icon, a white icon, the
        // thing's kind's white icon, or a white copy of its game picture.
        private static Sprite WhiteFor(Thing thing, string choice)
        {
            bool plain;
            Sprite own = CustomIcons.Get(choice, out plain);
            return (plain ? own : null) ?? WhiteIcons.Get(choice) ?? WhiteIcons.For(thing) ?? White(GameIcon(thing));
        }

        // The picture as it came: the chosen item, a coloured custom icon, or the game's own.
        private static Sprite AsIs(Thing thing, string choice)
        {
            if (choice != null && choice.StartsWith(ItemChoice, StringComparison.Ordinal))
            {
                Sprite item = Own(choice.Substring(ItemChoice.Length));
                if (item != null) return item;
            }
            bool plain;
            Sprite own = CustomIcons.Get(choice, out plain);
            return own != null && !plain ? own : GameIcon(thing);
        }

        // The icon portals are drawn with: the chosen one, else the portal's own picture with
        // a halo in its colour, else a white portal icon.
        internal static Sprite PortalIcon(Record record, out bool tinted)
        {
            tinted = false;
            bool plain;
            Sprite own = CustomIcons.Get(Plugin.PortalIcon, out plain);
            if (own != null) { tinted = plain; return own; }

            Sprite whiteIcon = WhiteIcons.Get(Plugin.PortalIcon);
            if (whiteIcon != null) { tinted = true; return whiteIcon; }

            // With no record, as in the settings row, the wooden portal's picture is used.
            Sprite mine = record != null ? PortalLink.OwnIcon(record) : null;
            Sprite fallback = mine ?? Find("portal_wood");
            if (fallback != null)
            {
                // A portal's own colour wins over the setting, and the halo is drawn at 95%
                // opacity.
                Color glow = (record != null ? PortalLink.ColorOf(record) : null) ?? Plugin.PortalColor;
                return Halo(fallback, new Color(glow.r, glow.g, glow.b, 0.95f));
            }

            tinted = true;
            return WhiteIcons.Get("lorc/magic-portal") ?? PinSprite(Minimap.PinType.Icon4);
        }

        // A boss's pictures are outlined in black.
        private static Sprite Shown(Thing thing, Sprite sprite)
        {
            // Bosses get a black outline at 75% opacity. Tinted pictures never pass through here,
            // so they are never outlined.
            return Catalog.IsBoss(thing) ? Halo(sprite, new Color(0f, 0f, 0f, 0.75f)) : sprite;
        }

        // The same picture with a line of a colour round it, fading outward. Made once per
        // picture and colour.
        private static Sprite Halo(Sprite sprite, Color color)
        {
            if (sprite == null) return null;
            // The key is the sprite's instance plus the colour as RGBA hex, so one picture gets
            // one halo per colour.
            string key = sprite.GetInstanceID() + "/" + ColorUtility.ToHtmlStringRGBA(color);
            Sprite halo;
            // A cached halo that Unity has since destroyed compares equal to null, so it is made
            // again.
            if (Haloed.TryGetValue(key, out halo) && halo != null) return halo;

            halo = sprite;
            try
            {
                Texture2D texture = Read(sprite);
                int width = texture.width, height = texture.height;
                Color32[] pixels = texture.GetPixels32();
                // The halo reaches about an eleventh of the width, and at least 3 pixels: a
                // picture 64 pixels wide gives 5.
                int reach = Mathf.Max(3, width / 11);
                Color32[] result = new Color32[pixels.Length];
                // The work grows with width × height × (2 × reach + 1)², which is why each result
                // is cached.
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int at = y * width + x;
                        Color mine = pixels[at];
                        // Near the picture and part empty: the halo, fading with the distance.
                        float near = 0f;
                        // Fully opaque pixels keep their colour; only partly or fully see-through
                        // pixels can take the halo.
                        if (mine.a < 0.99f)
                        {
                            for (int dy = -reach; dy <= reach; dy++)
                                for (int dx = -reach; dx <= reach; dx++)
                                {
                                    int nx = x + dx, ny = y + dy;
                                    // The result keeps the picture's size, so the halo shows only
                                    // where the picture has a see-through margin. Neighbours past
                                    // the edge are skipped.
                                    if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                                    if (distance > reach) continue;
                                    // The strength is the neighbour's opacity times the square of
                                    // the falloff. With reach 5, a fully opaque neighbour 2 pixels
                                    // away gives (1 - 2/6)² ≈ 0.44, and one 5 pixels away gives
                                    // about 0.03.
                                    float falloff = 1f - distance / (reach + 1);
                                    near = Mathf.Max(near, pixels[ny * width + nx].a / 255f * falloff * falloff);
                                }
                        }
                        near *= color.a;
                        // The picture is laid over the halo, so the halo fills only the
                        // see-through part. Colours are weighted by alpha and then divided by the
                        // total alpha.
                        float outAlpha = mine.a + near * (1f - mine.a);
                        float around = near * (1f - mine.a);
                        // A pixel with no alpha at all becomes transparent black, which also
                        // avoids dividing by zero.
                        result[at] = outAlpha <= 0f
                            ? new Color32(0, 0, 0, 0)
                            : (Color32)new Color(
                                (mine.r * mine.a + color.r * around) / outAlpha,
                                (mine.g * mine.a + color.g * around) / outAlpha,
                                (mine.b * mine.a + color.b * around) / outAlpha,
                                outAlpha);
                    }
                texture.SetPixels32(result);
                texture.Apply();
                halo = Sprite.Create(texture, new Rect(0, 0, width, height),
                    new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit);
                halo.name = sprite.name + " (halo)";
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Could not make a halo for " + sprite.name + ": " + e.Message);
            }
            // On failure the plain picture is cached under the key, so it is not retried.
            Haloed[key] = halo;
            return halo;
        }

        private static readonly Dictionary<string, Sprite> Haloed = new Dictionary<string, Sprite>();

        internal static void DrawSwitch(ConfigEntryBase entry, Thing thing, Slot slot)
        {
            bool on = entry.BoxedValue is bool boxed && boxed;

            // The icon is looked up at most once per thing, and only once the object database
            // exists.
            if (thing.Icon == null && !thing.IconTried && ObjectDB.instance != null)
            {
                thing.IconTried = true;
                thing.Icon = Find(thing.IconItem);
            }

            ConfigEntry<Color> color = slot.Color;
            ConfigEntry<string> icon = slot.Icon;
            string choice = icon?.Value;
            Color shade = color != null ? color.Value : thing.AutoColor;
            bool tinted;
            // Called only for tinted, which says which of the two pictures below is in use; the
            // sprite itself is dropped.
            Resolve(thing, choice, false, out tinted);

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();

            // Two pictures: the one as the game has it, and the one in the pin's colour;
            // the one in use is drawn bright, the other faded.
            Rect first = Square(24f);
            Sprite asIs = AsIs(thing, choice);
            Draw(first, asIs, tinted ? new Color(1f, 1f, 1f, 0.35f) : Color.white);
            Hovered(first, asIs, Color.white, entry.Definition + GameChoice);
            Rect second = Square(24f);
            Sprite inOneColour = WhiteFor(thing, choice);
            Draw(second, inOneColour, tinted ? shade : new Color(shade.r, shade.g, shade.b, 0.35f));
            Hovered(second, inOneColour, new Color(shade.r, shade.g, shade.b, 1f), entry.Definition + "white");
            GUIContent open = new GUIContent("", "Click to change the colour and the icon");
            // A single | so both buttons run in every event; || would skip the second whenever the
            // first returns true.
            if (GUI.Button(first, open, GUIStyle.none) | GUI.Button(second, open, GUIStyle.none))
                Toggle(entry);

            bool value = GUILayout.Toggle(on, on ? " On" : " Off", GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();

            if (ReferenceEquals(_editing, entry))
            {
                if (color != null) DrawColor(color, thing.AutoColor);
                if (icon != null) DrawPicker(icon, shade, GameIcon(thing));
            }
            GUILayout.EndVertical();
            DrawPreview();

            if (value != on) entry.BoxedValue = value;
        }

        // The portal icon row in the List: its icon, its name, and the picker below it.
        internal static void DrawPortalIcon(ConfigEntryBase entry)
        {
            ConfigEntry<string> config = entry as ConfigEntry<string>;
            if (config == null) return;

            bool tinted;
            Sprite shown = PortalIcon(null, out tinted);

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            Rect box = Square(24f);
            Draw(box, shown, tinted ? Plugin.PortalColor : Color.white);
            Hovered(box, shown, tinted ? Plugin.PortalColor : Color.white, "portal");
            if (GUI.Button(box, new GUIContent("", "Click to pick another icon"), GUIStyle.none))
                Toggle(entry);
            GUILayout.Label((WhiteIcons.Get(config.Value) != null
                    || CustomIcons.Get(config.Value, out _) != null)
                ? IconTitle(config.Value)
                : "Each portal's own (or Portal List's)");
            GUILayout.EndHorizontal();

            if (ReferenceEquals(_editing, entry))
                DrawPicker(config, Plugin.PortalColor, Find("portal_wood"));
            GUILayout.EndVertical();
            DrawPreview();
        }

        private static void Toggle(ConfigEntryBase entry)
        {
            // Clicking the open row closes it, and clicking another row moves the editor there;
            // only one row is edited at a time.
            _editing = ReferenceEquals(_editing, entry) ? null : entry;
            _hexText = null; // drop the half-typed text when another colour is opened
            // A file saved while the list was elsewhere: the pins follow it, as Watch does.
            if (_editing != null && CustomIcons.Rescan()) MapPins.RefreshAll();
        }

        private static Rect Square(float size)
        {
            return GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
        }

        private static string IconTitle(string name)
        {
            // "file:" names lose the prefix. Other names keep what follows the first '/', with
            // dashes as spaces, so "lorc/magic-portal" shows as "magic portal". A name with no '/'
            // is kept whole.
            return CustomIcons.IsFile(name)
                ? name.Substring("file:".Length)
                : name.Substring(name.IndexOf('/') + 1).Replace('-', ' ');
        }

        // The colour of a pin: a hex box to type into, the picked colour to the right of it,
        // R, G, B and A boxes - up to 1 each - with a slider under each, and a Reset back to
        // the icon's own colour.
        private static void DrawColor(ConfigEntry<Color> entry, Color auto)
        {
            Color start = entry.Value;
            string hex = "#" + ColorUtility.ToHtmlStringRGBA(start);
            // The typed text survives between frames while it does not parse, or while it parses
            // to the stored colour. It is replaced when null, or when the colour was changed
            // elsewhere, such as by a slider or Reset.
            if (_hexText == null || (ColorUtility.TryParseHtmlString(_hexText, out Color check) && check != start))
                _hexText = hex;

            Color color = start;

            GUILayout.BeginHorizontal();
            string typed = GUILayout.TextField(_hexText, GUILayout.Width(100));
            if (typed != _hexText)
            {
                _hexText = typed;
                if (ColorUtility.TryParseHtmlString(typed, out Color parsed)) color = parsed;
            }
            Rect swatch = GUILayoutUtility.GetRect(40, 20, GUILayout.ExpandWidth(true), GUILayout.Height(20));
            if (Event.current.type == EventType.Repaint)
            {
                Color tint = GUI.color;
                // The swatch shows the stored colour at full alpha, so even a see-through colour
                // is visible.
                GUI.color = new Color(start.r, start.g, start.b, 1f);
                GUI.DrawTexture(swatch, Texture2D.whiteTexture);
                GUI.color = tint;
            }
            if (GUILayout.Button("Reset", GUILayout.ExpandWidth(false))) color = auto;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            color.r = Number("R", color.r);
            color.g = Number("G", color.g);
            color.b = Number("B", color.b);
            color.a = Number("A", color.a);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            color.r = GUILayout.HorizontalSlider(color.r, 0f, 1f, GUILayout.MinWidth(30));
            color.g = GUILayout.HorizontalSlider(color.g, 0f, 1f, GUILayout.MinWidth(30));
            color.b = GUILayout.HorizontalSlider(color.b, 0f, 1f, GUILayout.MinWidth(30));
            color.a = GUILayout.HorizontalSlider(color.a, 0f, 1f, GUILayout.MinWidth(30));
            GUILayout.EndHorizontal();

            // Reset, the number boxes and the sliders each start from the previous step's result.
            // The entry is written once, and only if the colour changed, so it is not set on every
            // frame.
            if (color != start) entry.Value = color;
        }

        private static float Number(string label, float value)
        {
            GUILayout.Label(label, GUILayout.ExpandWidth(false));
            // The box shows three decimals in the invariant culture, so "0.500" reads the same
            // under any system locale. Typed text takes effect only when it differs from that and
            // parses, and it is clamped to 0..1, so typing 2 gives 1.
            string typed = value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
            string result = GUILayout.TextField(typed, GUILayout.MinWidth(45));
            return result != typed
                   && float.TryParse(result, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out float read)
                ? Mathf.Clamp01(read)
                : value;
        }

        // The pictures a pin can show: Auto, the game's own one, the item picks, the user's
        // own icons and the white icons. Written to the config only when it changes.
        private static void DrawPicker(ConfigEntry<string> entry, Color tint, Sprite game)
        {
            // A null value counts as Auto, which is the empty string.
            string now = entry.Value ?? "";
            IList<string> whiteIcons = WhiteIcons.All;
            string edited = now;

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(now.Length == 0 ? "[ Auto ]" : "Auto", GUILayout.ExpandWidth(false))) edited = "";
            // The game's own picture of the thing, where it has one.
            if (game != null)
            {
                Rect rect = Cell(28f, now == GameChoice);
                Draw(rect, game, Color.white);
                Hovered(rect, game, Color.white, "pick:game");
                if (GUI.Button(rect, new GUIContent("", "Game icon"), GUIStyle.none)) edited = GameChoice;
            }
            GUILayout.EndHorizontal();
            // Item picks are laid out in rows of ten. Items that are not loaded are skipped, which
            // can leave a row short.
            for (int i = 0; i < GamePicks.Length; i += 10)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Mathf.Min(i + 10, GamePicks.Length); j++)
                {
                    Sprite icon = Own(GamePicks[j]);
                    if (icon == null) continue;

                    Rect rect = Cell(28f, now == ItemChoice + GamePicks[j]);
                    Draw(rect, icon, Color.white);
                    Hovered(rect, icon, Color.white, "pick:" + GamePicks[j]);
                    if (GUI.Button(rect, new GUIContent("", GamePicks[j]), GUIStyle.none))
                        edited = ItemChoice + GamePicks[j];
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            // The user's own icons, each either in its own colours or in the colour picked.
            CustomIcons.Watch();
            IList<string> mine = CustomIcons.All;
            GUILayout.BeginHorizontal();
            GUILayout.Label(mine.Count == 0
                ? "Your own icons: put PNG files in the Icons folder."
                : "Your own icons:", GUILayout.ExpandWidth(false));
            // Opens the icons folder.
            if (GUILayout.Button(new GUIContent("Open folder", CustomIcons.Folder), GUILayout.ExpandWidth(false)))
                OpenFolder();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            for (int i = 0; i < mine.Count; i += 10)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Mathf.Min(i + 10, mine.Count); j++)
                {
                    Sprite icon = CustomIcons.Sprite(mine[j]);
                    if (icon == null) continue;

                    string name = "file:" + mine[j];
                    // Plain custom icons are shown in the pin's colour and the others in their own
                    // colours.
                    Color tinted = CustomIcons.Plain(mine[j])
                        ? new Color(tint.r, tint.g, tint.b, 1f)
                        : Color.white;
                    Rect rect = Cell(28f, now == name);
                    Draw(rect, icon, tinted);
                    Hovered(rect, icon, tinted, "pick:" + name);
                    if (GUI.Button(rect, new GUIContent("", mine[j]), GUIStyle.none)) edited = name;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            for (int i = 0; i < whiteIcons.Count; i += 10)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Mathf.Min(i + 10, whiteIcons.Count); j++)
                {
                    Rect rect = Cell(28f, now == whiteIcons[j]);
                    Sprite whiteIcon = WhiteIcons.Get(whiteIcons[j]);
                    Draw(rect, whiteIcon, new Color(tint.r, tint.g, tint.b, 1f));
                    Hovered(rect, whiteIcon, new Color(tint.r, tint.g, tint.b, 1f), "pick:" + whiteIcons[j]);
                    if (GUI.Button(rect, new GUIContent("", IconTitle(whiteIcons[j])), GUIStyle.none))
                        edited = whiteIcons[j];
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            // Written only when a pick changed, since this runs every frame.
            if (edited != now) entry.Value = edited;
        }

        // Opens the folder for custom icons, creating it first if it is missing.
        private static void OpenFolder()
        {
            try
            {
                string folder = CustomIcons.Folder;
                if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);
                // OpenURL is given the folder as a file URI.
                Application.OpenURL(new Uri(folder).AbsoluteUri);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Could not open the icons folder: " + e.Message);
            }
        }

        // Remembers the picture under the mouse during repaint, and since when it is there.
        private static void Hovered(Rect rect, Sprite sprite, Color tint, string key)
        {
            // Only repaint events count, since layout events do not carry the final rects.
            if (!Plugin.Preview || sprite == null || Event.current.type != EventType.Repaint
                || !rect.Contains(Event.current.mousePosition)) return;
            int now = Time.frameCount;
            // The timer restarts when the pointer moves to another picture or misses a frame.
            // Pointing at frames 100 and 101 keeps the start, but a gap to frame 103 restarts it.
            if (_hoverKey != key || _hoverFrame < now - 1) _hoverSince = Time.realtimeSinceStartup;
            _hoverKey = key;
            _hoverFrame = now;
            _hoverHere = true;
            _hoverRect = rect;
            _hoverSprite = sprite;
            _hoverTint = tint;
        }

        // Drawn after the row, so it is over the rows around it.
        private static void DrawPreview()
        {
            if (!_hoverHere) return;
            // Cleared here, so the preview shows only while Hovered keeps finding the mouse in
            // each repaint.
            _hoverHere = false;
            if (Time.realtimeSinceStartup - _hoverSince < PreviewDelay || _hoverSprite == null) return;

            float size = PreviewSize;
            // The preview's bottom lines up with the icon's bottom, so it rises over the rows
            // above, and x is kept at 0 or more. An icon centred at x 20 gives x = max(0, 20 - 48)
            // = 0.
            Rect big = new Rect(Mathf.Max(0f, _hoverRect.center.x - size / 2f), _hoverRect.yMax - size,
                size, size);
            if (_frame == null)
            {
                // A 1x1 white texture, made once. HideAndDontSave keeps it out of the scene and
                // its unloading.
                _frame = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                _frame.SetPixel(0, 0, Color.white);
                _frame.Apply();
            }
            Color old = GUI.color;
            // An orange 96-pixel square, then a dark square 2 pixels in, then the picture 10
            // pixels in, which makes the picture 76 pixels wide.
            GUI.color = new Color(1f, 0.75f, 0.3f, 0.9f);
            GUI.DrawTexture(big, _frame);
            GUI.color = new Color(0.08f, 0.07f, 0.06f, 0.96f);
            GUI.DrawTexture(new Rect(big.x + 2, big.y + 2, big.width - 4, big.height - 4), _frame);
            GUI.color = old;
            Draw(new Rect(big.x + 10, big.y + 10, big.width - 20, big.height - 20),
                _hoverSprite, _hoverTint);
        }

        // A square cell, with a frame behind the one that is selected.
        private static Rect Cell(float size, bool selected)
        {
            Rect rect = Square(size);
            if (selected && Event.current.type == EventType.Repaint)
            {
                Color old = GUI.color;
                GUI.color = new Color(1f, 0.75f, 0.3f, 0.6f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = old;
            }
            // Inset by 2 pixels so the highlight behind shows as a frame.
            return new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4);
        }

        private static void Draw(Rect rect, Sprite sprite, Color tint)
        {
            if (sprite == null || sprite.texture == null || Event.current.type != EventType.Repaint) return;
            Texture2D texture = sprite.texture;
            Rect uv = sprite.textureRect;
            // UV coordinates of the sprite's own rect, so only its part of a shared texture is
            // drawn: a 64x32 rect at (128, 0) in a 512x512 texture gives (0.25, 0, 0.125, 0.0625).
            Rect coords = new Rect(uv.x / texture.width, uv.y / texture.height,
                uv.width / texture.width, uv.height / texture.height);
            Color old = GUI.color;
            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(rect, texture, coords);
            GUI.color = old;
        }
    }
}
