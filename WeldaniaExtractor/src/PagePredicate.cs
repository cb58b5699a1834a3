/*
 * Decides whether a page node passes. The TagMatcher reports whether any node matches, and Mode
 * either keeps that answer (Pass) or inverts it (Deny).
 */
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Xml.Xsl;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    public class PagePredicate
    {
        public enum PredicateMode
        {
            Pass,
            Deny
        }

        public PredicateMode Mode
        {
            get;
            set;
        }

        public TagMatcher Matcher
        {
            get;
            set;
        }

        public bool Pass(HtmlNode node)
        {
            // Without a matcher, Pass mode accepts everything and Deny mode rejects everything.
            if (Matcher==null)
            {
                return Mode==PredicateMode.Pass;
            }

            bool result = Matcher.Match(node).Count > 0;
            if (Mode==PredicateMode.Pass)
            {
                return result;
            }
            else
            {
                return !result;
            }
        }
    }
}
