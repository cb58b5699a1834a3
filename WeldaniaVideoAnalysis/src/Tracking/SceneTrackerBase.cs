using System.Collections.Generic;
using Weldania.Image;
using Weldania.Image.ShapeAnalysis;

namespace Weldania.Video.Analysis.Tracking
{
    /// <summary>
    /// Keeps the blobs of a scene, each moved by the IBlobTracker that CreateBlobTracker makes for
    /// it. A tracker whose blob overlaps another one is in collision and skips the frame, which
    /// moves the blob on by its last step until the two part.
    /// </summary>
    public class SceneTracker
    {
        readonly List<Blob> _blobs = new List<Blob>();
        readonly List<IBlobTracker> _trackers = new List<IBlobTracker>();

        public virtual IBlobTracker CreateBlobTracker()
        {
            return new MeanSiftFgBlobTracker();
        }

        /// <summary>
        /// Refuses a blob with no foreground under it.
        /// </summary>
        public Blob Add(Blob blob, ImageRgb24 img, ImageU8 fg)
        {
            IBlobTracker tracker = CreateBlobTracker();
            if (blob == null || tracker.GetConfidence(blob, img, fg) <= 0)
                return null;
            tracker.Init(blob, img, fg);
            _blobs.Add(blob);
            _trackers.Add(tracker);
            return blob;
        }

        public void Process(ImageRgb24 img, ImageU8 fg)
        {
            for (int i = 0; i < _blobs.Count; i++)
            {
                IBlobTracker tracker = _trackers[i];
                tracker.Collision = _blobs.Exists(b => b != _blobs[i] && b.Overlaps(_blobs[i]));
                if (tracker.Collision)
                    tracker.SkipProcess(_blobs[i], img, fg);
                else
                    _blobs[i] = tracker.Process(_blobs[i], img, fg);
            }
        }

        public int GetBlobIndexByID(int id)
        {
            return _blobs.FindIndex(b => b.Id == id);
        }

        /// <summary>
        /// Writes the scene's current place of the blob at index into blob.
        /// </summary>
        public void ProcessBlob(int index, Blob blob, ImageRgb24 img, ImageU8 fg)
        {
            if (index < 0 || index >= _blobs.Count)
                return;
            Blob current = _blobs[index];
            blob.X = current.X;
            blob.Y = current.Y;
            blob.Width = current.Width;
            blob.Height = current.Height;
        }

        public void Update(ImageRgb24 img, ImageU8 fg)
        {
            for (int i = 0; i < _blobs.Count; i++)
                _trackers[i].Update(_blobs[i], img, fg);
        }
    }
}
