namespace Weldania.Image
{
    /// <summary>
    /// A pixel position: X is the column, Y the row.
    /// </summary>
    public struct PointS
    {
        public int X;
        public int Y;

        public PointS(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public struct PointF
    {
        public float X;
        public float Y;

        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct RectF
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public RectF(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// A rectangle of whole pixels, as ImageRgb24.Rect gives it.
    /// </summary>
    public struct Rect
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }
}
