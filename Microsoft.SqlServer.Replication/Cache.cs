/*
 * Keeps a bounded cache of objects loaded through an ICacheable source, with the most recently
 * used first. A Hashtable maps each key to its CacheNode, and the nodes also form a circular
 * doubly linked list running from m_FirstNode (newest use) to m_LastNode (oldest). CacheItem moves
 * a hit to the head; on a miss it loads through GetObject, first trimming from the tail if the
 * table is full. CacheItem and Clear lock the instance while they change the table and the list
 * together.
 */
using System;
using System.Collections;


namespace Microsoft.SqlServer.Replication
{
    /// <summary>
    /// Implements ICacheable itself, so one Cache can act as the source of another.
    /// </summary>
    internal class Cache : ICacheable
    {
        /// <summary>
        /// With the defaults, a full cache of 100 is cut to 100 * (100 - 30) / 100 = 70 nodes
        /// before the next new item is added.
        /// </summary>
        public const uint cDefaultMaxNumberOfCacheItems = 100;
        public const int cDefaultPercentRemovalRate = 30;
        public const int cDefaultInitialTableCapacity = 125;


        /// <summary>
        /// One cached entry, held both in the Hashtable and in the circular list; while it is the
        /// only node, its links stay null.
        /// </summary>
        protected class CacheNode
        {
            private object m_CacheKey;
            private object m_CacheObject;
            private object m_BackNode;
            private object m_NextNode;

            public CacheNode(object cacheKey, object cacheObject)
            {
                m_CacheKey = cacheKey;
                m_CacheObject = cacheObject;
                m_BackNode = null;
                m_NextNode = null;
            }

            public object CacheKey
            {
                get
                {
                    return m_CacheKey;
                }
                set
                {
                    m_CacheKey = value;
                }
            }

            public object CacheObject
            {
                get
                {
                    return m_CacheObject;
                }
                set
                {
                    m_CacheObject = value;
                }
            }

            public CacheNode BackNode
            {
                get
                {
                    return (CacheNode)m_BackNode;
                }
                set
                {
                    m_BackNode = value;
                }
            }

            public CacheNode NextNode
            {
                get
                {
                    return (CacheNode)m_NextNode;
                }
                set
                {
                    m_NextNode = value;
                }
            }
        } // CacheNode object
        

        private ICacheable m_CacheableObject;
        private Hashtable m_CachedNodesTable;

        private uint m_MaxNumberOfCacheItems;
        private int m_PercentRemovalRate;

        /// <summary>
        /// Head of the list and the most recently used node; null when the cache is empty.
        /// </summary>
        private CacheNode m_FirstNode;
        /// <summary>
        /// Tail and the least recently used node; it stays null until a second node exists, and
        /// after that its NextNode is m_FirstNode and m_FirstNode.BackNode is this node.
        /// </summary>
        private CacheNode m_LastNode;


        public Cache(ICacheable cacheableObject)
        {
            ValidateCacheableObjects(cacheableObject);

            m_CacheableObject = cacheableObject;
            m_CachedNodesTable = new Hashtable(cDefaultInitialTableCapacity);
            m_MaxNumberOfCacheItems = cDefaultMaxNumberOfCacheItems;
            m_PercentRemovalRate = cDefaultPercentRemovalRate;

            m_FirstNode = null;
            m_LastNode = null;
        }

        public Cache(ICacheable cacheableObject, uint maxNumberOfCacheItems)
        {
            ValidateCacheableObjects(cacheableObject);

            m_CacheableObject = cacheableObject;
            m_CachedNodesTable = new Hashtable(cDefaultInitialTableCapacity);
            m_MaxNumberOfCacheItems = maxNumberOfCacheItems;
            m_PercentRemovalRate = cDefaultPercentRemovalRate;

            m_FirstNode = null;
            m_LastNode = null;
        }

        public Cache(ICacheable cacheableObject, uint maxNumberOfCacheItems, int initialTableCapacity)
        {
            ValidateCacheableObjects(cacheableObject);

            m_CacheableObject = cacheableObject;
            m_CachedNodesTable = new Hashtable(initialTableCapacity);
            m_MaxNumberOfCacheItems = maxNumberOfCacheItems;
            m_PercentRemovalRate = cDefaultPercentRemovalRate;

            m_FirstNode = null;
            m_LastNode = null;
        }

        /// <summary>
        /// Only this overload takes and checks a removal rate; the others use
        /// cDefaultPercentRemovalRate.
        /// </summary>
        public Cache(ICacheable cacheableObject, uint maxNumberOfCacheItems, int initialTableCapacity, int percentRemovalRate)
        {
            ValidateCacheableObjects(cacheableObject);
            ValidatePercentRemovalRate(percentRemovalRate);

            m_CacheableObject = cacheableObject;
            m_CachedNodesTable = new Hashtable(initialTableCapacity);
            m_MaxNumberOfCacheItems = maxNumberOfCacheItems;
            m_PercentRemovalRate = percentRemovalRate;

            m_FirstNode = null;
            m_LastNode = null;
        }

        private void ValidateCacheableObjects(ICacheable cacheableObject)
        {
            if (cacheableObject == null)
                throw new ArgumentNullException("cacheableObject");
        }

        private void ValidatePercentRemovalRate(int percentRemovalRate)
        {
            if (percentRemovalRate < 0 || percentRemovalRate > 99)
                throw new ArgumentOutOfRangeException("percentRemovalRate", percentRemovalRate, "Must be a value from 1 - 99");
        }

