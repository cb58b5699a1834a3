using System.Collections.Generic;

namespace Weldania.Image.ShapeAnalysis
{
    /// <summary>
    /// Labels the 4-connected regions of a mask.
    /// </summary>
    public static class ConnectedComponents
    {
        /// <summary>
        /// Returns the box of each region of non-zero pixels. Regions of fewer than minArea pixels
        /// are cleared from the mask; with fillHoles, zero regions that do not reach the border
        /// are set to 255.
        /// </summary>
        public static BlobList Find(ImageU8 mask, int minArea = 0, bool fillHoles = false)
        {
            var blobs = new BlobList();
            var seen = new bool[mask.Length];
            var pixels = new List<int>();
            for (int i = 0; i < mask.Length; i++)
            {
                if (seen[i])
                    continue;
                bool set = mask[i] != 0;
                Blob box = Flood(mask, i, seen, pixels);
                if (set && pixels.Count >= minArea)
                    blobs.Add(box);
                else if (set || (fillHoles && box.X > 0 && box.Y > 0
                    && box.X + box.Width < mask.Width && box.Y + box.Height < mask.Height))
                {
                    foreach (int p in pixels)
                        mask[p] = set ? (byte)0 : (byte)255;
                }
            }
            return blobs;
        }

        /// <summary>
        /// Collects the region of start (pixels that are zero or non-zero like it) and its box.
        /// </summary>
        static Blob Flood(ImageU8 mask, int start, bool[] seen, List<int> pixels)
        {
            bool set = mask[start] != 0;
            int w = mask.Width;
            int minX = w, minY = mask.Height, maxX = 0, maxY = 0;
            pixels.Clear();
            var stack = new Stack<int>();
            stack.Push(start);
            seen[start] = true;
            while (stack.Count > 0)
            {
                int p = stack.Pop();
                pixels.Add(p);
                int x = p % w, y = p / w;
                minX = System.Math.Min(minX, x);
                maxX = System.Math.Max(maxX, x);
                minY = System.Math.Min(minY, y);
                maxY = System.Math.Max(maxY, y);
                if (x > 0) Visit(mask, p - 1, set, seen, stack);
                if (x < w - 1) Visit(mask, p + 1, set, seen, stack);
                if (y > 0) Visit(mask, p - w, set, seen, stack);
                if (y < mask.Height - 1) Visit(mask, p + w, set, seen, stack);
            }
            return new Blob { X = minX, Y = minY, Width = maxX - minX + 1, Height = maxY - minY + 1 };
        }

        static void Visit(ImageU8 mask, int p, bool set, bool[] seen, Stack<int> stack)
        {
            if (!seen[p] && (mask[p] != 0) == set)
            {
                seen[p] = true;
                stack.Push(p);
            }
        }
    }
}
