/*
 * Pairs a URI with a Deep counter; the string constructor parses an absolute URL and throws on
 * text that is not a valid URI.
 */
using System;
using System.Xml.XPath;
using System.Xml.Xsl;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    public class UriRecord
    {
        public UriRecord(Uri uri)
        {
            this.Uri = uri;
        }

        public UriRecord(string url)
        {
            this.Uri = new Uri(url);
        }

        public Uri Uri
        {
            get;
            set;
        }

        public int Deep
        {
            get;
            set;
        }
    }    
}
