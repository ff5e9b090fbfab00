using System;
using System.Runtime.InteropServices;

namespace MakeDiffs
{
	/// <summary>
	/// A growing array of structs, kept in memory.
	/// </summary>
	internal class ValueList<T> : IDisposable where T : struct
	{
		private T[] items;
		private int count;
		private long maxCount = -1;

		/// <summary>
		/// With preallocate, room for capacity items is taken at once, so a buffer that can't be
		/// had fails here, where the caller can fall back to a smaller one.
		/// </summary>
		public ValueList(int capacity, bool preallocate)
		{
			items = new T[preallocate ? capacity : Math.Min(capacity, 1024)];
		}

		/// <summary>
		/// The list grows from a small start; maxCount caps it, and -1 means no cap.
		/// </summary>
		public ValueList(int capacity, long maxCount)
			: this(capacity, false)
		{
			this.maxCount = maxCount;
		}

		/// <summary>
		/// How many items fit in a buffer of that many bytes.
		/// </summary>
		public static int GetCapacityByBufferSizeInBytes(int bufferSize)
		{
			return bufferSize / Marshal.SizeOf(typeof(T));
		}

		public int Count
		{
			get { return count; }
		}

		public T this[int index]
		{
			get
			{
				CheckIndex(index);
				return items[index];
			}
			set
			{
				CheckIndex(index);
				items[index] = value;
			}
		}

		/// <summary>
		/// Inserts count copies of item before index.
		/// </summary>
		public void Insert(int index, ref T item, int count)
		{
			if (index < 0 || index > this.count)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			if (maxCount >= 0 && this.count + count > maxCount)
			{
				throw new InvalidOperationException("The list is full.");
			}
			if (this.count + count > items.Length)
			{
				Array.Resize(ref items, Math.Max(this.count + count, items.Length * 2));
			}
			Array.Copy(items, index, items, index + count, this.count - index);
			for (int i = index; i < index + count; i++)
			{
				items[i] = item;
			}
			this.count += count;
		}

		public void Dispose()
		{
			items = null;
			count = 0;
		}

		private void CheckIndex(int index)
		{
			if (index < 0 || index >= count)
			{
				throw new ArgumentOutOfRangeException("index");
			}
		}
	}
}
