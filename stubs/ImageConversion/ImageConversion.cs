// Stand-in for UnityEngine.ImageConversionModule (engine, not rebuilt): PNG (and other formats StbImageSharp reads) into a Texture2D.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image?.Data == null || image.Width <= 0 || image.Height <= 0) return false;
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            // The file's first row is the top; Unity's row 0 is the bottom.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.Reinitialize(w, h);
            tex.SetPixels32(pixels);
            tex.Apply();
            return true;
        }
    }
}
