// Replaces part of the Lidgren.Core library for this project: FastList<T>, a growable array list
// with span views and ref access to its items, and FastDictionary<TKey, TValue>.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Lidgren.Core
{
	public sealed class FastList<T>
	{
		private T[] m_items;
		private int m_count;

		public FastList() : this(4)
		{
		}

		public FastList(int initialCapacity)
		{
			m_items = new T[Math.Max(initialCapacity, 1)];
		}

		public int Count => m_count;
		public Span<T> Span => new Span<T>(m_items, 0, m_count);
		public ReadOnlySpan<T> ReadOnlySpan => new ReadOnlySpan<T>(m_items, 0, m_count);

		public ref T this[int index] => ref m_items[index];

		public static implicit operator ReadOnlySpan<T>(FastList<T>? list) => list == null ? default : list.ReadOnlySpan;

		private void EnsureCapacity(int capacity)
		{
			if (capacity > m_items.Length)
				Array.Resize(ref m_items, Math.Max(capacity, m_items.Length * 2));
		}

		public void Add(T item)
		{
			AddUninitialized() = item;
		}

		public void Add(ref T item)
		{
			AddUninitialized() = item;
		}

		/// <summary>
		/// Appends a default item and returns a reference to it
		/// </summary>
		public ref T Add()
		{
			ref T retval = ref AddUninitialized();
			retval = default!;
			return ref retval;
		}

		/// <summary>
		/// Appends an item without clearing it (it may hold a previously removed value); the caller sets it
		/// </summary>
		public ref T AddUninitialized()
		{
			EnsureCapacity(m_count + 1);
			return ref m_items[m_count++];
		}

		public void AddRange(ReadOnlySpan<T> items)
		{
			EnsureCapacity(m_count + items.Length);
			items.CopyTo(new Span<T>(m_items, m_count, items.Length));
			m_count += items.Length;
		}

		public void Insert(int index, T item)
		{
			Insert(index, ref item);
		}

		public void Insert(int index, ref T item)
		{
			EnsureCapacity(m_count + 1);
			Array.Copy(m_items, index, m_items, index + 1, m_count - index);
			m_items[index] = item;
			m_count++;
		}

		public void InsertRange(int index, ReadOnlySpan<T> items)
		{
			EnsureCapacity(m_count + items.Length);
			Array.Copy(m_items, index, m_items, index + items.Length, m_count - index);
			items.CopyTo(new Span<T>(m_items, index, items.Length));
			m_count += items.Length;
		}

		public void RemoveAt(int index)
		{
			RemoveRange(index, 1);
		}

		public void RemoveRange(int index, int count)
		{
			Array.Copy(m_items, index + count, m_items, index, m_count - index - count);
			m_count -= count;
			if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
				Array.Clear(m_items, m_count, count);
		}

		/// <summary>
		/// Removes and returns the last item
		/// </summary>
		public T Pop()
		{
			T retval = m_items[--m_count];
			if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
				m_items[m_count] = default!;
			return retval;
		}

		/// <summary>
		/// Removes and returns the first item, if any
		/// </summary>
		public bool TryDequeue(out T item)
		{
			if (m_count == 0)
			{
				item = default!;
				return false;
			}
			item = m_items[0];
			RemoveAt(0);
			return true;
		}

		/// <summary>
		/// Makes the list hold count copies of value
		/// </summary>
		public void Fill(int count, T value)
		{
			EnsureCapacity(count);
			m_count = count;
			Span.Fill(value);
		}

		public void Clear()
		{
			if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
				Array.Clear(m_items, 0, m_count);
			m_count = 0;
		}

		/// <summary>
		/// Clears the list and makes room for at least capacity items
		/// </summary>
		public void Clear(int capacity)
		{
			Clear();
			EnsureCapacity(capacity);
		}

		public void CopyTo(Span<T> destination)
		{
			ReadOnlySpan.CopyTo(destination);
		}

		public T[] ToArray()
		{
			return ReadOnlySpan.ToArray();
		}

		public FastListIterator GetEnumerator()
		{
			return new FastListIterator(this);
		}

		public struct FastListIterator
		{
			private readonly FastList<T> m_list;
			private int m_index;

			internal FastListIterator(FastList<T> list)
			{
				m_list = list;
				m_index = -1;
			}

			public T Current => m_list.m_items[m_index];

			public bool MoveNext()
			{
				return ++m_index < m_list.m_count;
			}
		}
	}

	/// <summary>
	/// Dictionary handing out references to its values, so they can be read and changed in place.
	/// Lookups and additions lock, as folder compare threads share one instance.
	/// </summary>
	public sealed class FastDictionary<TKey, TValue> where TKey : notnull
	{
		private readonly Dictionary<TKey, TValue> m_dictionary;

		public FastDictionary(int capacity)
		{
			m_dictionary = new Dictionary<TKey, TValue>(capacity);
		}

		/// <summary>
		/// Reference to the value of key; if found is false the reference is null and must not be used
		/// </summary>
		public ref TValue TryGetRef(TKey key, out bool found)
		{
			lock (m_dictionary)
			{
				ref TValue value = ref CollectionsMarshal.GetValueRefOrNullRef(m_dictionary, key);
				found = !Unsafe.IsNullRef(ref value);
				return ref value;
			}
		}

		/// <summary>
		/// Reference to the value of key, adding a default value first if it's missing (needsInit is then true)
		/// </summary>
		public ref TValue GetOrInit(TKey key, out bool needsInit)
		{
			lock (m_dictionary)
			{
				ref TValue value = ref CollectionsMarshal.GetValueRefOrAddDefault(m_dictionary, key, out bool exists)!;
				needsInit = !exists;
				return ref value;
			}
		}
	}
}
