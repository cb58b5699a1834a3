/*
 * Turns successive colour frames into a motion mask: Receive diffs each grayscale frame against
 * the previous one into ImageDiff, and the first frame after Reset only primes the state.
 */
using Weldania.Image;
using System;

namespace Weldania.Video.Analysis
{

    public class VideoContext
    {
        ImageRgb24 LastFrame;
        ImageU8    LastFrameU8;
        public ImageU8    ImageDiff;

        public void Reset()
        {
            LastFrame   = null;
            LastFrameU8 = null;
            ImageDiff   = null;

        }

        public void Receive(ImageRgb24 imgFrame)
        {
            if (imgFrame == null)
                return;
            if (LastFrame == null)
            {
                LastFrame = imgFrame;
                LastFrameU8 = LastFrame.ToGrayscaleImage();
                return;
            }

            // A frame of a different size is dropped, and the stored frame is kept.
            if (LastFrame.Length != imgFrame.Length)
                return;

            var imgFrameU8 = imgFrame.ToGrayscaleImage();

            // Overwrites the old grayscale buffer, with 10 as a noise floor: 130 against 100 gives
            // 30 - 10 = 20.
            for (int n = imgFrameU8.Length, i = 0; i < n; i++)
                LastFrameU8[i] = (byte)Math.Max(0,
                   Math.Abs(LastFrameU8[i] - imgFrameU8[i]) - 10);

            LastFrameU8.ApplyDilationFast();

            // The diffed buffer can be handed out because LastFrameU8 is replaced by the new
            // grayscale just below.
            ImageDiff   = LastFrameU8;
            
            LastFrame   = imgFrame;
            LastFrameU8 = imgFrameU8;
        }

        

       

    }
}
