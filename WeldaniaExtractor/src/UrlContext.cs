/*
 * Describes one request: target URI, GET or POST, and request parameters kept sorted by key.
 * Equality and hashing both go through ToString, which renders the URI, mode and parameters, so
 * contexts with the same values compare equal and hash alike and can be deduplicated in sets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.XPath;
using System.Xml.Xsl;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    public enum RequestMode
    {
        Get,
        Post
    }

    public class UrlContext
    {
        public Uri Uri
        {
            get;
            private set;
        }

        public RequestMode RequestMode
        {
            get;
            set;
        }

        public SortedList<string, string> Request
        {
            get;
            set;
        }

        /// <summary>
        /// A new context defaults to GET with no parameters.
        /// </summary>
        public UrlContext(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            Uri = uri;
            this.RequestMode = RequestMode.Get;
            Request = new SortedList<string, string>();
        }

        public void AddOrReplaceRequest(string key, string value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // An existing key's value is replaced, so each key appears at most once.
            if (Request.ContainsKey(key))
            {
                Request[key] = value;
            }
            else
            {
                Request.Add(key, value);
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            UrlContext anotherContext = obj as UrlContext;
            if (anotherContext == null)
            {
                return false;
            }

            if (!Uri.Equals(anotherContext.Uri))
            {
                return false;
            }

            if (!this.RequestMode.Equals(anotherContext.RequestMode))
            {
                return false;
            }

            // This is a shortcut for the case with no parameters; otherwise the full string forms
            // are compared.
            if (this.Request.Count == 0 && anotherContext.Request.Count == 0)
            {
                return true;
            }

            return ToString().Equals(anotherContext.ToString());
        }

        /// <summary>
        /// Example: a GET with a=1 and b=2 renders as the absolute URI followed by
        /// "|Get|a=1&amp;b=2".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            if (Uri != null)
                sb.Append(Uri.AbsoluteUri).Append("|");
            sb.Append(this.RequestMode.ToString()).Append("|").Append(this.GetRequestString());

            return sb.ToString();
        }

        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        public string GetRequestString()
        {
            if (Request.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            int i = 0;
            // Pairs come out in key order, so insertion order does not change the string or
            // equality, and values are not URL-encoded.
            foreach (var keyPair in Request)
            {
                // & goes only between pairs, never before the first one.
                if (i != 0)
                {
                    sb.Append("&");
                }
                sb.Append(keyPair.Key).Append("=").Append(keyPair.Value);

                i++;
            }
            return sb.ToString();
        }

    }
}
