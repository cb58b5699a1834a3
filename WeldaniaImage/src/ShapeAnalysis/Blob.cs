using System.Collections.Generic;

namespace Weldania.Image.ShapeAnalysis
{
    /// <summary>
    /// A region of an image by its bounding box, with an id given by whoever tracks it.
    /// </summary>
    public class Blob
    {
        public int Id;
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Blob Clone()
        {
            return (Blob)MemberwiseClone();
        }

        public bool Overlaps(Blob other)
        {
            return X < other.X + other.Width && other.X < X + Width
                && Y < other.Y + other.Height && other.Y < Y + Height;
        }
    }

    public class BlobList : List<Blob>
    {
        public BlobList()
        {
        }

        public BlobList(int capacity)
            : base(capacity)
        {
        }
    }
}
