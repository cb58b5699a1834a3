/*
 * Checks SubWindowDetector on 200 by 100 frames with white or grey rectangles on black, laid out
 * as a text line near the bottom or near the top, and checks VideoContext's difference image
 * between consecutive frames. Run feeds blank frames, then text frames, then blanks again,
 * recording each callback and, between the text and the closing blanks, the match count and frame
 * window.
 */
using System.Collections.Generic;
using Weldania.Image;
using Weldania.Video.Analysis;
using Weldania.Video.Analysis.SubDetect;
using Xunit;

namespace Weldania.Tests
{
    public class VideoAnalysisTests
    {
        /// <summary>
        /// These rectangles span rows 80 to 92 of 100, in the lower band; UpperText has the same
        /// shapes near the top.
        /// </summary>
        static readonly int[][] LowerText = { new[] { 40, 80, 6, 12 }, new[] { 52, 80, 6, 12 }, new[] { 64, 84, 20, 4 }, new[] { 100, 80, 6, 12 } };
        static readonly int[][] UpperText = { new[] { 40, 10, 6, 12 }, new[] { 52, 10, 6, 12 }, new[] { 64, 14, 20, 4 } };

        static SubFrame Frame(int index, Rgb24 color, int[][] text)
        {
            return new SubFrame { Index = index, Image = Frames.Make(200, 100, Rgb24.BLACK, color, text) };
        }

        /// <summary>
        /// Runs 2 blank frames, textFrames frames with the text, then 3 blank ones.
        /// </summary>
        static List<string> Run(SubWindowDetector detector, Rgb24 color, int[][] text, int textFrames = 10)
        {
            var events = new List<string>();
            detector.OnMatch = f => events.Add("match " + f.Index);
            detector.OnDetected = (f, count) => events.Add("detected " + f.Index + " " + count);
            int i = 0;
            for (; i < 2; i++)
                detector.Handle(Frame(i, color, new int[0][]));
            for (; i < 2 + textFrames; i++)
                detector.Handle(Frame(i, color, text));
            // Read after the last text frame and before the blanks that end the run.
            var window = detector.GetFrameWindow();
            events.Add("count " + detector.MatchCount + " window " + window.Length + (window.Length > 0 ? " first " + window[0].Index : ""));
            for (int j = 0; j < 3; j++, i++)
                detector.Handle(Frame(i, color, new int[0][]));
            return events;
        }

        [Fact]
        public void SubWindowDetectorReportsARunOfFramesWithTextInTheLowerBand()
        {
            var events = Run(new SubWindowDetector(), Rgb24.WHITE, LowerText);
            // The first text frame, index 2, raises OnMatch and starts a 3-frame window;
            // OnDetected fires only during the closing blanks, with start frame 2 and all 10 text
            // frames.
            Assert.Equal(new[] { "match 2", "count 10 window 3 first 2", "detected 2 10" }, events);
        }

        [Fact]
        public void SubWindowDetectorIgnoresBlankFramesTextAboveTheBandAndDimTextWhenWhiteHD()
        {
            var nothing = new[] { "count 0 window 0" };
            Assert.Equal(nothing, Run(new SubWindowDetector(), Rgb24.WHITE, new int[0][]));
            Assert.Equal(nothing, Run(new SubWindowDetector(), Rgb24.WHITE, UpperText));

            var grey = new Rgb24(200, 200, 200);
            Assert.Equal(new[] { "match 2", "count 10 window 3 first 2", "detected 2 10" }, Run(new SubWindowDetector(), grey, LowerText));
            // With IsWhiteHD set, grey at level 200 no longer counts as text.
            Assert.Equal(nothing, Run(new SubWindowDetector { IsWhiteHD = true }, grey, LowerText));
        }

        [Fact]
        public void VideoContextDiffersConsecutiveFramesOfOneSize()
        {
            var ctx = new VideoContext();
            var bg = new Rgb24(50, 50, 50);
            ctx.Receive(Frames.Make(40, 40, bg, Rgb24.WHITE, new[] { 5, 5, 8, 8 }));
            // The first frame has nothing to compare with.
            Assert.Null(ctx.ImageDiff);

            // The square moves, and a patch brightens by 8, under the threshold of 10.
            var second = Frames.Make(40, 40, bg, Rgb24.WHITE, new[] { 20, 20, 8, 8 });
            for (int y = 30; y < 36; y++)
                for (int x = 2; x < 8; x++)
                    second[y, x] = new Rgb24(58, 58, 58);
            ctx.Receive(second);
            ImageU8 diff = ctx.ImageDiff;
            // Where white meets the 50 background the value is 255 - 50 less the threshold of 10;
            // (4, 4) lies outside the old square yet gets the same value, so a change reaches
            // neighbouring pixels.
            Assert.Equal(255 - 50 - 10, diff[8, 8]);
            Assert.Equal(255 - 50 - 10, diff[23, 23]);
            Assert.Equal(255 - 50 - 10, diff[4, 4]);
            // Indexing is [y, x]: the patch that brightened by only 8 and an untouched corner stay
            // 0.
            Assert.Equal(0, diff[33, 5]);
            Assert.Equal(0, diff[2, 35]);

            ctx.Receive(new ImageRgb24(10, 10));
            // A frame of another size leaves the last difference image in place.
            Assert.Same(diff, ctx.ImageDiff);

            ctx.Reset();
            Assert.Null(ctx.ImageDiff);
            ctx.Receive(second);
            // After Reset, the first frame again has nothing to compare with.
            Assert.Null(ctx.ImageDiff);
        }
    }
}
