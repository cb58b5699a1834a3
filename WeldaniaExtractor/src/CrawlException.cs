/*
 * Exception raised by the crawler, carrying only a message.
 */
using System;

namespace Weldania.Extractor
{
    /// <summary>
    /// 爬虫异常
    /// </summary>
    public class CrawlException : Exception
    {
        public CrawlException(string msg)
            : base(msg)
        {
        }
    }
}
