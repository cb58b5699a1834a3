/*
 * Builds the two exception types, putting a fixed label in front of rule-parse messages and
 * passing crawl messages on unchanged.
 */
using System.Xml.XPath;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    /// <summary>
    /// 异常工厂
    /// </summary>
    public class ExceptionFactory
    {
        public static RuleParseException CreateRuleParseException(string msg)
        {
            msg = "Rule file parse error: " + msg;

            return new RuleParseException(msg);
        }

        public static CrawlException CreateCrawlException(string msg)
        {
            return new CrawlException(msg);
        }
    }
}
