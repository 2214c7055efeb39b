/*
 * Keeps a per-thread stack of spare objects so callers can reuse instances instead of allocating
 * new ones. Objects are handed back as they were released, with no reset.
 */
using System;
using Lidgren.Core;
using System.Runtime.CompilerServices;

namespace DiffCore
{
    /// <summary>
    /// An object pool
    /// </summary>
    public sealed class Pool<T> where T : class, new()
    {
        /// <summary>
        /// One shared instance, but the storage is thread-static, so an object released on one
        /// thread is only handed out again on that same thread.
        /// </summary>
        public static Pool<T> Instance = new();

        [ThreadStatic]
        private static FastList<T>? m_perThreadPool;

        /// <summary>
        /// The first call on a thread only creates that thread's list and returns a new object;
        /// later calls pop a spare one if any are left.
        /// </summary>
        public T Acquire()
        {
            if (m_perThreadPool == null)
                m_perThreadPool = new(MagicNumbers.kMinHashSumTestCount);
            else if (m_perThreadPool.Count > 0) // thread static field can be null, so check for it
                return m_perThreadPool.Pop();
            return new T();
        }
        /// <summary>
        /// Adds the object to this thread's stack without checking for duplicates; releasing the
        /// same object twice lets it be acquired twice.
        /// </summary>
        public void Release(T list)
        {
            if (m_perThreadPool == null)
                m_perThreadPool = new(MagicNumbers.kMinHashSumTestCount);
            m_perThreadPool.Add(list);
        }
    }
}
