/*
 * Wraps an unmanaged BGR24 pixel buffer with pixel copying, grey conversion, GDI+ drawing and a
 * preview window. Drawing and display both go through a temporary System.Drawing bitmap: ToBitmap
 * copies the buffer's rows into it, and Draw lets a callback paint on it and then copies every row
 * back. Each DrawLine, DrawRect or DrawText call therefore costs two full-image copies. CopyRows
 * is the one place that moves rows between the padded bitmap and the unpadded buffer, in either
 * direction.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Weldania.Utils;

namespace Weldania.Image
{
    /// <summary>
    /// A BGR24 colour image; drawing and display go through System.Drawing and WinForms.
    /// </summary>
    public unsafe class ImageRgb24 : UnmanagedImage<Rgb24>
    {
        public ImageRgb24(int width, int height)
            : base(width, height)
        {
        }

        public Rect Rect
        {
            get { return new Rect(0, 0, Width, Height); }
        }

        /// <summary>
        /// Copies rect's size of pixels from source at sourceStart to this image at
        /// destinationStart, clipped to both images.
        /// </summary>
        public void CopyFrom(ImageRgb24 source, PointS sourceStart, Rect rect, PointS destinationStart)
        {
            // Clipped on the right by both images: a rect 100 wide, a 640-wide source read from X
            // 600 and a 320-wide destination written at X 300 give min(100, 40, 20) = 20 columns.
            int width = Math.Min(rect.Width, Math.Min(source.Width - sourceStart.X, Width - destinationStart.X));
            int height = Math.Min(rect.Height, Math.Min(source.Height - sourceStart.Y, Height - destinationStart.Y));
            for (int y = 0; y < height; y++)
            {
                // Rows are contiguous in both buffers, so each row is one copy; pointer steps on
                // Start count pixels, while the byte count multiplies by the 3-byte pixel size.
                Std.Memcpy(Start + (destinationStart.Y + y) * Width + destinationStart.X,
                    source.Start + (sourceStart.Y + y) * source.Width + sourceStart.X,
                    width * sizeof(Rgb24));
            }
        }

        /// <summary>
        /// Grey value (Blue + 2 Green + Red) / 4, as the subtitle mask computes it.
        /// </summary>
        public ImageU8 ToGrayscaleImage()
        {
            var img = new ImageU8(Width, Height);
            for (int i = 0; i < Length; i++)
            {
                Rgb24 p = Start[i];
                // Green counts twice and the sum of four bytes, at most 1020, is shifted right by
                // 2 so it fits a byte; B 40, G 100, R 200 gives 440 >> 2 = 110.
                img.Start[i] = (byte)((p.Blue + p.Green + p.Green + p.Red) >> 2);
            }
            // The caller owns the new image and disposes it to free its buffer.
            return img;
        }

        public void DrawLine(PointF start, PointF end, Rgb24 color)
        {
            Draw(g =>
            {
                using (var pen = new Pen(ToColor(color)))
                    g.DrawLine(pen, start.X, start.Y, end.X, end.Y);
            });
        }

        public void DrawRect(RectF rect, Rgb24 color, int thickness)
        {
            Draw(g =>
            {
                using (var pen = new Pen(ToColor(color), thickness))
                    g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
            });
        }

        /// <summary>
        /// size scales an 8-pixel font.
        /// </summary>
        public void DrawText(string text, Rgb24 color, PointS position, float size)
        {
            Draw(g =>
            {
                // The em size is 8 * size pixels, so size 2 draws a 16-pixel font.
                using (var font = new Font(FontFamily.GenericSansSerif, 8 * size, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(ToColor(color)))
                    g.DrawString(text, font, brush, position.X, position.Y);
            });
        }

        /// <summary>
        /// Shows the image in a modal window titled caption; with zoom the window is twice the
        /// image's size and the image is scaled to fit it.
        /// </summary>
        public void ShowDialog(string caption, bool zoom)
        {
            // The window shows a snapshot copy; later changes to the image do not appear in it.
            using (var bmp = ToBitmap())
            using (var form = new Form())
            using (var box = new PictureBox())
            {
                box.Dock = DockStyle.Fill;
                box.Image = bmp;
                // Zoom scales the image to the box and keeps its aspect ratio; Normal draws it
                // unscaled at the top left.
                box.SizeMode = zoom ? PictureBoxSizeMode.Zoom : PictureBoxSizeMode.Normal;
                form.Text = caption ?? string.Empty;
                form.ClientSize = new Size(Width * (zoom ? 2 : 1), Height * (zoom ? 2 : 1));
                form.Controls.Add(box);
                // Blocks until the window closes; the bitmap, form and box are disposed only after
                // that.
                form.ShowDialog();
            }
        }

        Bitmap ToBitmap()
        {
            // Format24bppRgb keeps each pixel as B, G, R in memory, the same order as the Rgb24
            // fields, so rows copy byte for byte without swapping channels.
            var bmp = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
            CopyRows(bmp, ImageLockMode.WriteOnly, true);
            return bmp;
        }

        private void Draw(Action<Graphics> draw)
        {
            using (var bmp = ToBitmap())
            {
                using (var g = Graphics.FromImage(bmp))
                    draw(g);
                // The whole image is copied back, not just the area drawn, and only after the
                // Graphics has been disposed.
                CopyRows(bmp, ImageLockMode.ReadOnly, false);
            }
        }

        private void CopyRows(Bitmap bmp, ImageLockMode mode, bool toBitmap)
        {
            // LockBits exposes the bitmap's pixel memory; it stays locked until UnlockBits below,
            // so the bitmap must not be used in between.
            var data = bmp.LockBits(new Rectangle(0, 0, Width, Height), mode, PixelFormat.Format24bppRgb);
            int rowBytes = Width * sizeof(Rgb24);
            for (int y = 0; y < Height; y++)
            {
                // The bitmap's stride is rounded up to a multiple of 4 bytes (width 5 gives 15
                // bytes of pixels but a stride of 16), so each side steps by its own row length.
                byte* row = (byte*)data.Scan0 + y * data.Stride;
                byte* own = (byte*)(Start + y * Width);
                if (toBitmap)
                    Std.Memcpy(row, own, rowBytes);
                else
                    Std.Memcpy(own, row, rowBytes);
            }
            bmp.UnlockBits(data);
        }

        private static Color ToColor(Rgb24 c)
        {
            // FromArgb with three values gives an opaque colour, alpha 255.
            return Color.FromArgb(c.Red, c.Green, c.Blue);
        }
    }
}
