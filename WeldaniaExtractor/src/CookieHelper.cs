/*
 * Empties the WinINet URL cache through P/Invoke in two passes: a walk over cache groups that
 * deletes them, then a walk over cache entries that deletes each by its source URL. Both walks use
 * a find-first/find-next handle. Entries are read into one unmanaged buffer, which is grown
 * whenever the API reports that it needs more room and freed at the end. The explicit-layout
 * struct gives the ANSI entry record that the A-suffixed entry functions fill in.
 */
using System;
using System.Runtime.InteropServices;

namespace Weldania.Extractor
{
    public class CookieHelper
    {
        #region Dll
        /// <summary>
        /// The fixed 80-byte size and explicit offsets give each pointer four bytes. dwReserved and
        /// dwExemptDelta share offset 76, so either name reads the same four bytes.
        /// </summary>
        [StructLayout(LayoutKind
      .Explicit, Size= 80)]
        public struct INTERNET_CACHE_ENTRY_INFOA
        {
            [FieldOffset( 0)] public uint dwStructSize;
            /// <summary>
            /// This pointer is passed unchanged to DeleteUrlCacheEntry in the entry loop.
            /// </summary>
            [FieldOffset( 4)] public IntPtr lpszSourceUrlName;
            [FieldOffset( 8)] public IntPtr lpszLocalFileName;
            [FieldOffset( 12)] public uint CacheEntryType;
            [FieldOffset( 16)] public uint dwUseCount;
            [FieldOffset( 20)] public uint dwHitRate;
            [FieldOffset( 24)] public uint dwSizeLow;
            [FieldOffset( 28)] public uint dwSizeHigh;
            [FieldOffset( 32)] public FILETIME LastModifiedTime;
            [FieldOffset( 40)] public FILETIME ExpireTime;
            [FieldOffset( 48)] public FILETIME LastAccessTime;
            [FieldOffset( 56)] public FILETIME LastSyncTime;
            [FieldOffset( 64)] public IntPtr lpHeaderInfo;
            [FieldOffset( 68)] public uint dwHeaderInfoSize;
            [FieldOffset( 72)] public IntPtr lpszFileExtension;
            [FieldOffset( 76)] public uint dwReserved;
            [FieldOffset( 76)] public uint dwExemptDelta;
        };

