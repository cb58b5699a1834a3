using Weldania.Image;
using Weldania.Image.ShapeAnalysis;

namespace Weldania.Video.Analysis.Tracking
{
    /// <summary>
    /// Finds blobs in the foreground mask that are not among the already tracked ones.
    /// </summary>
    public abstract class BlobDetector
    {
        public abstract BlobList DetectNewBlob(ImageRgb24 img, ImageU8 imgFg, BlobList oldBlobs);
    }

    public class CCBlobDetector : BlobDetector
    {
        /// <summary>
        /// Keeps blob lists from the last five frames.
        /// </summary>
        const int HistoryNum = 5;

        BlobList[] _blobLists = new BlobList[HistoryNum];
    }

    public class SimpleBlobDetector : BlobDetector
    {
        /// <summary>
        /// Keeps blob lists from the last five frames.
        /// </summary>
        const int HistoryNum = 5;

        BlobList[] _blobLists = new BlobList[HistoryNum];
    }

    /// <summary>
    /// Predict always returns null and Update does nothing.
    /// </summary>
    public class BlobPredictor
    {
        public Blob Predict()
        {
            return null;
        }

        public void Update(Blob pBlob)
        {
        }
    }
}
