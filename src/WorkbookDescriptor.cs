using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MakeDiffs
{
	/// <summary>
	/// One side of a comparison: the text lines of its range and the statuses of its lines and
	/// cells, kept in a RangeData. A line is a sheet row by rows and a sheet column by columns; a
	/// position is a place in a line. Both are relative to the range, hidden and empty ones
	/// included.
	/// </summary>
	internal class WorkbookDescriptor : IDisposable
	{
		private CompareDirection direction;
		private int statusLineIndex;
		private MarkDiffType markDiffType;
		private bool sortRows;
		private RangeData rangeData;
		private bool[] emptyLines = new bool[0];
		private bool[] emptyPositions = new bool[0];
		private List<int> keyColumnIndexes;

		/// <summary>
		/// statusLineIndex is -1 when no status line is added.
		/// </summary>
		public WorkbookDescriptor(CompareDirection direction, int statusLineIndex, MarkDiffType markDiffType, bool sortRows)
		{
			this.direction = direction;
			this.statusLineIndex = statusLineIndex;
			this.markDiffType = markDiffType;
			this.sortRows = sortRows;
		}

		public bool HasHiddenColumns { get; set; }

		public bool HasEmptyColumns { get; set; }

		/// <summary>
		/// After Sort with sortRows on, entry k is the ordinal of the text line that comes k-th in
		/// sorted order; otherwise null.
		/// </summary>
		public List<int> SortedListIndexes { get; private set; }

		public int Rows
		{
			get { return rangeData == null ? 0 : rangeData.Rows; }
		}

		public int Columns
		{
			get { return rangeData == null ? 0 : rangeData.Columns; }
		}

		public bool IsMemoryBuffer
		{
			get { return rangeData.IsMemoryBuffer; }
		}

		/// <summary>
		/// Sizes the descriptor: lines and fields per line. The key column positions are the ones
		/// the sort uses.
		/// </summary>
		public void Initialize(int lines, int fields, long sessionId, bool ignoreEmptyRowsColumns, bool ignoreFormulas, bool ignoreFormat, List<int> keyColumnIndexes)
		{
			if (rangeData != null)
			{
				rangeData.Dispose();
			}
			rangeData = new RangeData(lines, fields, direction, sessionId, ignoreEmptyRowsColumns, ignoreFormulas, ignoreFormat, markDiffType);
			emptyLines = new bool[lines];
			emptyPositions = new bool[fields];
			this.keyColumnIndexes = keyColumnIndexes;
			SortedListIndexes = null;
		}

		public void BeginWrite()
		{
			rangeData.BeginWrite();
		}

		public void AddCellData(int line, int position, string value, string formula, string format)
		{
			rangeData.AddData(line, position, value, formula, format);
		}

		/// <summary>
		/// Ends the current text line.
		/// </summary>
		public void EOR()
		{
			rangeData.AddEOR();
		}

		public void SetEmptyRow(int line)
		{
			emptyLines[line] = true;
		}

		public bool IsRowEmpty(int line)
		{
			return emptyLines[line];
		}

		public void SetEmptyColumn(int position)
		{
			emptyPositions[position] = true;
		}

		public bool IsColumnEmpty(int position)
		{
			return emptyPositions[position];
		}

		/// <summary>
		/// Only with sortRows: orders the text lines by their key fields when key columns are
		/// given, else by the whole line; lines that compare equal keep their order.
		/// </summary>
		public void Sort()
		{
			if (!sortRows || rangeData.IsMemoryBuffer)
			{
				return;
			}
			StringList lines = rangeData.TextLines;
			string[] keys = new string[lines.Count];
			for (int i = 0; i < keys.Length; ++i)
			{
				keys[i] = lines[i];
				if (keyColumnIndexes != null && keyColumnIndexes.Count > 0)
				{
					string[] fields = keys[i].Split('\0');
					keys[i] = string.Join("\0", keyColumnIndexes.Select(k => k < fields.Length ? fields[k] : string.Empty));
				}
			}
			SortedListIndexes = Enumerable.Range(0, keys.Length).OrderBy(i => keys[i], StringComparer.Ordinal).ToList();
		}

		public StringList GetTextLines()
		{
			return rangeData.TextLines;
		}

		public string ConvertToText()
		{
			return rangeData.Text;
		}

		public void SetRowStatus(int line, byte status, int reference)
		{
			rangeData.Range[line] = status;
			rangeData.Range.SetRowCrossReference(line, reference);
		}

		public byte GetRowStatus(int line)
		{
			return rangeData.Range[line];
		}

		public void SetCellStatus(int line, int position, byte status, short reference)
		{
			rangeData.Range[line, position] = status;
			rangeData.Range.SetCellCrossReference(line, position, reference);
		}

		public byte GetCellStatus(int line, int position)
		{
			return rangeData.Range[line, position];
		}

		/// <summary>
		/// The partner position in the other side's line.
		/// </summary>
		public short GetCellReference(int line, int position)
		{
			return rangeData.Range.GetCellCrossReference(line, position);
		}

		/// <summary>
		/// Writes what LoadCellsStatus and CellArray(BinaryReader) read back: the direction, the
		/// status line index, the mark type, the line count, a record per line (status, line,
		/// partner line), a 0xff byte and the position count. The cell records follow.
		/// </summary>
		public void WriteDiffsHeader(BinaryWriter writer)
		{
			writer.Write((int)direction);
			writer.Write(statusLineIndex);
			writer.Write((int)markDiffType);
			writer.Write(Rows);
			for (int i = 0; i < Rows; ++i)
			{
				writer.Write(rangeData.Range[i]);
				writer.Write(i);
				writer.Write(rangeData.Range.GetRowCrossReference(i));
			}
			writer.Write((byte)0xff);
			writer.Write(Columns);
		}

		public void Dispose()
		{
			if (rangeData != null)
			{
				rangeData.Dispose();
				rangeData = null;
			}
		}
	}
}
