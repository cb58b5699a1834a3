using System;
using Weldania.Utils;

namespace Weldania.Image
{
    /// <summary>
    /// An 8-bit single channel image, such as a grey image or a 0/255 mask.
    /// </summary>
    public unsafe class ImageU8 : UnmanagedImage<byte>
    {
        public ImageU8(int width, int height)
            : base(width, height)
        {
        }

        public byte this[PointS p]
        {
            get { return this[p.Y, p.X]; }
            set { this[p.Y, p.X] = value; }
        }

        public ImageU8 Clone()
        {
            var img = new ImageU8(Width, Height);
            Std.Memcpy(img.Start, Start, Length);
            return img;
        }

        /// <summary>
        /// Each pixel becomes the largest value of its 3x3 neighbourhood (clipped at the borders).
        /// </summary>
        public void ApplyDilationFast()
        {
            using (var src = Clone())
            {
                for (int y = 0; y < Height; y++)
                {
                    int y0 = Math.Max(0, y - 1), y1 = Math.Min(Height - 1, y + 1);
                    for (int x = 0; x < Width; x++)
                    {
                        int x0 = Math.Max(0, x - 1), x1 = Math.Min(Width - 1, x + 1);
                        byte max = 0;
                        for (int j = y0; j <= y1; j++)
                            for (int i = x0; i <= x1; i++)
                                max = Math.Max(max, src[j, i]);
                        this[y, x] = max;
                    }
                }
            }
        }
    }
}
