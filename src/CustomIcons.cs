/*
 * Loads PNG pictures from an Icons folder under the records folder into sprites and hands them out
 * for choices written as the prefix followed by a file name without its extension, matched without
 * regard to case. The folder is read on first use through All or Get. After that, Watch reads it
 * again at most once a second, reloads only files whose write time changed, and drops icons whose
 * file is gone, destroying their textures. Each icon also carries a Plain flag, which is set when
 * nearly all of its opaque pixels are grey.
 */
namespace AutoMapPins;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

// Any PNG picture in the Icons folder can stand for a group or a pin you pick. The file is what names it:
// Icons/Dragon boat.png shows under the name Dragon boat.
internal static class CustomIcons
{
    internal const string Prefix = "file:";

    // Larger pictures are refused.
    private const int MaxSide = 1024;

    /// <summary>
    /// Holds the loaded icons by file name, so two names that differ only in case find the same
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, Icon> ByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The keys of ByName sorted without regard to case; Rescan rebuilds it, and All returns it.
    /// </summary>
    private static readonly List<string> Order = new();
    /// <summary>
    /// Keys made of a name and a write time for files that failed to load, so each broken version
    /// of a file is warned about once even though later scans try it again.
    /// </summary>
    private static readonly HashSet<string> Failed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by the first Rescan, so All and Get read the folder on their own only once.
    /// </summary>
    private static bool _read;
    /// <summary>
    /// Starts ten seconds in the past, so the first call to Watch scans at once.
    /// </summary>
    private static float _scanned = -10f;

    // Looked up by reflection, so the plugin still loads where the module is not there.
    private static readonly MethodInfo LoadImage = Type
        .GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
        ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

    internal static string Folder => Path.Combine(Records.Folder, "Icons");

    // Read on first use; Watch reads the folder again later.
    internal static IList<string> All
    {
        get
        {
            if (!_read)
            {
                Rescan();
            }
            return Order;
        }
    }

    internal static bool IsFile(string choice) => choice != null && choice.StartsWith(Prefix, StringComparison.Ordinal);

    internal static Sprite Get(string choice, out bool plain)
    {
        plain = false;
        if (!IsFile(choice))
        {
            return null;
        }
        if (!_read)
        {
            Rescan();
        }
        // The prefix is cut off, so a choice of file:Dragon boat looks up Dragon boat; an unknown
        // name gives null and leaves plain false.
        if (!ByName.TryGetValue(choice.Substring(Prefix.Length), out Icon icon))
        {
            return null;
        }
        plain = icon.Plain;
        return icon.Sprite;
    }

    // The flag, not only the picture, has to follow a file swapped while the game is running.
    internal static bool Plain(string name) => ByName.TryGetValue(name, out Icon icon) && icon.Plain;

    internal static Sprite Sprite(string name) => ByName.TryGetValue(name, out Icon icon) ? icon.Sprite : null;

    // Reads the folder again at most once a second and refreshes the pins when anything changed.
    internal static void Watch()
    {
        // The throttle measures from the last Rescan of any caller, so a scan made through All or
        // Get also delays the next one here.
        if (Time.realtimeSinceStartup - _scanned < 1f)
        {
            return;
        }
        if (Rescan())
        {
            MapPins.RefreshAll();
        }
    }

