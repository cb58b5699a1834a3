/*
 * Runs a breadth-first crawl on one background thread. Start seeds a queue from the config's start
 * URLs and builds the URL matcher. Run then dequeues each URL, fetches it with a new Crawler that
 * shares one cookie container, and queues the links it finds. Two record managers keep the crawl
 * from repeating itself: one holds URLs already fetched and may be supplied by the caller, and the
 * other holds URLs already queued. Depth and queue-size limits from ExtractorConfig stop links
 * from being added, and Stop clears Running so the loop ends at its next check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Weldania.Extractor
{
    /// <summary>
    /// 爬虫作业
    /// </summary>
    public class CrawlerJob
    {
        /// <summary>
        /// 爬虫作业配置
        /// </summary>
        public ExtractorConfig Config { get; private set; }

        /// <summary>
        /// 已爬取过的集合
        /// </summary>
        public IUriRecordManager RecordsCrawledManager { get; private set; }

        /// <summary>
        /// 已找到的集合
        /// </summary>
        public IUriRecordManager RecordsFindedManager { get; private set; }

        /// <summary>
        /// 正在运行
        /// </summary>
        protected bool Running { get; set; }

        /// <summary>
        /// 爬行队列
        /// </summary>
        protected Queue<UriRecord> Records { get; set; }

        /// <summary>
        /// cookie管理器
        /// </summary>
        protected CookieContainer CookieManager { get; set; }

        /// <summary>
        /// 匹配器
        /// </summary>
        private UrlEntryMatcher Matcher { get; set; }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="config"></param>
        public CrawlerJob(ExtractorConfig config)
            : this(config, null)
        {
        }

        /// <summary>
        /// Guards the queue, which InitSeeds touches on the caller's thread and Run touches on the
        /// crawl thread.
        /// </summary>
        private object SyncRoot = new object();

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="config"></param>
        /// <param name="manager"></param>
        public CrawlerJob(ExtractorConfig config, IUriRecordManager manager)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            Config = config;

            // Without a supplied manager the crawled set is in memory and starts empty. A supplied
            // manager lets URLs crawled by earlier jobs be skipped.
            if (manager == null)
                RecordsCrawledManager = new DicUriRecordManager();
            else
                RecordsCrawledManager = manager;

            Records = new Queue<UriRecord>();

            // One container per job is shared by every Crawler it creates, so cookies from one
            // page are sent with the next.
            CookieManager = new CookieContainer();

            // The found set is always a new in-memory manager, whatever manager was passed in.
            RecordsFindedManager = new DicUriRecordManager();
        }

        /// <summary>
        /// 爬虫产生消息事件
        /// </summary>
        public event EventHandler<CrawlerMessageEventArgs> CralwerMessageReceived;

        /// <summary>
        /// 爬虫产生消息通知
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnCralwerMessageReceived(CrawlerMessageEventArgs e)
        {
            var handler = CralwerMessageReceived;

            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// 抓取到文本
        /// </summary>
        public event EventHandler<UriRecordTextCrawledOkEventArgs> TextCrawledOk;

        /// <summary>
        /// 抓取到文本
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnTextCrawledOk(UriRecordTextCrawledOkEventArgs e)
        {
            var handler = TextCrawledOk;

            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// 启动作业
        /// </summary>
        public void Start()
        {
            // A second Start while the job is running does nothing.
            if (Running)
                return;
            Running = true;

            OnCralwerMessageReceived(new CrawlerMessageEventArgs("准备爬行..."));

            // Seeding and the matcher must be ready before the thread starts: Run ends at once on
            // an empty queue and reads Matcher for every link.
            InitSeeds();

            Matcher = Config.CreateUrlMatcher();

            var thread = new Thread(new ThreadStart(Run));
            // A background thread does not keep the process alive, so the crawl ends when the
            // application exits.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// 主爬行循环
        /// </summary>
        private void Run()
        {
            if (Config == null)
                return;

            UriRecord record = null;

            // Ends when Stop clears Running or the queue is empty. Only this thread enqueues, so
            // an empty queue means the crawl is done, and Running is cleared after the loop.
            while (Running && (record = GetNextUriRecord()) != null)
            {
                OnCralwerMessageReceived(new CrawlerMessageEventArgs("爬取url(深度:" + record.Deep + ")--" + record.Uri.AbsoluteUri));

                // A new Crawler for each page gets a new capture object, so one page's exception
                // is not reported against the next page.
                Crawler crawler = new Crawler()
                {
                    CookieManager = CookieManager
                };

                CrawlerExceptionCapture cec = new CrawlerExceptionCapture();
                crawler.ExceptionReceived += new EventHandler<CrawlExceptionEventArgs>(cec.ReceiveException);

                // A failed fetch comes back as an empty string, not null, so a failed page still
                // passes the r != null test and reaches TextCrawledOk with empty content.
                var r = crawler.GetResponseString(record.Uri);

                // The URL is marked crawled whether or not the fetch succeeded, so a failed URL is
                // not tried again by this job or by later jobs that share the manager.
                RecordsCrawledManager.Add(record.Uri);

                if (cec.Exception != null)
                {
                    OnCralwerMessageReceived(new CrawlerMessageEventArgs("爬取url(深度:" + record.Deep + ")--" + record.Uri.AbsoluteUri +
                        " 失败, " + cec.Exception.Message));
                }

                if (r != null && Running)
                {
                    OnTextCrawledOk(new UriRecordTextCrawledOkEventArgs(record, r));

                    // The increment changes the record that TextCrawledOk handlers have already
                    // received, and links found on this page get the new depth. For example, with
                    // MaxDeep 10, a page at depth 9 gives currentDeep 10, which overloads, so its
                    // links are not collected.
                    var currentDeep = ++record.Deep;

                    if (!Config.DeepOverload(currentDeep))
                    {
                        var innerUriList = HtmlNodeHelper.GetInnerUriList(record.Uri, r);
                        foreach (var uri in innerUriList)
                        {
                            // A link is queued only if it is not crawled, not already queued,
                            // matches a configured pattern, and the pending queue holds fewer than
                            // MaxPageCount records. The limit counts the queue only, so the total
                            // number of pages crawled can exceed it.
                            if (!RecordsCrawledManager.Find(uri)
                                && !RecordsFindedManager.Find(uri)
                                && Matcher.Match(uri)
                                && !Config.PageCountOverload(Records.Count)
                                )
                            {
                                UriRecord uriRecord = new UriRecord(uri);

                                uriRecord.Deep = currentDeep;

                                lock (SyncRoot)
                                {
                                    Records.Enqueue(uriRecord);
                                }

                                // The link is recorded as found right after it is queued, so a
                                // repeat link later on the same page is skipped.
                                RecordsFindedManager.Add(uri);
                            }
                        }
                    }
                }
            }

            // A crawl that ran out of pages can be started again.
            Running = false;
        }

        /// <summary>
        /// 初始化种子
        /// </summary>
        private void InitSeeds()
        {
            // Clears any queue left by a stopped run, so a restart begins from the seeds only. The
            // found set is not cleared, so links queued before the stop are not queued again.
            lock (SyncRoot)
            {
                if (Records.Count > 0)
                    Records.Clear();

                foreach (var item in Config.StartUrls)
                {
                    try
                    {
                        // A malformed start URL throws here, and the empty catch skips it without
                        // any message.
                        Uri uri = new Uri(item);
                        UriRecord record = new UriRecord(uri);

                        if (!RecordsCrawledManager.Find(uri))
                        {
                            Records.Enqueue(record);
                            // Marked as found, so a page that links to a seed does not queue it again.
                            RecordsFindedManager.Add(uri);
                            OnCralwerMessageReceived(new CrawlerMessageEventArgs("初始化种子--" + record.Uri.AbsoluteUri));
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 获取下一个爬取URL记录
        /// </summary>
        /// <returns></returns>
        private UriRecord GetNextUriRecord()
        {
            lock (SyncRoot)
            {
                if (Records.Count > 0)
                {
                    return Records.Dequeue();
                }
            }

            return null;
        }

        /// <summary>
        /// Only clears the flag. The crawl thread exits at its next loop check after the current
        /// page, and Stop does not wait for it.
        /// </summary>
        public void Stop()
        {
            if (!Running)
                return;
            Running = false;
        }
    }
}
