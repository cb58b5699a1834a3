/*
 * One 3-byte pixel whose fields lie Blue, Green, Red in memory, with named colours and value
 * equality over all three channels.
 */
namespace Weldania.Image
{
    /// <summary>
    /// One BGR24 pixel; the field order is the memory order of a BGR24 frame.
    /// </summary>
    public struct Rgb24
    {
        public byte Blue;
        public byte Green;
        public byte Red;

        public static readonly Rgb24 RED = new Rgb24(255, 0, 0);
        public static readonly Rgb24 YELLOW = new Rgb24(255, 255, 0);
        public static readonly Rgb24 WHITE = new Rgb24(255, 255, 255);
        public static readonly Rgb24 BLACK = new Rgb24(0, 0, 0);
        public static readonly Rgb24 BLUE = new Rgb24(0, 0, 255);

        /// <summary>
        /// Arguments come red first although the fields are stored blue first, so RED = (255, 0, 0)
        /// sets Red.
        /// </summary>
        public Rgb24(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public static bool operator ==(Rgb24 a, Rgb24 b)
        {
            return a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue;
        }

        public static bool operator !=(Rgb24 a, Rgb24 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Rgb24 && this == (Rgb24)obj;
        }

        public override int GetHashCode()
        {
            // Packs the three channels into 24 bits, so no two colours share a hash; YELLOW gives
            // 0xFFFF00.
            return (Red << 16) | (Green << 8) | Blue;
        }
    }
}
