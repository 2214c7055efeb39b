/*
 * A fixed-size map from uint keys to values with chained buckets and no removal. Buckets in
 * m_lookup hold the index of a chain head in m_entries, and -1 marks an empty bucket or the end of
 * a chain. Entries are appended in insertion order, so Count is also the next free slot. The table
 * never grows: Set throws once every entry slot is used.
 */
using Lidgren.Core;
using System;
using System.Runtime.CompilerServices;

namespace DiffCore
{
    public sealed class LookupUInt32<TValue>
    {
        private struct Entry
        {
            public int Next;
            public uint Key;
            public TValue Value;
        }

        private readonly int[] m_lookup;
        private readonly Entry[] m_entries;

        private int m_count;
        public int Count => m_count;

        public LookupUInt32(int capacity)
        {
            // The requested capacity is adjusted by MathUtils.GetPrime and then used for both the
            // bucket count and the entry count.
            capacity = MathUtils.GetPrime(capacity);
            m_lookup = new int[capacity];
            m_lookup.AsSpan().Fill(-1);
            m_entries = new Entry[capacity];
        }

        /// <summary>
        /// Copies values in insertion order; the target array must hold at least Count items.
        /// </summary>
        public void CopyValuesToArray(TValue[] into)
        {
            for (int i = 0; i < m_count; ++i)
                into[i] = m_entries[i].Value;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetValue(uint key, out TValue value)
        {
            // The bucket is the key modulo the bucket count; its chain is followed until the key
            // is found or -1 ends it.
            int index = m_lookup[key % m_lookup.Length];
            while (index >= 0)
            {
                Entry entry = m_entries[index];
                if (entry.Key == key)
                {
                    value = entry.Value;
                    return true;
                }
                index = entry.Next;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// An existing key has its value replaced in place. A new key takes slot m_count and
        /// becomes the head of its bucket's chain, pointing at the old head.
        /// </summary>
        public void Set(uint key, TValue value)
        {
            int hashIndex = (int)(key % m_lookup.Length);
            int index = m_lookup[hashIndex];
            while (index >= 0)
            {
                ref Entry entry = ref m_entries[index];
                if (entry.Key == key)
                {
                    entry.Value = value;
                    return;
                }
                index = entry.Next;
            }
            index = m_count;
            if (m_count >= m_entries.Length)
                throw new Exception("Lookup too small");
            ++m_count;
            int nextLookupIndex = m_lookup[hashIndex];

            ref Entry newEntry = ref m_entries[index];
            newEntry.Key = key;
            newEntry.Value = value;
            newEntry.Next = nextLookupIndex;
            m_lookup[hashIndex] = index;
        }
    }
}
