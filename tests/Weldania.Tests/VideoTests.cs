/*
 * Runs the Video class over the test clip, 75 frames 320 pixels wide with a subtitle from frame 25
 * and sound from 1 s to 2 s, and over wave files of several PCM sample sizes. The tests cover the
 * subtitle span found from frame images or, with IgnoreDetectSubtitles, from the sound alone,
 * stepping and stopping, conversion to 16-bit PCM, dumping results to files, and the samplers that
 * give one level per 0.1 s window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FFmpegSharp;
using Weldania.Video.Subtitles;
using Weldania.Video.Subtitles.Hidden;
using Xunit;
using VideoFile = Weldania.Video.Subtitles.Video;

namespace Weldania.Tests
{
    public class VideoTests
    {
        [Fact]
        public void HandleFindsTheSubtitleSpanAndTheAudioLevels()
        {
            var video = new VideoFile(Clips.Video);
            var msgs = new List<string>();
            var progress = new List<double>();
            // matched and detectedFrame start at -1 so that a callback which never fires fails the
            // checks.
            int frames = 0, matched = -1, detectedFrame = -1, detectedCount = 0;
            video.OnMsg = msgs.Add;
            video.OnProcessing = progress.Add;
            video.OnFrame = (img, index) => { frames++; Assert.Equal(320, img.Width); };
            video.OnSubMatch = f => matched = f.Index;
            video.OnSubDetected = (f, count) => { detectedFrame = f.Index; detectedCount = count; };
            video.Handle();
            video.Close();

            Assert.Equal(4, msgs.Count);
            Assert.EndsWith(Clips.Video, msgs[0]);
            Assert.Equal(75, frames);
            Assert.Equal(1.0, progress.Last());
            // 75 frames over the 3 s clip is 25 a second, so frame 25 is 1.0 s and 25 detected
            // frames end at 2.0 s; the ranges allow one frame early and two late.
            Assert.Equal(25, matched);
            Assert.Equal(25, detectedFrame);
            Assert.Equal(25, detectedCount);
            var span = Assert.Single(video.Subtitles);
            Assert.InRange(span.StartSeconds, 0.96, 1.08);
            Assert.InRange(span.EndSeconds, 1.96, 2.08);

            AssertLoudFrom1To2(video.AudioSamples, Clips.Video);
        }

        /// <summary>
        /// A level every 0.1 s of a 3 s source: loud from 1 s to 2 s only.
        /// </summary>
        static void AssertLoudFrom1To2(List<float> levels, string source)
        {
            // 30 levels for 3 s is one per 0.1 s, so indices 10 to 19 cover 1 s to 2 s.
            Assert.Equal(30, levels.Count);
            for (int i = 0; i < 30; i++)
                Assert.True(i >= 10 && i < 20 ? levels[i] > 0.15 : levels[i] < 0.01, source + " level " + i + " " + levels[i]);
        }

        [Fact]
        public void HandleWithIgnoreDetectSubtitlesTakesTheSpanOfTheSound()
        {
            // The clip, then a full-scale square wave from 1 s to 2 s in 8, 16 and 32 bits.
            const string fullScale = "aevalsrc=exprs='if(between(t,1,2),sgn(sin(2*PI*1000*t)),0)':s=16000:d=3";
            foreach (string path in new[] { Clips.Video, Clips.Wave("pcm_u8", fullScale), Clips.Wave("pcm_s16le", fullScale), Clips.Wave("pcm_s32le", fullScale) })
            {
                // With subtitle detection off no frame reaches OnFrame, and the single span comes
                // from the sound, checked with a wider range.
                var video = new VideoFile(path) { IgnoreDetectSubtitles = true };
                int frames = 0;
                video.OnFrame = (img, index) => frames++;
                video.Handle();
                video.Close();
                Assert.Equal(0, frames);
                var span = Assert.Single(video.Subtitles);
                Assert.InRange(span.StartSeconds, 0.9, 1.1);
                Assert.InRange(span.EndSeconds, 1.8, 2.1);
                AssertLoudFrom1To2(video.AudioSamples, path);
            }
        }

        [Fact]
        public void SteppingGivesTheWindowAndStopEndsTheRun()
        {
            var video = new VideoFile(Clips.Video);
            Assert.Null(video.GetWindow());
            Assert.Equal(0, video.DetectWindowMatchCount);
            for (int i = 0; i < 35; i++)
                Assert.True(video.HandleNextFrame());
            // After 35 steps the last index handled is 34, and Processing is that index over 75.
            Assert.Equal(34 / 75.0, video.Processing, 6);
            Assert.Equal(25, video.GetWindow()[0].Index);
            // Frames 25 to 34 give 10 matches.
            Assert.Equal(10, video.DetectWindowMatchCount);
            video.HandleAllFrames();
            Assert.Equal(1.0, video.Processing);
            Assert.False(video.HandleNextFrame());
            Assert.Single(video.Subtitles);
            video.Close();

            var stopped = new VideoFile(Clips.Video);
            int frames = 0;
            // Stop called from the 10th frame's callback ends the run with no further frame.
            stopped.OnFrame = (img, index) => { if (++frames == 10) stopped.Stop(); };
            stopped.DetectSubtitlesSegByFrameImage();
            stopped.Close();
            Assert.Equal(10, frames);
        }

        [Fact]
        public void GetAudioPcmGivesTheFirstChannelAs16BitFromEverySampleSize()
        {
            short[] reference = Pcm(Clips.Wave("pcm_s16le"), 16000);
            // 3 s at 16 kHz is 48000 samples.
            Assert.Equal(48000, reference.Length);
            Assert.InRange(reference.Max(), 9700, 9900);
            foreach (var codec in new[] { "pcm_u8", "pcm_s24le", "pcm_s32le" })
            {
                short[] pcm = Pcm(Clips.Wave(codec), 16000);
                // An 8-bit sample keeps only the top byte, steps of 256 in 16-bit terms, hence 260
                // for pcm_u8; the wider sizes must agree within 2.
                int tolerance = codec == "pcm_u8" ? 260 : 2;
                Assert.Equal(reference.Length, pcm.Length);
                for (int i = 0; i < pcm.Length; i++)
                    Assert.True(Math.Abs(pcm[i] - reference[i]) <= tolerance, codec + " sample " + i + ": " + pcm[i] + " for " + reference[i]);
            }

            // Stereo with a silent second channel, taken at half the rate.
            string stereo = Clips.Wave("pcm_s16le", Clips.StereoToneFrom1To2);
            // At 8 kHz every second sample of the 16 kHz reference is expected, taken from the
            // first channel only.
            short[] half = Pcm(stereo, 8000);
            Assert.Equal(24000, half.Length);
            for (int i = 0; i < half.Length; i++)
                Assert.Equal(reference[2 * i], half[i]);

            // The hidden sampler takes whole samples of every size, as the sampler of each size does.
            foreach (var codec in new[] { "pcm_u8", "pcm_s16le", "pcm_s24le", "pcm_s32le" })
            {
                var stream = Audio(Clips.Wave(codec));
                // TakePCM on the raw stream must give the same bytes as GetAudioPCM at the same
                // rate.
                byte[] hidden = new __AudioSampling().TakePCM(stream, 16000);
                stream.Close();
                var video = new VideoFile(Clips.Wave(codec));
                Assert.Equal(video.GetAudioPCM(16000), hidden);
                video.Close();
            }
        }

        static AudioDecoderStream Audio(string path)
        {
            // Single requires exactly one audio stream in the file.
            return new MediaFile(path).Streams.OfType<AudioDecoderStream>().Single();
        }

        static short[] Pcm(string path, int rate)
        {
            var video = new VideoFile(path);
            byte[] bytes = video.GetAudioPCM(rate);
            video.Close();
            var pcm = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, pcm, 0, bytes.Length);
            return pcm;
        }

        [Fact]
        public void DumpWritesTheSpansAsXmlAndTheLevelsAsScaledBytes()
        {
            var video = new VideoFile(Clips.Video);
            video.Handle();
            video.Close();
            string folder = Path.GetDirectoryName(Clips.Video);
            string subs = Path.Combine(folder, "subs.xml"), levels = Path.Combine(folder, "levels.bin");
            // Writing 'old' first shows that Dump replaces the file: 30 bytes remain, not 33.
            File.WriteAllText(levels, "old");
            video.Dump("v1", subs, levels);

            var xml = XElement.Load(subs);
            Assert.Equal("v1", (string)xml.Attribute("id"));
            var line = Assert.Single(xml.Elements("subtitle"));
            Assert.Equal(video.Subtitles[0].Id.ToString(), (string)line.Attribute("id"));
            Assert.Equal(video.Subtitles[0].StartSeconds.ToString("0.00"), (string)line.Attribute("start"));

            byte[] bytes = File.ReadAllBytes(levels);
            Assert.Equal(30, bytes.Length);
            // Levels are scaled so the loudest is 255, and the silent first 0.1 s gives 0.
            Assert.Equal(255, bytes.Max());
            Assert.Equal(0, bytes[0]);
        }

        [Fact]
        public void SamplersGiveOneLevelAWindowFromStreamAndBuffer()
        {
            // The last read holds half a second and a partial window.
            string tone = "sine=frequency=1000:sample_rate=16000:duration=2.55";
            var levels = new Dictionary<string, List<float>>();
            foreach (var codec in new[] { "pcm_u8", "pcm_s16le", "pcm_s24le", "pcm_s32le" })
            {
                var stream = Audio(Clips.Wave(codec, tone));
                var list = new List<float>();
                switch (stream.SampleSize)
                {
                    case 8: new AudioSampleingU8().TakeSamples(stream, list); break;
                    case 16: new AudioSampleingInt16().TakeSamples(stream, list); break;
                    case 24: new AudioSampleingInt24().TakeSamples(stream, list); break;
                    case 32: new AudioSampleingInt32().TakeSamples(stream, list); break;
                }
                stream.Close();
                Assert.Equal(26, list.Count);
                // A steady tone gives the same level in every window, the partial last one
                // included.
                Assert.All(list, l => Assert.InRange(l, list[0] - 0.01, list[0] + 0.01));
                levels[codec] = list;
            }
            Assert.InRange(levels["pcm_s16le"][0], 0.05, 0.5);
            foreach (var codec in new[] { "pcm_u8", "pcm_s24le", "pcm_s32le" })
                Assert.InRange(levels[codec][0], levels["pcm_s16le"][0] - 0.01, levels["pcm_s16le"][0] + 0.01);

            var s16 = Audio(Clips.Wave("pcm_s16le", tone));
            var hidden = new List<float>();
            new __AudioSampling().TakeSamples(s16, hidden);
            // __AudioSampling must match the 16-bit sampler level for level.
            Assert.Equal(levels["pcm_s16le"], hidden);
            // The stream was read to its end above, so it is moved back to the start.
            s16.Seek(0, SeekOrigin.Begin);
            // 81600 bytes is all 40800 samples at two bytes each.
            var buffer = new byte[81600];
            Assert.Equal(81600, s16.Read(buffer, 0, buffer.Length));
            s16.Close();
            var fromBuffer = new List<float>();
            new AudioSampleingInt16().TakeSamples(buffer, fromBuffer, 16000, 16, 1);
            // From a buffer the sampler gives 25 levels: the trailing half window gives none
            // there.
            Assert.Equal(levels["pcm_s16le"].Take(25), fromBuffer);
        }
    }
}
