using System.Collections.Specialized;
using Dorneno.SAML.Common;

namespace System.Collections
{
    /// <summary>
    /// A Most Recently Used queue of string keys and values, backed by a NameValueCollection.
    /// A queue like data structure which supports random access, suitable to serve as a cache.
    /// Adding an item to this queue puts it at the top, and old items simply fall out the bottom
    /// of the queue once the queue grows beyond its size.
    ///
    /// All access locks the innerList rather than the MRUQueue itself.
    ///
    /// Removing a key also removes its companion timestamp key (the key followed by TimestampPostfix).
    /// </summary>
    [Serializable]
    public class MRUQueue : ICollection  
    {
        /// <summary>
        /// Insertion order of this collection is the recency order: index 0 is the least recently
        /// used key and the last entry is the newest.
        /// </summary>
        protected NameValueCollection innerList;
        private const int INITIAL_SIZE = 20;
        private int size = INITIAL_SIZE;
        private ulong m_ulGets = 0;
        private ulong m_ulHits = 0;

        /// <summary>
        /// Takes the given collection as the backing store without copying it; the size limit is
        /// not applied until the next Add or Size change.
        /// </summary>
        protected MRUQueue( NameValueCollection arrayList )
        {
            // construct a MRU queue from the array list.
            innerList = arrayList;
        }
        
        /// <summary>
        /// Only the initial capacity comes from iSize; the eviction limit stays at INITIAL_SIZE
        /// (20) until Size is set.
        /// </summary>
        public MRUQueue(int iSize)
        {
            innerList = new NameValueCollection( iSize );
        }

        /// <summary>
        /// Counts lookups that found the key; HitCount divided by GetCount gives the hit ratio.
        /// </summary>
        public ulong HitCount  
        {
            get 
            {
                return m_ulHits;
            }
        }

        /// <summary>
        /// Incremented on every GetCached call, whether or not it hits.
        /// </summary>
        public ulong GetCount
        {
            get 
            {
                return m_ulGets;
            }
        }

        public int Size  
        {
            get 
            {
                return size;
            }                
            // Setting a smaller size evicts the oldest entries at once, through OnSizeChanged.
            set 
            {
                if (value <= 0) 
                {
                    throw new ArgumentException( "Size must be greater than or equal to 1", "value");
                }

                size = value;
                OnSizeChanged();                
            }
        }

        /// <summary>
        /// Returns true only when the key was present; an exception is traced and reported as
        /// false.
        /// </summary>
        public bool RemoveByKey(string sKey)
        {
            bool fResult = false;

            try
            {
                using (TimedLock.Lock(innerList))
                {
                    if (Contains(sKey))
                    {
                        innerList.Remove( sKey );

                        // Remove the original timestamp key, too!
                        sKey += TimestampPostfix;
                        // Timestamp keys are stored as ordinary entries, so a key "abc" may have a
                        // companion "abc-TS" that must go with it.
                        if (Contains(sKey))
                        {
                            innerList.Remove( sKey );                            
                        }

                        fResult = true;
                    }
                }
            }
            catch(Exception ex)
            {
                System.Diagnostics.Trace.WriteLine( ex );
            }
            
            return fResult;
        }

        /// <summary>
        /// Evicts from index 0 until Count is at most size, for example 25 entries with size 20
        /// removes the 5 oldest.
        /// </summary>
        protected virtual void OnSizeChanged() 
        {
            // Clip the MRU size down.
            using (TimedLock.Lock(innerList))
            {
                if(innerList.AllKeys != null)
                {
                    // Each RemoveByKey may also drop a companion timestamp entry, so Count is
                    // checked again on every pass.
                    while (innerList.Count > size) 
                    {
                        // Look at the head, which will always be the LRU item.
                        string sLRUKey = innerList.AllKeys[0];

                        // Now remove that item from the queue.
                        RemoveByKey(sLRUKey);
                    }
                }
            }
        }



        public virtual void CopyTo(Array array, int arrayIndex)
        {
            using (TimedLock.Lock(innerList))
            {
                innerList.CopyTo(array, arrayIndex); 
            }
        }

