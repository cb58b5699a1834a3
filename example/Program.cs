/*
 * Runs four steps in order on one video file and a start URL. It detects subtitles while every
 * frame also passes through a tracker, then recognises the speech segments of the audio into
 * subtitle lines, serialises them and reads them back. It prints the final tracks and then crawls
 * pages. The arguments are the video path, the crawl start URL and an id given to the recognition
 * session.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Weldania.CloudAPI.XunFei.SpeechRecog;
using Weldania.Extractor;
using Weldania.Video.Analysis.Tracking;
using Weldania.Video.Subtitles;
using Weldania.Video.Subtitles.Serialize;

namespace Weldania.Example
{
    /// <summary>
    /// Runs the libraries together: usage Weldania.Example.exe VIDEO START_URL APP_ID
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Weldania.Example.exe VIDEO START_URL APP_ID");
                // Exit code 2 means a wrong argument count, and 0 is returned after the crawl.
                return 2;
            }
            string path = args[0];

            // 1. Subtitle spans and audio levels, each frame also passing through the tracker.
            var tracker = VideoTracker.Create();
            var video = new Video.Subtitles.Video(path);
            video.OnMsg = Console.WriteLine;
            // Only the image goes to the tracker; the frame index is ignored.
            video.OnFrame = (img, index) => tracker.Process(img);
            video.Handle();
            video.Close();
            foreach (var span in video.Subtitles)
                Console.WriteLine("subtitle {0:0.00}-{1:0.00} s", span.StartSeconds, span.EndSeconds);
            video.Dump("example", path + ".subtitles.xml", path + ".audio.bin");
            Console.WriteLine("dumped " + path + ".subtitles.xml and " + path + ".audio.bin");

            // 2. Speech segments recognised into subtitle lines, saved and read back.
            var audio = new Video.Subtitles.Video(path);
            byte[] pcm = audio.GetAudioPCM(16000);
            audio.Close();
            var data = new VideoData { VideoId = DataHelper.CreateGuid(), VideoPath = path, LangFrom = "cn", LangTo = "en" };
            var session = new RecogSession(args[2]);
            session.Login();
            // The same 16000 rate goes to the PCM read and to the segmentation, so the two agree;
            // a null PCM yields no segments.
            foreach (var segment in pcm == null ? new System.Collections.Generic.List<AudioSegment>() : new EndPointDetector().Handle(pcm, 16000))
            {
                var line = new SubtitleData { Id = DataHelper.CreateGuid(), Start = segment.StartSeconds, End = segment.EndSeconds };
                line.Append(data.LangFrom, session.Recog(segment.Data));
                data.Add(line);
            }
            session.Logout();
            // Lines are printed from the deserialised copy, so the output shows what survives the
            // round trip.
            var saved = ProtoBufHelper.DeSerialize<VideoData>(ProtoBufHelper.Serialize(data));
            foreach (var line in saved.Subtitles ?? new System.Collections.Generic.List<SubtitleData>())
                Console.WriteLine("line {0:0.00}-{1:0.00} s: {2}", line.Start, line.End, line[saved.LangFrom].Value);

            // 3. The tracks at the end.
            foreach (var blob in tracker)
                Console.WriteLine("track {0}: {1},{2} {3}x{4}", blob.Id, blob.X, blob.Y, blob.Width, blob.Height);

            // 4. A crawl of the pages under the start URL, stopped once none has come for 3 s.
            var config = new ExtractorConfig();
            config.StartUrls.Add(args[1]);
            // The start URL is regex-escaped and anchored at "^", so only URLs that literally
            // begin with it match.
            config.UrlMatchers.Add("^" + Regex.Escape(args[1]));
            var job = new CrawlerJob(config);
            // last is reset on each crawled page, and the loop below polls every 200 ms. It stops
            // the job once 3 s pass with no new page, counted from here if no page ever comes.
            DateTime last = DateTime.Now;
            job.CralwerMessageReceived += (s, e) => Console.WriteLine(e.Message);
            job.TextCrawledOk += (s, e) =>
            {
                last = DateTime.Now;
                Console.WriteLine("crawled {0} ({1} chars)", e.UriRecord.Uri, e.Content.Length);
            };
            job.Start();
            while (DateTime.Now - last < TimeSpan.FromSeconds(3))
                Thread.Sleep(200);
            job.Stop();
            return 0;
        }
    }
}
