/*
 * Runs every configured link extractor over the same node and joins their results in extractor
 * order; MatchSingle takes the first link found.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Xml.Xsl;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    public class LinkMatcher
    {        
        public IList<ILinkExtractor> LinkExtractors
        {
            get;
            set;
        }

        public LinkMatcher()
        {
            LinkExtractors = new List<ILinkExtractor>();
        }

        public IList<UrlContext> Match(Uri baseUri, HtmlNode node)
        {
            IList<UrlContext> list = new List<UrlContext>();

            // A null node returns an empty list before any extractor runs.
            if (node==null)
            {
                return list;
            }

            foreach (ILinkExtractor extractor in LinkExtractors)
            {
                IList<UrlContext> tmpList = extractor.ExtractLinks(baseUri, node);
                // With exactly one extractor, its list is returned as is, possibly null and not
                // copied; with several extractors, null results are skipped.
                if (LinkExtractors.Count==1)
                {
                    return tmpList;
                }

                if (tmpList != null)
                {
                    foreach (UrlContext item in tmpList)
                    {
                        list.Add( item);
                    }
                }
            }

            return list;
        }

        public UrlContext MatchSingle(Uri baseUri, HtmlNode node)
        {
            IList<UrlContext> list = Match(baseUri, node);
            // Covers both a null result from a single extractor and an empty list.
            if (list == null || list.Count == 0)
            {
                return null;
            }
            return list[0];
        }
    }
}