        /// <summary>
        /// Loads straight from the wrapped source without looking in the cache; CacheItem calls it
        /// only on a miss, while holding the lock.
        /// </summary>
        public object GetObject(object key)
        {
            return m_CacheableObject.GetObject(key);
        }

        public object CacheItem(object key)
        {
            CacheNode newCacheNode = null;

            lock(this)
            {
                // Empty cache: the new node becomes the head, with null links.
                if (m_FirstNode == null)
                {
                    newCacheNode = new CacheNode(key, GetObject(key));
                    m_FirstNode = newCacheNode;
                }
                else if (m_LastNode == null)
                {
                    // One node: a hit is found by key equality rather than through the table; on a
                    // miss the two nodes point at each other in both directions, with the new node
                    // as head and the old one as tail.
                    if (key.Equals(m_FirstNode.CacheKey))
                        return m_FirstNode.CacheObject;

                    newCacheNode = new CacheNode(key, GetObject(key));

                    m_LastNode = m_FirstNode;

                    m_FirstNode = newCacheNode;
                    m_FirstNode.NextNode = m_LastNode;
                    m_FirstNode.BackNode = m_LastNode;

                    m_LastNode.NextNode = m_FirstNode;
                    m_LastNode.BackNode = m_FirstNode;
                }
                else
                {
                    // Two or more nodes: a hit found in the table is moved to the head.
                    newCacheNode = (CacheNode)m_CachedNodesTable[key];

                    if (newCacheNode != null)
                    {
                        MoveItemToTop(newCacheNode);
                        return newCacheNode.CacheObject;
                    }

                    // Trims once the table holds at least the maximum; with a maximum of 100, the
                    // 101st distinct key cuts the cache to 70, and adding the new node makes 71.
                    if (m_CachedNodesTable.Count > m_MaxNumberOfCacheItems - 1)
                    {
                        TrimCache(m_PercentRemovalRate);
                    }

                    newCacheNode = new CacheNode(key, GetObject(key));

                    // TrimCache may have cleared everything, so this node can become the only one
                    // again.
                    if (m_FirstNode == null)
                    {
                        m_FirstNode = newCacheNode;
                    }
                    else
                    {
                        // Splices the new node between the tail (m_FirstNode.BackNode) and the old
                        // head, so m_LastNode needs no change.
                        m_FirstNode.BackNode.NextNode = newCacheNode;
                        newCacheNode.BackNode = m_FirstNode.BackNode;

                        m_FirstNode.BackNode = newCacheNode;
                        newCacheNode.NextNode = m_FirstNode;

                        m_FirstNode = newCacheNode;
                    }
                }

                // Hits return before this point, so only a newly loaded node is added.
                m_CachedNodesTable.Add(key, newCacheNode);
            }

            return newCacheNode.CacheObject;
        }

        /// <summary>
        /// Unlinks the node and reinserts it between the tail and the head. For the list A, B, C
        /// with C as the tail, moving C gives C, A, B.
        /// </summary>
        private void MoveItemToTop(CacheNode cacheNode)
        {
            if (cacheNode == null)
                return;

            if (m_FirstNode.CacheKey.Equals(cacheNode.CacheKey))
                return;

            cacheNode.BackNode.NextNode = cacheNode.NextNode;
            cacheNode.NextNode.BackNode = cacheNode.BackNode;

            cacheNode.BackNode = m_FirstNode.BackNode;
            cacheNode.NextNode = m_FirstNode;

            m_FirstNode.BackNode.NextNode = cacheNode;
            m_FirstNode.BackNode = cacheNode;

            m_FirstNode = cacheNode;

            // The moved node was the tail, so its back node (B in the example) becomes the tail;
            // with two nodes this swaps head and tail.
            if (m_LastNode.CacheKey.Equals(cacheNode.CacheKey))
                m_LastNode = cacheNode.BackNode;
        }

        public int Count
        {
            get
            {
                return m_CachedNodesTable.Count;
            }
        }

        /// <summary>
        /// Returns the cache to its empty state, so the next CacheItem takes the first branch.
        /// </summary>
        public void Clear()
        {
            lock(this)
            {
                m_CachedNodesTable.Clear();

                m_FirstNode = null;
                m_LastNode = null;
            }
        }

        /// <summary>
        /// Removes nodes from the tail, oldest first, until the table holds max * (100 - percent) /
        /// 100 entries, truncated to an int.
        /// </summary>
        private void TrimCache(int percentCacheToTrim)
        {
    		int count = (int)(m_MaxNumberOfCacheItems * ((100 - percentCacheToTrim) / 100.00));

    		// If the cache is already at or below the target, nothing is removed.
    		if (count >= m_CachedNodesTable.Count)
                return;

			// A target of 0 or 1 empties the cache. This restores the null-linked state CacheItem
			// expects for zero or one node, instead of leaving a single node linked to itself.
			if (count <= 1)
			{
				Clear();
			}
			else
			{
				while (count < m_CachedNodesTable.Count)
				{
					// Each pass removes the tail from the table, unlinks it and makes its back
					// node the new tail.
					m_CachedNodesTable.Remove(m_LastNode.CacheKey);

					m_LastNode.BackNode.NextNode = m_LastNode.NextNode;
					m_LastNode.NextNode.BackNode = m_LastNode.BackNode;

					m_LastNode = m_LastNode.BackNode;
				}
			}
        }
    } // Cache object
} // namespace
