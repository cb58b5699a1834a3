/*
 * Declares SceneTracker variants. Only MeanSiftFgSceneTracker adds behaviour, overriding
 * CreateBlobTracker to return a MeanSiftFgBlobTracker; the others add no members.
 */
using Weldania.Image;
using Weldania.Image.ShapeAnalysis;

namespace Weldania.Video.Analysis.Tracking
{
    public class MSPFSceneTracker : SceneTracker
    {
    }

    public class MSFGSSceneTracker : SceneTracker
    {
    }

    public class MeanSiftFgSceneTracker : SceneTracker
    {

        public override IBlobTracker CreateBlobTracker()
        {
            return new MeanSiftFgBlobTracker();
        }
    }

    public class MSSceneTracker : SceneTracker
    {
    }

    public class CCMSPFSceneTracker : SceneTracker
    {
    }

    public class CCSceneTracker : SceneTracker
    {
    }
}
