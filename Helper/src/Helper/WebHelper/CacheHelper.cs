using System;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Web.Caching;

namespace Helper.WebHelper
{
    /// <summary>
    /// Http Cache'lerini yonetmek icin gerekli kod parcaciklarini icerir.
    /// </summary>
    public class CacheHelper
    {
        // cache add ederken hangisini ve ne zaman attigina dair
        // event log dosyasina kayit atar

        #region Specific Structures

        private struct CacheEventLogId
        {
            /// <summary>
            /// These ids are passed as the event id on the Application log entries, so log filters
            /// can tell additions from removals.
            /// </summary>
            public const Int32 CacheError = 3333;
            public const Int32 CacheAdded = 3344;
            public const Int32 CacheRemoved = 3345;
            public const Int32 CacheRemoveError = 3347;
        }

        #endregion

        //Cache nesnesini ne zaman remove edecegimizi beliritir
        private CacheItemRemovedCallback onRemove = null;

        /// <summary>
        /// One lock object for every CacheHelper instance, as they all share HttpRuntime.Cache.
        /// </summary>
        private static Object LocalCacheSyncRoot = new Object();

        #region Properties

        /// <summary>
        /// Hata olustugunda log almak icin hatanin olustugu sayfayi verir.
        /// </summary>
        private String PageUrl
        {
            get
            {
                // Removal callbacks can run with no current request, for example on expiry, so the
                // page falls back to an empty string there.
                if (HttpContext.Current != null)
                    return HttpContext.Current.Request.ServerVariables["URL"].ToString();
                else
                    return String.Empty;
            }
        }

        /// <summary>
        /// Hata olustugunda log almak icin, namespace+metodun tum hali bilgisini verir.
        /// </summary>
        private String MethodName
        {
            // Frame 2 skips this getter and its caller, LogRemovedCache, so it names whoever
            // called LogRemovedCache; adding a wrapper layer shifts which method is reported.
            get
            {
                StackTrace stackTrace = new StackTrace();
                return stackTrace.GetFrame(2).GetMethod().ToString();
            }
        }

        /// <summary>
        /// Hata olustugunda log almak icin hatanin StackTrace listesini verir.
        /// </summary>
        private String StackTraceList
        {
            get
            {
                StackTrace stackTrace = new StackTrace();
                return stackTrace.ToString();
            }
        }

        #endregion

        #region Cache Add, Remove, Read Handling

