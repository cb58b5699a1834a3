using System;
using System.Collections.Generic;

namespace Weldania.Extractor
{
    /// <summary>
    /// 基于内存的提取网址管理器
    /// </summary>
    public class DicUriRecordManager : IUriRecordManager
    {
        /// <summary>
        /// Keyed by AbsoluteUri, so Uri objects with the same absolute form count as one entry.
        /// </summary>
        private Dictionary<string, bool> Cache { get; set; }
        private object SyncRoot = new object();
        public DicUriRecordManager()
        {
            Cache = new Dictionary<string, bool>();
        }
        public void Add(Uri uri)
        {
            // Reads and writes take the lock, since crawler threads may share one manager.
            lock (SyncRoot)
            {
                Cache[uri.AbsoluteUri] = true;
            }
        }
        public bool Find(Uri uri)
        {
            lock (SyncRoot)
            {
                return Cache.ContainsKey(uri.AbsoluteUri);
            }
        }
    }
}
