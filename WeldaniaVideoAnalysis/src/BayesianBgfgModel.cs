/*
 * Groups the tuning values of a background/foreground model into one plain struct, with only
 * public fields and no logic, so a default instance holds zeros and false.
 */
using Weldania.Image;

namespace Weldania.Video.Analysis
{
    public struct BayesianBgfgModel
    {
        public int Lc;
        public int N1c;
        public int N2c;
        public int Lcc;
        public int N1cc;
        public int N2cc;
        public bool IsObjWithoutHoles;
        public int PerformMorphing;
        public float Alpha1;
        public float Alpha2;
        public float Alpha3;
        public float Delta;
        public float T;
        public float MinArea;
        public float BgUpdateThreshold;
    }
}
