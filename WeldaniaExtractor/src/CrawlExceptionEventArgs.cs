using System;

namespace Weldania.Extractor
{
    /// <summary>
    /// 抓取异常事件回调参数
    /// </summary>
    public class CrawlExceptionEventArgs : EventArgs
    {
        /// <summary>
        /// 异常对象
        /// </summary>
        public Exception InnerException { get; private set; }
        
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="ex"></param>
        public CrawlExceptionEventArgs(Exception ex)
        { InnerException = ex; }
    }
}
