using System;
using Weldania.Image;
using Weldania.Image.ShapeAnalysis;

namespace Weldania.Video.Analysis
{
    /// <summary>
    /// A Bayesian colour background model. Each pixel keeps a background reference colour and a
    /// table of its N2c most frequent quantised colours (Lc levels a channel) with Pv, the
    /// probability of seeing the colour there, and Pvb, of seeing it as background. A pixel whose
    /// colour differs from the reference by more than Delta levels is background only when its
    /// colour is among the first N1c entries and P(background | colour) = Pvb / Pv exceeds T.
    /// The table learns at Alpha2. The reference follows unchanged pixels at Alpha1 and foreground
    /// pixels at Alpha3, so an object that stays becomes background, and takes a changed pixel
    /// found background at once. The mask is opened and closed PerformMorphing times, regions
    /// under MinArea are dropped, and holes filled when IsObjWithoutHoles is set. This compact
    /// model does not use the colour co-occurrence settings (Lcc, N1cc, N2cc) nor
    /// BgUpdateThreshold.
    /// </summary>
    public class BayesianColorBgfgDetector : IFgDetector
    {
        public BayesianBgfgModel Model;

        ImageU8 _foreground;
        float[] _reference;
        int[] _colors;
        float[] _pv;
        float[] _pvb;

        public BayesianColorBgfgDetector()
        {
            Model = new BayesianBgfgModel
            {
                Lc = 64, N1c = 15, N2c = 25,
                Lcc = 32, N1cc = 25, N2cc = 40,
                IsObjWithoutHoles = true, PerformMorphing = 1,
                Alpha1 = 0.1f, Alpha2 = 0.005f, Alpha3 = 0.02f,
                Delta = 2, T = 0.9f, MinArea = 15, BgUpdateThreshold = 0
            };
        }

        /// <summary>
        /// 0 for background, 255 for foreground; null before the first frame.
        /// </summary>
        public ImageU8 Foreground { get { return _foreground; } }

        /// <summary>
        /// Learns the frame, classifies its pixels and returns the count of foreground pixels.
        /// </summary>
        public unsafe int Update(ImageRgb24 frame)
        {
            int n = frame.Length, size = Model.N2c;
            if (_foreground == null || _foreground.Length != n)
            {
                if (_foreground != null)
                    _foreground.Dispose();
                _foreground = new ImageU8(frame.Width, frame.Height);
                _reference = new float[n * 3];
                _colors = new int[n * size];
                _pv = new float[n * size];
                _pvb = new float[n * size];
                for (int i = 0; i < n; i++)
                {
                    _reference[i * 3] = frame.Start[i].Red;
                    _reference[i * 3 + 1] = frame.Start[i].Green;
                    _reference[i * 3 + 2] = frame.Start[i].Blue;
                }
            }

            for (int i = 0; i < n; i++)
            {
                Rgb24 c = frame.Start[i];
                int q = Quantise(c.Red) << 16 | Quantise(c.Green) << 8 | Quantise(c.Blue);
                bool changed = !Near(q, Quantise(_reference[i * 3]) << 16 | Quantise(_reference[i * 3 + 1]) << 8 | Quantise(_reference[i * 3 + 2]));

                int t = i * size, match = -1;
                for (int k = 0; k < size && match < 0; k++)
                    if (_pv[t + k] > 0 && Near(q, _colors[t + k]))
                        match = k;

                bool background = !changed
                    || (match >= 0 && match < Model.N1c && _pvb[t + match] > Model.T * _pv[t + match]);
                _foreground[i] = background ? (byte)0 : (byte)255;

                Learn(t, size, match, q, background);

                float rate = background ? (changed ? 1 : Model.Alpha1) : Model.Alpha3;
                _reference[i * 3] += rate * (c.Red - _reference[i * 3]);
                _reference[i * 3 + 1] += rate * (c.Green - _reference[i * 3 + 1]);
                _reference[i * 3 + 2] += rate * (c.Blue - _reference[i * 3 + 2]);
            }

            for (int m = 0; m < Model.PerformMorphing; m++)
            {
                Erode(_foreground);
                _foreground.ApplyDilationFast();
                _foreground.ApplyDilationFast();
                Erode(_foreground);
            }
            ConnectedComponents.Find(_foreground, (int)Model.MinArea, Model.IsObjWithoutHoles);

            int count = 0;
            for (int i = 0; i < n; i++)
                if (_foreground[i] != 0)
                    count++;
            return count;
        }

        /// <summary>
        /// Decays every entry, reinforces the matched one (or puts the colour in place of the
        /// least probable) and keeps the table sorted by Pv.
        /// </summary>
        void Learn(int t, int size, int match, int q, bool background)
        {
            float a = Model.Alpha2;
            for (int k = 0; k < size; k++)
            {
                _pv[t + k] *= 1 - a;
                _pvb[t + k] *= 1 - a;
            }
            if (match < 0)
            {
                match = size - 1;
                _colors[t + match] = q;
                _pv[t + match] = 0;
                _pvb[t + match] = 0;
            }
            _pv[t + match] += a;
            if (background)
                _pvb[t + match] += a;
            for (int k = match; k > 0 && _pv[t + k] > _pv[t + k - 1]; k--)
            {
                Swap(_colors, t + k);
                Swap(_pv, t + k);
                Swap(_pvb, t + k);
            }
        }

        int Quantise(float value)
        {
            return (int)value * Model.Lc / 256;
        }

        bool Near(int a, int b)
        {
            for (int shift = 0; shift <= 16; shift += 8)
                if (Math.Abs((a >> shift & 0xff) - (b >> shift & 0xff)) > Model.Delta)
                    return false;
            return true;
        }

        static void Swap<T>(T[] array, int k)
        {
            T tmp = array[k];
            array[k] = array[k - 1];
            array[k - 1] = tmp;
        }

        /// <summary>
        /// 3x3 erosion, as the dilation of the inverted mask.
        /// </summary>
        static void Erode(ImageU8 mask)
        {
            for (int i = 0; i < mask.Length; i++)
                mask[i] = (byte)(255 - mask[i]);
            mask.ApplyDilationFast();
            for (int i = 0; i < mask.Length; i++)
                mask[i] = (byte)(255 - mask[i]);
        }
    }
}
