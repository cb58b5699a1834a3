/*
 * Runs Weldania.Example.exe under mono as a child process, passing the generated Clips.Video clip,
 * the loopback server's URL and 12345. It checks the exit code, the lines written to standard
 * output and the subtitles XML written beside the clip.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Weldania.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ExampleRunsTheLibrariesTogether()
        {
            using (var server = new LoopbackServer(ctx => LoopbackServer.Text(ctx.Request.Url.AbsolutePath == "/" ? "<a href='next'>next</a>" : "end")))
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Weldania.Example.exe");
                var info = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + Clips.Video + "\" " + server.Url + " 12345")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                string output;
                using (var p = Process.Start(info))
                {
                    // Standard output is read to its end before WaitForExit, so a full pipe cannot
                    // stall the child.
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    Assert.Equal(0, p.ExitCode);
                }
                Assert.Contains("subtitle 1.04-2.04 s", output);
                Assert.Contains("line 1.00-1.90 s: 1.10 s, loudness 0.", output);
                // The root page links to "next", which answers "end", hence 3 chars.
                Assert.Contains("crawled " + server.Url + "next (3 chars)", output);
                Assert.True(File.Exists(Clips.Video + ".subtitles.xml"));
            }
        }
    }
}
