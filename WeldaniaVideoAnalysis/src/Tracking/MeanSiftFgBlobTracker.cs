using System;
using Weldania.Image;
using Weldania.Image.ShapeAnalysis;

namespace Weldania.Video.Analysis.Tracking
{
    /// <summary>
    /// Mean shift on the foreground mask: the blob's window moves to the centre of the foreground
    /// pixels under it until it settles. The mask is all it reads, so it keeps no model: Init,
    /// Update and Release have nothing to learn or free. It keeps only its last step, which
    /// carries the blob through a collision.
    /// </summary>
    public class MeanSiftFgBlobTracker : IBlobTracker
    {
        const int MaxIterations = 10;

        int _stepX, _stepY;

        public bool Collision { get; set; }

        public void Init(Blob pBlobInit, ImageRgb24 pImg, ImageU8 pImgFG)
        {
        }

        public Blob Process(Blob pBlobPrev, ImageRgb24 pImg, ImageU8 pImgFG)
        {
            Blob blob = pBlobPrev.Clone();
            if (pImgFG == null)
                return blob;
            for (int n = 0; n < MaxIterations; n++)
            {
                long sumX = 0, sumY = 0, count = 0;
                ForEachForeground(blob, pImgFG, (x, y) => { sumX += x; sumY += y; count++; });
                if (count == 0)
                    break;
                int x0 = Clamp((int)Math.Round((double)sumX / count - (blob.Width - 1) / 2.0), pImgFG.Width - blob.Width);
                int y0 = Clamp((int)Math.Round((double)sumY / count - (blob.Height - 1) / 2.0), pImgFG.Height - blob.Height);
                if (x0 == blob.X && y0 == blob.Y)
                    break;
                blob.X = x0;
                blob.Y = y0;
            }
            _stepX = blob.X - pBlobPrev.X;
            _stepY = blob.Y - pBlobPrev.Y;
            return blob;
        }

        /// <summary>
        /// The share of foreground pixels in the blob's window.
        /// </summary>
        public double GetConfidence(Blob pBlob, ImageRgb24 pImg, ImageU8 pImgFG, ImageU8 pImgUnusedReg = null)
        {
            if (pImgFG == null || pBlob.Width <= 0 || pBlob.Height <= 0)
                return 0;
            int count = 0;
            ForEachForeground(pBlob, pImgFG, (x, y) => count++);
            return (double)count / (pBlob.Width * pBlob.Height);
        }

        public void Release()
        {
        }

        /// <summary>
        /// Moves the blob by its last step, since the foreground under it is shared with another.
        /// </summary>
        public void SkipProcess(Blob pBlobInit, ImageRgb24 pImg, ImageU8 pImgFG)
        {
            pBlobInit.X += _stepX;
            pBlobInit.Y += _stepY;
        }

        public void Update(Blob pBlobInit, ImageRgb24 pImg, ImageU8 pImgFG)
        {
        }

        static void ForEachForeground(Blob blob, ImageU8 fg, Action<int, int> action)
        {
            int x1 = Math.Min(fg.Width, blob.X + blob.Width), y1 = Math.Min(fg.Height, blob.Y + blob.Height);
            for (int y = Math.Max(0, blob.Y); y < y1; y++)
                for (int x = Math.Max(0, blob.X); x < x1; x++)
                    if (fg[y, x] != 0)
                        action(x, y);
        }

        static int Clamp(int value, int max)
        {
            return Math.Max(0, Math.Min(value, max));
        }
    }
}