    // True when the set of icons or one of their pictures has changed.
    internal static bool Rescan()
    {
        // The flag is set before the work, so a scan that throws is not repeated by All or Get;
        // only Watch tries again.
        _read = true;
        _scanned = Time.realtimeSinceStartup;
        bool changed = false;
        try
        {
            string folder = Folder;
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.GetFiles(folder, "*.png"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                // Blank names are skipped, and of two files whose names differ only in case, only
                // the first one listed is used.
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(name))
                {
                    continue;
                }
                DateTime stamp = File.GetLastWriteTimeUtc(file);
                ByName.TryGetValue(name, out Icon old);
                // An unchanged write time keeps the sprite already loaded, so the file is not
                // decoded again.
                if (old != null && old.Stamp == stamp)
                {
                    continue;
                }
                // The new picture is read before the old one is freed. If it fails, the old icon
                // is still dropped, so the name disappears instead of keeping the earlier picture.
                Icon loaded = Read(file, name, stamp);
                if (old != null)
                {
                    Free(old);
                    ByName.Remove(name);
                    changed = true;
                }
                if (loaded != null)
                {
                    ByName[name] = loaded;
                    changed = true;
                }
            }
            // Icons whose file is gone are forgotten.
            foreach (string name in ByName.Keys.Where(key => !seen.Contains(key)).ToList())
            {
                Free(ByName[name]);
                ByName.Remove(name);
                changed = true;
            }
        }
        catch (Exception ex)
        {
            // A failure part way through keeps the entries handled so far, and Order is still
            // brought in line below.
            Plugin.Log?.LogWarning("Could not read your icons folder: " + ex.Message);
        }
        if (changed || Order.Count != ByName.Count)
        {
            Order.Clear();
            Order.AddRange(ByName.Keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase));
        }
        return changed;
    }

    private static Icon Read(string path, string name, DateTime stamp)
    {
        // A file saved again gets a new write time and so a new key, so a fresh failure of the
        // same name is logged again.
        string failKey = name + "|" + stamp.Ticks;
        Texture2D image = null;
        try
        {
            // Without the image conversion module nothing can be decoded, so every file gives no
            // icon and no warning is logged.
            if (LoadImage == null)
            {
                return null;
            }
            // LoadImage resizes this texture to the picture's own size when it succeeds.
            image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Left untouched, a broken file leaves the 2 x 2 white square: a blob of tint on the map.
            if (!(LoadImage.Invoke(null, new object[] { image, File.ReadAllBytes(path) }) is bool loaded && loaded))
            {
                throw new Exception("not a PNG picture");
            }
            // The size is only known after decoding, so the limit is checked here; a picture of
            // 2000 x 500 is refused.
            if (image.width > MaxSide || image.height > MaxSide)
            {
                throw new Exception($"{image.width} x {image.height} pixels, at most {MaxSide} x {MaxSide} (64 to 256 is plenty)");
            }
            // The decoded pixels are copied into a new texture with a mip chain, so the icon
            // shrinks smoothly under trilinear filtering; the decoded image is destroyed in
            // finally.
            Color32[] pixels = image.GetPixels32();
            Texture2D texture = new(image.width, image.height, TextureFormat.RGBA32, true)
            {
                name = "Auto Map Pins icon " + name,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels32(pixels);
            // Builds the mip levels from the top level and leaves the texture readable.
            texture.Apply(true, false);
            // The pivot is the centre, and 100 pixels make one world unit.
            Sprite sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return new Icon { Sprite = sprite, Plain = Colourless(pixels), Stamp = stamp };
        }
        catch (Exception ex)
        {
            if (Failed.Add(failKey))
            {
                Plugin.Log?.LogWarning("Icon \"" + Path.GetFileName(path) + "\" not used: " + ex.Message);
            }
            return null;
        }
        finally
        {
            if (image != null)
            {
                UnityEngine.Object.Destroy(image);
            }
        }
    }

    // Plain when hardly any opaque pixel carries colour.
    private static bool Colourless(Color32[] pixels)
    {
        int counted = 0;
        int coloured = 0;
        foreach (Color32 pixel in pixels)
        {
            // Pixels that are mostly transparent are ignored, so a coloured halo at the edges does
            // not count.
            if (pixel.a < 80)
            {
                continue;
            }
            counted++;
            byte high = Math.Max(pixel.r, Math.Max(pixel.g, pixel.b));
            byte low = Math.Min(pixel.r, Math.Min(pixel.g, pixel.b));
            // A pixel counts as coloured when its strongest and weakest channels differ by more
            // than 30; pure grey has a difference of 0.
            if (high - low > 30)
            {
                coloured++;
            }
        }
        // Up to one coloured pixel in 33 is tolerated: with 1000 opaque pixels, 30 coloured still
        // leaves it plain, but 31 do not. Below 33 opaque pixels any coloured one makes it not
        // plain, and a fully transparent picture is never plain.
        return counted > 0 && coloured <= counted / 33;
    }

    private static void Free(Icon icon)
    {
        // The texture is taken from the sprite before the sprite is destroyed, and both are
        // destroyed because Read created each of them.
        if (icon?.Sprite == null)
        {
            return;
        }
        Texture2D texture = icon.Sprite.texture;
        UnityEngine.Object.Destroy(icon.Sprite);
        if (texture != null)
        {
            UnityEngine.Object.Destroy(texture);
        }
    }

    private sealed class Icon
    {
        public Sprite Sprite;
        public bool Plain;
        public DateTime Stamp;
    }
}
