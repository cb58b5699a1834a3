/*
 * Declares the blob tracker operations over a Blob, a colour frame and its foreground mask:
 * initialising, processing, skipping, updating, scoring and releasing.
 */
using Weldania.Image;
using Weldania.Image.ShapeAnalysis;

namespace Weldania.Video.Analysis.Tracking
{
    // Common Interface of blob tracking algorithm classes.
    public interface IBlobTracker
    {
        bool Collision { get; set; }

        Blob Process(Blob pBlobPrev, ImageRgb24 pImg, ImageU8 pImgFG);

        /// <summary>
        /// The last mask argument is optional and defaults to null, so callers may leave it out.
        /// </summary>
        double GetConfidence(Blob pBlob, ImageRgb24 pImg, ImageU8 pImgFG, ImageU8 pImgUnusedReg = null);

        void Init(Blob pBlobInit, ImageRgb24 pImg, ImageU8 pImgFG);

        void Release();

        void SkipProcess(Blob pBlobInit, ImageRgb24 pImg, ImageU8 pImgFG);

        void Update(Blob pBlobInit, ImageRgb24 pImg, ImageU8 pImgFG);
    }
}
