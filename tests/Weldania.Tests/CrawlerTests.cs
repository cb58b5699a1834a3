using System;
using System.Collections.Generic;
using System.Text;
using Weldania.Extractor;
using Xunit;

namespace Weldania.Tests
{
    public class CrawlerTests
    {
        [Fact]
        public void GetReadsThePageAndPostSendsTheBodyAndHeaders()
        {
            using (var server = new LoopbackServer(ctx =>
            {
                var body = new System.IO.StreamReader(ctx.Request.InputStream).ReadToEnd();
                return LoopbackServer.Text(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + body + " " + ctx.Request.Headers["X-Test"]);
            }))
            {
                var crawler = new Crawler();
                Assert.Equal("GET /a  ", crawler.Get(server.Url + "a"));
                var post = crawler.GetPostResponseString(new Uri(server.Url + "p"),
                    new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("a", "1"), new KeyValuePair<string, string>("b", "2") },
                    new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("X-Test", "h") }, Encoding.UTF8);
                Assert.Equal("POST /p a=1&b=2 h", post);
            }
        }
    }
}
