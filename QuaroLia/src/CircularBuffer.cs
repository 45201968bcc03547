/*
 * Keeps a fixed array of T as a ring in which a read index chases a write index. Both indices wrap
 * to 0 through increment, and equal indices mean the buffer is empty. Write drops the oldest item
 * once Size reaches Capacity - 1, so the buffer holds at most Capacity - 1 items; a capacity of 4
 * stores 3. Write, Read and the clearing members take one lock object. Clear,
 * DiscardUntilSizeEquals and ReadOrDefault call Read while already holding that lock, which works
 * because C# locks are re-entrant.
 */
using System;

namespace QuaroLia
{
    /// <summary>
    /// Fixed size thread safe ring buffer, the oldest item is dropped when a write would fill it
    /// </summary>
    public class CircularBuffer<T>
    {
        private int m_readIndex;
        private int m_writeIndex;
        private readonly int m_capacity;
        private readonly T[] m_buffer;
        private readonly object m_lock = new object();

        public CircularBuffer(int capacity)
        {
            // A capacity of 1 could never hold an item, because one slot is always left free to
            // tell full from empty.
            if (capacity <= 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), "Buffer length must be > 1");
            }

            m_capacity = capacity;
            m_buffer = new T[m_capacity];
        }

        public int Size
        {
            get
            {
                if (m_writeIndex >= m_readIndex)
                {
                    return m_writeIndex - m_readIndex;
                }

                // In the wrapped case, with capacity 5, read index 3 and write index 1, the items
                // sit in slots 3, 4 and 0, giving 5 - 3 + 1 = 3.
                return m_capacity - m_readIndex + m_writeIndex;
            }
        }

        public int Capacity => m_capacity;

        public void Clear()
        {
            lock (m_lock)
            {
                while (Size > 0)
                {
                    Read();
                }
            }
        }

        /// <summary>
        /// Drops the oldest items until only targetSize remain
        /// </summary>
        /// <returns>The number of items dropped.</returns>
        public int DiscardUntilSizeEquals(uint targetSize)
        {
            int discarded = 0;
            lock (m_lock)
            {
                // Size is an int and targetSize a uint, so both are compared as long. A target at
                // or above the current size drops nothing and returns 0.
                while (Size > targetSize)
                {
                    Read();
                    ++discarded;
                }
            }

            return discarded;
        }

        public void Write(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (m_lock)
            {
                // full, overwrite the oldest item
                if (Size >= Capacity - 1)
                {
                    // Advancing the read index first frees the slot this write is about to fill. A
                    // capacity-4 buffer holding 3 items still holds 3 after the write.
                    increment(ref m_readIndex);
                }

                m_buffer[m_writeIndex] = item;
                increment(ref m_writeIndex);
            }
        }

        public T Read()
        {
            lock (m_lock)
            {
                if (Size <= 0)
                {
                    throw new InvalidOperationException("Buffer is empty, check size > 0 before reading");
                }

                T item = m_buffer[m_readIndex];
                increment(ref m_readIndex);
                return item;
            }
        }

        public T ReadOrDefault()
        {
            lock (m_lock)
            {
                if (Size > 0)
                {
                    return Read();
                }

                return default(T);
            }
        }

        private void increment(ref int index)
        {
            ++index;
            if (index == m_capacity)
            {
                index = 0;
            }
        }

        /// <summary>
        /// Indexes the raw array, not an offset from the read index, so slot 0 is not necessarily
        /// the oldest item.
        /// </summary>
        public T this[int index] => m_buffer[index];

        public int ReadIndex => m_readIndex;

        public int WriteIndex => m_writeIndex;
    }
}
