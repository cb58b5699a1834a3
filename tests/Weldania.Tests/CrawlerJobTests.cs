using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Weldania.Extractor;
using Xunit;

namespace Weldania.Tests
{
    public class CrawlerJobTests
    {
        /// <summary>
        /// A site: / links to /a, /b and /login; /a to /c and /a again; /c to /d.html (root-relative);
        /// /login sets a cookie and links to /private, which needs it; /slow/N links to /slow/N+1
        /// after 200 ms.
        /// </summary>
        static LoopbackServer Site()
        {
            return new LoopbackServer(ctx =>
            {
                string path = ctx.Request.Url.AbsolutePath, links;
                switch (path)
                {
                    case "/": links = "a b login http://127.0.0.2/elsewhere"; break;
                    case "/a": links = "c a"; break;
                    case "/c": links = "/d.html"; break;
                    case "/login":
                        ctx.Response.AppendHeader("Set-Cookie", "sid=1; path=/");
                        links = "private";
                        break;
                    case "/private":
                        return LoopbackServer.Text(ctx.Request.Headers["Cookie"] == "sid=1" ? "secret" : "denied");
                    default:
                        if (!path.StartsWith("/slow/"))
                            return LoopbackServer.Text("page " + path);
                        Thread.Sleep(200);
                        links = (int.Parse(path.Substring(6)) + 1).ToString();
                        break;
                }
                return LoopbackServer.Text(string.Concat(links.Split(' ').Select(l => "<a href=\"" + l + "\">" + l + "</a>")));
            });
        }

        /// <summary>
        /// Runs a job until no page has come for a second; returns path and content of each page.
        /// </summary>
        static Dictionary<string, string> Crawl(CrawlerJob job, List<string> messages = null)
        {
            var pages = new Dictionary<string, string>();
            DateTime last = DateTime.Now;
            job.TextCrawledOk += (s, e) => { lock (pages) { pages[e.UriRecord.Uri.AbsolutePath] = e.Content; last = DateTime.Now; } };
            if (messages != null)
                job.CralwerMessageReceived += (s, e) => { lock (messages) messages.Add(e.Message); };
            job.Start();
            while (DateTime.Now - last < TimeSpan.FromSeconds(1))
                Thread.Sleep(100);
            job.Stop();
            return pages;
        }

        static ExtractorConfig Config(LoopbackServer server, int maxDeep = 10, int maxPages = 1000, string seed = "")
        {
            var config = new ExtractorConfig { MaxDeep = maxDeep, MaxPageCount = maxPages };
            config.StartUrls.Add(server.Url + seed);
            config.StartUrls.Add("not a url");
            config.UrlMatchers.Add("^" + server.Url.Replace(".", "\\."));
            return config;
        }

        [Fact]
        public void CrawlerJobFollowsAcceptedLinksAndSharesCookies()
        {
            using (var server = Site())
            {
                var messages = new List<string>();
                // /a is a seed too: / links to it before it is crawled, and it is crawled once.
                var config = Config(server);
                config.StartUrls.Add(server.Url + "a");
                var pages = Crawl(new CrawlerJob(config), messages);
                Assert.Equal(new[] { "/", "/a", "/b", "/c", "/d.html", "/login", "/private" }, pages.Keys.OrderBy(k => k));
                Assert.Equal("secret", pages["/private"]);
                Assert.Equal("page /d.html", pages["/d.html"]);
                Assert.Equal("初始化种子--" + server.Url, messages[1]);
                Assert.Equal(10, messages.Count);
            }
        }

        [Fact]
        public void DepthPageLimitsAndMatchersBoundTheCrawl()
        {
            using (var server = Site())
            {
                Assert.Equal(new[] { "/", "/a", "/b", "/login" }, Crawl(new CrawlerJob(Config(server, maxDeep: 2))).Keys.OrderBy(k => k));
                Assert.Equal(new[] { "/" }, Crawl(new CrawlerJob(Config(server, maxDeep: 1))).Keys);

                // The page limit counts the queue: / queues /a and /b but not /login; /c and /d.html
                // come while the queue has room.
                Assert.Equal(new[] { "/", "/a", "/b", "/c", "/d.html" }, Crawl(new CrawlerJob(Config(server, maxPages: 2))).Keys.OrderBy(k => k));

                var none = Config(server);
                none.UrlMatchers.Clear();
                Assert.Equal(new[] { "/" }, Crawl(new CrawlerJob(none)).Keys);

                // A seed already crawled is skipped.
                var crawled = new DicUriRecordManager();
                crawled.Add(new Uri(server.Url));
                Assert.Empty(Crawl(new CrawlerJob(Config(server), crawled)));
            }
        }

        [Fact]
        public void StopEndsTheCrawlAndAFinishedJobStartsAgain()
        {
            using (var server = Site())
            {
                var job = new CrawlerJob(Config(server, seed: "slow/0"));
                int pages = 0;
                job.TextCrawledOk += (s, e) => Interlocked.Increment(ref pages);
                job.Start();
                for (int i = 0; i < 500 && pages < 2; i++)
                    Thread.Sleep(20);
                job.Stop();
                int stopped = pages;
                Thread.Sleep(700);
                // The page being fetched when Stop came is not reported, and no other follows.
                Assert.Equal(2, stopped);
                Assert.Equal(stopped, pages);

                // Once its queue is empty the job starts again, and takes a seed added since.
                var config = Config(server, seed: "b");
                var finished = new CrawlerJob(config);
                var seen = new List<string>();
                finished.TextCrawledOk += (s, e) => { lock (seen) seen.Add(e.UriRecord.Uri.AbsolutePath); };
                finished.Start();
                config.StartUrls.Add(server.Url + "x");
                for (int i = 0; i < 250 && seen.Count < 2; i++)
                {
                    Thread.Sleep(20);
                    finished.Start();
                }
                Assert.Equal(new[] { "/b", "/x" }, seen);
            }
        }

        [Fact]
        public void ConfigChecksUrlsAndPatterns()
        {
            Assert.True(ExtractorConfig.CheckUri("http://127.0.0.1/a"));
            Assert.False(ExtractorConfig.CheckUri("not a url"));
            Assert.True(ExtractorConfig.CheckPattern("^a+$"));
            Assert.False(ExtractorConfig.CheckPattern("(a"));
            Assert.Throws<ArgumentNullException>(() => new CrawlerJob(null));
        }
    }
}
