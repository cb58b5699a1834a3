/*
 * Covers the subtitle model: VideoData holds SubtitleData lines, each with contents keyed by
 * language and with attachments, and finds them by id, by time or by span. Setting a key replaces
 * its entry and setting null removes it. The same data goes through a ProtoBufHelper round trip,
 * DataHelper splits a length-prefixed buffer into two files and makes Base64 and GUID strings, and
 * EndPointDetector finds spans of sound in synthetic audio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Weldania.Video.Subtitles;
using Weldania.Video.Subtitles.Serialize;
using Xunit;

namespace Weldania.Tests
{
    public class SubtitleDataTests
    {
        /// <summary>
        /// Line 'b' is added before 'a' so that Sort has work to do, and 'a' has no contents.
        /// </summary>
        static VideoData Sample()
        {
            var video = new VideoData { VideoId = "v1", LangFrom = "en", LangTo = "cn", CreatedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
            var late = new SubtitleData { Id = "b", Start = 5, End = 7 };
            // Texts appended under one language join with a space, and the empty one adds nothing:
            // 'Good night'.
            late.Append("en", "Good");
            late.Append("en", "night");
            late.Append("en", "");
            late.Append("cn", "晚安");
            late.Add(new Attachment { Key = "k", Text = "t", Value = 1.5 });
            video.Add(late);
            video.Add(new SubtitleData { Id = "a", Start = 1, End = 3 });
            video.SetAttach("HasSub", "True");
            return video;
        }

        [Fact]
        public void VideoDataLooksUpLinesByIdTimeAndSpan()
        {
            var video = Sample();
            Assert.Equal("Good night", video.Find("b")["en"].Value);
            // At 6 s, inside b's 5 to 7 span, every language's text joins with a newline; at 2 s
            // line 'a' is found but has no text, so the result is null.
            Assert.Equal("Good night" + Environment.NewLine + "晚安", video.FindSubText(6));
            Assert.Null(video.FindSubText(2));
            // The end time is inclusive, so 3.0 finds 'a', while 4.0 falls between the lines.
            Assert.Equal("a", video.Find(3.0).Id);
            Assert.Null(video.Find(4.0));
            Assert.Equal("b", video.Find(5.0, 7.0).Id);
            // A span reaching past b's end at 7 finds nothing.
            Assert.Null(video.Find(5.0, 7.5));
            // An unknown id falls back to the time span, and a known id wins over a span that fits
            // no line.
            Assert.Equal("a", video.FindIdOrTime("x", 1, 3).Id);
            Assert.Equal("b", video.FindIdOrTime("b", 0, 0).Id);

            video.Sort();
            Assert.Equal(new[] { "a", "b" }, video.Subtitles.Select(s => s.Id));
            Assert.True(video.Remove("a"));
            Assert.False(video.Remove("a"));
            video.Clear();
            Assert.Empty(video.Subtitles);
        }

        [Fact]
        public void AttachmentsAndContentsAreReplacedByKey()
        {
            var video = Sample();
            // ContainSub accepts 'True' but not 'true', and DownloadSubStr is set only while
            // ContainSub holds.
            Assert.True(video.ContainSub);
            Assert.Equal("下载字幕", video.DownloadSubStr);
            video.SetAttach("HasSub", "true");
            Assert.False(video.ContainSub);
            Assert.Null(video.DownloadSubStr);
            // SetAttach replaced the value under its key instead of adding a second attachment.
            Assert.Single(video.Attachments);
            video["HasSub"] = null;
            Assert.Null(video.GetAttach("HasSub"));

            var line = video.Find("b");
            line["en"] = new SubtitleContentData { Key = "en", Value = "Hi" };
            // Replacing 'en' leaves 'cn' first in the list.
            Assert.Equal(new[] { "cn", "en" }, line.Contents.Select(c => c.Key));
            line["cn"] = null;
            Assert.Equal("Hi", Assert.Single(line.Contents).Value);
        }

        [Fact]
        public void ProtoBufRoundTripsVideoAndAccountData()
        {
            var account = new AccountData();
            account.Videos.Add(Sample());
            account.Videos[0].FontColor = 0;
            var copy = ProtoBufHelper.DeSerialize<AccountData>(ProtoBufHelper.Serialize(account)).Videos.Single();
            Assert.Equal("v1", copy.VideoId);
            Assert.Equal(0, copy.FontColor);
            // DateTime equality compares ticks only, so this holds even if the UTC kind is lost.
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), copy.CreatedAt);
            Assert.Equal("Good night" + Environment.NewLine + "晚安", copy.FindSubText(6));
            Assert.Equal(1.5, copy.Find("b").Attachments.Single().Value);
            Assert.True(copy.ContainSub);
            Assert.Equal(3, copy.Find("a").End);

            // An empty buffer gives an account whose video list is empty, not null.
            Assert.Empty(ProtoBufHelper.DeSerialize<AccountData>(new byte[0]).Videos);
        }

        [Fact]
        public void DataHelperSplitsPcmDataAndEncodesBase64ForFileNames()
        {
            string folder = Path.Combine(Path.GetTempPath(), DataHelper.CreateGuid());
            Directory.CreateDirectory(folder);
            string pcm = Path.Combine(folder, "a.pcm"), spectrum = Path.Combine(folder, "a.spec");
            // Layout: an int32 spectrum length of 4, an int32 PCM length of 6, then 4 spectrum
            // bytes and 6 PCM bytes, 18 in all.
            var data = new byte[18];
            BitConverter.GetBytes(4).CopyTo(data, 0);
            BitConverter.GetBytes(6).CopyTo(data, 4);
            for (int i = 8; i < 18; i++)
                data[i] = (byte)i;
            Assert.True(DataHelper.SavePcmData(data, pcm, spectrum));
            Assert.Equal(new byte[] { 8, 9, 10, 11 }, File.ReadAllBytes(spectrum));
            Assert.Equal(new byte[] { 12, 13, 14, 15, 16, 17 }, File.ReadAllBytes(pcm));
            // A buffer one byte short of its header lengths, or one with the header cut off, makes
            // SavePcmData return false.
            Assert.False(DataHelper.SavePcmData(data.Take(17).ToArray(), pcm, spectrum));
            Assert.False(DataHelper.SavePcmData(new byte[4], pcm, spectrum));
            Directory.Delete(folder, true);

            var bytes = new byte[] { 0xfb, 0xff, 0xfe, 1 };
            string text = DataHelper.ConvertToBase64String(bytes);
            Assert.Equal("#$$#AQ==", text);
            // Decoding must give back the same four bytes.
            Assert.Equal(bytes, DataHelper.ConvertFromBase64String(text));
            Assert.Matches("^[0-9a-f]{32}$", DataHelper.CreateGuid());
        }

        [Fact]
        public void EndPointDetectorFindsRunsOfSoundIncludingOneThatReachesTheEnd()
        {
            // 1 s of silence, then 2.05 s of tone, at 16 kHz.
            var samples = new List<short>();
            // A peak of 9830 is about 0.3 of full scale; the 32800 tone samples are 20.5 windows
            // of 1600 and run to the end of the input, yet the span still ends at 3.0 s.
            for (int i = 0; i < 16000; i++)
                samples.Add(0);
            for (int i = 0; i < 32800; i++)
                samples.Add((short)(9830 * Math.Sin(2 * Math.PI * 1000 * i / 16000.0)));
            var open = Assert.Single(new EndPointDetector().Handle(samples, 16000));
            Assert.Equal(1.0, open.StartSeconds, 6);
            Assert.Equal(3.0, open.EndSeconds, 6);

            // The same with 1 s of silence after it, given as bytes; a blip of two windows is no
            // segment.
            for (int i = 0; i < 48000; i++)
                samples.Add((short)(i >= 15200 && i < 18400 ? 9830 : 0));
            // The blip starts 48800 + 15200 = 64000 samples in, at window 40, and covers windows
            // 40 and 41 only; the bytes follow the machine's byte order.
            var bytes = new byte[samples.Count * 2];
            Buffer.BlockCopy(samples.ToArray(), 0, bytes, 0, bytes.Length);
            var closed = Assert.Single(new EndPointDetector().Handle(bytes, 16000));
            Assert.Equal(1.0, closed.StartSeconds, 6);
            Assert.Equal(3.0, closed.EndSeconds, 6);
            // The data keeps one window of padding on each side: from window 9 to the start of 31.
            Assert.Equal((22 * 1600 + 1) * 2, closed.Data.Length);
        }
    }
}
