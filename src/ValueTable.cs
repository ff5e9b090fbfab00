using System;

namespace MakeDiffs
{
	/// <summary>
	/// Rows of a fixed number of structs, kept row after row in one ValueList.
	/// </summary>
	internal class ValueTable<T> : IDisposable where T : struct
	{
		private int columns;
		private T emptyValue;
		private ValueList<T> values;

		public ValueTable(int columns, int capacity, T emptyValue, bool preallocate)
		{
			this.columns = columns;
			this.emptyValue = emptyValue;
			values = new ValueList<T>(capacity, preallocate);
		}

		public ValueTable(int columns, int capacity, T emptyValue)
			: this(columns, capacity, emptyValue, false)
		{
		}

		public T this[int row, int column]
		{
			get
			{
				return values[Index(row, column)];
			}
			set
			{
				values[Index(row, column)] = value;
			}
		}

		/// <summary>
		/// Adds one row of empty values.
		/// </summary>
		public void AddNewRow()
		{
			values.Insert(values.Count, ref emptyValue, columns);
		}

		public void Dispose()
		{
			values.Dispose();
		}

		private int Index(int row, int column)
		{
			if (column < 0 || column >= columns)
			{
				throw new ArgumentOutOfRangeException("column");
			}
			return row * columns + column;
		}
	}
}
