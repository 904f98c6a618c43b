using System;
#if !LOCATERFIX_NO_UNITY
using UnityEngine;
#endif

namespace IxvoTec.LocaterFix
{
    internal static class ExtendedMarkerGlyphs
    {
        internal static byte[] Rasterize(ExtraMarkerKind kind)
        {
            // Row-major 64x64 alpha buffer, index row*64+column; row 0 becomes the texture's bottom
            // row, so y grows upward in the drawn figures.
            const int dimension = 64;
            byte[] alpha = new byte[dimension * dimension];
            for (int row = 0; row < dimension; row++)
            {
                for (int column = 0; column < dimension; column++)
                {
                    int covered = 0;
                    for (int sy = 0; sy < 2; sy++)
                    {
                        for (int sx = 0; sx < 2; sx++)
                        {
                            // Samples sit at the centres of a 2x2 grid inside the pixel, offsets
                            // 0.25 and 0.75, so pixel (10, 5) tests (10.25, 5.25) through (10.75,
                            // 5.75).
                            double gx = column + (sx + 0.5) / 2.0;
                            double gy = row + (sy + 0.5) / 2.0;
                            if (Draw(kind, gx, gy))
                                covered++;
                        }
                    }

                    // Four samples per pixel give five coverage levels: 0, 1, 2, 3 or 4 hits map
                    // to alpha 0, 63, 127, 191, 255 (integer division, so 2 hits is 510/4 = 127).
                    alpha[row * dimension + column] = (byte)(covered * 255 / 4);
                }
            }
            return alpha;
        }

