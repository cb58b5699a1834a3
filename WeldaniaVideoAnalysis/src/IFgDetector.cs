/*
 * Declares a detector that takes RGB frames and exposes an 8-bit foreground image.
 */
using Weldania.Image;

namespace Weldania.Video.Analysis
{

    public interface IFgDetector
    {
        ImageU8 Foreground { get; }
        int             Update(ImageRgb24 frame);
    }
}
