/*
 * Extracts links from a page only when its base URI passes the entry matcher. Starting from the
 * given node, TagPatterns are applied in order as successive filters, with each pattern's matches
 * feeding the next. Every URI found under the surviving nodes is wrapped in a GET UrlContext.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Xml.Xsl;
using HtmlAgilityPack;

namespace Weldania.Extractor
{    
    public class InnerUrlExtractor : BaseLinkExtractor
    {

        public IList<TagPattern> TagPatterns
        {
            get;
            protected set;
        }

        public InnerUrlExtractor()
        {
            TagPatterns = new List<TagPattern>();
        }

        public override IList<UrlContext> ExtractLinks(Uri baseUri, HtmlNode node)
        {
            IList<UrlContext> uriList = new List<UrlContext>();

            // A rejected page yields an empty list, never null.
            if (!Match(baseUri))
            {
                return uriList;
            }

            // Try to extract from node iteself
            IList<HtmlNode> matchedNodeList = new List<HtmlNode>();
            matchedNodeList.Add(node);

            if (TagPatterns!=null)
            {
                foreach (TagPattern tagPattern in TagPatterns)
                {
                    // Each pattern narrows the previous result: with patterns A then B, B searches
                    // only inside the nodes A matched. An empty list keeps just the original node.
                    matchedNodeList = tagPattern.Match(matchedNodeList);
                }
            }
            
            foreach (HtmlNode curNode in matchedNodeList)
            {
                var list = HtmlNodeHelper.GetInnerUriList(baseUri, curNode);
                foreach (Uri tmpUri in list)
                {
                    if (tmpUri != null)
                    {
                        uriList.Add(new UrlContext(tmpUri));
                    }
                }
            }

            return uriList;
        }

        /// <summary>
        /// Returns the first link in document order, or null when there is none.
        /// </summary>
        public UrlContext ExtractSingleLink(Uri baseUri, HtmlNode node)
        {
            IList<UrlContext> links = ExtractLinks(baseUri, node);
            if (links == null || links.Count == 0)
            {
                return null;
            }

            return links[0];
        }
    }    
}