        private static bool Line(double x, double y, double ax, double ay, double bx, double by, double width = 2.0)
        {
            double dx = bx - ax;
            double dy = by - ay;
            // Projection of the point onto the segment, clamped to 0..1 so ends are rounded caps
            // rather than an infinite line. A zero-length segment divides by zero and gives NaN,
            // so the test fails and nothing is drawn.
            double t = Math.Max(0.0, Math.Min(1.0, ((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy)));
            double px = x - ax - t * dx;
            double py = y - ay - t * dy;
            // Compared squared to skip a square root; width is the half-thickness, so a default
            // stroke is about 4 units across.
            return px * px + py * py <= width * width;
        }

        private static bool Ring(double x, double y, double cx, double cy, double radius, double width = 2.0)
        {
            // Band of half-width "width" on each side of the radius, the same thickness as Line
            // strokes.
            return Math.Abs(Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - radius) <= width;
        }

        private static bool Box(double x, double y, double left, double bottom, double right, double top)
        {
            return Line(x, y, left, bottom, right, bottom) || Line(x, y, right, bottom, right, top) || Line(x, y, right, top, left, top) || Line(x, y, left, top, left, bottom);
        }

        private static bool Diamond(double x, double y, double cx, double cy, double size)
        {
            // L1 distance gives a square turned 45 degrees; 2.2 is its half-thickness, slightly
            // wider than a Line stroke.
            return Math.Abs(Math.Abs(x - cx) + Math.Abs(y - cy) - size) < 2.2;
        }

        /// <summary>
        /// Coordinates are in the 0..64 glyph space; unknown kinds draw nothing, giving a fully
        /// transparent icon.
        /// </summary>
        private static bool Draw(ExtraMarkerKind kind, double x, double y)
        {
            switch (kind)
            {
                case ExtraMarkerKind.VoidCell:
                    return Box(x, y, 15, 21, 49, 53) || Line(x, y, 26, 22, 26, 52) || Line(x, y, 38, 22, 38, 52) ||
                        Line(x, y, 32, 18, 32, 7) || Line(x, y, 25, 13, 32, 6) || Line(x, y, 39, 13, 32, 6);
                case ExtraMarkerKind.Page:
                    return Box(x, y, 16, 10, 47, 53) || Line(x, y, 24, 40, 39, 40) || Line(x, y, 24, 32, 39, 32) ||
                        Line(x, y, 24, 24, 34, 24) || Line(x, y, 38, 53, 47, 44);
                case ExtraMarkerKind.AncientTomb:
                    return Line(x, y, 13, 11, 51, 11) || Box(x, y, 19, 11, 45, 40) ||
                        (y >= 40 && Ring(x, y, 32, 40, 13)) || Line(x, y, 32, 24, 32, 44) || Line(x, y, 25, 35, 39, 35);
                case ExtraMarkerKind.Compulsion:
                    return Diamond(x, y, 32, 33, 24) || Line(x, y, 35, 50, 26, 31) || Line(x, y, 26, 31, 38, 31) || Line(x, y, 38, 31, 29, 14);
                case ExtraMarkerKind.Dread:
                    return Ring(x, y, 32, 35, 19) || Ring(x, y, 32, 35, 6) || Line(x, y, 15, 12, 49, 12) || Line(x, y, 32, 16, 32, 11);
                case ExtraMarkerKind.Death:
                    return (y >= 25 && Ring(x, y, 32, 38, 18)) || Box(x, y, 22, 14, 42, 27) || Ring(x, y, 25, 38, 3) || Ring(x, y, 39, 38, 3) || Line(x, y, 29, 15, 29, 23) || Line(x, y, 36, 15, 36, 23);
                case ExtraMarkerKind.Catastrophe:
                    return Ring(x, y, 36, 26, 13) || Line(x, y, 12, 55, 26, 33) || Line(x, y, 23, 55, 34, 40) || Line(x, y, 9, 42, 22, 23);
                case ExtraMarkerKind.ConceptAccept:
                    return Diamond(x, y, 32, 34, 24) || Line(x, y, 21, 32, 29, 24) || Line(x, y, 29, 24, 44, 42);
                case ExtraMarkerKind.ConceptReroll:
                    // Cutting the ring at x < 43 leaves a gap on the right where the arrowhead
                    // sits.
                    return (x < 43 && Ring(x, y, 32, 32, 19)) || Line(x, y, 44, 46, 50, 42) || Line(x, y, 50, 42, 51, 54) || Line(x, y, 50, 42, 39, 43);
                case ExtraMarkerKind.GoldAltar:
                    return Line(x, y, 12, 12, 52, 12) || Box(x, y, 24, 12, 40, 28) || Line(x, y, 13, 29, 51, 29) || Ring(x, y, 32, 44, 10) || Line(x, y, 32, 38, 32, 50);
                case ExtraMarkerKind.CleansingPool:
                    return (y <= 27 && Ring(x, y, 32, 28, 21)) || Line(x, y, 11, 28, 53, 28) || Line(x, y, 32, 54, 24, 40) || Line(x, y, 32, 54, 40, 40) || (y <= 40 && Ring(x, y, 32, 40, 8));
                case ExtraMarkerKind.Portal:
                    // Dividing the x term by 0.5 doubles it, so the ellipse is narrower
                    // horizontally: half-width about 17 against a height radius of 24.
                    return Math.Abs(Math.Sqrt((x - 32) * (x - 32) / 0.5 + (y - 32) * (y - 32)) - 24) < 2.5 ||
                        Line(x, y, 24, 32, 41, 32) || Line(x, y, 35, 38, 41, 32) || Line(x, y, 35, 26, 41, 32);
                case ExtraMarkerKind.PeaceFlower:
                    return Ring(x, y, 32, 37, 5) || Ring(x, y, 32, 49, 7) || Ring(x, y, 20, 38, 7) || Ring(x, y, 44, 38, 7) || Ring(x, y, 32, 25, 7) || Line(x, y, 32, 18, 32, 8);
                case ExtraMarkerKind.WakeTarget:
                    return Line(x, y, 14, 49, 32, 55) || Line(x, y, 32, 55, 50, 49) || Line(x, y, 14, 49, 17, 26) || Line(x, y, 50, 49, 47, 26) || Line(x, y, 17, 26, 32, 10) || Line(x, y, 47, 26, 32, 10) || Line(x, y, 32, 24, 32, 44) || Line(x, y, 24, 34, 40, 34);
                case ExtraMarkerKind.WakeStop:
                    // Thicker strokes here (3 and 2.5) than the default 2.
                    return Line(x, y, 17, 12, 31, 26, 3) || Line(x, y, 22, 33, 36, 19, 2.5) || Line(x, y, 29, 28, 47, 52) || Line(x, y, 36, 24, 47, 52) || Line(x, y, 29, 28, 36, 24);
                default:
                    return false;
            }
        }
    }

#if !LOCATERFIX_NO_UNITY
    internal static class ExtendedMarkerIcons
    {
        internal static Sprite Create(ExtraMarkerKind kind, out Texture2D texture)
        {
            byte[] alpha = ExtendedMarkerGlyphs.Rasterize(kind);
            Color32[] pixels = new Color32[alpha.Length];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, alpha[i]);

            texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.name = "LocaterFix_" + kind + "Icon";
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(pixels);
            texture.Apply(false, true);

            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            sprite.name = texture.name;
            return sprite;
        }
    }
#endif
}
