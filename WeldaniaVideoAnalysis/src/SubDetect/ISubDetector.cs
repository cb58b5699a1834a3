/*
 * Declares a detector that receives SubFrame objects through Handle and reports back through two
 * callbacks, one of which also passes an integer.
 */
using Weldania.Image;
using Weldania.Video.Analysis.Tracking;
using System;

namespace Weldania.Video.Analysis.SubDetect
{

    public interface ISubDetector
    {
        Action<SubFrame, int>   OnDetected  { get; set; }
        Action<SubFrame>        OnMatch     { get; set; }

        void Handle(SubFrame frame, float yStartRatio = 0.7f, float yEndRatio = 1);
    }
}
