/*
 * A block of shared memory named by the caller that holds one T, shared by every process that
 * opens the same name, guarded across processes by a named mutex. AcquireAndRead takes the mutex
 * and copies the block out, WriteAndRelease copies it back and lets go; Read copies it out
 * without the mutex. The block is T's raw bytes, so T must be unmanaged (DiffinityIPCData is a
 * fixed-layout struct). A new block starts zeroed.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Diffinity
{
    public sealed unsafe class IPC<T> : IDisposable where T : unmanaged
    {
        readonly Mutex m_mutex;
        readonly MemoryMappedFile m_file;
        readonly MemoryMappedViewAccessor m_view;
        readonly byte* m_data;
        /// <summary>
        /// The thread that holds the mutex, 0 when none; the mutex is exclusive, so one field is
        /// enough within this process.
        /// </summary>
        int m_ownerThreadId;

        /// <summary>
        /// A block that can't be opened leaves the instance unusable: every read returns false.
        /// </summary>
        public IPC(string name)
        {
            try
            {
                m_mutex = new Mutex(false, name + "_IPCMutex");
                m_file = MemoryMappedFile.CreateOrOpen(name + "_IPCData", sizeof(T));
                m_view = m_file.CreateViewAccessor(0, sizeof(T));
                byte* ptr = null;
                m_view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
                m_data = ptr + m_view.PointerOffset;
            }
            catch (Exception)
            {
                Dispose();
            }
        }

        public bool AcquireAndRead(out T data)
        {
            data = default;
            if (m_data == null)
                return false;
            try
            {
                m_mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // The previous owner died holding it; the mutex is ours now.
            }
            m_ownerThreadId = Environment.CurrentManagedThreadId;
            data = Unsafe.ReadUnaligned<T>(m_data);
            return true;
        }

        public bool Read(out T data)
        {
            data = default;
            if (m_data == null)
                return false;
            data = Unsafe.ReadUnaligned<T>(m_data);
            return true;
        }

        public void WriteAndRelease(ref T data)
        {
            if (m_data == null)
                return;
            Unsafe.WriteUnaligned(m_data, data);
            Release(true);
        }

        /// <summary>
        /// Lets go of the mutex if this thread holds it. Only with mustHold does a call without
        /// holding it throw.
        /// </summary>
        public void Release(bool mustHold)
        {
            if (m_ownerThreadId != Environment.CurrentManagedThreadId)
            {
                if (mustHold)
                    throw new InvalidOperationException("IPC block released without being acquired");
                return;
            }
            m_ownerThreadId = 0;
            m_mutex.ReleaseMutex();
        }

        public void Dispose()
        {
            if (m_view != null)
            {
                if (m_data != null)
                    m_view.SafeMemoryMappedViewHandle.ReleasePointer();
                m_view.Dispose();
            }
            m_file?.Dispose();
            m_mutex?.Dispose();
        }
    }
}
