/*
 * Base for link extractors: Match accepts a page URI through an optional UrlEntryMatcher, and
 * subclasses implement ExtractLinks to pull UrlContext entries out of an HTML node.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Xml.Xsl;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    public abstract class BaseLinkExtractor : ILinkExtractor
    {
        public UrlEntryMatcher EntryMatcher
        {
            get;
            set;
        }

        public bool Match(Uri entryUri)
        {
            if (entryUri == null)
            {
                return false;
            }

            // When no matcher is configured, every non-null URI is accepted.
            if (EntryMatcher==null)
            {
                return true;
            }

            return EntryMatcher.Match(entryUri);
        }

        public abstract IList<UrlContext> ExtractLinks(Uri baseUri, HtmlNode node);        
    }
}
