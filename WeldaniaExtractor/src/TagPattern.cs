/*
 * Node-matching rules for HTML. A TagPattern selects nodes by XPath and keeps those that satisfy
 * at least one TagProfile, which checks tag name, required attributes and an inner-text regex.
 * TagMatcher joins several patterns' results without duplicate nodes and can turn the matched
 * nodes into resolved URIs through HtmlNodeHelper. TextPattern wraps a regex and has shared
 * always-false and always-true variants, and XPath holds the selector parsed from an xpath rule
 * element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    public class XPath
    {
        public String Path
        {
            get;
            set;
        }

        public static XPath Parse(XPathNavigator nav)
        {
            if (nav==null)
            {
                throw new ArgumentNullException("nav");
            }

            // The rule element must be named exactly xpath; any other name fails with a rule parse
            // exception.
            if (!nav.Name.Equals("xpath"))
            {
                throw ExceptionFactory.CreateRuleParseException(string.Empty);
            }

            return new XPath
            {
                Path = nav.Value.Trim()
            };
        }
    }

    public class TagMatcher
    {
        public IList<TagPattern> TagPatterns
        {
            get;
            set;
        }

        public TagMatcher()
        {
            TagPatterns = new List<TagPattern>();
        }

        public IList<HtmlNode> Match(HtmlNode node)
        {
            IList<HtmlNode> list = new List<HtmlNode>();
            if (node == null)
            {
                return list;
            }

            // A null node yields an empty list, but a matcher with no patterns throws, so callers
            // such as PagePredicate need at least one pattern configured.
            if (TagPatterns == null || TagPatterns.Count == 0)
            {
                throw new Exception("No TagPatterns to match.");
            }

            foreach (TagPattern tagPattern in TagPatterns)
            {
                IList<HtmlNode> tmpList = tagPattern.Match(node);
                foreach (HtmlNode tmpNode in tmpList)
                {
                    // Contains is a linear scan; it keeps first-seen order and drops nodes that
                    // more than one pattern matched.
                    if (!list.Contains(tmpNode))
                    {
                        list.Add(tmpNode);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Duplicate URIs from different nodes are kept, since Match removed only duplicate nodes.
        /// </summary>
        public IList<Uri> GetMatchedLinks(Uri baseUri, HtmlNode node)
        {
            IList<Uri> uriList = new List<Uri>();
            IList<HtmlNode> list = this.Match(node);
            foreach (HtmlNode curNode in list)
            {
                IList<Uri> tmpList = HtmlNodeHelper.GetInnerUriList(baseUri, curNode);
                foreach (Uri tmpUri in tmpList)
                {
                    if (tmpUri != null)
                    {
                        uriList.Add(tmpUri);
                    }
                }
            }

            return uriList;
        }
    }

    public class TagPattern
    {
        public XPath XPath
        {
            get;
            set;
        }

        public IList<TagProfile> TagProfiles
        {
            get;
            set;
        }

        public TagPattern()
        {
            TagProfiles = new List<TagProfile>();
        }      

        public virtual IList<HtmlNode> Match(HtmlNode node)
        {
            IList<HtmlNode> list = new List<HtmlNode>();

            if (node == null)
            {
                return list;
            }

            // The path is evaluated relative to node, so a path starting with // searches the
            // whole document while .// stays under node. XPath must be set before matching.
            HtmlNodeCollection col = node.SelectNodes(this.XPath.Path);
            if (col == null)
            {
                return list;
            }

            foreach (HtmlNode curNode in col)
            {
                // Match profile
                if (this.MatchTagProfiles(curNode))
                {
                    list.Add(curNode);
                }
            }

            return list;
        }

        /// <summary>
        /// Applies Match to each node and joins the results without removing duplicates, so nested
        /// input nodes can yield the same node twice.
        /// </summary>
        public IList<HtmlNode> Match(IList<HtmlNode> nodeList)
        {
            // Null input returns null rather than an empty list.
            if (nodeList==null)
            {
                return null;
            }

            IList<HtmlNode> retList = new List<HtmlNode>();
            foreach (HtmlNode node in nodeList)
            {
                IList<HtmlNode> list = Match(node);
                if (list!=null)
                {
                    foreach (HtmlNode tmpNode in list)
                    {
                        retList.Add(tmpNode);
                    }
                }
            }

            return retList;
        }

        private bool MatchTagProfiles(HtmlNode node)
        {
            if (node == null)
            {
                return false;
            }

            // No profiles means every XPath hit is accepted; otherwise the profiles are
            // alternatives, and any one that matches is enough.
            if (TagProfiles == null || TagProfiles.Count==0)
            {
                return true;
            }
                        
            foreach (TagProfile profile in TagProfiles)
            {
                if (profile.Match(node))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class TagProfile
    {
        public string Name
        {
            get;
            set;
        }

        public IDictionary<string, string> Attributes
        {
            get;
            set;
        }

        public TextPattern InnerTextPattern
        {
            get;
            set;
        }

        public TagProfile()
        {
            Attributes = new Dictionary<string, string>();
        }

        /// <summary>
        /// Every check must pass: an exact, case-sensitive match on node.Name, then every listed
        /// attribute, then the inner-text regex if one is set.
        /// </summary>
        public bool Match(HtmlNode node)
        {
            if (node == null)
            {
                return false;
            }

            // Compare TagName
            if (!node.Name.Equals(this.Name))
            {
                return false;
            }

            // Compare Attribute
            if (Attributes!=null && Attributes.Count>0)
            {
                foreach (string key in Attributes.Keys)
                {
                    string value = Attributes[key];

                    HtmlAttribute attr = node.Attributes[key];
                    if (attr ==null)
                    {
                        return false;
                    }

                    // A null or empty expected value only requires the attribute to exist;
                    // otherwise the attribute value must contain it, e.g. expected "nav" matches
                    // class="main-nav".
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (attr.Value == null)
                        {
                            return false;
                        }

                        if (!attr.Value.Contains(value))
                        {
                            return false;
                        }
                    }
                }
            }

            if (InnerTextPattern!=null)
            {
                // InnerText includes the text of all descendants, so the regex sees the text of
                // the whole subtree.
                string text = node.InnerText;
                if(text==null)
                {
                    return false;
                }

                if (!InnerTextPattern.Match(text))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A name already present keeps its first value, and later calls with the same name are
        /// ignored.
        /// </summary>
        public void AddAttribute( string name, string value)
        {
            if (!Attributes.ContainsKey(name))
            {
                Attributes.Add(name, value);
            }
        }

    }

    public class TextPattern
    {
        /// <summary>
        /// Each variant passes a name to the base constructor, which compiles it as a regex, but
        /// overrides Match, so that regex is never used.
        /// </summary>
        public static readonly TextPattern DenyAll = new DenyAllTextPattern();
        public static readonly TextPattern PassAll = new PassAllTextPattern();

        private class DenyAllTextPattern : TextPattern
        {
            public DenyAllTextPattern()
                : base("DenyAll")
            { }

            public override bool Match(string text)
            {
                return false;
            }
        }

        private class PassAllTextPattern : TextPattern
        {
            public PassAllTextPattern()
                : base("PassAll")
            { }

            public override bool Match(string text)
            {
                return true;
            }
        }

        public Regex Pattern
        {
            get;
            private set;
        }

        /// <summary>
        /// The regex is compiled at once, so an invalid pattern fails at construction.
        /// </summary>
        public TextPattern(string pattern)
        {
            if (pattern==null)
            {
                throw new ArgumentNullException("pattern");
            }

            this.Pattern = new Regex(pattern);
        }

        public virtual bool Match(string text)
        {
            // IsMatch finds the pattern anywhere in the text unless the regex is anchored with ^
            // and $.
            return this.Pattern.IsMatch(text);
        }
    }
}
