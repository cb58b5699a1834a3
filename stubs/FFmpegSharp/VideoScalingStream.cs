// Stand-in for FFmpegSharp's VideoScalingStream and its PixelFormat: whole frames from ffmpeg,
// scaled to the asked size.
using System;

namespace FFmpegSharp.Interop.Util
{
    public enum PixelFormat
    {
        PIX_FMT_BGR24
    }
}

namespace FFmpegSharp
{
    public class VideoScalingStream : IDisposable
    {
        readonly VideoDecoderStream _source;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int FrameCount { get { return _source.FrameCount; } }

        /// <summary>
        /// BGR24 is the only output format served.
        /// </summary>
        public VideoScalingStream(VideoDecoderStream source, int width, int height, Interop.Util.PixelFormat format)
        {
            _source = source;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// False once no whole frame is left.
        /// </summary>
        public bool ReadFrame(out byte[] frame)
        {
            frame = new byte[Width * Height * 3];
            if (_source.ReadFrame(Width, Height, frame) == frame.Length)
                return true;
            frame = null;
            return false;
        }

        public void Dispose()
        {
            _source.Close();
        }
    }
}
