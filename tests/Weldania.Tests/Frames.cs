using Weldania.Image;

namespace Weldania.Tests
{
    /// <summary>
    /// Test frames: a plain background with filled rectangles on it.
    /// </summary>
    static class Frames
    {
        public static ImageRgb24 Make(int width, int height, Rgb24 background, Rgb24 color, params int[][] rects)
        {
            var img = new ImageRgb24(width, height);
            img.Fill(background);
            foreach (var r in rects)
                for (int y = r[1]; y < r[1] + r[3]; y++)
                    for (int x = r[0]; x < r[0] + r[2]; x++)
                        img[y, x] = color;
            return img;
        }
    }
}
