/*
 * Hands out numbered slots from a 64-bit mask in which a set bit means free. Acquire takes the
 * lowest free bit and spins until one exists, and Release sets the bit again, so each Acquire
 * needs a matching Release of the same slot.
 */
using System.Threading;

namespace DiffCore;

internal class SlotAllocator
{
    private readonly int m_maxSlots;
    private ulong m_free;
    private readonly ulong m_allFreeMask;
    private readonly object m_lock = new object();

    public bool IsAllFree {
        get {
            lock (m_lock)
                return m_free == m_allFreeMask;
        }
    }

    public bool AnyFree {
        get {
            lock (m_lock)
                return m_free != 0;
        }
    }

    public SlotAllocator(int maxSlots)
    {
        m_maxSlots = maxSlots;
        // With maxSlots 3 the mask is 0b111, so slots 0 to 2 start free; 64 slots fill the mask,
        // as a shift by 64 would wrap to a shift by 0.
        m_allFreeMask = maxSlots >= 64 ? ulong.MaxValue : (1UL << maxSlots) - 1UL;
        m_free = m_allFreeMask;
    }

    public int Acquire()
    {
        while (true)
        {
            if (m_free == 0)
            {
                Thread.Sleep(0);
                continue;
            }

            lock (m_lock)
            {
                // Checked again under the lock because another thread may have taken the last slot
                // after the unlocked check above.
                if (m_free > 0)
                {
                    int slot = 0;
                    ulong tmp = m_free;
                    // Finds the lowest set bit: with m_free 0b100 the loop shifts twice and
                    // returns slot 2.
                    while ((tmp & 1UL) == 0)
                    {
                        tmp >>= 1;
                        slot++;
                    }

                    m_free &= ~(1UL << slot);
                    return slot;
                }
            }
        }
    }

    public void Release(int slot)
    {
        ulong tmp = 1UL << slot;
        lock (m_lock)
            m_free |= tmp;
    }
}
