/*
 * Tests the Crawler HTTP client against local servers. A LoopbackServer handler returns the reply
 * body; raw TcpListener sockets are used where the exact bytes matter (a proxy, and an upload
 * receiver that counts surplus bytes). Each server lives in a using block or a try/finally, so it
 * stops after the assertions. The assembly-wide attribute turns off parallel test runs, which
 * matters here because one test sets the static Crawler.GlobalProxy and EnableGlobalProxy, and
 * every Crawler in the process reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Weldania.Extractor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Weldania.Tests
{
    public class CrawlerTests
    {
        /// <summary>
        /// Reads alternating keys and values, so Pairs("a", "1", "b", "2") gives a=1 then b=2 in
        /// that order; the argument count must be even, since kv[i + 1] is read for every key.
        /// </summary>
        static List<KeyValuePair<string, string>> Pairs(params string[] kv)
        {
            var list = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < kv.Length; i += 2)
                list.Add(new KeyValuePair<string, string>(kv[i], kv[i + 1]));
            return list;
        }

        /// <summary>
        /// Echoes method, path, body, the Content-Type, Referer and X-Test headers and the cookie.
        /// </summary>
        static LoopbackServer Echo()
        {
            return new LoopbackServer(ctx =>
            {
                var r = ctx.Request;
                // The body is read in full before replying, so a GET gives an empty third field
                // rather than a missing one.
                string body = new StreamReader(r.InputStream).ReadToEnd();
                // string.Join writes a null value, such as an absent header, cookie or referrer,
                // as an empty string, which is why the expected strings end in runs of '|'. The
                // order of these seven fields fixes the positions that every assertion on Echo
                // relies on.
                return LoopbackServer.Text(string.Join("|", r.HttpMethod, r.Url.AbsolutePath, body, r.ContentType, r.UrlReferrer, r.Headers["X-Test"], r.Headers["Cookie"]));
            });
        }

        [Fact]
        public void GetReadsThePageAndPostSendsTheBodyAndHeaders()
        {
            using (var server = Echo())
            {
                var crawler = new Crawler();
                var uri = new Uri(server.Url + "p");
                // The test expects even a plain GET to carry the form-urlencoded content type, so
                // the fourth field is filled while the referrer, X-Test and cookie fields stay
                // empty.
                Assert.Equal("GET|/a||application/x-www-form-urlencoded|||", crawler.Get(server.Url + "a"));
                // The pairs are expected in the body in the order given, joined by '&'; the header
                // list puts "h" in the sixth field and sets no referrer.
                Assert.Equal("POST|/p|a=1&b=2|application/x-www-form-urlencoded||h|",
                    crawler.GetPostResponseString(uri, Pairs("a", "1", "b", "2"), Pairs("X-Test", "h"), Encoding.UTF8));
                // A Referer passed among the headers is expected to reach the server as the
                // request's referrer, so it fills the fifth field.
                Assert.Equal("GET|/p||application/x-www-form-urlencoded|http://127.0.0.1/r|h|",
                    crawler.GetResponseString(uri, Pairs("Referer", "http://127.0.0.1/r", "X-Test", "h"), Encoding.UTF8));
                // This overload names no method, yet a string body with its own content type is
                // expected to go out as a POST.
                Assert.Equal("POST|/p|{}|application/json|||", crawler.GetResponseString(uri, "{}", "application/json", Encoding.UTF8));

                // b is added before a, but the test expects the body as a=1&b=2, so the request
                // pairs come out in key order rather than in the order they were added.
                var context = new UrlContext(uri) { RequestMode = RequestMode.Post };
                context.AddOrReplaceRequest("b", "2");
                context.AddOrReplaceRequest("a", "1");
                Assert.StartsWith("POST|/p|a=1&b=2|", crawler.GetResponseString(context));
                // A UrlContext with no RequestMode set is expected to be sent as a GET with no
                // body.
                Assert.StartsWith("GET|/p||", crawler.GetResponseString(new UrlContext(uri)));

                Assert.Equal("GET|/s||application/x-www-form-urlencoded|||", new StreamReader(crawler.GetResponseStream(new Uri(server.Url + "s"))).ReadToEnd());
                // Each response is closed, so more requests than the host's two connections go through.
                for (int i = 0; i < 3; i++)
                    Assert.Equal("GET|/b||application/x-www-form-urlencoded|||", Encoding.UTF8.GetString(crawler.GetResponseBytes(new Uri(server.Url + "b"), null, Encoding.UTF8)));
            }
        }

        [Fact]
        public void ResponsesAreUnzippedAndDecodedByTheirCharset()
        {
            Encoding gb2312 = Encoding.GetEncoding("gb2312");
            using (var server = new LoopbackServer(ctx =>
            {
                // Every reply is encoded in gb2312 and labelled so in its Content-Type, so a
                // correct decode shows that the charset is honoured rather than UTF-8 assumed.
                ctx.Response.ContentType = "text/html; charset=gb2312";
                if (ctx.Request.Url.AbsolutePath == "/gzip")
                {
                    // This body is gzipped here and marked with Content-Encoding, so the /gzip
                    // assertion passes only if the crawler unzips before decoding.
                    ctx.Response.AddHeader("Content-Encoding", "gzip");
                    var ms = new MemoryStream();
                    using (var gz = new GZipStream(ms, CompressionMode.Compress))
                        gz.Write(gb2312.GetBytes("zipped 字幕"), 0, gb2312.GetBytes("zipped 字幕").Length);
                    // The using block has already closed the GZipStream, which writes the gzip
                    // trailer into ms; ToArray still works on a closed MemoryStream.
                    return ms.ToArray();
                }
                return gb2312.GetBytes("字幕");
            }))
            {
                var crawler = new Crawler();
                var errors = new List<Exception>();
                crawler.ExceptionReceived += (s, e) => errors.Add(e.InnerException);
                Assert.Equal("字幕", crawler.Get(server.Url + "gb"));
                Assert.Equal("zipped 字幕", crawler.Get(server.Url + "gzip"));
                Assert.Empty(errors);
                // An Encoding set on the crawler is expected to win over the charset. The two
                // characters are four bytes in gb2312, none of them ASCII, so ASCII decoding gives
                // "????".
                crawler.Encoding = Encoding.ASCII;
                Assert.Equal("????", crawler.Get(server.Url + "gb"));
            }
        }

        [Fact]
        public void FailuresGoToExceptionReceivedAndLongContentThrows()
        {
            using (var server = new LoopbackServer(ctx =>
            {
                // Every reply is 100 zero bytes, and only /missing gets status 404.
                ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                return new byte[100];
            }))
            {
                var crawler = new Crawler();
                var errors = new List<Exception>();
                crawler.ExceptionReceived += (s, e) => errors.Add(e.InnerException);
                // A 404 does not throw from Get: it gives an empty string and raises
                // ExceptionReceived with a WebException, and the same object becomes
                // crawler.Exception.
                Assert.Equal("", crawler.Get(server.Url + "missing"));
                Assert.IsType<WebException>(Assert.Single(errors));
                Assert.Same(errors[0], crawler.Exception);

                // The limit is checked against the 100-byte reply. 99 makes Get throw
                // CrawlException instead of reporting it, while 100 passes, so a body exactly at
                // the limit is accepted.
                crawler.MaxContentLength = 99;
                Assert.Throws<CrawlException>(() => crawler.Get(server.Url + "long"));
                crawler.MaxContentLength = 100;
                Assert.Equal(100, crawler.Get(server.Url + "long").Length);

                // Nothing listens on loopback port 1, so the connection is refused:
                // GetResponseBytes gives an empty array and the second error is a WebException.
                Assert.Empty(crawler.GetResponseBytes(new Uri("http://127.0.0.1:1/"), null, Encoding.UTF8));
                Assert.IsType<WebException>(errors[1]);
                // Both GetResponseStream overloads give null on a 404 and each reports one more
                // error. That makes four: the 404 from Get, the refused port, and the two streams.
                Assert.Null(crawler.GetResponseStream(new Uri(server.Url + "missing")));
                Assert.Null(crawler.GetResponseStream(new Uri(server.Url + "missing"), null, Encoding.UTF8));
                Assert.Equal(4, errors.Count);
                Assert.All(errors, e => Assert.IsType<WebException>(e));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task CookiesAreKeptAndTheGlobalProxyIsUsedWhenEnabled()
        {
            using (var server = new LoopbackServer(ctx =>
            {
                ctx.Response.AppendHeader("Set-Cookie", "sid=42; path=/");
                return LoopbackServer.Text(ctx.Request.Url.ToString() + "|" + ctx.Request.Headers["Cookie"]);
            }))
            {
                // One CookieContainer kept across calls is what lets the cookie set by /set come
                // back on /again.
                var crawler = new Crawler { CookieManager = new CookieContainer() };
                crawler.Get(server.Url + "set");
                Assert.Equal("sid=42", crawler.GetCookie(new Uri(server.Url)));
                Assert.EndsWith("|sid=42", crawler.Get(server.Url + "again"));
                // A new Crawler has no cookie for the host and gives an empty string, not null.
                Assert.Equal("", new Crawler().GetCookie(new Uri(server.Url)));

                // A proxy on loopback that answers with the request line it was sent.
                var proxy = new TcpListener(IPAddress.Loopback, 0);
                proxy.Start();
                // Port 0 lets the system choose a free port, which is read back from LocalEndpoint
                // to build the proxy address.
                Crawler.GlobalProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port + "/");
                try
                {
                    // GlobalProxy alone changes nothing: while it is not enabled, the request goes
                    // straight to the server, and the fresh Crawler sends no cookie, so the reply
                    // ends in "/via|".
                    Assert.EndsWith("/via|", new Crawler().Get(server.Url + "via"));
                    Crawler.EnableGlobalProxy = true;
                    // The proxy serves one connection. It sends back the first request line it
                    // received as the body, with a matching Content-Length, so Get returns exactly
                    // the line the crawler sent.
                    var answer = System.Threading.Tasks.Task.Run(() =>
                    {
                        using (var client = proxy.AcceptTcpClient())
                        {
                            var stream = client.GetStream();
                            byte[] line = Encoding.ASCII.GetBytes(new StreamReader(stream).ReadLine());
                            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + line.Length + "\r\nConnection: close\r\n\r\n");
                            stream.Write(head, 0, head.Length);
                            stream.Write(line, 0, line.Length);
                        }
                    });
                    // Mono never proxies loopback, so the proxied request names another host.
                    Assert.Equal("GET http://weldania.test/via HTTP/1.1", new Crawler().Get("http://weldania.test/via"));
                    // Awaiting the task turns any failure in the proxy handler into a test
                    // failure.
                    await answer;
                }
                finally
                {
                    // These are static, so they are reset in finally; otherwise every later
                    // Crawler in the run would be routed to a stopped listener.
                    Crawler.EnableGlobalProxy = false;
                    Crawler.GlobalProxy = null;
                    proxy.Stop();
                }
            }
        }

        /// <summary>
        /// The parts of a multipart/form-data body by their names.
        /// </summary>
        static Dictionary<string, string> Parts(string contentType, string body)
        {
            // The body's delimiter is "--" plus the value after "boundary=", whose 9 characters
            // are skipped. Skip(1) drops the preamble before the first delimiter, and a piece
            // starting with "--" follows the closing delimiter, so the loop stops there.
            string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + 9);
            var parts = new Dictionary<string, string>();
            foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None).Skip(1))
            {
                if (part.StartsWith("--"))
                    break;
                int split = part.IndexOf("\r\n\r\n");
                // The name is taken as the text inside the first pair of double quotes in the
                // part's headers.
                string name = part.Substring(0, split).Split('"')[1];
                Assert.EndsWith("\r\n", part);
                // split + 4 skips the blank line, and the length drops those 4 bytes and the
                // trailing CRLF. For "h\r\n\r\nFILEDATA\r\n" (15 chars, split 1), this is
                // Substring(5, 8), which gives FILEDATA.
                parts[name] = part.Substring(split + 4, part.Length - split - 6);
            }
            return parts;
        }

        /// <summary>
        /// Uploads to a server on a raw socket that reads the head and exactly Content-Length bytes
        /// of body, then waits 300 ms; returns its reply and how many more bytes came meanwhile.
        /// </summary>
        static string RawUpload(string file, string postData, out int extra)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int more = 0;
            var server = System.Threading.Tasks.Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    string head = "";
                    // The head is read one byte at a time up to the blank line, so no body byte is
                    // consumed here.
                    while (!head.EndsWith("\r\n\r\n"))
                        head += (char)stream.ReadByte();
                    int length = int.Parse(Regex.Match(head, @"Content-Length: (\d+)").Groups[1].Value);
                    // Exactly Content-Length bytes are drained; any byte the client sends beyond
                    // that is counted in more.
                    while (length-- > 0)
                        stream.ReadByte();
                    // After the declared body, a read that waits 300 ms throws IOException, which
                    // ends the count; a closed connection ends it through the -1 from ReadByte.
                    stream.ReadTimeout = 300;
                    try { while (stream.ReadByte() >= 0) more++; } catch (IOException) { }
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                    stream.Write(reply, 0, reply.Length);
                }
            });
            try
            {
                // Runs on the test thread while the task serves the socket; the last argument is a
                // null header list.
                return new Crawler().UploadFile(file, "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/", "upload", postData, null);
            }
            finally
            {
                // Waiting for the server task first makes more final before it is copied to extra.
                server.Wait();
                listener.Stop();
                extra = more;
            }
        }

        [Fact]
        public void UploadFileSendsExactlyContentLengthBytes()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "FILEDATA");
            // With form fields and with none, the body must end exactly at Content-Length, which
            // the zero extra count checks.
            foreach (string postData in new[] { "a=1", null })
            {
                Assert.Equal("ok", RawUpload(file, postData, out int extra));
                Assert.Equal(0, extra);
            }
            File.Delete(file);
        }

        [Fact]
        public void UploadFileSendsTheFileAndEachFieldApart()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "FILEDATA");
            string[] body = null;
            using (var server = new LoopbackServer(ctx =>
            {
                body = new[] { ctx.Request.ContentType, new StreamReader(ctx.Request.InputStream).ReadToEnd() };
                return LoopbackServer.Text("ok");
            }))
            {
                // With either value of the last argument, the parsed parts must be the file under
                // its field name and each form field as its own part.
                foreach (bool end in new[] { false, true })
                {
                    Assert.Equal("ok", new Crawler().UploadFile(file, server.Url, "upload", "a=1&b=2", Pairs("X-Test", "h"), end));
                    Assert.Equal(new Dictionary<string, string> { { "upload", "FILEDATA" }, { "a", "1" }, { "b", "2" } }, Parts(body[0], body[1]));
                }
                // By default the body ends with the closing boundary, and the file is released.
                new Crawler().UploadFile(file, server.Url, "upload", null, null);
                Assert.Equal(new Dictionary<string, string> { { "upload", "FILEDATA" } }, Parts(body[0], body[1]));
                // Opening with FileShare.None fails if a handle to the file is still open, so this
                // checks that UploadFile released it.
                File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            }
            File.Delete(file);
        }
    }
}
