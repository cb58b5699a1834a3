// Stand-in for FFmpegSharp's decoder streams: each one reads its stream's raw samples or frames
// from an ffmpeg child process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace FFmpegSharp
{
    public abstract class DecoderStream
    {
        protected readonly string Path;
        protected readonly int Index;
        Process _process;

        protected DecoderStream(string path, Dictionary<string, string> fields)
        {
            Path = path;
            Index = (int)FFmpeg.Number(fields["index"]);
        }

        /// <summary>
        /// Reads count bytes from the decoder's output, fewer only where it ends; the decoder
        /// starts on the first read.
        /// </summary>
        protected int ReadRaw(string outputFormat, byte[] buffer, int offset, int count)
        {
            if (_process == null)
                _process = FFmpeg.Start("ffmpeg", "-v error -nostdin -i " + FFmpeg.Quote(Path) + " -map 0:" + Index + " " + outputFormat + " -");
            Stream output = _process.StandardOutput.BaseStream;
            int total = 0, n;
            while (total < count && (n = output.Read(buffer, offset + total, count - total)) > 0)
                total += n;
            return total;
        }

        public void Close()
        {
            if (_process == null)
                return;
            try
            {
                if (!_process.HasExited)
                    _process.Kill();
            }
            catch (SystemException)
            {
                // It ended between the check and the kill.
            }
            _process.Dispose();
            _process = null;
        }
    }

    public class VideoDecoderStream : DecoderStream
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public double FrameRate { get; private set; }
        internal int FrameCount { get; private set; }

        internal VideoDecoderStream(string path, Dictionary<string, string> fields, double fileDuration)
            : base(path, fields)
        {
            Width = (int)FFmpeg.Number(fields["width"]);
            Height = (int)FFmpeg.Number(fields["height"]);
            FrameRate = FFmpeg.Number(fields["r_frame_rate"]);
            double duration = FFmpeg.Number(fields["duration"]);
            int frames = (int)FFmpeg.Number(fields["nb_frames"]);
            FrameCount = frames > 0 ? frames : (int)Math.Round((duration > 0 ? duration : fileDuration) * FrameRate);
        }

        internal int ReadFrame(int width, int height, byte[] frame)
        {
            return ReadRaw("-f rawvideo -pix_fmt bgr24 -s " + width + "x" + height, frame, 0, frame.Length);
        }
    }

    /// <summary>
    /// Unsigned 8-bit and signed 16, 24 and 32-bit PCM are read as they are; other sources are
    /// decoded to signed 16-bit. Samples are little-endian and interleaved.
    /// </summary>
    public class AudioDecoderStream : DecoderStream
    {
        static readonly Dictionary<string, int> PcmSizes = new Dictionary<string, int>
        {
            { "pcm_u8", 8 }, { "pcm_s16le", 16 }, { "pcm_s16be", 16 },
            { "pcm_s24le", 24 }, { "pcm_s24be", 24 }, { "pcm_s32le", 32 }, { "pcm_s32be", 32 }
        };

        readonly string _format;

        public int SampleRate { get; private set; }
        public int Channels { get; private set; }

        /// <summary>
        /// Bits a sample.
        /// </summary>
        public int SampleSize { get; private set; }

        public int UncompressedBytesPerSecond
        {
            get { return SampleRate * Channels * SampleSize / 8; }
        }

        internal AudioDecoderStream(string path, Dictionary<string, string> fields)
            : base(path, fields)
        {
            SampleRate = (int)FFmpeg.Number(fields["sample_rate"]);
            Channels = (int)FFmpeg.Number(fields["channels"]);
            int size;
            SampleSize = PcmSizes.TryGetValue(fields["codec_name"], out size) ? size : 16;
            _format = SampleSize == 8 ? "-f u8 -acodec pcm_u8" : "-f s" + SampleSize + "le -acodec pcm_s" + SampleSize + "le";
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return ReadRaw(_format, buffer, offset, count);
        }

        /// <summary>
        /// Only a seek to the beginning is served: the next read starts the audio again.
        /// </summary>
        public long Seek(long offset, SeekOrigin origin)
        {
            if (offset != 0 || origin != SeekOrigin.Begin)
                throw new NotSupportedException("Only Seek(0, SeekOrigin.Begin) is served.");
            Close();
            return 0;
        }
    }
}
