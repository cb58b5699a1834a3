/*
 * Contract for link extractors: an optional entry matcher decides through Match which page URIs
 * apply, and ExtractLinks returns UrlContext entries found under a node.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Xml.Xsl;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    public interface ILinkExtractor
    {
        UrlEntryMatcher EntryMatcher
        {
            get;
            set;
        }

        bool Match(Uri entryUri);

        IList<UrlContext> ExtractLinks(Uri baseUri, HtmlNode node);
    }    
}
