using System;

namespace Weldania.Extractor
{
    /// <summary>
    /// 抓取时异常工具类
    /// </summary>
    public class CrawlerExceptionCapture
    {
        /// <summary>
        /// 重复次数
        /// </summary>
        public int RetransformTimes { get; set; }

        /// <summary>
        /// 过期
        /// </summary>
        public bool Expired
        {
            get
            {
                // True once RetransformTimes reaches MaxRetransformTimes. With the default of 3,
                // the third reported exception sets it.
                return RetransformTimes >= MaxRetransformTimes;
            }
        }

        /// <summary>
        /// 捕获到的异常
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// 最大重试次数
        /// </summary>
        public int MaxRetransformTimes { get; set; }

        /// <summary>
        /// ctor
        /// </summary>
        public CrawlerExceptionCapture()
        {
            MaxRetransformTimes = 3;
        }

        /// <summary>
        /// 接收异常事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ReceiveException(object sender, CrawlExceptionEventArgs e)
        {
            // Each reported exception counts once, and only the latest one is kept.
            RetransformTimes++;

            Exception = e.InnerException;
        }
    }
}
