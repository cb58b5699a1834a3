    /*
     * Parses an HTML string with HtmlAgilityPack and returns an XPath navigator placed at the
     * document root, ready for XPath queries over the markup.
     */
    using System.Xml.XPath;
    using HtmlAgilityPack;

    namespace Weldania.Extractor
    {
        public class HtmlParser
        {
            public static XPathNavigator GetRootXPathNavigator(string html)
            {
                HtmlDocument hap = new HtmlDocument();
                hap.LoadHtml(html);
                XPathNavigator nav = hap.CreateNavigator();
                nav.MoveToRoot();
                return nav;
            }
        }
    }
