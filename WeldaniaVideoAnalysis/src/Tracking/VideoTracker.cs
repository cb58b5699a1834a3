/*
 * Runs the per-frame tracking pipeline, in which the tracker itself is the list of tracked blobs.
 * Process updates the foreground detector, lets the scene tracker process and update each tracked
 * blob, and then asks the blob detector for new blobs. New blobs are accepted through Scene.Add
 * and receive increasing IDs. Create wires in default components, and DrawMasks outlines each blob
 * with its ID.
 */
using Weldania.Image;
using Weldania.Image.ShapeAnalysis;

namespace Weldania.Video.Analysis.Tracking
{
    public class VideoTracker : BlobList
    {
        public BlobTrackPostProc PostProc;

        /// <summary>
        /// Sets an initial capacity of 12 for the blob list.
        /// </summary>
        public VideoTracker()
            : base(12)
        {
        }

        public ImageU8 Foreground
        {
            get;
            private set;
        }
        public int TrainFrames { get; set; }

        public IFgDetector FgDetector { get; set; }

        public SceneTracker Scene { get; set; }

        public BlobDetector BlobDetector { get; set; }

        public int FrameCount { get; private set; }
        public int NextBlobID { get; private set; }

        public static VideoTracker Create()
        {
            return Create(new BayesianColorBgfgDetector(), new SceneTracker(), new SimpleBlobDetector());
        }

        public static VideoTracker Create(IFgDetector fgDetector, SceneTracker sceneTracker, BlobDetector newBlobDetector)
        {
            VideoTracker tracker = new VideoTracker();
            tracker.FgDetector = fgDetector;
            tracker.BlobDetector = newBlobDetector;
            tracker.Scene = sceneTracker;
            return tracker;
        }

        public void DrawMasks(ImageRgb24 img)
        {
            if (this.Count == 0 || img == null) return;
            foreach (var blob in this)
            {
                img.DrawRect(new RectF(blob.X, blob.Y, blob.Width, blob.Height), Rgb24.RED, 1);
                // The ID label is offset 2 pixels inside the box corner.
                img.DrawText(blob.Id.ToString(), Rgb24.RED, new PointS(blob.X + 2, blob.Y + 2), 1);
            }
        }

        public void Process(ImageRgb24 img)
        {
            FrameCount++;

            if (FgDetector != null)
            {
                FgDetector.Update(img);
                Foreground = FgDetector.Foreground;
            }

            if (Scene != null)
            {
                Scene.Process(img, Foreground);

                // Walks the list from the end. The ID is saved before ProcessBlob and written back
                // afterwards, so the blob keeps its ID whatever ProcessBlob does to it.
                for (int i = this.Count; i > 0; i--)
                {
                    Blob blob = this[i - 1];
                    int id = blob.Id;
                    int index = Scene.GetBlobIndexByID(id);
                    Scene.ProcessBlob(index, blob, img, Foreground);
                    blob.Id = id;
                }
            }

            if (Scene != null)
            {
                Scene.Update(img, Foreground);
            }

            // With TrainFrames at 10, detection starts on frame 11, giving the foreground model
            // time to settle.
            if (this.BlobDetector != null && Foreground != null && FrameCount > this.TrainFrames)
            {
                BlobList newBlobs = this.BlobDetector.DetectNewBlob(img, Foreground, this);
                if (newBlobs.Count > 0)
                {
                    ImageU8 fg = Foreground;
                    for (int i = 0; i < newBlobs.Count; i++)
                    {
                        Blob newBlob = newBlobs[i];
                        // The ID is only reserved here. NextBlobID advances only when Scene.Add
                        // returns a blob, so skipped or rejected blobs do not use up an ID.
                        newBlob.Id = NextBlobID;
                        // Blobs narrower or shorter than 5 pixels are ignored.
                        if (newBlob.Width < 5 || newBlob.Height < 5)
                            continue;

                        var added = Scene.Add(newBlob, img, fg);
                        if (added != null)
                        {
                            Add(added);
                            NextBlobID++;
                        }
                    }
                    // fg is disposed only if Foreground no longer refers to it.
                    if (fg != Foreground)
                        fg.Dispose();
                }
            }
        }
    }
}
