/*
 * Builds a 64x64 white sprite whose alpha comes from ExtendedMarkerGlyphs.Rasterize, and hands out
 * its texture too.
 */
using UnityEngine;

namespace IxvoTec.LocaterFix
{
    internal static class ExtendedMarkerIcons
    {
        internal static Sprite Create(ExtraMarkerKind kind, out Texture2D texture)
        {
            byte[] alpha = ExtendedMarkerGlyphs.Rasterize(kind);
            var pixels = new Color32[alpha.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Alpha needs 4096 entries, one per texture pixel.
                pixels[i] = new Color32(255, 255, 255, alpha[i]);
            }
            texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "LocaterFix_" + kind + "Icon",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels32(pixels);
            // Drops the CPU-side copy, so pixels can't be read afterwards.
            texture.Apply(false, true);
            // 64 pixels per unit makes a one-unit, centred sprite.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            sprite.name = texture.name;
            return sprite;
        }
    }
}
