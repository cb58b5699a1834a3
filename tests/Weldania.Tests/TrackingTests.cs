using System;
using System.Collections.Generic;
using System.Linq;
using Weldania.Image;
using Weldania.Video.Analysis;
using Weldania.Video.Analysis.Tracking;
using Xunit;

namespace Weldania.Tests
{
    public class TrackingTests
    {
        static readonly Rgb24 Background = new Rgb24(60, 80, 100);

        /// <summary>
        /// 5 frames of the still background, then frames with the squares that squaresAt places.
        /// Returns, for each later frame, the tracker's blobs as "id:x,y".
        /// </summary>
        static List<string> Run(VideoTracker tracker, int frames, Func<int, int[][]> squaresAt)
        {
            tracker.TrainFrames = 5;
            var seen = new List<string>();
            for (int i = 0; i < 5; i++)
                tracker.Process(Frames.Make(120, 90, Background, Rgb24.RED));
            for (int i = 0; i < frames; i++)
            {
                tracker.Process(Frames.Make(120, 90, Background, Rgb24.RED, squaresAt(i)));
                seen.Add(string.Join(" ", tracker.ConvertAll(b => b.Id + ":" + b.X + "," + b.Y)));
            }
            return seen;
        }

        static void AssertFollows(VideoTracker tracker)
        {
            // One square moving 2 pixels a frame, then a second one from frame 20.
            var seen = Run(tracker, 40, i => i < 20
                ? new[] { new[] { 10 + 2 * i, 20, 12, 12 } }
                : new[] { new[] { 10 + 2 * i, 20, 12, 12 }, new[] { 20 + i, 60, 12, 12 } });
            for (int i = 0; i < 4; i++)
                Assert.Equal("", seen[i]);
            for (int i = 6; i < 40; i++)
            {
                var blobs = seen[i].Split(' ');
                Assert.Equal(i < 24 ? 1 : 2, blobs.Length);
                AssertAt(blobs[0], "0", 10 + 2 * i, 20);
                if (i >= 24)
                    AssertAt(blobs[1], "1", 20 + i, 60);
            }
        }

        /// <summary>
        /// The blob "id:x,y" has the id and lies within a pixel of x, y.
        /// </summary>
        static void AssertAt(string blob, string id, int x, int y)
        {
            var parts = blob.Split(':', ',');
            Assert.Equal(id, parts[0]);
            Assert.InRange(int.Parse(parts[1]), x - 1, x + 1);
            Assert.InRange(int.Parse(parts[2]), y - 1, y + 1);
        }

        [Fact]
        public void VideoTrackerFollowsMovingSquaresWithStableIds()
        {
            AssertFollows(VideoTracker.Create());
            AssertFollows(VideoTracker.Create(new BayesianColorBgfgDetector(), new MeanSiftFgSceneTracker(), new CCBlobDetector()));
        }

        [Fact]
        public void SquaresThatCrossAreFollowedAfterTheyPart()
        {
            // Rightwards at y 20 and leftwards at y 26, 2 pixels a frame: they overlap in frames 23
            // to 28, so from frame 44 each must have a track and no track may stand elsewhere.
            Func<int, int[][]> squaresAt = i => new[] { new[] { 4 + 2 * i, 20, 12, 12 }, new[] { 104 - 2 * i, 26, 12, 12 } };
            var seen = Run(VideoTracker.Create(), 50, squaresAt);
            for (int i = 44; i < 50; i++)
            {
                var tracks = seen[i].Split(' ').Select(b => b.Split(':', ',').Skip(1).Select(int.Parse).ToArray()).ToList();
                Func<int[], int[], bool> near = (t, sq) => Math.Abs(t[0] - sq[0]) <= 2 && Math.Abs(t[1] - sq[1]) <= 2;
                Assert.All(squaresAt(i), sq => Assert.Contains(tracks, t => near(t, sq)));
                Assert.All(tracks, t => Assert.Contains(squaresAt(i), sq => near(t, sq)));
            }
        }

        [Fact]
        public void StillScenesNarrowAndShortLivedComponentsGiveNoBlob()
        {
            Assert.All(Run(VideoTracker.Create(), 20, i => new int[0][]), s => Assert.Equal("", s));
            Assert.All(Run(VideoTracker.Create(), 20, i => new[] { new[] { 30, 20, 4, 30 } }), s => Assert.Equal("", s));
            Assert.All(Run(VideoTracker.Create(), 20, i => i % 8 < 4 ? new[] { new[] { 30, 20, 12, 12 } } : new int[0][]), s => Assert.Equal("", s));
        }
    }
}
