/*
 * Follows subtitle masks over consecutive frames and reports runs of matching masks. Handle crops
 * a horizontal band of each frame, builds its mask, and drops frames whose fill rate is below
 * LowThreshold. It fills a window of up to three frames and then compares each later frame against
 * every frame in the window. OnMatch fires when the match count reaches the minimum. OnDetected
 * fires when such a run ends, either on a low-fill frame or on a mismatch.
 */
using System;
using System.Collections.Generic;
using Weldania.Image;
using Weldania.Image.ShapeAnalysis;

namespace Weldania.Video.Analysis.SubDetect
{
    public class SubWindowDetector :ISubDetector
    {
        List<SubFrame> _window = new List<SubFrame>(12);
        int _continueFrames;
        /// <summary>
        /// Fill rate is a fraction, so 0.001 means 0.1% of mask pixels.
        /// </summary>
        public double LowThreshold = 0.001;// a fill rate lower than this will treat as normal;
        int _minContinueFrames = 2;
        int _windowSize = 3;

        public Action<SubFrame, int> OnDetected { get; set; }
        public Action<SubFrame> OnMatch { get; set; }
        public bool IsWhiteHD { get; set; }
        /// <summary>
        /// Window frames plus the later frames that matched it.
        /// </summary>
        public int MatchCount { get { return _continueFrames + _window.Count; } }

        public SubFrame[] GetFrameWindow()
        {
            SubFrame[] imgs = new SubFrame[_window.Count];
            for (int i = 0; i < _window.Count; i++)
                imgs[i] = _window[i];
            return imgs;
        }

        public void Handle(SubFrame frameInput, float yStartRatio = 0.7f, float yEndRatio = 1.0f)
        {
            ImageRgb24 img = frameInput.Image;
            // Crop height is at least 1 row. For a height of 1080 with the default ratios, 324
            // rows are copied starting at row 756.
            int imgHeight = Math.Max(1, (int)(img.Height * (yEndRatio - yStartRatio)));
            ImageRgb24 imgcrop = new ImageRgb24(img.Width, imgHeight);
            imgcrop.CopyFrom(img, new PointS(0, (int)(yStartRatio * img.Height)), imgcrop.Rect, new PointS(0, 0));

            SubFrame frame = new SubFrame();
            frame.Index = frameInput.Index;
            frame.Image = imgcrop;
            frame.CalcSubMask(IsWhiteHD);

            double fillRate = SubHelper.CalcFillRate(frame.Mask);
            if (fillRate < this.LowThreshold)
            {
                ResetWindows();
                ReleaseFrame(frame);
                return;
            }

            // The first frames only fill the window, and matching starts once it holds _windowSize
            // frames.
            if (!IsWindowFull())
            {
                _window.Add(frame);
                return;
            }

            if (Match(frame))
            {
                _continueFrames++;
                // Fires once per run, on the exact count, and passes the oldest window frame.
                if (_continueFrames == _minContinueFrames)
                {
                    if (OnMatch != null)
                        OnMatch(_window[0]);
                }
                // Matched frames are not stored, so the window keeps the frames that started the
                // run.
                ReleaseFrame(frame);
                return;
            }

            // A mismatch ends the run, and the current frame then starts a new window.
            ResetWindows();
            _window.Add(frame);
        }

        /// <summary>
        /// Score per window frame is the share of the new mask's set pixels whose values agree
        /// within 30. With 100 set pixels and 40 differing, the score is 61/101, about 0.60. Count
        /// starts at 1 so an empty mask never divides by zero. The lowest score must exceed
        /// minLikelihood.
        /// </summary>
        unsafe bool Match(SubFrame frame, double minLikelihood = 0.5)
        {
            double minScore = 1;
            foreach (var wf in _window)
            {
                ImageU8 img = frame.Mask;
                ImageU8 imgw = wf.Mask;
                byte* p = img.Start;
                byte* pw = imgw.Start;
                byte* end = p + img.Length;
                int count = 1;
                int dtc = 0;
                while (p < end)
                {
                    if (*p != 0) //at least one is set
                    {
                        count++;
                        if (Math.Abs(*p - *pw) > 30)//different
                            dtc++;
                    }
                    ++p;
                    ++pw;
                }
                double score = ((double)(count - dtc)) / count;
                minScore = Math.Min(score, minScore);
            }

            return minScore > minLikelihood;
        }

        private bool IsWindowFull()
        {
            return _window.Count >= _windowSize;
        }

        private void ResetWindows()
        {
            // Reports only runs that reached the minimum, before the frames are released.
            if (_continueFrames >= _minContinueFrames)
            {
                if (OnDetected != null)
                    OnDetected(_window[0], MatchCount);
            }
            ClearWindow();
        }

        /// <summary>
        /// Drops the window without firing OnDetected.
        /// </summary>
        public void Clear()
        {
            ClearWindow();
        }

        private void ClearWindow()
        {
            foreach (var frame in _window)
                ReleaseFrame(frame);
            _window.Clear();
            _continueFrames = 0;
        }

        /// <summary>
        /// Frames created by Handle always carry both Mask and Image.
        /// </summary>
        private void ReleaseFrame(SubFrame frame)
        {
            if (frame != null)
            {
                frame.Mask.Dispose();
                frame.Image.Dispose();
            }
        }
    }
}
