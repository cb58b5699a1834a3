/*
 * Records URIs and answers whether a given URI has been recorded.
 */
using System;
using System.Xml.XPath;
using System.Xml.Xsl;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    public interface IUriRecordManager
    {
        void Add(Uri uri);

        bool Find(Uri uri);
    }
}
