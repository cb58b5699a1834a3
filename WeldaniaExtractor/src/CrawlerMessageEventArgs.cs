using System;

namespace Weldania.Extractor
{
    /// <summary>
    /// Carries a free-text progress or failure line from CrawlerJob.
    /// </summary>
    public class CrawlerMessageEventArgs : EventArgs
    {
        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; private set; }
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="msg"></param>
        public CrawlerMessageEventArgs(string msg)
        {
            Message = msg;
        }
    }
}
