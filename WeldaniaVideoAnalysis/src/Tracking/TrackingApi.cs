/*
 * Finds foreground blobs that have stayed present but are not yet tracked. The shared static
 * DetectNewBlob keeps a rolling history of untracked connected components. CCBlobDetector and
 * SimpleBlobDetector each own a five-slot history array and delegate to it. BlobPredictor's
 * Predict returns null and its Update keeps no state.
 */
using System;
using Weldania.Image;
using Weldania.Image.ShapeAnalysis;

namespace Weldania.Video.Analysis.Tracking
{
    public abstract class BlobDetector
    {
        public abstract BlobList DetectNewBlob(ImageRgb24 img, ImageU8 imgFg, BlobList oldBlobs);

        /// <summary>
        /// Components of the foreground that overlap no old blob go into history[0], after the
        /// older lists move down; one is new once a component overlapping it stood in every list.
        /// </summary>
        protected static BlobList DetectNewBlob(ImageU8 imgFg, BlobList oldBlobs, BlobList[] history)
        {
            BlobList current = ConnectedComponents.Find(imgFg);
            current.RemoveAll(b => oldBlobs.Exists(o => o.Overlaps(b)));
            // Shifts each list one slot older and drops the oldest, so the history must be the
            // same array on every call.
            Array.Copy(history, 0, history, 1, history.Length - 1);
            history[0] = current;

            var newBlobs = new BlobList();
            foreach (Blob blob in current)
            {
                // Empty slots fail the test, so with five slots no blob can be reported before the
                // fifth call.
                if (Array.TrueForAll(history, list => list != null && list.Exists(b => b.Overlaps(blob))))
                    newBlobs.Add(blob);
            }
            return newBlobs;
        }
    }

    public class CCBlobDetector : BlobDetector
    {
        const int HistoryNum = 5;

        /// <summary>
        /// The array is per instance, so one detector must serve only one video stream.
        /// </summary>
        BlobList[] _blobLists = new BlobList[HistoryNum];

        public override BlobList DetectNewBlob(ImageRgb24 img, ImageU8 imgFg, BlobList oldBlobs)
        {
            return DetectNewBlob(imgFg, oldBlobs, _blobLists);
        }
    }

    public class SimpleBlobDetector : BlobDetector
    {
        const int HistoryNum = 5;

        BlobList[] _blobLists = new BlobList[HistoryNum];

        public override BlobList DetectNewBlob(ImageRgb24 img, ImageU8 imgFg, BlobList oldBlobs)
        {
            return DetectNewBlob(imgFg, oldBlobs, _blobLists);
        }
    }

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