        /// <summary>
        /// Verilen objeyi belirtilen isim ile Web.Cache'ine ekler.
        /// </summary>
        /// <param name="pValue">Cache'e eklenmek istenen deger</param>
        /// <param name="pCacheItemName">Cache'den cagirmak icin kullanilacak isim</param>
        public void AddToCache(Object pValue, String pCacheItemName)
        {
            // Midnight tonight plus ten minutes; an item added at 15:00 on a given day expires at
            // 00:10 the next day.
            DateTime CacheExpress = (DateTime.Now.Date.AddDays(1)).AddMinutes(10);

            // NotRemovable keeps the item from being dropped under memory pressure, so only expiry
            // or an explicit remove takes it out.
            AddToCache(pValue, pCacheItemName, CacheExpress, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
        }

        /// <summary>
        /// Verilen objeyi belirtilen isim ile Web.Cache'ine ekler.
        /// </summary>
        /// <param name="pValue">Cache'e eklenmek istenen deger</param>
        /// <param name="pCacheItemName">Cache'den cagirmak icin kullanilacak isim</param>
        /// <param name="pAbsoluteExpiration">Cache'i iptal edecek tarih/zaman ayarlari</param>
        /// <param name="pSlidingExpiration">Cache'i iptal edecek sure ayarlari</param>
        public void AddToCache(Object pValue, String pCacheItemName, DateTime pAbsoluteExpiration, TimeSpan pSlidingExpiration)
        {
            AddToCache(pValue, pCacheItemName, pAbsoluteExpiration, pSlidingExpiration, CacheItemPriority.NotRemovable, null);
        }

        /// <summary>
        /// Verilen objeyi belirtilen isim ile Web.Cache'ine ekler.
        /// </summary>
        /// <param name="pValue">Cache'e eklenmek istenen deger</param>
        /// <param name="pCacheItemName">Cache'den cagirmak icin kullanilacak isim</param>
        /// <param name="pAbsoluteExpiration">Cache'i iptal edecek belirli bir tarih/zaman ayari</param>
        /// <param name="pSlidingExpiration">Cache'i iptal edecek sure ayarlari</param>
        /// <param name="pCacheItemPriority">Cache'in onem derecesi</param>
        public void AddToCache(Object pValue, String pCacheItemName, DateTime pAbsoluteExpiration, TimeSpan pSlidingExpiration, CacheItemPriority pCacheItemPriority)
        {
            AddToCache(pValue, pCacheItemName, pAbsoluteExpiration, pSlidingExpiration, pCacheItemPriority, null);
        }

        /// <summary>
        /// Verilen objeyi belirtilen isim ile Web.Cache'ine ekler.
        /// </summary>
        /// <param name="pValue">Cache'e eklenmek istenen deger</param>
        /// <param name="pCacheItemName">Cache'den cagirmak icin kullanilacak isim</param>
        /// <param name="pAbsoluteExpiration">Cache'i iptal edecek belirli bir tarih/zaman ayari</param>
        /// <param name="pSlidingExpiration">Cache'i iptal edecek sure ayarlari</param>
        /// <param name="pCacheItemPriority">Cache'in onem derecesi</param>
        /// <param name="pCacheDependencies">Cache'i birbirine bagliyorsak (dependency)</param>
        public void AddToCache(Object pValue, String pCacheItemName, DateTime pAbsoluteExpiration, TimeSpan pSlidingExpiration, CacheItemPriority pCacheItemPriority, CacheDependency pCacheDependencies)
        {
            // Set by Monitor.Enter only once the lock is held, so the finally block releases only
            // a lock that was really taken.
            Boolean lockWasTaken = false;
            try
            {
                // lockluyoruz
                Monitor.Enter(LocalCacheSyncRoot, ref lockWasTaken);
                
                // cache'de varsa siliyoruz
                if (HttpRuntime.Cache[pCacheItemName] != null)
                    RemoveCache(pCacheItemName);

                // The delegate is stored in a field shared by every add on this instance; each add
                // overwrites it with an equivalent delegate.
                this.onRemove = new CacheItemRemovedCallback(this.RemovedCallback);

                // cache'de yoksa ekliyoruz
                HttpRuntime.Cache.Add(pCacheItemName, pValue, pCacheDependencies, pAbsoluteExpiration, pSlidingExpiration, pCacheItemPriority, this.onRemove);

                // Event Log kaydi yaziyoruz
                System.Diagnostics.EventLog.WriteEntry("Application", "Local Cache Added: " + pCacheItemName, EventLogEntryType.Information, CacheEventLogId.CacheAdded);
            }
            finally
            {
                // unlockluyoruz
                if (lockWasTaken) Monitor.Exit(LocalCacheSyncRoot);
            }
        }

        /// <summary>
        /// Cache alanindan verilen isimdeki cache'i siler.
        /// </summary>
        /// <param name="pCacheItemName">Silinecek cache' memorydeki ismi (key)</param>
        public void RemoveCache(String pCacheItemName)
        {
            // Removing a missing key does nothing, and removing an existing one triggers
            // RemovedCallback with reason Removed.
            HttpRuntime.Cache.Remove(pCacheItemName);
        }

        /// <summary>
        /// Cache alanindan istenen objeyi okur.
        /// </summary>
        /// <param name="pCacheItemName">Cache icindeki key</param>
        /// <returns>Cache icindeki datayi dondurur</returns>
        public Object ReadCache(String pCacheItemName)
        {
            // zaman asimi varsa key/value silindigi icin
            // varmi yokmu su sekilde kontrol edilebilir

            if (HttpRuntime.Cache[pCacheItemName] != null)
                return HttpRuntime.Cache[pCacheItemName];
            else
                return null;
        }

        #endregion

        #region Logging and Callback Handling

        /// <summary>
        /// Cachedeki da Cache nesnelerinin uygulama tarafindan cache'den silinip silinmedigini takip etmek icin kullanilan delegate'dir
        /// </summary>
        /// <param name="pKey">cache nesnesinin memory'deki key degeri,  cache'e eklerken kullanilan ayni deger</param>
        /// <param name="pValue">cache nesnesinin memory'deki value degeri</param>
        /// <param name="pReason">cache nesnesinin cache'den silinmesindeki sebebi</param>
        /// <remarks>CacheItemPriorityDecay ve CacheItemRemovedReason enumeration'larina dikkat edilmeli</remarks>
        public virtual void RemovedCallback(String pKey, Object pValue, CacheItemRemovedReason pReason)
        {
            // Removed olan cache hakkinda gerekli log calismasi ihtiyaca gore yapilir
            // Log icin gerekli metot:
            LogRemovedCache(pKey, pReason);
        }

        /// <summary>
        ///  Cache bilgileri Event-Log-a yazilir.
        /// </summary>
        /// <param name="pKey">Silinen cache'in key degeri</param>
        /// <param name="pReason">Cache hangi sebepten oturu sildi...</param>
        public void LogRemovedCache(String pKey, CacheItemRemovedReason pReason)
        {
            String logFormat = String.Format(
                                       @"CACHE REMOVED
                                       | CacheItemName: {0}
                                       | Page: {1}
                                       | Reason: {2}
                                       | MethodName: {3}
                                       | StackTraceList: {4}
                                       ", pKey, this.PageUrl, pReason.ToString(), this.MethodName, this.StackTraceList);

            // Strips the source indentation of the verbatim string by removing every pair of
            // spaces, which also shrinks double spaces inside the key or the stack trace.
            logFormat = logFormat.Replace("  ", "");

            System.Diagnostics.EventLog.WriteEntry("Application", logFormat, EventLogEntryType.Information, CacheEventLogId.CacheRemoved);
        }

        #endregion

    };
}
