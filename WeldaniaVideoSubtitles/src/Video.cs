/*
 * Wraps a media file, picks its video and audio decoder streams, and finds subtitle time spans in
 * one of two ways: from frame images through a sliding-window detector, or from speech end points
 * in 16 kHz PCM audio. Handle runs a full pass. It first collects audio samples, then detects
 * subtitles, adding start and end seconds to Subtitles and reporting messages, errors, frames and
 * progress through public delegates. The scaling stream and the detector are created on first
 * frame read, and one frame counter numbers frames across every call. Stop sets a flag that the
 * frame loop checks, Close closes the streams and disposes the scaler, and Dump writes the
 * subtitles as XML-like text and the audio samples as normalized bytes.
 */
using FFmpegSharp;
using FFmpegSharp.Interop.Util;
using Weldania.Image;
using Weldania.Utils;
using Weldania.Video.Analysis;
using Weldania.Video.Analysis.SubDetect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Weldania.Video.Subtitles
{
    /// <summary>
    /// Analysis video
    /// </summary>
    public sealed class Video
    {
        /// <summary>
        /// When the file has several video streams, the last one in media.Streams order is kept;
        /// stays null when there is none.
        /// </summary>
        private VideoDecoderStream _videoStream;
        /// <summary>
        /// Stays null when the file has no audio stream, which makes TakeAudioSamples, GetAudioPCM
        /// and DetectSubtitleSegByAudio return without doing anything.
        /// </summary>
        private AudioDecoderStream _audioStream;

        public Action<string> OnMsg;
        public Action<string> OnError;
        /// <summary>
        /// Raised for each frame read by the frame loops, with the frame image and its running
        /// zero-based index, before the detector handles that frame; the frame is disposed right
        /// after detection.
        /// </summary>
        public Action<ImageRgb24, int> OnFrame;
        /// <summary>
        /// Raised after a snippet has been added for a detection, with the detector's frame and
        /// count passed through unchanged.
        /// </summary>
        public Action<SubFrame, int> OnSubDetected;
        public Action<SubFrame> OnSubMatch;

        /// <summary>
        /// 状态信息发送
        /// </summary>
        /// <param name="msg"></param>
        private void SendMsg(string msg)
        {
            // Messages are dropped when no handler is attached; SendError follows the same rule.
            if (this.OnMsg != null)
            {
                this.OnMsg(msg);
            }
        }

        private void SendError(string msg)
        {
            if (this.OnError != null)
            {
                this.OnError(msg);
            }
        }

        /// <summary>
        /// 是否是32:9的视频
        /// </summary>
        public bool IsWhiteHD
        {
            get;
            set;
        }

        /// <summary>
        /// 获取视频帧率
        /// </summary>
        public double FrameRate
        {
            get
            {
                return _videoStream.FrameRate;
            }
        }

        /// <summary>
        /// 获取窗口检测捕获的字幕数量
        /// </summary>
        public int DetectWindowMatchCount
        {
            get
            {
                // Returns 0 until the detector has been created by the first processed frame, and
                // also when the detector is not a SubWindowDetector.
                if (this.sub == null)
                {
                    return 0;
                }
                var w = this.sub as SubWindowDetector;
                if (w == null)
                {
                    return 0;
                }
                return w.MatchCount;
            }
        }

        /// <summary>
        /// 是否保存字幕图片
        /// </summary>
        public bool SaveSubtitleImage
        {
            get;
            set;
        }


        /// <summary>
        /// Media File
        /// </summary>
        public MediaFile Media { get; private set; }

        /// <summary>
        /// 不分析字幕
        /// </summary>
        public bool IgnoreDetectSubtitles
        {
            get;
            set;
        }

        #region Constructors

        public Video(string filePath)
            : this(new MediaFile(filePath))
        {
        }

        public Video(MediaFile media)
        {
            // Look for audio and video streams
            foreach (DecoderStream stream in media.Streams)
            {
                // Later matches overwrite earlier ones, so the last stream of each kind wins.
                if (stream is VideoDecoderStream)
                    _videoStream = (VideoDecoderStream)stream;
                else if (stream is AudioDecoderStream)
                    _audioStream = (AudioDecoderStream)stream;
            }
            this.Media = media;
        }

        #endregion

        /// <summary>
        /// Do analysis
        /// </summary>
        public void Handle()
        {
            // Audio sampling runs outside the try, so an exception there escapes Handle and
            // Processing is never set to 1; detection errors are caught, sent to OnError, and
            // Processing still ends at 1.
            this.Processing = 0;
            SendMsg("开始分析声谱: " + Media.Filename);
            this.TakeAudioSamples();
            SendMsg("分析声谱结束: " + Media.Filename);

            try
            {
                // Setting IgnoreDetectSubtitles does not skip detection; it switches from frame
                // images to audio end points.
                if (!this.IgnoreDetectSubtitles)
                {
                    SendMsg("开始检测字幕: " + Media.Filename);
                    this.DetectSubtitlesSegByFrameImage();
                    SendMsg("字幕检测结束: " + Media.Filename);

                }
                else
                {
                    SendMsg("开始检测字幕: " + Media.Filename);
                    this.DetectSubtitleSegByAudio();
                    SendMsg("字幕检测结束: " + Media.Filename);

                }
            }
            catch (Exception ex)
            {
                SendError("字幕检测失败: " + ex.Message);
            }
            this.Processing = 1;
        }


        /// <summary>
        /// 使用音频分析
        /// </summary>
        private void DetectSubtitleSegByAudio()
        {
            if (this._audioStream == null)
            {
                return;
            }
            // Rewinds because TakeAudioSamples has already read through the stream; rewinding
            // again afterwards leaves the stream at its start for later reads.
            this._audioStream.Seek(0, SeekOrigin.Begin);
            var pcm = this.GetAudioPCM(16000);
            var ed = new EndPointDetector();
            // Piece bounds are step counts, so multiplying by TimeStep gives seconds; for example,
            // Start 50 with TimeStep 0.01 gives 0.5 s.
            var pieces = ed.Handle(pcm, 16000);
            var subtitles = new List<SubtitleSnippet>();
            foreach (var p in pieces)
            {
                var item = new SubtitleSnippet();
                item.Id = Guid.NewGuid();
                item.StartSeconds = p.Start * p.TimeStep;
                item.EndSeconds = p.End * p.TimeStep;
                subtitles.Add(item);
            }
            this.Subtitles.AddRange(subtitles);
            this._audioStream.Seek(0, SeekOrigin.Begin);
        }

        #region Frame by frame subtitle detect

        /// <summary>
        /// 从视频的第一帧到全部帧逐帧检测字幕区间
        /// </summary>
        public void HandleAllFrames()
        {
            // After the loop, Processing is frames read divided by FrameCount; because _frameIdx
            // is never reset, frames read by earlier calls count too, and an early Stop leaves the
            // fraction actually reached.
            this.Processing = 0;
            this.DetectSubtitlesSegByFrameImage();
            this.Processing = _frameIdx / (double)vcs.FrameCount;
        }

        /// <summary>
        /// 从滑动窗口获取有字幕检测结果
        /// </summary>
        /// <returns></returns>
        public SubFrame[] GetWindow()
        {
            // Returns null before the first frame has created the detector, or when the detector
            // is of another type.
            if (this.sub != null && this.sub is SubWindowDetector)
            {
                var s = this.sub as SubWindowDetector;
                return s.GetFrameWindow();
            }
            return null;
        }

        /// <summary>
        /// 单步播放
        /// </summary>
        /// <returns></returns>
        public bool HandleNextFrame()
        {
            // Runs one step of the detection loop without checking the stop flag; returns false
            // once the scaler has no more frames.
            var img = this.ReadFrame();
            if (img == null)
            {
                return false;
            }
            this.Processing = (double)img.Index / vcs.FrameCount;
            if (this.OnFrame != null)
            {
                this.OnFrame(img.Image, img.Index);
            }
            // IsWhiteHD is copied into the detector before every frame, so a change to the
            // property between frames takes effect on the next one.
            this.Update(Sub);
            this.Sub.Handle(img);

            img.Dispose();
            return true;
        }

        /// <summary>
        /// 逐帧检测字幕片段，该算法没有使用条件合并字幕区间
        /// </summary>
        public void DetectSubtitlesSegByFrameImage()
        {
            // The flag is cleared at the start so that a Stop from an earlier run does not end
            // this one; a Stop made during a callback ends the loop after the current frame.
            this._stopped = false;
            while (!this._stopped)
            {
                var img = this.ReadFrame();
                if(img == null)
                {
                    break;
                }
                // If Stop was set while the frame was being read, that frame is disposed without
                // OnFrame or detection.
                if(this._stopped)
                {
                    img.Dispose();
                    return;
                }
                // For example, frame index 249 of 1000 frames sets progress to 0.249.
                this.Processing = (double)img.Index / vcs.FrameCount;
                if (this.OnFrame != null)
                {
                    this.OnFrame(img.Image, img.Index);
                }
                this.Update(Sub);
                this.Sub.Handle(img);
                img.Dispose();
            }
        }

        /// <summary>
        /// Only SubWindowDetector carries IsWhiteHD; other detectors and null are left untouched.
        /// </summary>
        private void Update(ISubDetector sub)
        {
            if (sub == null)
            {
                return;
            }

            var sw = sub as SubWindowDetector;
            if (sw != null)
            {
                sw.IsWhiteHD = this.IsWhiteHD;
            }
        }

        private bool _stopped = false;
        public void Stop()
        {
            this._stopped = true;
        }

        #endregion

        /// <summary>
        /// Close the service
        /// </summary>
        public void Close()
        {
            // Each resource is checked for null because the audio stream or the scaler may never
            // have been created.
            if (_videoStream != null)
                _videoStream.Close();
            if (_audioStream != null)
                _audioStream.Close();
            if (vcs != null)
            {
                vcs.Dispose();
            }
        }

        /// <summary> 
        /// Audio samples
        /// </summary>
        public List<float> AudioSamples = new List<float>();

        /// <summary>
        /// Filled by Sub_OnDetected and DetectSubtitleSegByAudio and never cleared here, so
        /// repeated runs append to the same list.
        /// </summary>
        public List<SubtitleSnippet> Subtitles = new List<SubtitleSnippet>();

        /// <summary>
        /// Take samples
        /// </summary>
        private void TakeAudioSamples()
        {
            // With no audio, or a non-positive byte rate, the existing AudioSamples list is kept;
            // a sample size other than 8, 16, 24 or 32 matches no case and leaves AudioSamples
            // empty.
            if (_audioStream == null || _audioStream.UncompressedBytesPerSecond <= 0)
                return;
            var lst = new List<float>();
            switch (_audioStream.SampleSize)
            {
                case 8:
                    {
                        AudioSampleingU8 s = new AudioSampleingU8();
                        s.TakeSamples(_audioStream, lst, 10);
                    } break;
                case 16:
                    {
                        AudioSampleingInt16 s = new AudioSampleingInt16();
                        s.TakeSamples(_audioStream, lst, 10);
                    } break;
                case 24:
                    {
                        AudioSampleingInt24 s = new AudioSampleingInt24();
                        s.TakeSamples(_audioStream, lst, 10);
                    } break;
                case 32:
                    {
                        AudioSampleingInt32 s = new AudioSampleingInt32();
                        s.TakeSamples(_audioStream, lst, 10);
                    } break;
            }
            this.AudioSamples = lst;
        }

        /// <summary>
        /// 采样音频PCM数据
        /// </summary>
        /// <param name="sampleRate"></param>
        /// <returns></returns>
        public byte[] GetAudioPCM(int sampleRate = 16000)
        {
            // Returns null when there is no audio, when the byte rate is not positive, or when the
            // sample size matches no case.
            if (_audioStream == null || _audioStream.UncompressedBytesPerSecond <= 0)
                return null;
            byte[] pcm = null;
            switch (_audioStream.SampleSize)
            {
                case 8:
                    {
                        AudioSampleingU8 s = new AudioSampleingU8();
                        pcm = s.TakePCM(_audioStream, sampleRate);
                    } break;
                case 16:
                    {
                        AudioSampleingInt16 s = new AudioSampleingInt16();
                        pcm = s.TakePCM(_audioStream, sampleRate);
                    } break;
                case 24:
                    {
                        AudioSampleingInt24 s = new AudioSampleingInt24();
                        pcm = s.TakePCM(_audioStream, sampleRate);
                    } break;
                case 32:
                    {
                        AudioSampleingInt32 s = new AudioSampleingInt32();
                        pcm = s.TakePCM(_audioStream, sampleRate);
                    } break;
            }
            return pcm;
        }

        /// <summary>
        /// 进度
        /// </summary>
        private double _processing = 0.0f;
        public Action<double> OnProcessing;

        /// <summary>
        /// The setter ignores unchanged values and values above 1.0, so OnProcessing fires only on
        /// a real change in range; values below zero are accepted. Setting 1.0 twice fires once.
        /// </summary>
        public double Processing
        {
            get { return _processing; }
            set
            {
                if (_processing == value)
                {
                    return;
                }
                if (value > 1.0)
                {
                    return;
                }
                this._processing = value;
                if (this.OnProcessing != null)
                {
                    this.OnProcessing(_processing);
                }
            }
        }

        #region Subtitles Detections


        /// <summary>
        /// A time span in seconds; the constructor already assigns a new Id, which callers here
        /// replace with another new Guid.
        /// </summary>
        public class SubtitleSnippet
        {
            public Guid Id { get; set; }

            public double StartSeconds { get; set; }

            public double EndSeconds { get; set; }

            public SubtitleSnippet()
            {
                this.Id = Guid.NewGuid();
            }
        }

        /// <summary>
        /// Created by ReadFrame at the source width and height in BGR24, so frames are converted
        /// but not resized; disposed in Close.
        /// </summary>
        private VideoScalingStream vcs = null;
        private ISubDetector sub = null;

        /// <summary>
        /// Builds a SubWindowDetector and wires its callbacks on first access; the sub field stays
        /// null until then, which DetectWindowMatchCount and GetWindow depend on.
        /// </summary>
        private ISubDetector Sub
        {
            get
            {
                if (this.sub == null)
                {
                    this.sub = new SubWindowDetector();
                    this.sub.OnDetected = this.Sub_OnDetected;
                    this.sub.OnMatch = this.Sub_OnMatch;
                }
                return this.sub;
            }

        }

        /// <summary>
        /// Counts every frame read across all calls and is never reset, so indices keep rising
        /// between runs.
        /// </summary>
        private int _frameIdx = 0;

        private SubFrame ReadFrame()
        {
            if (this.vcs == null)
            {
                this.vcs = new VideoScalingStream(
                    this._videoStream
                    , this._videoStream.Width
                    , this._videoStream.Height
                    , PixelFormat.PIX_FMT_BGR24);
            }

            byte[] data;
            if (!this.vcs.ReadFrame(out data))
                return null;
            // The frame bytes are copied as they are, data.Length bytes starting at img.Start,
            // with no channel reordering.
            var img = new ImageRgb24(this.vcs.Width, this.vcs.Height);
            unsafe
            {
                fixed (byte* src = data)
                {
                    Std.Memcpy(img.Start, src, data.Length);
                }
            }
            var f = new SubFrame() { Image = img, Index = this._frameIdx };
            this._frameIdx++;
            return f;
        }

        /// <summary>
        /// Turns frame numbers into seconds: the span starts at frame.Index + 1 and ends count
        /// frames later. For example, index 99 and count 50 at 25 fps give start 100/25 = 4.0 s and
        /// end 150/25 = 6.0 s.
        /// </summary>
        private void Sub_OnDetected(SubFrame frame, int count)
        {
            var fr = this.FrameRate;
            var st = frame.Index + 1;
            var et = st + count;
            var stt = st / fr;
            var ett = et / fr;

            var item = new SubtitleSnippet();
            item.Id = Guid.NewGuid();
            item.StartSeconds = stt;
            item.EndSeconds = ett;
            this.Subtitles.Add(item);
            if (this.OnSubDetected != null)
            {
                this.OnSubDetected(frame, count);
            }
        }

        private void Sub_OnMatch(SubFrame frame)
        {
            if (this.OnSubMatch != null)
            {
                this.OnSubMatch(frame);
            }
        }

        /// <summary>
        /// Converts to grayscale, counts nonzero pixels in the middle 80 percent of columns (10 to
        /// 89 for width 100) over all rows, and divides by img.Length. It returns true above 0.002,
        /// so an img.Length of 100000 needs more than 200 such pixels.
        /// </summary>
        private bool PostProcImage(ImageRgb24 img)
        {
            using (var p = img.ToGrayscaleImage())
            {
                int sum = 0;
                int l = (int)(p.Width * 0.1);
                int r = (int)(p.Width * 0.9);

                for (int y = 0; y < p.Height; y++)
                {
                    for (int x = l; x < r; x++)
                    {
                        if (p[y, x] > 0)
                        {
                            sum++;
                        }
                    }
                }

                double p2 = sum;
                p2 /= img.Length;
                return p2 > 0.002;
            }

        }

        #endregion

        #region SAVE SUBTITLES

        /// <summary>
        /// 从波形表达式中提取点进行绘图
        /// </summary>
        /// <param name="path"></param>
        public void DumpAudioSamples(string path)
        {
            // Any existing file is deleted first, so each dump replaces the old one.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            var correct = new List<byte>(Math.Max(4, this.AudioSamples.Count));
            // Starting at 0.00001 avoids division by zero when every sample is zero; each sample
            // is scaled against the maximum to 0..255, so with max 2.0 a sample of 1.0 becomes
            // 127.5 and is truncated to byte 127.
            float max = 0.00001f;
            foreach (var m in this.AudioSamples)
            {
                if (max < m)
                {
                    max = m;
                }
            }
            foreach (var m in this.AudioSamples)
            {
                float k = m / max;
                k *= 255;
                byte tm = (byte)(k);
                correct.Add(tm);
            }
            File.WriteAllBytes(path, correct.ToArray());
        }

        /// <summary>
        /// 保存字幕到文件
        /// </summary>
        /// <param name="path"></param>
        /// <param name="videoId"></param>
        public void DumpSubtitles(string path, string videoId)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            var sb = new StringBuilder();
            sb.AppendLine("<video id=\"" + videoId + "\">");
            foreach (var sub in this.Subtitles)
            {
                // Times are written with two decimals using the current culture, so 4 seconds
                // becomes 4.00; the id is inserted as given.
                sb.AppendLine(string.Format("<subtitle id='{0}' start='{1}' end='{2}' />"
                    , sub.Id.ToString()
                    , sub.StartSeconds.ToString("0.00")
                    , sub.EndSeconds.ToString("0.00")));
            }
            sb.AppendLine("</video>");
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>
        /// 保存字幕和音频采样到文件
        /// </summary>
        /// <param name="videoId"></param>
        /// <param name="subtitlePath"></param>
        /// <param name="audioPath"></param>
        public void Dump(string videoId, string subtitlePath, string audioPath)
        {
            // Subtitles are written before audio samples, so an exception while writing the
            // subtitles stops the audio dump.
            this.DumpSubtitles(subtitlePath, videoId);
            this.DumpAudioSamples(audioPath);
        }

        #endregion
    }
}
