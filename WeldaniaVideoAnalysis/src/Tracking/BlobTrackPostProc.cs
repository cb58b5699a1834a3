/*
 * Declares a class with no state and a constructor that does nothing.
 */
namespace Weldania.Video.Analysis.Tracking
{
    public class BlobTrackPostProc
    {
        public BlobTrackPostProc()
        {
        }
    }
}
