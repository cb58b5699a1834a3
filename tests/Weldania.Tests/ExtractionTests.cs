/*
 * Exercises link extraction on one small HTML page parsed with HtmlAgilityPack. A TagPattern picks
 * nodes by XPath and its TagProfiles filter them by tag, attribute and inner text;
 * InnerUrlExtractor, LinkMatcher and TagMatcher then turn the chosen nodes into absolute URLs
 * resolved against Base. The other classes cover UrlContext equality, text taken between markers,
 * string pipes parsed from rule XML and run in turn, the rules file read through the static
 * Util.GlobalRulePath, and creating types by name through AssemblyManager, a compiled plugin and
 * Singleton.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using HtmlAgilityPack;
using Microsoft.CSharp;
using Weldania.Extractor;
using Weldania.Extractor.StringExtractor;
using Xunit;

namespace Weldania.Tests
{
    public class LinkSelectionTests
    {
        /// <summary>
        /// Holds every case the tests need: a body background, a link and an img with both src and
        /// lowsrc in the nav div, and in the main div an absolute URL with one slash after the
        /// scheme and a relative one with a newline inside.
        /// </summary>
        const string Page = "<html><body background='bg.png'><div class='topnav bar'><a href='/n1'>News one</a><img src='i.png' lowsrc='l.png'/></div>"
            + "<div class='main'><a href='http:/127.0.0.1/fixed'>Fixed</a><a href='p2\n.html'>Other</a></div></body></html>";
        static readonly Uri Base = new Uri("http://127.0.0.1/dir/page.html");

        static HtmlNode Root()
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(Page);
            return doc.DocumentNode;
        }

        /// <summary>
        /// The XPath selects every div under the context node, and the single profile keeps those
        /// with the given class; the tests expect 'nav' to pick the div whose class is 'topnav
        /// bar'.
        /// </summary>
        static TagPattern Divs(string cls)
        {
            var profile = new TagProfile { Name = "div" };
            profile.AddAttribute("class", cls);
            // The tests below still match on the first value, so this second entry under the same
            // key does not stop a match.
            profile.AddAttribute("class", "ignored");
            var pattern = new TagPattern { XPath = new XPath { Path = ".//div" } };
            pattern.TagProfiles.Add(profile);
            return pattern;
        }

        [Fact]
        public void InnerUriListResolvesEveryLinkAttribute()
        {
            // The expected order follows the page, with the img's lowsrc before its src; the
            // single-slash URL resolves to /fixed at the host root, and the newline in p2.html is
            // dropped.
            Assert.Equal(new[] { "/dir/bg.png", "/n1", "/dir/l.png", "/dir/i.png", "/fixed", "/dir/p2.html" }.Select(p => "http://127.0.0.1" + p),
                HtmlNodeHelper.GetInnerUriList(Base, Page).Select(u => u.AbsoluteUri));

            var writer = new StringWriter();
            // WriteNode prints upper-case tag names with attribute names only, indents two more
            // spaces per level, and closes an empty element with ' />'.
            HtmlNodeHelper.WriteNode(Root(), writer, 0);
            Assert.StartsWith("  <HTML>" + Environment.NewLine + "    <BODY BACKGROUND>" + Environment.NewLine + "      <DIV CLASS>", writer.ToString());
            Assert.Contains("<IMG SRC LOWSRC />", writer.ToString());

            var nav = HtmlParser.GetRootXPathNavigator(Page);
            Assert.Equal("News one", nav.SelectSingleNode("//a").Value);
        }

        [Fact]
        public void PatternsAndProfilesNarrowTheLinks()
        {
            // Restricted to the nav div, the body background and both main links drop out.
            var nav = new InnerUrlExtractor();
            nav.TagPatterns.Add(Divs("nav"));
            Assert.Equal(new[] { "/n1", "/dir/l.png", "/dir/i.png" }, nav.ExtractLinks(Base, Root()).Select(c => c.Uri.AbsolutePath));
            Assert.Equal("/n1", nav.ExtractSingleLink(Base, Root()).Uri.AbsolutePath);

            // An entry matcher whose only pattern fits none of the URLs filters out every link, so
            // the list is empty and the single link null.
            nav.EntryMatcher = new UrlEntryMatcher();
            nav.EntryMatcher.UrlPatterns.Add(new Regex("/other/"));
            Assert.Empty(nav.ExtractLinks(Base, Root()));
            Assert.Null(nav.ExtractSingleLink(Base, Root()));
            Assert.False(nav.Match(null));

            // The main div's inner text is 'FixedOther', which starts with 'Fixed', so the profile
            // passes and both of its links are kept.
            var text = Divs("main");
            text.TagProfiles[0].InnerTextPattern = new TextPattern("^Fixed");
            var main = new InnerUrlExtractor();
            main.TagPatterns.Add(text);
            var both = new LinkMatcher();
            both.LinkExtractors.Add(nav);
            both.LinkExtractors.Add(main);
            // The nav extractor still rejects everything through its entry matcher, so both links
            // come from main.
            Assert.Equal(new[] { "/fixed", "/dir/p2.html" }, both.Match(Base, Root()).Select(c => c.Uri.AbsolutePath));
            Assert.Empty(both.Match(Base, null));
            // This profile is the one main uses, so denying all text leaves neither extractor with
            // a link.
            text.TagProfiles[0].InnerTextPattern = TextPattern.DenyAll;
            Assert.Null(both.MatchSingle(Base, Root()));

            var matcher = new TagMatcher();
            // With no patterns, Match throws instead of returning an empty list.
            Assert.Throws<Exception>(() => matcher.Match(Root()));
            matcher.TagPatterns.Add(Divs("nav"));
            // This pattern has no profile and selects both divs; the expected 2 nodes and 3 + 2
            // links show the nav div, chosen by both patterns, counted once.
            matcher.TagPatterns.Add(new TagPattern { XPath = new XPath { Path = ".//div" } });
            Assert.Equal(2, matcher.Match(Root()).Count);
            Assert.Equal(5, matcher.GetMatchedLinks(Base, Root()).Count);
        }

        [Fact]
        public void PagePredicatePassesOrDeniesOnAMatch()
        {
            var matcher = new TagMatcher();
            matcher.TagPatterns.Add(Divs("nav"));
            // The default mode passes a page when the matcher finds a node; Deny reverses that,
            // and without a matcher Deny fails while the default passes.
            Assert.True(new PagePredicate { Matcher = matcher }.Pass(Root()));
            Assert.False(new PagePredicate { Matcher = matcher, Mode = PagePredicate.PredicateMode.Deny }.Pass(Root()));
            matcher.TagPatterns[0] = Divs("absent");
            Assert.False(new PagePredicate { Matcher = matcher }.Pass(Root()));
            Assert.False(new PagePredicate { Mode = PagePredicate.PredicateMode.Deny }.Pass(Root()));
            Assert.True(new PagePredicate().Pass(Root()));
            Assert.True(TextPattern.PassAll.Match("x"));
        }

        [Fact]
        public void UrlContextsAreEqualByUriModeAndRequest()
        {
            var a = new UrlContext(new Uri("http://127.0.0.1/x"));
            var b = new UrlContext(new Uri("http://127.0.0.1/x"));
            Assert.Equal(a, b);
            // Setting 'z' twice keeps its last value, and the request string lists 'k' before 'z',
            // not in the order they were added.
            a.AddOrReplaceRequest("z", "1");
            a.AddOrReplaceRequest("k", "0");
            a.AddOrReplaceRequest("z", "2");
            Assert.Equal("k=0&z=2", a.GetRequestString());
            Assert.NotEqual(a, b);
            // b adds the same pairs in the other order and still equals a, with the same hash
            // code.
            b.AddOrReplaceRequest("z", "2");
            b.AddOrReplaceRequest("k", "0");
            Assert.Equal(a, b);
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            // The mode takes part in equality; ToString joins URI, mode and request string with
            // '|'.
            b.RequestMode = RequestMode.Post;
            Assert.NotEqual(a, b);
            Assert.Equal("http://127.0.0.1/x|Post|k=0&z=2", b.ToString());
            Assert.Throws<ArgumentNullException>(() => new UrlContext(null));
        }
    }

    public class StringExtractionTests
    {
        [Fact]
        public void ExtractorsTakeTheTextBetweenMarkers()
        {
            // Extract takes the text between the first start marker and the next end marker, so
            // '[zz]' is never reached; a missing marker on either side gives null.
            Assert.Equal("xy", StringClassHelper.Extract("a[xy]b[zz]", "[", "]"));
            Assert.Null(StringClassHelper.Extract("a[xy", "[", "]"));
            Assert.Null(StringClassHelper.Extract("axy]", "[", "]"));

            var item = new ItemExtractor();
            item.Add(StringExtractorFactory.CreateSimpleStringExtractor("title", "<t>", "</t>"));
            item.Add(StringExtractorFactory.CreateSimpleStringExtractor("missing", "<m>", "</m>"));
            item.Add(new EmptyStringExtractor { Name = "empty" });
            // The 'missing' extractor finds no markers and leaves no key, while the empty one
            // still adds its key; 'empty' comes before 'title', the reverse of the order they were
            // added.
            var found = item.Extract("<t>Hello</t>");
            Assert.Equal(new[] { "empty", "title" }, found.Keys);
            Assert.Equal("Hello", found["title"]);
            Assert.Throws<ArgumentNullException>(() => item.Add(null));
        }
    }

    public class RuleTests
    {
        /// <summary>
        /// The parsers take a navigator standing on the rule element, so this moves from the
        /// document root to its first child.
        /// </summary>
        static XPathNavigator Rule(string xml)
        {
            var nav = new XPathDocument(new StringReader(xml)).CreateNavigator();
            nav.MoveToFirstChild();
            return nav;
        }

        [Fact]
        public void PipesParseFromRuleXmlAndRunInTurn()
        {
            // Each regex and replacement sits inside double quotes; the space outside the quotes
            // is dropped, as is the space around the template.
            IStringPipe[] pipes =
            {
                RegexTextReplacer.Parse(Rule("<replace><old>\"(\\d+)\"</old><new> \"#$1\" </new></replace>")),
                TextSplitter.Parse(Rule("<splitter>,</splitter>")),
                TemplateTextReplacer.Parse(Rule("<template> [{0}] </template>"))
            };
            // Traced: 'a1,b22' becomes 'a#1,b#22', the splitter cuts it at the comma, and the
            // template wraps each part as '[a#1]'; the null entry does not reach the output.
            var texts = new[] { "a1,b22", null, "c" } as System.Collections.Generic.ICollection<string>;
            foreach (var pipe in pipes)
                texts = pipe.Handle(texts);
            Assert.Equal(new[] { "[a#1]", "[b#22]", "[c]" }, texts);
            Assert.Equal(".//a", XPath.Parse(Rule("<xpath> .//a </xpath>")).Path);
            Assert.Equal("plain", new TemplateTextReplacer().Replace("plain"));
        }

        [Fact]
        public void MalformedRulesThrowRuleParseException()
        {
            // An unquoted pattern, empty quoted values and an element of the wrong name are each
            // rejected with either exception type.
            foreach (var bad in new[] { "<replace><old>1</old><new>\"2\"</new></replace>", "<replace><old>\"\"</old><new>\"\"</new></replace>", "<other/>" })
            {
                Exception ex = Record.Exception(() => RegexTextReplacer.Parse(Rule(bad)));
                Assert.True(ex is RuleParseException || ex is ArgumentException, bad);
            }
            var parse = Assert.Throws<RuleParseException>(() => TextSplitter.Parse(Rule("<split/>")));
            Assert.Equal("Rule file parse error: ", parse.Message);
            Assert.Throws<RuleParseException>(() => TemplateTextReplacer.Parse(Rule("<tpl/>")));
            Assert.Throws<RuleParseException>(() => XPath.Parse(Rule("<path/>")));
            Assert.Throws<NullReferenceException>(() => RegexTextReplacer.Parse(Rule("<replace><old>\"1\"</old></replace>")));
            Assert.Equal("x", ExceptionFactory.CreateCrawlException("x").Message);
        }

        [Fact]
        public void DefaultRulesDocIsReadFromGlobalRulePath()
        {
            // The rule path is static Util state, so it points at a temporary file only for this
            // block and is reset afterwards; once reset, reading the default rules throws.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<rules><rule name='r1' ns:kind='k' xmlns:ns='urn:x'/></rules>");
            Util.GlobalRulePath = path;
            try
            {
                var rule = Util.GetDefaultRulesDoc().CreateNavigator().SelectSingleNode("/rules/rule");
                Assert.Equal("r1", Util.GetAttribute(rule, "name"));
                // A missing attribute reads as an empty string, not null.
                Assert.Equal("", Util.GetAttribute(rule, "missing"));
            }
            finally
            {
                Util.GlobalRulePath = string.Empty;
                File.Delete(path);
            }
            Assert.ThrowsAny<Exception>(() => Util.GetDefaultRulesDoc());
        }
    }

    public class PluginTests
    {
        class Hidden
        {
            Hidden() { }
        }

        class NoDefault
        {
            public NoDefault(int x) { }
        }

        [Fact]
        public void AssemblyManagerCreatesTypesByFullName()
        {
            // Types are found by full name in the added assemblies; WriteTo starts with the
            // assembly's full name.
            var manager = new AssemblyManager();
            manager.Add(typeof(TextSplitter).Assembly);
            var writer = new StringWriter();
            manager.WriteTo(writer);
            Assert.StartsWith("Weldania.Extractor,", writer.ToString());
            Assert.IsType<TextSplitter>(manager.Create<IStringPipe>("Weldania.Extractor.TextSplitter"));
            // Extra arguments go to the constructor; without them, below, RegexTextReplacer fails
            // with 'creation failed'.
            Assert.IsType<RegexTextReplacer>(manager.Create<IStringPipe>("Weldania.Extractor.RegexTextReplacer", "a", "b"));
            // Every failure is a TypeLoadException: an unknown name, a type that is not an
            // IStringPipe, or a constructor that cannot take the given arguments.
            Assert.Contains("does not exist", Assert.Throws<TypeLoadException>(() => manager.Create<IStringPipe>("Weldania.Extractor.Nothing")).Message);
            Assert.Contains("can't be converted", Assert.Throws<TypeLoadException>(() => manager.Create<IStringPipe>("Weldania.Extractor.Crawler")).Message);
            Assert.Contains("creation failed", Assert.Throws<TypeLoadException>(() => manager.Create<IStringPipe>("Weldania.Extractor.RegexTextReplacer")).Message);
        }

        [Fact]
        public void UtilLoadsTheOptionalPluginBesideTheProgram()
        {
            // Compiles a small IStringPipe into a DLL beside the test binaries, where Util.Init is
            // expected here to load it into PluginAssemblyManager; the file is deleted afterwards.
            string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Orc.Extractor.Plugin.dll");
            var options = new CompilerParameters(new[] { typeof(IStringPipe).Assembly.Location, "System.dll" }, plugin);
            var source = "namespace Plugin { public class Upper : Weldania.Extractor.IStringPipe { "
                + "public System.Collections.Generic.ICollection<string> Handle(System.Collections.Generic.ICollection<string> s) "
                + "{ var r = new System.Collections.Generic.List<string>(); foreach (var t in s) r.Add(t.ToUpper()); return r; } } }";
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.Empty(result.Errors);
            try
            {
                Util.Init();
                var pipe = Util.PluginAssemblyManager.Create<IStringPipe>("Plugin.Upper");
                Assert.Equal(new[] { "AB" }, pipe.Handle(new[] { "ab" }));
                var writer = new StringWriter();
                Util.PluginAssemblyManager.WriteTo(writer);
                // The plugin assembly must be listed exactly once.
                Assert.Equal(1, writer.ToString().Split('\n').Count(l => l.StartsWith("Orc.Extractor.Plugin")));
            }
            finally
            {
                File.Delete(plugin);
            }
        }

        [Fact]
        public void SingletonMakesOneInstanceThroughAnyDefaultConstructor()
        {
            // Singleton reaches Hidden's private parameterless constructor, and both reads give
            // one object.
            Assert.Same(Singleton<Hidden>.Instance, Singleton<Hidden>.Instance);
            Assert.NotNull(Singleton<ExtractorConfig>.Instance);
            // NoDefault has only a constructor taking an int, so Instance throws.
            Assert.Contains("no default constructor", Assert.Throws<Exception>(() => Singleton<NoDefault>.Instance).Message);
        }
    }
}
