/*
 * Draws 128 by 128 icons pixel by pixel from hit tests on circles, thick segments, arrows and a
 * car shape, then uploads them as RGBA textures without mipmaps. The kind chooses both the shape
 * set and its colour, and every other pixel gets one dark background colour.
 */
using UnityEngine;

namespace LanleVo.ChaosSystems
{
static class ChaosIcons
{
    /// <summary>
    /// Indexed by kind, so kind must lie in 0 to 10; kind 8 and any unmatched kind draw the last
    /// shape.
    /// </summary>
    static readonly Color[] colors = { new Color(1,.6f,.1f), new Color(1,.4f,.05f), new Color(.8f,.25f,1), new Color(.2f,1,.45f),
        new Color(.2f,.85f,1), new Color(.1f,.9f,1), new Color(.5f,1,.4f), new Color(.5f,.8f,1), new Color(1,.8f,.3f), new Color(.5f,1,.1f), new Color(1,.75f,.25f) };

    internal static Texture2D Create(int kind)
    {
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        var pixels = new Color[128 * 128];
        for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
        {
            // Kind 1 fills the inner frame with 4 of every 15 diagonals through (x+y)%15<4; in
            // kind 7 the outer circle test clips the slash to lie within a ring between radii 34
            // and 43.
            bool pixel = false;
            if (kind == 0) pixel = Circle(x, y, 60, 56, 30) || Line(x, y, 69, 85, 85, 105, 5) || Circle(x, y, 89, 107, 6);
            else if (kind == 1) pixel = Line(x, y, 28, 20, 28, 107, 7) || Line(x, y, 100, 20, 100, 107, 7) || Line(x, y, 28, 107, 100, 107, 7) || (x > 36 && x < 92 && y > 28 && y < 96 && ((x + y) % 15 < 4));
            else if (kind == 2) pixel = Line(x, y, 30, 95, 30, 46, 10) || Line(x, y, 98, 95, 98, 46, 10) || Line(x, y, 30, 46, 48, 26, 10) || Line(x, y, 48, 26, 80, 26, 10) || Line(x, y, 80, 26, 98, 46, 10);
            else if (kind == 3) pixel = Arrow(x, y, 25, 43, 100, 43) || Arrow(x, y, 100, 85, 25, 85);
            else if (kind == 4) pixel = Car(x, y, 43, 78) || Car(x, y, 82, 43);
            else if (kind == 5) pixel = Line(x, y, 15, 25, 58, 25, 5) || Line(x, y, 58, 25, 58, 70, 5) || Line(x, y, 58, 70, 110, 70, 5) || Car(x, y, 100, 99);
            else if (kind == 6) pixel = Circle(x, y, 33, 64, 22) || Circle(x, y, 95, 64, 22) || Line(x, y, 54, 64, 74, 64, 6);
            else if (kind == 7) pixel = Circle(x, y, 64, 64, 43) && (Line(x, y, 31, 31, 97, 97, 8) || (Circle(x, y, 64, 64, 43) && !Circle(x, y, 64, 64, 34)));
            else if (kind == 10) pixel = Car(x, y, 60, 65) || Line(x, y, 10, 100, 120, 100, 5) || Line(x, y, 18, 91, 50, 82, 4);
            else if (kind == 9) pixel = Circle(x, y, 64, 57, 30) || Line(x, y, 70, 86, 90, 108, 5) || Line(x, y, 20, 18, 35, 34, 4) || Line(x, y, 108, 18, 93, 34, 4);
            else pixel = Circle(x, y, 64, 96, 14) || Circle(x, y, 30, 40, 14) || Circle(x, y, 98, 40, 14) || Line(x, y, 59, 78, 39, 57, 4) || Line(x, y, 69, 78, 89, 57, 4) || Line(x, y, 47, 40, 81, 40, 4);
            // Texture2D.SetPixels starts at the bottom row, so a larger y is drawn higher.
            pixels[y * 128 + x] = pixel ? colors[kind] : new Color(.035f, .055f, .085f);
        }
        texture.SetPixels(pixels); texture.Apply(); return texture;
    }
    static bool Circle(int x, int y, int cx, int cy, int r) => (x - cx) * (x - cx) + (y - cy) * (y - cy) < r * r;
    /// <summary>
    /// The squared distance is compared with width squared, so width bounds the distance on each
    /// side and the stroke is about twice as thick.
    /// </summary>
    static bool Line(int x, int y, int ax, int ay, int bx, int by, int width)
        => ChaosMath.SegmentDistanceSquared(new ChaosMath.Point(x, y, 0), new ChaosMath.Point(ax, ay, 0), new ChaosMath.Point(bx, by, 0)) < width * width;
    static bool Arrow(int x, int y, int ax, int ay, int bx, int by)
    {
        // The barbs run 18 pixels back against the direction and 15 up or down; from (100,85) to
        // (25,85) the direction is -1 and the barbs end at x 43.
        int direction = bx > ax ? 1 : -1;
        return Line(x, y, ax, ay, bx, by, 5) || Line(x, y, bx, by, bx - direction * 18, by - 15, 5) || Line(x, y, bx, by, bx - direction * 18, by + 15, 5);
    }
    static bool Car(int x, int y, int cx, int cy)
        => (x > cx - 15 && x < cx + 15 && y > cy - 21 && y < cy + 21) || (x > cx - 21 && x < cx + 21 && (y > cy - 18 && y < cy - 10 || y > cy + 10 && y < cy + 18));
}
}
