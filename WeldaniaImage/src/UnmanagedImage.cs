/*
 * Base class for the pixel images; it owns one unmanaged block of Width * Height values of T,
 * which Dispose or else the finalizer frees.
 */
using System;
using System.Runtime.InteropServices;

namespace Weldania.Image
{
    /// <summary>
    /// Width * Height pixels of T, row after row with no padding, in an unmanaged buffer that
    /// Dispose frees.
    /// </summary>
    public unsafe abstract class UnmanagedImage<T> : IDisposable where T : unmanaged
    {
        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>
        /// Number of pixels.
        /// </summary>
        public int Length { get { return Width * Height; } }

        public T* Start { get; private set; }

        protected UnmanagedImage(int width, int height)
        {
            Width = width;
            Height = height;
            // At least one byte is allocated, so a zero-sized image still gets a non-null Start.
            Start = (T*)Marshal.AllocHGlobal(Math.Max(1, Length * sizeof(T)));
        }

        public T this[int index]
        {
            // The index must lie in 0..Length-1, because it addresses the buffer directly.
            get { return Start[index]; }
            set { Start[index] = value; }
        }

        public T this[int row, int col]
        {
            // Row-major: in a 10-wide image, row 2, column 3 is element 23.
            get { return Start[row * Width + col]; }
            set { Start[row * Width + col] = value; }
        }

        public void Fill(T value)
        {
            for (T* p = Start, end = Start + Length; p < end; p++)
                *p = value;
        }

        public void Dispose()
        {
            // Start is set to null afterwards, so a second Dispose or the later finalizer frees
            // nothing twice.
            if (Start != null)
                Marshal.FreeHGlobal((IntPtr)Start);
            Start = null;
            GC.SuppressFinalize(this);
        }

        ~UnmanagedImage()
        {
            Dispose();
        }
    }
}
