/*
 * Holds the serializable crawl settings: seed URLs, URL regex patterns, a depth limit and a
 * queue-size limit. Its helpers test the limits and compile the patterns into a UrlEntryMatcher.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Text.RegularExpressions;

namespace Weldania.Extractor
{
    /// <summary>
    /// 配置
    /// </summary>
    [Serializable]
    public class ExtractorConfig
    {
        /// <summary>
        /// 爬虫的种子
        /// </summary>
        public List<string> StartUrls { get; set; }

        /// <summary>
        /// url 匹配器
        /// </summary>
        public List<string> UrlMatchers { get; set; }

        /// <summary>
        /// 最大深度
        /// </summary>
        public int MaxDeep { get; set; }

        /// <summary>
        /// 最大页面数
        /// </summary>
        public int MaxPageCount { get; set; }

        /// <summary>
        /// ctor
        /// </summary>
        public ExtractorConfig()
        {
            StartUrls = new List<string>();
            UrlMatchers = new List<string>();
            // Setting either limit to 0 or below turns that check off, since both overload tests
            // require a positive maximum.
            MaxDeep = 10;
            MaxPageCount = 1000;
        }

        /// <summary>
        /// 测试深度是否溢出
        /// </summary>
        /// <param name="deep"></param>
        /// <returns></returns>
        public bool DeepOverload(int deep)
        {
            // For example, with MaxDeep 10, a depth of 9 gives false and a depth of 10 gives true.
            return MaxDeep > 0 && deep >= MaxDeep;
        }

        /// <summary>
        /// 测试计数是否溢出
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public bool PageCountOverload(int count)
        {
            // CrawlerJob passes its current queue length here, so this limits pending URLs, not
            // pages already crawled.
            return MaxPageCount > 0 && count >= MaxPageCount;
        }

        /// <summary>
        /// 创建Url匹配器实例
        /// </summary>
        /// <returns></returns>
        public UrlEntryMatcher CreateUrlMatcher()
        {
            UrlEntryMatcher urlMatcher = new UrlEntryMatcher();
            foreach (var item in this.UrlMatchers)
            {
                // Each pattern is compiled with default options, so matching is case-sensitive. An
                // invalid pattern throws here, and CheckPattern can test for that beforehand.
                urlMatcher.UrlPatterns.Add(new Regex(item));
            }

            return urlMatcher;
        }

        /// <summary>
        /// 检查Url字符串合法性
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool CheckUri(string url)
        {
            try
            {
                // The Uri constructor throws on a malformed or relative string, so reaching the
                // comparison means the string parsed, and the null test is always true.
                return new Uri(url) != null;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// 检查正则表达式字符串合法性
        /// </summary>
        /// <param name="pattern"></param>
        /// <returns></returns>
        public static bool CheckPattern(string pattern)
        {
            try
            {
                return new Regex(pattern) != null;
            }
            catch { }

            return false;
        }
    }
}
