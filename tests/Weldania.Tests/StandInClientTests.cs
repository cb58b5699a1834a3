/*
 * Checks RecogSession, which the tests expect to report the duration and loudness of a PCM buffer
 * or wave file, and CookieHelper.ClearCookie, which empties the cache file named by the
 * URL_CACHE_FILE environment variable.
 */
using System;
using System.IO;
using Weldania.CloudAPI.XunFei.SpeechRecog;
using Weldania.Extractor;
using Xunit;

namespace Weldania.Tests
{
    public class RecogSessionTests
    {
        /// <summary>
        /// Makes mono 16-bit PCM at 16 kHz: a 440 Hz sine whose peak is the given fraction of full
        /// scale, in the machine's byte order.
        /// </summary>
        static byte[] Tone(double seconds, double amplitude)
        {
            var pcm = new short[(int)(16000 * seconds)];
            for (int i = 0; i < pcm.Length; i++)
                pcm[i] = (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * 440 * i / 16000.0));
            var bytes = new byte[pcm.Length * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        [Fact]
        public void RecogJoinsTheTextOfABufferAndOfAWaveFile()
        {
            var session = new RecogSession("12345");
            session.Login();
            string loud = session.Recog(Tone(1.5, 0.5));
            string quiet = session.Recog(Tone(1.5, 0.1));
            string wave = session.Recog(Clips.Wave("pcm_s16le"));
            session.Logout();

            // Loudness is the RMS level: a sine of peak 0.5 has RMS 0.5/√2 = 0.354, and a peak of
            // 0.1 gives 0.071.
            Assert.Equal("1.50 s, loudness 0.354", loud);
            Assert.Equal("1.50 s, loudness 0.071", quiet);
            Assert.StartsWith("3.00 s, loudness 0.", wave);
        }

        [Fact]
        public void LoginWithAnEmptyAppIdThrows()
        {
            // An empty app id fails at Login, with 10106 in the message.
            var ex = Assert.Throws<Exception>(() => new RecogSession("").Login());
            Assert.Contains("10106", ex.Message);
        }
    }

    public class CookieHelperTests
    {
        [Fact]
        public void ClearCookieEmptiesTheUrlCache()
        {
            string cache = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("URL_CACHE_FILE", cache);
            try
            {
                File.WriteAllLines(cache, new[] { "http://127.0.0.1/a", "http://127.0.0.1/" + new string('b', 300), "Cookie:user@127.0.0.1/" });
                CookieHelper.ClearCookie();
                Assert.Equal("", File.ReadAllText(cache));

                // Clearing an already empty file, and clearing after the file is deleted, both
                // succeed, and the second does not create the file again.
                CookieHelper.ClearCookie();
                File.Delete(cache);
                CookieHelper.ClearCookie();
                Assert.False(File.Exists(cache));
            }
            finally
            {
                // Clearing the variable keeps it from carrying into other tests.
                Environment.SetEnvironmentVariable("URL_CACHE_FILE", null);
                File.Delete(cache);
            }
        }
    }
}