        /// <summary>
        /// UrlCache分组操作Dll引入
        /// </summary>
        /// <param name="dwFlags"></param>
        /// <param name="dwFilter"></param>
        /// <param name="lpSearchCondition"></param>
        /// <param name="dwSearchCondition"></param>
        /// <param name="lpGroupId"></param>
        /// <param name="lpReserved"></param>
        /// <returns></returns>
        [DllImport( "wininet", SetLastError=true, CharSet=CharSet
      .Auto, CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr FindFirstUrlCacheGroup( int dwFlags, int dwFilter, IntPtr lpSearchCondition, int dwSearchCondition, ref long lpGroupId, IntPtr lpReserved);

        /// <summary>
        /// Advances a handle returned by FindFirstUrlCacheGroup and writes the next group id
        /// through lpGroupId.
        /// </summary>
        [DllImport( "wininet", SetLastError=true, CharSet=CharSet
      .Auto, CallingConvention=CallingConvention.StdCall)]
        public static extern bool FindNextUrlCacheGroup( IntPtr hFind, ref long lpGroupId, IntPtr lpReserved);

        [DllImport( "wininet", SetLastError=true, CharSet=CharSet
      .Auto, CallingConvention=CallingConvention.StdCall)]
        public static extern bool DeleteUrlCacheGroup( long GroupId, int dwFlags, IntPtr lpReserved);

        /// <summary>
        /// UrlCacheFile操作Dll引入
        /// </summary>
        /// <param name="lpszUrlSearchPattern"></param>
        /// <param name="lpFirstCacheEntryInfo"></param>
        /// <param name="lpdwFirstCacheEntryInfoBufferSize"></param>
        /// <returns></returns>
        [DllImport( "wininet", EntryPoint="FindFirstUrlCacheEntryA", SetLastError=true, CharSet=CharSet
      .Auto, CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr FindFirstUrlCacheEntry([MarshalAs(UnmanagedType .LPTStr)]string lpszUrlSearchPattern, IntPtr lpFirstCacheEntryInfo, ref int lpdwFirstCacheEntryInfoBufferSize);

        /// <summary>
        /// Follows the same buffer contract as the find-first call: the size goes in by ref and may
        /// be rewritten with the size actually needed.
        /// </summary>
        [DllImport( "wininet", EntryPoint="FindNextUrlCacheEntryA", SetLastError=true, CharSet=CharSet
      .Auto, CallingConvention=CallingConvention.StdCall)]
        public static extern bool FindNextUrlCacheEntry( IntPtr hFind, IntPtr lpNextCacheEntryInfo, ref int lpdwNextCacheEntryInfoBufferSize);

        /// <summary>
        /// Takes a raw pointer rather than a managed string, so the URL pointer read from the entry
        /// buffer is handed on without any marshalling.
        /// </summary>
        [DllImport( "wininet", EntryPoint="DeleteUrlCacheEntryA", SetLastError=true, CharSet=CharSet
      .Auto, CallingConvention=CallingConvention.StdCall)]
        public static extern bool DeleteUrlCacheEntry(IntPtr lpszUrlName);

        #endregion


        /// <summary>
        /// 清除当前应用的所有Cookie
        /// </summary>
        public static void ClearCookie()
        {
            //---------清除Cookies
            Int64 groupId = 0;
            // Starts at zero, so the first FindFirstUrlCacheEntry call passes no buffer and only
            // learns the size it needs.
            int cacheEntryInfoBufferSizeInitial = 0;
            // Holds the capacity actually allocated. The Initial variable is the in/out size given
            // to each API call, and it is reset to this value before the next find-next.
            int cacheEntryInfoBufferSize = 0;
            IntPtr cacheEntry = IntPtr .Zero;
            IntPtr enumHandle = IntPtr .Zero;
            bool Ok = false;
            // Flags and filter of 0 with no search condition start the group walk, and the first
            // id comes back in groupId.
            enumHandle = FindFirstUrlCacheGroup( 0, 0, IntPtr .Zero, 0, ref groupId, IntPtr .Zero);
            // Both conditions must hold to return here. A zero handle falls through into the loop,
            // where groupId is still 0 and the loop stops at once.
            if (enumHandle != IntPtr .Zero && Marshal .GetLastWin32Error() == 259 /*ERROR_NO_MORE_ITEMS*/)
            {
                return;
            }

            // The loop repeats while the last call succeeded, or while the last error is neither
            // 259 nor 2.
            do
            {
                // An id of 0 means no group id was written, which ends the group walk.
                if (groupId == 0)
                {
                    break;
                }
                // A successful delete leaves groupId unchanged, so the next pass tries the same id
                // again. FindNextUrlCacheGroup is reached only after a delete fails with error 2.
                Ok = DeleteUrlCacheGroup( groupId, 2, IntPtr .Zero);
                if (!Ok && Marshal .GetLastWin32Error() == 2)
                {
                    Ok = FindNextUrlCacheGroup( enumHandle, ref groupId, IntPtr .Zero);
                }
            } while (Ok || (Marshal .GetLastWin32Error() != 259
            && Marshal .GetLastWin32Error() != 2));
            // delete the cookies
            enumHandle = FindFirstUrlCacheEntry( null, IntPtr .Zero, ref cacheEntryInfoBufferSizeInitial);
            // The call above passes a null buffer with size 0 only to learn the size it needs. If
            // it returns no handle with error 259, the cache has no entries and the method ends
            // here.
            if (enumHandle == IntPtr .Zero && Marshal .GetLastWin32Error() == 259 /*ERROR_NO_MORE_ITEMS*/)
            {
                return;
            }
            cacheEntryInfoBufferSize = cacheEntryInfoBufferSizeInitial;
            // The buffer is allocated at the reported size and the enumeration is restarted into
            // it, so the first entry comes from the second call's handle.
            cacheEntry = Marshal .AllocHGlobal( cacheEntryInfoBufferSize);
            enumHandle = FindFirstUrlCacheEntry( null, cacheEntry, ref cacheEntryInfoBufferSizeInitial);
            while (true)
            {
                // Copies the fixed 80-byte header out of the buffer. Its string fields stay
                // pointers into the unmanaged block.
                INTERNET_CACHE_ENTRY_INFOA cacheEntryInfo = (INTERNET_CACHE_ENTRY_INFOA)Marshal .PtrToStructure( cacheEntry, typeof(INTERNET_CACHE_ENTRY_INFOA));
                // Resets the in/out size to the allocated capacity before any call, because the
                // previous call may have overwritten it.
                cacheEntryInfoBufferSizeInitial = cacheEntryInfoBufferSize;
                // After a successful delete the loop reads the same buffer again. Find-next runs
                // only when a delete fails.
                Ok = DeleteUrlCacheEntry( cacheEntryInfo.lpszSourceUrlName);
                if (!Ok)
                {
                    Ok = FindNextUrlCacheEntry( enumHandle, cacheEntry, ref cacheEntryInfoBufferSizeInitial);
                }
                if (!Ok && Marshal .GetLastWin32Error() == 259) //ERROR_NO_MORE_ITEMS;
                {
                    break;
                }
                if (!Ok)
                {
                    // A failed find-next that reports more than the current capacity means the
                    // entry did not fit, so the buffer is grown and the same entry is fetched
                    // again. For example, a capacity of 600 and a reported 900 grow the buffer to
                    // 900 bytes. Other failures simply loop again.
                    if (cacheEntryInfoBufferSizeInitial > cacheEntryInfoBufferSize)
                    {
                        cacheEntryInfoBufferSize = cacheEntryInfoBufferSizeInitial;
                        // ReAllocHGlobal may move the block, so cacheEntry takes the returned
                        // pointer.
                        cacheEntry = Marshal .ReAllocHGlobal( cacheEntry, (IntPtr)cacheEntryInfoBufferSize);
                        Ok = FindNextUrlCacheEntry( enumHandle, cacheEntry, ref cacheEntryInfoBufferSizeInitial);
                    }
                }
            }
            // The buffer is freed once, after the loop ends on error 259.
            Marshal .FreeHGlobal( cacheEntry);
        }
    }
}
