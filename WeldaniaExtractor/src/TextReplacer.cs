/*
 * Stages for a string pipeline. Replacers rewrite each input string one for one, either by regex
 * substitution or by formatting it into a template, and the splitter breaks each string into
 * pieces. Handle on every stage skips null items and returns a new list, so stages can be chained
 * output to input. Each stage also has a Parse method that builds it from a rule element named
 * replace, template or splitter.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace Weldania.Extractor
{
    public abstract class BaseTextReplacer : IStringPipe
    {
        protected BaseTextReplacer()
        {
        }

        public abstract string Replace(string inputString);

        /// <summary>
        /// Output follows the input's order, and null entries are dropped, so the result can be
        /// shorter than the input.
        /// </summary>
        public ICollection<string> Handle(ICollection<string> inputStrings)
        {
            IList<string> list = new List<string>();
            if (inputStrings != null)
            {
                foreach (var text in inputStrings)
                {
                    if (text != null)
                    {
                        list.Add(this.Replace(text));
                    }
                }
            }

            return list;
        }
    }

    public class RegexTextReplacer : BaseTextReplacer
    {
        public Regex OldStringPattern
        {
            get;
            private set;
        }

        public String NewString
        {
            get;
            private set;
        }

        public RegexTextReplacer(String oldString, String newString)
        {
            if (oldString == null)
            {
                throw new ArgumentNullException("oldString");
            }

            // An empty pattern is refused because it would match at every position.
            if (oldString == String.Empty)
            {
                throw new ArgumentException("oldString is an empty string");
            }

            if (newString == null)
            {
                throw new ArgumentNullException("newString");
            }

            this.OldStringPattern = new Regex(oldString);
            this.NewString = newString;
        }

        public override string Replace(string inputString)
        {
            if (inputString == null)
            {
                throw new ArgumentNullException("inputString");
            }

            if (this.OldStringPattern == null || this.NewString == null)
            {
                return inputString;
            }

            // NewString can use substitutions, e.g. pattern "(\d+)px" with "$1" turns "12px" into
            // "12".
            return this.OldStringPattern.Replace(inputString, this.NewString);
        }

        public static RegexTextReplacer Parse(XPathNavigator nav)
        {
            if (nav == null)
            {
                throw new ArgumentNullException();
            }

            if (!nav.Name.Equals("replace"))
            {
                throw ExceptionFactory.CreateRuleParseException(string.Empty);
            }

            // The old and new child elements must hold text wrapped in double quotes. Trim runs
            // before the quotes are removed, so spaces inside the quotes survive.
            String oldStringText = nav.SelectSingleNode("old").Value.Trim();
            String newString = nav.SelectSingleNode("new").Value.Trim();
            String oldString = RegexTextReplacer.GetNakedString(oldStringText);
            newString = RegexTextReplacer.GetNakedString(newString);

            return new RegexTextReplacer(oldString, newString);
        }

        /// <summary>
        /// Remove the '"' in the given string.
        /// </summary>
        private static string GetNakedString(string rawPattern)
        {
            if (string.IsNullOrEmpty(rawPattern) || rawPattern.Length < 2)
            {
                throw ExceptionFactory.CreateRuleParseException(string.Empty);
            }

            // For the four characters quote, x, space, quote, the result is x followed by a space.
            // A bare pair of quotes gives an empty string, which the constructor then rejects for
            // old.
            if (rawPattern[0] != '\"'
                || rawPattern[rawPattern.Length - 1] != '\"')
            {
                throw ExceptionFactory.CreateRuleParseException(string.Empty);
            }

            return rawPattern.Substring(1, rawPattern.Length - 2);
        }
    }

    public class TemplateTextReplacer : BaseTextReplacer
    {
        public String Template
        {
            get;
            set;
        }

        public override string Replace(string inputString)
        {
            // A null or empty template passes the input through unchanged.
            if (!string.IsNullOrEmpty(Template))
            {
                // Uses composite format, e.g. template "item-{0}.html" with input "5" gives
                // "item-5.html"; literal braces must be doubled or Format throws.
                return string.Format(Template, inputString);
            }
            return inputString;
        }

        public static TemplateTextReplacer Parse(XPathNavigator nav)
        {
            if (nav == null)
            {
                throw new ArgumentNullException();
            }

            if (nav.Name != "template")
            {
                throw ExceptionFactory.CreateRuleParseException(string.Empty);
            }

            return new TemplateTextReplacer
            {
                Template = nav.Value.Trim()
            };
        }
    }

    public class TextSplitter : IStringPipe
    {
        public String[] Splitters
        {
            get;
            set;
        }

        public ICollection<string> Handle(ICollection<string> inputStrings)
        {
            IList<string> list = new List<string>();
            if (inputStrings != null)
            {
                foreach (var text in inputStrings)
                {
                    if (text != null)
                    {
                        // Empty pieces are dropped, so "a,,b" split on "," gives "a" and "b". A
                        // null Splitters array makes String.Split split on whitespace.
                        string[] strArray = text.Split(this.Splitters, StringSplitOptions.RemoveEmptyEntries);
                        if (strArray != null)
                        {
                            foreach (var text2 in strArray)
                            {
                                list.Add(text2);
                            }
                        }
                    }
                }
            }

            return list;
        }

        public static TextSplitter Parse(XPathNavigator nav)
        {
            if (nav == null)
            {
                throw new ArgumentNullException();
            }

            if (!nav.Name.Equals("splitter"))
            {
                throw ExceptionFactory.CreateRuleParseException(string.Empty);
            }

            TextSplitter returnValue = new TextSplitter
            {
                Splitters = new string[1]
            };
            // The element's full untrimmed text becomes the only separator, so whitespace or
            // newlines around it in the rule are part of the separator.
            returnValue.Splitters[0] = nav.Value;
            return returnValue;
        }
    }
}
