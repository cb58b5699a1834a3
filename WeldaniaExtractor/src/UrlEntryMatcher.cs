/*
 * Tests a URL against a list of regexes: a single match is enough to accept it, and an empty or
 * null list accepts nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace Weldania.Extractor
{
    public class UrlEntryMatcher
    {        
        public IList<Regex> UrlPatterns
        {
            get;
            set;
        }

        public UrlEntryMatcher()
        {
            UrlPatterns = new List<Regex>();
        }

        public bool Match(string url)
        {
            if (UrlPatterns == null)
            {
                return false;
            }

            foreach (Regex reg in UrlPatterns)
            {
                if (reg.IsMatch(url))
                {
                    return true;
                }
            }

            return false;
        }

        public bool Match(Uri uri)
        {
            // Matches against the Uri's string form, which may be unescaped, so patterns must fit
            // that form; uri must not be null.
            return Match(uri.ToString());
        }
    }    
}
