using System;

namespace Weldania.Extractor
{
    /// <summary>
    /// 网页抓取成功事件参数
    /// </summary>
    public class UriRecordTextCrawledOkEventArgs : EventArgs
    {
        /// <summary>
        /// 网页
        /// </summary>
        public UriRecord UriRecord { get; private set; }

        /// <summary>
        /// 抓取到的内容
        /// </summary>
        public string Content { get; internal set; }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="record"></param>
        /// <param name="content"></param>
        public UriRecordTextCrawledOkEventArgs(UriRecord record, string content)
        {
            // Content is empty, not null, when the fetch or decode failed.
            this.UriRecord = record;
            this.Content = content;
        }
    }
}
