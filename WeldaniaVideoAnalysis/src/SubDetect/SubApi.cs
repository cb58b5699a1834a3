/*
 * Detects bright text-like areas in a frame, such as subtitles, and builds a byte mask of them.
 * CalcSubMask converts the image to gray and marks strong bright edges. It then grows and trims
 * those edges with ApplyDistanceTransformFast and stores the result in Mask. CalcFillRate measures
 * the share of set pixels in a mask, and SubWindowDetector compares that share with its threshold.
 * Dispose releases whichever of Image and Mask are set.
 */
using System;
using System.Collections.Generic;
using Weldania.Image;

namespace Weldania.Video.Analysis.SubDetect
{
    public class SubFrame : IDisposable
    {
        public ImageRgb24 Image;
        public ImageU8 Mask;
        public int Index;

        public void Dispose()
        {
            if (Image != null)
                Image.Dispose();
            if (Mask != null)
                Mask.Dispose();
        }

        /// <summary>
        /// Runs once per frame, because an existing Mask short-circuits the method. Image must be
        /// set before the call.
        /// </summary>
        public unsafe void CalcSubMask(bool isWhiteHD = false)
        {
            if (Mask != null)
                return;

            int width = Image.Width;
            ImageU8 imgMask = new ImageU8(Image.Width, Image.Height);

            //像素值过滤
            int threshold = isWhiteHD ? 230 : 150;
            Rgb24* p = Image.Start, pend = p + Image.Length;  //源图像
            byte* pm = imgMask.Start;  //目标图像
            int beyondCount = 0;
            // Gray is (B + 2G + R) / 4, and the mask buffer holds these gray values until the
            // final pass overwrites it.
            while (p < pend)
            {
                *pm = (byte)((p->Blue + p->Green + p->Green + p->Red) >> 2);
                if (*pm > threshold)
                    beyondCount++;
                p++;
                pm++;
            }
            // Stops early when almost nothing is bright. For a 1920x324 crop the limit is about
            // 3.1, so fewer than 4 bright pixels give an all-zero mask.
            if (beyondCount < 0.000005 * imgMask.Length)//empty
            {
                imgMask.Fill(0);
                Mask = imgMask;
                return;
            }

            //邻域过滤
            List<PointS> rds = new List<PointS>();
            // Skips a 3-pixel border so the four neighbour reads never leave the image.
            for (int j = 3; j < imgMask.Height - 3; j++)
            {
                byte* pmdata = imgMask.Start + j * width;
                for (int i = 3; i < width - 3; i++)
                {
                    byte* p0 = pmdata + i;
                    byte v1 = *p0;
                    if (v1 <= threshold) continue;

                    byte v2 = *(p0 - 1);
                    byte v3 = *(p0 + 1);
                    byte v4 = *(p0 - width);
                    byte v5 = *(p0 + width);

                    // The largest 4-neighbour contrast must exceed 80, so only bright pixels on a
                    // sharp edge become seeds.
                    int neigbour = Math.Max(Math.Max(Math.Abs(v1 - v2), Math.Abs(v1 - v3)), Math.Max(Math.Abs(v1 - v4), Math.Abs(v1 - v5)));
                    if (neigbour <= 80) continue;

                    rds.Add(new PointS(i, j));
                }
            }

            // Seeds are 0 on a 255 background, so the distance transform gives each pixel its step
            // count to the nearest seed, capped at 255.
            ImageU8 bw = imgMask.Clone();
            bw.Fill(255);
            foreach (var pt in rds)
                bw[pt] = 0;

            ApplyDistanceTransformFast(bw);

            {
                byte* pb = bw.Start;
                byte* pm2 = imgMask.Start;
                byte* pmend = pm2 + imgMask.Length;
                while (pm2 < pmend)
                {
                    // Keeps as new seeds only bright pixels at most one step from an edge.
                    if (*pb > 1 || *pm2 < threshold)
                        *pb = 255;
                    else
                        *pb = 0;
                    pm2++;
                    pb++;
                }

                ApplyDistanceTransformFast(bw);

                //特殊过滤
                int xmin = (int)(imgMask.Width * 0.1);
                int xmax = (int)(imgMask.Width * 0.9);
                for (int j = 0; j < bw.Height; j++)
                {
                    for (int i = 0; i < xmin; i++)
                        bw[j, i] = 255;
                    for (int i = xmax; i < bw.Width; i++)
                        bw[j, i] = 255;
                }

                byte* bwStart = bw.Start;
                byte* pm3 = imgMask.Start;
                {
                    byte* pmend2 = pm3 + imgMask.Length;
                    while (pm3 < pmend2)
                    {
                        // Final mask is 255 within two steps of a seed where gray is at least 100,
                        // and 0 elsewhere.
                        if (*bwStart > 2 || *pm3 < 100)
                            *bwStart = 0;
                        else
                            *bwStart = 255;
                        bwStart++;
                        pm3++;
                    }
                }

                imgMask.Dispose();
                Mask = bw;
            }
        }

        /// <summary>
        /// Two-pass chamfer-style distance transform done in place. Zero pixels act as seeds, and
        /// each nonzero pixel becomes min(neighbour + 1, itself), so a pixel beside a seed becomes
        /// 1 and the next one out becomes 2. Rows 0 and height-1 are never written.
        /// </summary>
        static unsafe void ApplyDistanceTransformFast(ImageU8 imgMask)
        {
            byte* p = imgMask.Start;
            int width = imgMask.Width;
            int height = imgMask.Height;
            for (int j = 1; j < height - 1; ++j)
            {
                byte* pr1 = p + (j - 1) * width;
                byte* pr2 = p + j * width;
                byte* pr3 = p + (j + 1) * width;

                // Forward pass, in which pr2[1] is column i. It reads the left, upper-left, up and
                // upper-right neighbours and the one below.
                for (int i = 1; i < width; ++i)
                {
                    if (pr2[1] > 0)
                    {
                        int min = Math.Min(*pr1, pr1[1]);
                        min = Math.Min(min, *pr2);
                        min = Math.Min(min, pr1[2]);
                        min = Math.Min(min, pr3[1]);
                        pr2[1] = (byte)Math.Min(min + 1, pr2[1]);
                    }

                    pr1++;
                    pr2++;
                    pr3++;
                }
            }

            for (int j = height - 2; j > 0; --j)
            {
                byte* pr2 = p + j * width;
                byte* pr3 = p + (j + 1) * width;

                // Backward pass over the right, lower-right, below and lower-left neighbours, from
                // right to left.
                for (int i = width - 2; i >= 0; --i)
                {
                    if (pr2[i] <= 0)
                        continue;

                    int min = Math.Min(pr3[i + 1], pr2[i + 1]);
                    min = Math.Min(min, pr3[i]);
                    min = Math.Min(min, pr3[i - 1]);
                    pr2[i] = (byte)Math.Min(min + 1, pr2[i]);
                }
            }
        }
    }

    static class SubHelper
    {
        /// <summary>
        /// Returns the fraction of nonzero bytes, from 0 to 1.
        /// </summary>
        unsafe internal static double CalcFillRate(ImageU8 img)
        {
            byte* s = img.Start;
            byte* end = s + img.Length;
            int c = 0;
            while (s < end)
            {
                if (*s > 0)
                    c++;
                s++;
            }
            return ((double)c) / img.Length;
        }
    }
}