        public virtual string this[ string sKey ]  
        {
            get
            {
                using (TimedLock.Lock(innerList))
                {
                    return innerList[ sKey ];  
                }
            }
        }

        /// <summary>
        /// Appended to a key to form its companion timestamp key, for example "abc" becomes
        /// "abc-TS".
        /// </summary>
        public const string TimestampPostfix = "-TS";

        /// <summary>
        /// Removing before adding moves an existing key to the newest end, since
        /// NameValueCollection.Add on an existing key would otherwise append a second value.
        /// </summary>
        public virtual void Add( string sKey, string  sValue )  
        {
            using (TimedLock.Lock(innerList))
            {
                try 
                {
                    bool fReplaced =false;

                    // See if it already exists.
                    // If it exists, then remove it first - to avoid a duplicate add.
                    if (Contains( sKey ))
                    {
                        innerList.Remove( sKey );
                        // Replacing a key leaves Count unchanged, so no eviction check is needed.
                        fReplaced = true;
                    }
                    
                    // And finally, add the new item.
                    innerList.Add( sKey, sValue );

                    // If we just added a new item, then we need to
                    // work out whether to clip data.
                    if (!fReplaced) 
                    {
                        // Only a genuinely new key can push Count over size.
                        OnSizeChanged();
                    }
                }
                catch 
                {
                    // Do nothing, may be duplicate data of some kind, but don't want to
                    // break cache or anything else that will eventually
                    // retrieve the data from database.
                }
            }
        }

        /// <summary>
        /// Scans AllKeys linearly, so the cost grows with the number of entries.
        /// </summary>
        public bool Contains( string sKey ) 
        {
            try
            {
                using (TimedLock.Lock(innerList))  
                {
                    if(innerList.AllKeys != null)
                    {
                        // The indexer matches keys with the collection's own comparer; IndexOf on
                        // AllKeys also finds an exact key whose value is null.
                        if (innerList[ sKey ] != null || Array.IndexOf( innerList.AllKeys, sKey ) >= 0) 
                        {
                            return true;
                        }
                        else 
                        {
                            return false;
                        }
                    }
                }
            }
            catch {/* ignore */}

            return false;
        }


        // Use this method for "normal" retrieving of Cached value
        public bool GetCached(string sKey, out string sCachedValue) 
        {
            // Counted before locking, so the increment itself is not protected by the lock.
            m_ulGets++;
            sCachedValue = string.Empty;

            try 
            {
                using (TimedLock.Lock(innerList))
                {
                    // Check the MRU first.
                    if (Contains(sKey) ) 
                    {                        
                        // Actually look up the result. 
                        sCachedValue = innerList[ sKey ];
                        
                        // Remove and add, so it ends up at the top of the MRU
                        Add( sKey, sCachedValue );  
                                                                                                           
                        // A hit is counted only when the key was found and moved.
                        m_ulHits++ ;                        
                        return true;
                       
                    }
                }
            } 
            catch (Exception ex) 
            {
                System.Diagnostics.Trace.Write( ex );
                // do nothing and continue, not yet in the Cache, so we are done.
            }

            return false;            
        }

		public virtual void Clear() 
        {
            OnClear();
        }

        protected virtual void OnClear() 
        {
            using (TimedLock.Lock(innerList))
            {
                innerList.Clear();
            }
        }
        
        public virtual int Count 
        {
            get 
            {
                using (TimedLock.Lock(innerList))
                {
                    return innerList.Count;
                }
            }
        }

        /// <summary>
        /// Reports true because every member locks innerList, even though SyncRoot returns null.
        /// </summary>
        public virtual bool IsSynchronized 
        {
            get
            {
                return (true);
            }
        }

        public virtual object SyncRoot 
        {
            get 
            {
                return null;
            }
        }

        /// <summary>
        /// The lock is released as soon as the enumerator is returned, so enumeration itself runs
        /// unlocked.
        /// </summary>
        public virtual IEnumerator GetEnumerator() 
        {
            using (TimedLock.Lock(innerList)) 
            {
                return innerList.GetEnumerator();
            }
        }
    }
}
