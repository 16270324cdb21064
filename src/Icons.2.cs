using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AutoMapPins
{
    // The two kinds of pin icon, and the swatches that choose between them.
    //
    //   game icon    the item or piece icon the thing was recorded with
    //   white shape  a sprite printed pure white, drawn in the pin's colour
    //
    // Two swatches beside each other: the left one is the game's own icon, the right one is the
    // white shape in the pin's colour.  The one in use is drawn solid, the other faded.
    internal static class Icons
    {
        internal const string GameChoice = "game";

        // The white copies and their average colours, computed once per source sprite.
        static readonly Dictionary<Sprite, Sprite> WhiteCopies = new Dictionary<Sprite, Sprite>();
        static readonly Dictionary<Sprite, Color> Averages = new Dictionary<Sprite, Color>();

        // Whichever swatch is showing its picker — one at a time.
        static ConfigEntryBase _editing;
        static string _hexText;

        // Minimap.GetSprite is private; reflect once instead of per call.
        static readonly MethodInfo GetSprite = AccessTools.Method(typeof(Minimap), "GetSprite");

        // -- Discovery ---------------------------------------------------------

        // The thing's own icon (or one of the game's pin sprites) and a colour sampled from it.
        internal static void Prepare(Thing thing)
        {
            // Portals fall back to one game pin sprite and everything else to another when no item
            // or piece icon is found.
            thing.Icon = Find(thing.IconItem) ?? PinSprite(thing.Kind == Kind.Portal
                ? Minimap.PinType.Icon4 : Minimap.PinType.Icon3);
            // Marked as tried even when no icon turned up, so the settings screen does not search
            // again every frame; before the item database exists it is left for that retry.
            thing.IconTried = ObjectDB.instance != null;

            // A colour already known is kept; the sampled one only fills the gap.
            if (thing.ColorKnown) return;
            thing.AutoColor = Average(thing.Icon);
            thing.ColorKnown = thing.IconTried;
        }

        internal static Sprite Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Items are looked up before pieces; a name present in both resolves to the item's
            // icon.
            if (item != null) return item.m_itemData.GetIcon();

            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        // The game's own pin sprites, for things that have no icon of their own.
        internal static Sprite PinSprite(Minimap.PinType type)
        {
            if (Minimap.instance == null || GetSprite == null) return null;
            return GetSprite.Invoke(Minimap.instance, new object[] { type }) as Sprite;
        }

        // The same bitmap, with every pixel painted pure white and its alpha kept.  Cached per
        // source sprite — the icon is the same shape whatever colour the pin turns out to be.
        internal static Sprite White(Sprite sprite)
        {
            if (sprite == null) return null;
            if (WhiteCopies.TryGetValue(sprite, out Sprite cached)) return cached;

            Sprite result = sprite;
            Color average = Color.white;

            try
            {
                Texture2D copy = Read(sprite);
                Color32[] pixels = copy.GetPixels32();
                float r = 0.0f, g = 0.0f, b = 0.0f, weight = 0.0f;

                for (int i = 0; i < pixels.Length; i++)
                {
                    float a = pixels[i].a / 255.0f;
                    // Only pixels more than 30% opaque count toward the average, each weighted by
                    // its alpha, so soft edges and shadows barely shift the colour.
                    if (a > 0.3f)
                    {
                        r += pixels[i].r * a;
                        g += pixels[i].g * a;
                        b += pixels[i].b * a;
                        weight += a;
                    }
                    // Every pixel turns white but keeps its own alpha, so the shape survives and
                    // the pin colour can be multiplied in at draw time.
                    pixels[i] = new Color32(255, 255, 255, pixels[i].a);
                }

                copy.SetPixels32(pixels);
                copy.Apply();
                result = Sprite.Create(copy, new Rect(0, 0, copy.width, copy.height), new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit);

                // The average colour of the visible pixels, scaled so its brightest channel is full.
                if (weight > 0.0f)
                {
                    Color mix = new Color(r / weight / 255.0f, g / weight / 255.0f, b / weight / 255.0f, 1.0f);
                    float peak = Mathf.Max(mix.r, Mathf.Max(mix.g, mix.b));
                    // Scaling by the brightest channel keeps the hue but lifts it to full
                    // strength: an average of (0.2, 0.4, 0.1) becomes (0.5, 1.0, 0.25).  A
                    // near-black average, peak 0.05 or less, falls back to white rather than
                    // dividing by a tiny number.
                    average = peak > 0.05f ? new Color(mix.r / peak, mix.g / peak, mix.b / peak, 1.0f) : Color.white;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Could not make a white icon from " + sprite.name + ": " + e.Message);
            }

            // Stored even when the copy failed, with the original sprite and white as the average,
            // so a sprite that cannot be read is tried only once.
            WhiteCopies[sprite] = result;
            Averages[sprite] = average;
            return result;
        }

        internal static Color Average(Sprite sprite)
        {
            if (sprite == null) return Color.white;
            Sprite w = White(sprite);
            // White fills the Averages entry as a side effect, so it must run before the lookup.
            return Averages.TryGetValue(sprite, out Color c) && w != null ? c : Color.white;
        }

        // The sprite's own cell of its texture, copied into a readable texture whatever shape it is.
        static Texture2D Read(Sprite sprite)
        {
            Texture2D source = sprite.texture;
            Rect r = sprite.textureRect;
            int width = Mathf.Max(1, (int)r.width);
            int height = Mathf.Max(1, (int)r.height);

            // Blitting into a render texture and reading it back works even when the source
            // texture is not marked readable, which GetPixels on it directly would refuse.
            var temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            RenderTexture old = RenderTexture.active;
            try
            {
                // The sprite may sit in one cell of a shared atlas; scale and offset pick out just
                // that cell, so a 64x64 cell at x=128 in a 512-wide atlas gives scale 0.125 and
                // offset 0.25.
                Graphics.Blit(source, temp, new Vector2(r.width / source.width, r.height / source.height), new Vector2(r.x / source.width, r.y / source.height));
                RenderTexture.active = temp;
                var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                copy.Apply();
                return copy;
            }
            finally
            {
                // Restore the previous active target before releasing the temporary, so nothing
                // later renders into a released texture.
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(temp);
            }
        }

        // -- The two icons -----------------------------------------------------

        // The game's own icon, as captured, or the map's generic marker when there is none.
        internal static Sprite GameIcon(Thing thing)
            => thing.Icon ?? PinSprite(Minimap.PinType.Icon3);

        // The chosen icon for a pin: the game's own, or a white shape.  tinted tells whether it
        // is to be drawn in the pin's colour.
        internal static Sprite Resolve(Thing thing, Heightmap.Biome biome, bool emptied, out bool tinted)
        {
            tinted = false;
            return thing == null ? null : Resolve(thing, Catalog.IconChoice(biome, thing), emptied, out tinted);
        }

        static Sprite Resolve(Thing thing, string choice, bool emptied, out bool tinted)
        {
            tinted = false;
            // An explicit game choice wins over everything, including an unknown shape name.
            if (choice == GameChoice) return GameIcon(thing);

            // A named shape that exists is always drawn tinted, even with the white style off.
            Sprite tinter = WhiteIcons.Get(choice);
            if (tinter != null)
            {
                tinted = true;
                return tinter;
            }

            // White shapes, unless the style is off or the thing is a spawner with an icon of
            // its own.
            if (!Plugin.WhiteStyle || (thing.Kind == Kind.Spawner && thing.Icon != null))
                return GameIcon(thing);

            tinted = true;
            // An emptied container shows the open-chest shape when it exists, otherwise its usual
            // shape.
            return (emptied ? WhiteIcons.Get("skoll/open-chest") : null) ?? WhiteFor(thing, choice);
        }

        // A thing the mod has no shape for gets a white copy of its game icon.
        static Sprite WhiteFor(Thing thing, string choice)
            => WhiteIcons.Get(choice) ?? WhiteIcons.For(thing) ?? White(GameIcon(thing));

        // The portal choice: the game's wood portal unless the player has picked a shape.
        internal static Sprite PortalIcon(out bool tinted)
        {
            tinted = false;

            string choice = Plugin.PortalIcon;
            // If the game's wood portal cannot be found yet, the choice falls through to the shape
            // list and then the portal pin sprite, drawn tinted.
            if (choice == GameChoice)
            {
                Sprite wood = Find("portal_wood");
                if (wood != null) return wood;
            }

            tinted = true;
            return WhiteIcons.Get(choice) ?? WhiteIcons.Get("lorc/magic-portal") ?? PinSprite(Minimap.PinType.Icon4);
        }

        // -- Settings UI -------------------------------------------------------

        // The two swatches and the on/off toggle; a click on either swatch opens the colour and
        // icon pickers below them.
        internal static void DrawSwitch(ConfigEntryBase entry, Thing thing, Slot slot)
        {
            bool on = entry.BoxedValue is bool value && value;

            // The object database may not exist yet when the thing was first prepared, so the icon
            // lookup is retried here once it does.
            if (!thing.IconTried && ObjectDB.instance != null)
            {
                Prepare(thing);
            }

            ConfigEntry<Color> colorEntry = slot.Color;
            ConfigEntry<string> iconEntry = slot.Icon;
            string choice = iconEntry?.Value;
            Color color = colorEntry != null ? colorEntry.Value : thing.AutoColor;
            // Run only for tinted, which decides which of the two swatches is drawn solid.
            Resolve(thing, choice, false, out bool tinted);

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();

            Rect game = Square(24.0f);
            Draw(game, GameIcon(thing), tinted ? new Color(1.0f, 1.0f, 1.0f, 0.35f) : Color.white);
            Rect shape = Square(24.0f);
            Draw(shape, WhiteFor(thing, choice), tinted ? color : new Color(color.r, color.g, color.b, 0.35f));

            var tip = new GUIContent("", "Click to change the colour and the icon");
            // The non-short-circuit | makes both buttons run every frame, so IMGUI sees the same
            // controls in the same order whether or not the first was clicked.
            if (GUI.Button(game, tip, GUIStyle.none) | GUI.Button(shape, tip, GUIStyle.none))
                Toggle(entry);

            bool turned = GUILayout.Toggle(on, on ? " On" : " Off", GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();

            if (_editing == entry)
            {
                if (colorEntry != null) DrawColor(colorEntry, thing.AutoColor);
                if (iconEntry != null) DrawPicker(iconEntry, color, GameIcon(thing));
            }

            GUILayout.EndVertical();

            // The toggle result is written after the layout group closes, so the change lands only
            // once the frame's controls are all laid out.
            if (turned != on) entry.BoxedValue = turned;
        }

        // The portal's swatch and the name of its icon; a click opens the picker.
        internal static void DrawPortalIcon(ConfigEntryBase entry)
        {
            if (!(entry is ConfigEntry<string> choice)) return;

            Sprite icon = PortalIcon(out bool tinted);

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();

            Rect swatch = Square(24.0f);
            Draw(swatch, icon, tinted ? Plugin.PortalColor : Color.white);
            if (GUI.Button(swatch, new GUIContent("", "Click to pick another icon"), GUIStyle.none))
                Toggle(entry);

            GUILayout.Label(string.IsNullOrEmpty(choice.Value) ? "Auto"
                : choice.Value == GameChoice ? "Game icon" : IconTitle(choice.Value));
            GUILayout.EndHorizontal();

            if (_editing == entry)
                DrawPicker(choice, Plugin.PortalColor, Find("portal_wood"));

            GUILayout.EndVertical();
        }

        static void Toggle(ConfigEntryBase entry)
        {
            // Clicking the open swatch closes it; clicking another opens that one instead, so only
            // one picker shows at a time.
            _editing = _editing == entry ? null : entry;
            // Cleared so the hex field refills from the newly edited colour.
            _hexText = null;
        }

        static Rect Square(float size)
            => GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));

        // "author/some-name" reads as "some name".
        static string IconTitle(string name)
            => name.Substring(name.IndexOf('/') + 1).Replace('-', ' ');

        // A hex field, a preview, a reset button, and a number and a slider per channel.
        static void DrawColor(ConfigEntry<Color> entry, Color auto)
        {
            Color current = entry.Value;
            string hex = "#" + ColorUtility.ToHtmlStringRGBA(current);
            // Keep what the player is typing while it is unparsable or still matches the colour;
            // reload it only when the colour has changed from elsewhere, such as a slider or
            // Reset.
            if (_hexText == null || (ColorUtility.TryParseHtmlString(_hexText, out Color typed) && typed != current))
                _hexText = hex;

            Color next = current;

            GUILayout.BeginHorizontal();
            string text = GUILayout.TextField(_hexText, GUILayout.Width(100.0f));
            // Only a changed field is parsed, so an untouched field never overwrites slider moves
            // made in the same frame.
            if (text != _hexText)
            {
                _hexText = text;
                if (ColorUtility.TryParseHtmlString(text, out Color parsed))
                    next = parsed;
            }

            Rect preview = GUILayoutUtility.GetRect(40.0f, 20.0f, GUILayout.ExpandWidth(true), GUILayout.Height(20.0f));
            if (Event.current.type == EventType.Repaint)
            {
                Color old = GUI.color;
                // The preview is drawn opaque whatever the alpha, so a transparent colour stays
                // visible.
                GUI.color = new Color(current.r, current.g, current.b, 1.0f);
                GUI.DrawTexture(preview, Texture2D.whiteTexture);
                GUI.color = old;
            }

            if (GUILayout.Button("Reset", GUILayout.ExpandWidth(false)))
                next = auto;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            next.r = Number("R", next.r);
            next.g = Number("G", next.g);
            next.b = Number("B", next.b);
            next.a = Number("A", next.a);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            next.r = GUILayout.HorizontalSlider(next.r, 0.0f, 1.0f, GUILayout.MinWidth(30.0f));
            next.g = GUILayout.HorizontalSlider(next.g, 0.0f, 1.0f, GUILayout.MinWidth(30.0f));
            next.b = GUILayout.HorizontalSlider(next.b, 0.0f, 1.0f, GUILayout.MinWidth(30.0f));
            next.a = GUILayout.HorizontalSlider(next.a, 0.0f, 1.0f, GUILayout.MinWidth(30.0f));
            GUILayout.EndHorizontal();

            if (next != current) entry.Value = next;
        }

        static float Number(string label, float value)
        {
            GUILayout.Label(label, GUILayout.ExpandWidth(false));
            string shown = value.ToString("0.000", CultureInfo.InvariantCulture);
            string text = GUILayout.TextField(shown, GUILayout.MinWidth(45.0f));
            // An unchanged or unparsable entry leaves the value as it was; a parsed one is clamped
            // to 0 to 1.
            if (text == shown || !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                return value;
            return Mathf.Clamp01(parsed);
        }

        // "Auto", the game's own icon, then every white shape in rows of ten.
        static void DrawPicker(ConfigEntry<string> entry, Color tint, Sprite game)
        {
            // A null setting is treated as empty, which is the Auto choice.
            string current = entry.Value ?? "";
            IList<string> all = WhiteIcons.All;
            string next = current;

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(current.Length == 0 ? "[ Auto ]" : "Auto", GUILayout.ExpandWidth(false)))
                next = "";

            if (game != null)
            {
                Rect cell = Cell(28.0f, current == GameChoice);
                Draw(cell, game, Color.white);
                if (GUI.Button(cell, new GUIContent("", "Game icon"), GUIStyle.none))
                    next = GameChoice;
            }
            GUILayout.EndHorizontal();

            for (int row = 0; row < all.Count; row += 10)
            {
                GUILayout.BeginHorizontal();
                for (int i = row; i < Mathf.Min(row + 10, all.Count); i++)
                {
                    Rect cell = Cell(28.0f, current == all[i]);
                    // Shapes are previewed at full opacity in the tint's colour so a low alpha
                    // does not hide them.
                    Draw(cell, WhiteIcons.Get(all[i]), new Color(tint.r, tint.g, tint.b, 1.0f));
                    if (GUI.Button(cell, new GUIContent("", IconTitle(all[i])), GUIStyle.none))
                        next = all[i];
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            if (next != current) entry.Value = next;
        }

        // A square cell, highlighted when selected; returns the inner area for the icon.
        static Rect Cell(float size, bool selected)
        {
            Rect rect = Square(size);
            if (selected && Event.current.type == EventType.Repaint)
            {
                Color old = GUI.color;
                GUI.color = new Color(1.0f, 0.75f, 0.3f, 0.6f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = old;
            }
            // Inset two pixels on each side so the highlight shows as a frame around the icon.
            return new Rect(rect.x + 2.0f, rect.y + 2.0f, rect.width - 4.0f, rect.height - 4.0f);
        }

        // Only the sprite's own cell of its texture, tinted.
        static void Draw(Rect rect, Sprite sprite, Color tint)
        {
            // Drawing happens only on repaint; layout and input events skip it.
            if (sprite == null || sprite.texture == null || Event.current.type != EventType.Repaint) return;

            Texture2D texture = sprite.texture;
            Rect r = sprite.textureRect;
            // Texture coordinates are fractions of the whole texture, so an atlas sprite shows
            // only its own cell.
            var coords = new Rect(r.x / texture.width, r.y / texture.height, r.width / texture.width, r.height / texture.height);

            Color old = GUI.color;
            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(rect, texture, coords);
            GUI.color = old;
        }
    }
}
