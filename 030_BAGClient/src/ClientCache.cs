namespace BAG.Client
{
    using System;
    using System.Runtime.Caching;
    using System.Security.Cryptography;
    using System.Text;
    using Newtonsoft.Json;
    /// <summary>
    /// Process-wide cache shared by every Client instance. Entries are keyed by result type plus
    /// the call arguments, so the same arguments under different result types never collide.
    /// </summary>
    public static class ClientCache
    {
        #region Static fields

        private static MemoryCache _cache;
        private static MD5CryptoServiceProvider _md5;

        private static int _cacheDurationSeconds;
        private static bool _useSlidingExpiration;
        private static CacheItemPolicy _cachePolicy;

        #endregion // Static fields

        #region Static class initialize

        static ClientCache()
        {
            // A named instance with no config, so it is separate from MemoryCache.Default.
            _cache = new MemoryCache( "BAG.Client", null ); // All instances of BAG.Client will share the same memory cache.
            _md5 = new MD5CryptoServiceProvider();

            _cacheDurationSeconds = 180; // Default 3 minutes.
            _useSlidingExpiration = true; // Default item expiration is a sliding time window.

            _cachePolicy = null;

            // Must run after the duration and sliding flag are set, because the policy reads both.
            UpdateCachePolicy();
        }

        #endregion // Static class initialize

        #region Property CacheDurationSeconds

        /// <summary>
        /// Get/set the duration in seconds to cache results.
        /// </summary>
        public static int CacheDurationSeconds
        {
            get { return _cacheDurationSeconds; }
            set
            {
                // Values below 5 are raised to 5, so zero or a negative value never disables
                // caching.
                _cacheDurationSeconds = Math.Max( value, 5 );
                UpdateCachePolicy();
            }
        }
        #endregion // Property CacheDurationSeconds

        #region Property UseSlidingExpiration

        /// <summary>
        /// Get/set whether the duration property indicates a fixed time that an item 
        /// will be kept in the cache, or if the item expires after the specified 
        /// time span since the item was last accessed.
        /// </summary>
        public static bool UseSlidingExpiration
        {
            get { return _useSlidingExpiration; }
            set
            {
                _useSlidingExpiration = value;
                UpdateCachePolicy();
            }
        }
        #endregion // UseSlidingExpiration

        #region Helper methods

        private static void UpdateCachePolicy()
        {
            // The sliding policy is built once and shared by every Set. Absolute expiry needs a
            // fresh deadline per item, so it is computed in Set instead.
            if ( _useSlidingExpiration )
                _cachePolicy = new CacheItemPolicy()
                {
                    SlidingExpiration = TimeSpan.FromSeconds( CacheDurationSeconds ),
                }; // Cached item will expire after not retrieving it for the cache duration.
            else
                _cachePolicy = null;
        }
        #endregion // Helper methods

        #region Static method Get

        /// <summary>
        /// Get the specified result from the cache.
        /// </summary>
        public static bool Get<T>( out T result, params object[] args )
        {
            result = default(T);
            var obj = _cache.Get( CacheKey<T>( args ) );
            if ( obj != null )
            {
                // A cached null was stored as string.Empty, which is not a T. The call still
                // returns true with result left at default, so a remembered "not found" counts as
                // a hit.
                if ( obj is T ) result = (T)obj;
                return true;
            }
            return false;
        }

        private static string CacheKey<T>( object[] args )
        {
            // For example, Get<Pand>(out r, 42) hashes the JSON "[42]" and prefixes "Pand.".
            // Arguments that serialize to the same JSON share an entry.
            return typeof( T ).Name + "." + ClientCache.MD5( JsonConvert.SerializeObject( args ) );
        }

        private static string MD5( string sValue )
        {
            byte[] result;
            lock ( _md5 )
                result = _md5.ComputeHash( Encoding.UTF8.GetBytes( sValue ) );
            var sb = new StringBuilder();
            foreach ( byte b in result )
                sb.Append( b.ToString( "x2" ) );
            return sb.ToString();
        }


        #endregion // Static method Get

        #region Static method Set

        /// <summary>
        /// Store the specified result in the cache.
        /// </summary>
        public static void Set<T>( T result, params object[] args )
        {
            // MemoryCache cannot hold null, so string.Empty marks a null result. Get turns it back
            // into default(T).
            object val = result == null ? string.Empty : (object)result;

            if ( UseSlidingExpiration )
                _cache.Set( CacheKey<T>( args ), val, _cachePolicy );
            else
                _cache.Set( CacheKey<T>( args ), val, DateTimeOffset.UtcNow.AddSeconds( CacheDurationSeconds ) );
        }
        #endregion // Static method Set
    }
}
