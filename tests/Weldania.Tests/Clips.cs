using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Weldania.Tests
{
    /// <summary>
    /// Media files made with ffmpeg once a test run, in a temporary folder.
    /// </summary>
    static class Clips
    {
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "weldania-tests-" + Process.GetCurrentProcess().Id);
        static readonly Dictionary<string, string> Made = new Dictionary<string, string>();

        /// <summary>
        /// 0.3 of full scale at 1 kHz from 1 s to 2 s, silence elsewhere, 3 s in all.
        /// </summary>
        public const string ToneFrom1To2 = "aevalsrc=exprs='if(between(t,1,2),0.3*sin(2*PI*1000*t),0)':s=16000:d=3";

        /// <summary>
        /// ToneFrom1To2 on the first of two channels.
        /// </summary>
        public const string StereoToneFrom1To2 = "aevalsrc=exprs='if(between(t,1,2),0.3*sin(2*PI*1000*t),0)|0':s=16000:d=3";

        /// <summary>
        /// 3 s of 25 fps video, dark, with white boxes in the lower band from 1 s to just under
        /// 2 s (frames 25 to 49), and ToneFrom1To2 as its audio.
        /// </summary>
        public static string Video
        {
            get
            {
                const string boxes = "drawbox=x=60:y=190:w=30:h=24:color=white:t=fill:enable='between(t,1,1.99)',"
                    + "drawbox=x=110:y=196:w=90:h=8:color=white:t=fill:enable='between(t,1,1.99)',"
                    + "drawbox=x=220:y=190:w=30:h=24:color=white:t=fill:enable='between(t,1,1.99)'";
                return Make("video.mkv", "-f lavfi -i \"color=c=0x101010:s=320x240:r=25:d=3," + boxes
                    + "\" -f lavfi -i \"" + ToneFrom1To2 + "\" -c:v ffv1 -c:a pcm_s16le -shortest");
            }
        }

        /// <summary>
        /// A wave file of the tone in the given PCM codec, such as pcm_s24le.
        /// </summary>
        public static string Wave(string codec, string source = ToneFrom1To2)
        {
            return Make(codec + source.GetHashCode() + ".wav", "-f lavfi -i \"" + source + "\" -c:a " + codec);
        }

        public static string Make(string name, string args)
        {
            lock (Made)
            {
                string path;
                if (Made.TryGetValue(name, out path))
                    return path;
                Directory.CreateDirectory(Folder);
                path = Path.Combine(Folder, name);
                var info = new ProcessStartInfo("ffmpeg", "-v error -y -nostdin " + args + " \"" + path + "\"") { UseShellExecute = false };
                using (var p = Process.Start(info))
                {
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        throw new InvalidOperationException("ffmpeg " + args + " failed");
                }
                Made[name] = path;
                return path;
            }
        }
    }
}
