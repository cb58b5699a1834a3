// Stand-in for FFmpegSharp, a .NET FFmpeg wrapper that no registry serves: only the members that
// Weldania.Video.Subtitles calls, decoding through Debian's ffmpeg and ffprobe run as child processes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace FFmpegSharp
{
    /// <summary>
    /// A media file and its audio and video streams, as ffprobe lists them.
    /// </summary>
    public class MediaFile
    {
        public string Filename { get; private set; }

        public List<DecoderStream> Streams { get; private set; }

        public MediaFile(string path)
        {
            Filename = path;
            Streams = new List<DecoderStream>();
            string output = FFmpeg.Run("ffprobe", "-v error -show_entries stream=index,codec_type,codec_name,width,height,r_frame_rate,sample_rate,channels,nb_frames,duration:format=duration -of compact=p=0 " + FFmpeg.Quote(path));
            string[] lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            double fileDuration = 0;
            var streams = new List<Dictionary<string, string>>();
            foreach (string line in lines)
            {
                var fields = new Dictionary<string, string>();
                foreach (string pair in line.Trim().Split('|'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0)
                        fields[pair.Substring(0, eq)] = pair.Substring(eq + 1);
                }
                if (fields.ContainsKey("index"))
                    streams.Add(fields);
                else if (fields.ContainsKey("duration"))
                    fileDuration = FFmpeg.Number(fields["duration"]);
            }
            foreach (var fields in streams)
            {
                string type;
                fields.TryGetValue("codec_type", out type);
                if (type == "video")
                    Streams.Add(new VideoDecoderStream(path, fields, fileDuration));
                else if (type == "audio")
                    Streams.Add(new AudioDecoderStream(path, fields));
            }
        }
    }

    static class FFmpeg
    {
        public static string Quote(string path)
        {
            return "\"" + path.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// "25/1", "1.5" and "N/A" (as 0) read as numbers.
        /// </summary>
        public static double Number(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            string[] parts = text.Split('/');
            double value, divisor = 1;
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return 0;
            if (parts.Length > 1 && (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out divisor) || divisor == 0))
                return 0;
            return value / divisor;
        }

        public static Process Start(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            return Process.Start(info);
        }

        public static string Run(string program, string arguments)
        {
            using (Process p = Start(program, arguments))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException(program + " failed with exit code " + p.ExitCode);
                return output;
            }
        }
    }
}
