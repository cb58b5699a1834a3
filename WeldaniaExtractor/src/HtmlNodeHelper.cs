/*
 * Collects absolute URIs from HTML. Text is first parsed into a document, or a node is given
 * directly. Every descendant element that carries href, lowsrc, src or background is selected, and
 * each of those attribute values is cleaned and resolved against the base URI. Results follow
 * document order, with one entry per attribute, and duplicates are kept. WriteNode separately
 * writes an indented outline of element and attribute names to a TextWriter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.IO;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    public class HtmlNodeHelper
    {
        public static List<Uri> GetInnerUriList(Uri baseUri, String htmlText)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(htmlText);

            return GetInnerUriList(baseUri, doc.DocumentNode);
        }

        public static List<Uri> GetInnerUriList(Uri baseUri, HtmlNode node)
        {
            List<Uri> list = new List<Uri>();

            // The .// path searches only descendants of node, not node itself, and SelectNodes can
            // give null when nothing matches, hence the check.
            HtmlNodeCollection col = node.SelectNodes(".//*[@background or @lowsrc or @src or @href]");

            if (col != null)
            {
                // One element can add up to four URIs, in the order href, lowsrc, src, background.
                foreach (HtmlNode linkNode in col)
                {
                    // 处理 href
                    GetUriFromNodeByAttributeName(list, baseUri, linkNode, "href");
                    // 处理 lowsrc 
                    GetUriFromNodeByAttributeName(list, baseUri, linkNode, "lowsrc");
                    // 处理 src
                    GetUriFromNodeByAttributeName(list, baseUri, linkNode, "src");
                    // 处理 background
                    GetUriFromNodeByAttributeName(list, baseUri, linkNode, "background");
                }
            }

            return list;
        }

        private static void GetUriFromNodeByAttributeName(ICollection<Uri> uriList, Uri baseUri, HtmlNode node, string attributeName)
        {
            string linkString = GetLinkString(node, attributeName);
            if (!String.IsNullOrEmpty(linkString))
            {
                // Whitespace at the ends and any embedded CR or LF are removed before resolving,
                // so a value split across lines, such as "a" newline "b.html", becomes "ab.html".
                Uri sourceUri = GetUri(baseUri, linkString.Trim().Replace("\r", "").Replace("\n", ""));

                if (sourceUri != null)
                {
                    uriList.Add(sourceUri);
                }
            }
        }

        private static string GetLinkString(HtmlNode node, string name)
        {
            HtmlAttribute att = node.Attributes[name];
            return (att == null) ? null : att.Value;
        }

        private static Uri GetUri(Uri baseUri, string relativeUri)
        {
            string text = relativeUri;
            if (text.Contains("http:/") && !text.Contains("http://"))
                text = text.Replace("http:/", "http://");
            Uri uri = null;
            if (Uri.TryCreate(text, UriKind.RelativeOrAbsolute, out uri))
            {
                return (uri.IsAbsoluteUri) ? uri : new Uri(baseUri, uri);
            }

            // This fallback runs when TryCreate fails; any exception is swallowed and null is
            // returned, and the caller skips null.
            try
            {
                return new Uri(baseUri, text);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// deep sets the indent at two spaces per level, and a document node writes nothing itself
        /// and passes deep + 1 to its children.
        /// </summary>
        public static void WriteNode(HtmlNode node, TextWriter writer, int deep)
        {
            string str = string.Empty;
            for (int i = 0; i < deep; ++i)
                str += "  ";

            switch (node.NodeType)
            {
                case HtmlNodeType.Document:
                    if (node.HasChildNodes)
                    {
                        foreach (HtmlNode cNode in node.ChildNodes)
                        {
                            WriteNode(cNode, writer, deep + 1);
                        }
                    }
                    break;

                case HtmlNodeType.Element:
                    // Only upper-cased element and attribute names are written, never attribute
                    // values.
                    string name = node.Name.ToUpper();
                    writer.Write(str + "<" + name);

                    if (node.Attributes != null)
                    {
                        foreach (HtmlAttribute attr in node.Attributes)
                        {
                            writer.Write(string.Format(" {0}", attr.Name.ToUpper()));
                        }
                    }

                    if (node.HasChildNodes)
                    {
                        writer.WriteLine(">");
                        foreach (HtmlNode cNode in node.ChildNodes)
                        {
                            WriteNode(cNode, writer, deep + 1);
                        }
                        writer.WriteLine(str + string.Format("</" + name + ">", name));
                    }
                    else
                    {
                        writer.WriteLine(" />");
                    }
                    break;

                // Text, comment and other node types are skipped, so no inner text appears in the
                // outline.
                default:
                    break;
            }
        }
    }
}
