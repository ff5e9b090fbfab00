/*
 * Defines the enums and structs that record how rows and cells changed in a comparison, and
 * CellArray, which keeps a status byte and a cross reference for every row and every cell of a
 * grid, plus the formatting each cell had before it was marked. A CellArray is built either blank
 * from row and column counts or from a binary stream in which the row records come before the cell
 * records. Callers then read and write status bytes through the two indexers and cross references
 * through the get and set methods. GetOldStyle decodes a cell's stored colours, pattern, border
 * type and tints into an OldStyleData, according to the mark type given at construction. Dispose
 * releases both backing stores.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;
using Aspose.Cells;

namespace MakeDiffs
{
	/// <summary>
	/// A line's or cell's change; a status byte keeps it in its low four bits.
	/// </summary>
	internal enum ChangeType
	{
		/// <summary>
		/// Value 0, the status that CellArray gives every row and cell it has not been told about.
		/// </summary>
		Unchanged,
		Deleted,
		Inserted,
		Imaginary,
		Modified
	}

	/// <summary>
	/// OneToOne is 0, so it stands for no flags set rather than a bit that can be tested.
	/// </summary>
	[Flags]
	internal enum MatchModes
	{
		OneToOne = 0,
		FirstMatch = 1,
		BestMatch = 2,
		FullMatchOnly = 4,
		KeyColumns = 8
	}

	internal enum CompareDirection
	{
		None,
		ByRows,
		ByColumns
	}

	internal enum MarkDiffType
	{
		BottomBorder,
		CellBackColor,
		FontColor
	}

	internal enum SourceFileStates
	{
		Undefined,
		Openning,
		Ready
	}

	internal enum CellColorStyle
	{
		DefaultStyle,
		DirectColor,
		Themed
	}

	/// <summary>
	/// CellArray sets Reference to -1 for a row that has not been given one.
	/// </summary>
	internal struct RowStatus
	{
		public byte Status;
		public int Reference;
	}

	/// <summary>
	/// Reference is a short, so a cell cross reference must fit in -32768..32767. The Previous
	/// fields are decoded by CellArray.GetOldStyle. There a tint of 3.0 means the default style,
	/// and 2.0 means the colour field holds an ARGB value. Any other tint means the colour field
	/// holds a ThemeColorType.
	/// </summary>
	internal struct CellStatus
	{
		public byte Status;
		public short Reference;
		public int PreviousColor1;
		public int PreviousColor2;
		public byte PreviousPattern;
		public byte PreviousBorderType;
		public double PreviousTint1;
		public double PreviousTint2;
	}

	/// <summary>
	/// The formatting a cell had before it was marked, as CellArray.GetOldStyle rebuilds it.
	/// </summary>
	internal struct OldStyleData
	{
		public struct BordersData
		{
			public CellBorderType BorderType;
			public Color Color;
			public CellColorStyle ColorStyle;
			public ThemeColorType ColorType;
			public double Tint;
		}

		public struct BackgroundData
		{
			public BackgroundType Pattern;
			public GradientStyleType GradientStyle;
			public int Variant;
			public Color Color1;
			public Color Color2;
			public CellColorStyle ColorStyle1;
			public CellColorStyle ColorStyle2;
			public ThemeColorType ColorType1;
			public ThemeColorType ColorType2;
			public double Tint1;
			public double Tint2;
		}

		public struct FontData
		{
			public Color Color;
			public CellColorStyle ColorStyle;
			public ThemeColorType ColorType;
			public double Tint;
		}

		public MarkDiffType MarkType;
		public BordersData Borders;
		public BackgroundData Background;
		public FontData Font;
	}

	/// <summary>
	/// Empty gives the same values as default(SourceFileData), since Undefined is the enum's zero
	/// value.
	/// </summary>
	internal struct SourceFileData
	{
		public SourceFileStates State;
		public Object Data;
		public Object LockObject;
		
		public static SourceFileData Empty
		{
			get
			{
				SourceFileData sourceFileData = new SourceFileData();
				sourceFileData.State = SourceFileStates.Undefined;
				sourceFileData.Data = null;
				sourceFileData.LockObject = null;
				return sourceFileData;
			}
		}
	}

	internal class CellArray : IDisposable
	{
		
		/// <summary>
		/// Makes a second Dispose call skip the release of the stores.
		/// </summary>
		private bool disposed;
		private int rows;
		private int columns;
		private MarkDiffType markDiffType;
		private ValueList<RowStatus> rowList;
		private ValueTable<CellStatus> cellList;
		private RowStatus emptyRowStatus;
		private CellStatus emptyCellStatus;
		/// <summary>
		/// rowStatus and cellStatus are scratch copies shared by the accessors, each of which loads
		/// a record, changes one field and stores it back.
		/// </summary>
		private RowStatus rowStatus;
		private CellStatus cellStatus;
		
		/// <summary>
		/// Every row starts with status 0 and reference -1, and every cell starts as
		/// emptyCellStatus.
		/// </summary>
		public CellArray(int rows, int columns, MarkDiffType markDiffType)
		{
			this.rows = rows;
			this.columns = columns;
			this.markDiffType = markDiffType;
			
			emptyCellStatus.Status = 0;
			emptyCellStatus.Reference = -1;
			
			try
			{
				// A 5 MB sized table is tried first. Any exception is swallowed and leaves
				// cellList null, which selects the 3 MB fallback built without the extra argument.
				int cap = ValueList<CellStatus>.GetCapacityByBufferSizeInBytes(5 * 1024 * 1024);
				cellList = new ValueTable<CellStatus>(columns, cap, emptyCellStatus, true);
			}
			catch (Exception)
			{}
			
			if (cellList == null)
			{
				int cap = ValueList<CellStatus>.GetCapacityByBufferSizeInBytes(3 * 1024 * 1024);
				cellList = new ValueTable<CellStatus>(columns, cap, emptyCellStatus);
			}
			
			// One table row per grid row, so cellList[row, column] is addressable for every row
			// from 0 to rows - 1.
			for (int i = 0; i < rows; i++)
			{
				cellList.AddNewRow();
			}

			try
			{
				int cap = ValueList<RowStatus>.GetCapacityByBufferSizeInBytes(3 * 1024 * 1024);
				rowList = new ValueList<RowStatus>(cap, true);
			}
			catch (Exception)
			{}

			if (rowList == null)
			{
				int cap = ValueList<RowStatus>.GetCapacityByBufferSizeInBytes(1 * 1024 * 1024);
				rowList = new ValueList<RowStatus>(cap, -1L);
			}
			
			emptyRowStatus.Status = 0;
			emptyRowStatus.Reference = -1;
			// Fills the list with rows copies of emptyRowStatus, so every row index can be read or
			// written through the indexer.
			rowList.Insert(0, ref emptyRowStatus, rows);
		}
		
		/// <summary>
		/// The stream holds an Int32 row count, then row records, then an Int32 column count, then
		/// cell records. Each record list ends with a 0xff byte, so no stored status can be 0xff. A
		/// row or cell with no record keeps status 0 and reference -1. If the row count is 0 or
		/// less, nothing more is read and both stores stay null. The same happens to cellList when
		/// the column count is 0 or less.
		/// </summary>
		public CellArray(BinaryReader stream, MarkDiffType markDiffType)
		{
			this.markDiffType = markDiffType;
			
			if (stream == null)
			{
				throw new ArgumentException("Stream reference is not set.", "stream");
			}
			
			rows = stream.ReadInt32();

			if (rows > 0)
			{
				byte b = 0;
				int row;
				int reference;
				
				try
				{
					int cap = ValueList<RowStatus>.GetCapacityByBufferSizeInBytes(3 * 1024 * 1024);
					rowList = new ValueList<RowStatus>(cap, true);
				}
				catch (Exception)
				{}

				if (rowList == null)
				{
					int cap = ValueList<RowStatus>.GetCapacityByBufferSizeInBytes(1 * 1024 * 1024);
					rowList = new ValueList<RowStatus>(cap, -1L);
				}
				
				emptyRowStatus.Status = 0;
				emptyRowStatus.Reference = -1;
				rowList.Insert(0, ref emptyRowStatus, rows);

				// A row record is the status byte, an Int32 row index and an Int32 cross
				// reference, 9 bytes in all.
				do
				{
					b = stream.ReadByte();
					
					if (b != 0xff)
					{
						row = stream.ReadInt32();
						reference = stream.ReadInt32();
						
						// The whole record has been read before the check, so the exception leaves
						// the stream positioned after the bad record.
						if (row < 0 || row >= rows)
						{
							throw new InvalidDataException("Row index in stream is out of range.");
						}
						
						rowStatus.Status = b;
						rowStatus.Reference = reference;
						rowList[row] = rowStatus;
					}
				}
				while (b != 0xff);

				// If another thread has set the shared cancellation flag to 1, construction stops
				// after the rows. In that case columns stays 0 and cellList stays null.
				if (Interlocked.Read(ref Utilities.CancellationPending) == 1)
				{
					return;
				}
				
				columns = stream.ReadInt32();
				
				if (columns > 0)
				{
					int column;
					short cellReference;
					int color1;
					int color2;
					byte pattern;
					byte borderType;
					double tint1;
					double tint2;
					
					emptyCellStatus.Status = 0;
					emptyCellStatus.Reference = -1;
					
					try
					{
						int cap = ValueList<CellStatus>.GetCapacityByBufferSizeInBytes(5 * 1024 * 1024);
						cellList = new ValueTable<CellStatus>(columns, cap, emptyCellStatus, true);
					}
					catch (Exception)
					{}
					
					if (cellList == null)
					{
						int cap = ValueList<CellStatus>.GetCapacityByBufferSizeInBytes(3 * 1024 * 1024);
						cellList = new ValueTable<CellStatus>(columns, cap, emptyCellStatus);
					}
					
					for (int i = 0; i < rows; i++)
					{
						cellList.AddNewRow();
					}

					do
					{
						// Cell record: status byte, row, column, cross reference, two colours,
						// pattern, border type, two tints.
						b = stream.ReadByte();
		
						// Each cell record is 37 bytes: 1 for the status, 4 for the row, 4 for the
						// column, 2 for the reference, 4 for each colour, 1 each for the pattern
						// and border type, and 8 for each tint.
						if (b != 0xff)
						{
							row = stream.ReadInt32();
							column = stream.ReadInt32();
							cellReference = stream.ReadInt16();
							color1 = stream.ReadInt32();
							color2 = stream.ReadInt32();
							pattern = stream.ReadByte();
							borderType = stream.ReadByte();
							tint1 = stream.ReadDouble();
							tint2 = stream.ReadDouble();
							
							if (row < 0 || row >= rows || column < 0 || column >= columns)
							{
								throw new InvalidDataException("Cell index in stream is out of range.");
							}
							
							cellStatus.Status = b;
							cellStatus.Reference = cellReference;
							cellStatus.PreviousColor1 = color1;
							cellStatus.PreviousColor2 = color2;
							cellStatus.PreviousPattern = pattern;
							cellStatus.PreviousBorderType = borderType;
							cellStatus.PreviousTint1 = tint1;
							cellStatus.PreviousTint2 = tint2;
							
							cellList[row, column] = cellStatus;
						}
					}
					while (b != 0xff);
				}
			}
		}

		/// <summary>
		/// Repeated calls are harmless because the disposed flag makes them skip the release of the
		/// stores.
		/// </summary>
		public void Dispose()
		{
			if (!disposed)
			{
				disposed = true;
				
				if (rowList != null)
				{
					rowList.Dispose();
					rowList = null;
				}
				
				if (cellList != null)
				{
					cellList.Dispose();
					cellList = null;
				}
			}
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// Row status by row index. The setter changes only Status and keeps the row's cross
		/// reference.
		/// </summary>
		public byte this[int index]
		{
			get
			{
				return rowList[index].Status;
			}
			set
			{
				rowStatus = rowList[index];
				rowStatus.Status = value;
				rowList[index] = rowStatus;
			}
		}
		
		/// <summary>
		/// Cell status by row and column. The setter keeps the cell's cross reference and its saved
		/// formatting.
		/// </summary>
		public byte this[int row, int column]
		{
			get
			{
				return cellList[row, column].Status;
			}
			set
			{
				cellStatus = cellList[row, column];
				cellStatus.Status = value;
				cellList[row, column] = cellStatus;
			}
		}

		public int Rows
		{
			get
			{
				return rows;
			}
		}
		
		public int Columns
		{
			get
			{
				return columns;
			}
		}
		
		/// <summary>
		/// Returns -1 for a row that was never given a reference.
		/// </summary>
		public int GetRowCrossReference(int row)
		{
			rowStatus = rowList[row];
			return rowStatus.Reference;
		
		}
		
		public void SetRowCrossReference(int row, int reference)
		{
			rowStatus = rowList[row];
			rowStatus.Reference = reference;
			rowList[row] = rowStatus;
		}
		
		/// <summary>
		/// Returns -1 for a cell that was never given a reference.
		/// </summary>
		public short GetCellCrossReference(int row, int column)
		{
			cellStatus = cellList[row, column];
			return cellStatus.Reference;
		}
		
		public void SetCellCrossReference(int row, int column, short reference)
		{
			cellStatus = cellList[row, column];
			cellStatus.Reference = reference;
			cellList[row, column] = cellStatus;
		}

		/// <summary>
		/// Only the part of OldStyleData that matches markDiffType is filled; the other parts keep
		/// their default values. Each colour is decoded from its tint. A tint of 3.0 gives the
		/// default style with Color.Empty. A tint of 2.0 gives Color.FromArgb of the stored int.
		/// Any other tint gives a themed colour whose ThemeColorType is the stored int. For
		/// example, tint1 = 0.4 with color1 = 5 yields Themed, ColorType 5 and Tint 0.4. In the 3.0
		/// and 2.0 cases the tint is reset to 0.0.
		/// </summary>
		public OldStyleData GetOldStyle(int row, int column)
		{
			cellStatus = cellList[row, column];
			
			OldStyleData oldStyleData = new OldStyleData();
			oldStyleData.MarkType = markDiffType;
			
			int color1 = cellStatus.PreviousColor1;
			int color2 = cellStatus.PreviousColor2;
			int pattern = cellStatus.PreviousPattern;
			double tint1 = cellStatus.PreviousTint1;
			double tint2 = cellStatus.PreviousTint2;
			int borderType = cellStatus.PreviousBorderType;
			
			switch (markDiffType)
			{
				case MarkDiffType.BottomBorder:
				// The border case uses only the first colour and tint, and the border type byte is
				// cast straight to CellBorderType.
				oldStyleData.Borders.BorderType = (CellBorderType)borderType;
					
					oldStyleData.Borders.Tint = tint1;
					if (oldStyleData.Borders.Tint == 3.0)
					{
						oldStyleData.Borders.Color = Color.Empty;
						oldStyleData.Borders.ColorStyle = CellColorStyle.DefaultStyle;
						oldStyleData.Borders.Tint = 0.0;
					}
					else if (oldStyleData.Borders.Tint == 2.0)
					{
						oldStyleData.Borders.ColorStyle = CellColorStyle.DirectColor;
						oldStyleData.Borders.Color = Color.FromArgb(color1);
						oldStyleData.Borders.Tint = 0.0;
					}
					else
					{
						oldStyleData.Borders.ColorStyle = CellColorStyle.Themed;
						oldStyleData.Borders.ColorType = (ThemeColorType)color1;
					}
					break;
				
				case MarkDiffType.CellBackColor:
					// HighlightCell keeps the fill's first colour in the record's second slot and its
					// second colour in the first.
					color1 = cellStatus.PreviousColor2;
					color2 = cellStatus.PreviousColor1;
					tint1 = cellStatus.PreviousTint2;
					tint2 = cellStatus.PreviousTint1;
					oldStyleData.Background.Tint1 = tint1;
					oldStyleData.Background.Tint2 = tint2;
					
					// Bit 0x80 of the pattern byte marks a gradient fill, and its low seven bits
					// give the gradient style. For example, 0x81 gives gradient style value 1. In
					// this branch the border type byte is read back as the gradient variant, and a
					// tint of 3.0 has no default case, so it falls to Themed.
					if ((pattern & 0x80) > 0)
					{
						if (oldStyleData.Background.Tint1 == 2.0)
						{
							oldStyleData.Background.ColorStyle1 = CellColorStyle.DirectColor;
							oldStyleData.Background.Color1 = Color.FromArgb(color1);
							oldStyleData.Background.Tint1 = 0.0;
						}
						else
						{
							oldStyleData.Background.ColorStyle1 = CellColorStyle.Themed;
							oldStyleData.Background.ColorType1 = (ThemeColorType)color1;
						}

						if (oldStyleData.Background.Tint2 == 2.0)
						{
							oldStyleData.Background.ColorStyle2 = CellColorStyle.DirectColor;
							oldStyleData.Background.Color2 = Color.FromArgb(color2);
							oldStyleData.Background.Tint2 = 0.0;
						}
						else
						{
							oldStyleData.Background.ColorStyle2 = CellColorStyle.Themed;
							oldStyleData.Background.ColorType2 = (ThemeColorType)color2;
						}

						oldStyleData.Background.GradientStyle = (GradientStyleType)(pattern & 0x7f);
						oldStyleData.Background.Variant = borderType;
					}
					else
					{
						// Without the 0x80 bit the low seven bits are the background pattern, and
						// GradientStyle is set to Unknown.
						oldStyleData.Background.Pattern = (BackgroundType)(pattern & 0x7f);
						oldStyleData.Background.Color1 = Color.Empty;
						oldStyleData.Background.Color2 = Color.Empty;
						oldStyleData.Background.GradientStyle = GradientStyleType.Unknown;
						
						if (oldStyleData.Background.Tint1 == 3.0)
						{
							oldStyleData.Background.ColorStyle1 = CellColorStyle.DefaultStyle;
							oldStyleData.Background.Color1 = Color.Empty;
							oldStyleData.Background.Tint1 = 0.0;
						}
						else if (oldStyleData.Background.Tint1 == 2.0)
						{
							oldStyleData.Background.ColorStyle1 = CellColorStyle.DirectColor;
							oldStyleData.Background.Color1 = Color.FromArgb(color1);
							oldStyleData.Background.Tint1 = 0.0;
						}
						else
						{
							oldStyleData.Background.ColorStyle1 = CellColorStyle.Themed;
							oldStyleData.Background.ColorType1 = (ThemeColorType)color1;
						}

						if (oldStyleData.Background.Tint2 == 3.0)
						{
							oldStyleData.Background.ColorStyle2 = CellColorStyle.DefaultStyle;
							oldStyleData.Background.Color2 = Color.Empty;
							oldStyleData.Background.Tint2 = 0.0;
						}
						else if (oldStyleData.Background.Tint2 == 2.0)
						{
							oldStyleData.Background.ColorStyle2 = CellColorStyle.DirectColor;
							oldStyleData.Background.Color2 = Color.FromArgb(color2);
							oldStyleData.Background.Tint2 = 0.0;
						}
						else
						{
							oldStyleData.Background.ColorStyle2 = CellColorStyle.Themed;
							oldStyleData.Background.ColorType2 = (ThemeColorType)color2;
						}
					}
					break;
					
				case MarkDiffType.FontColor:
					// Color starts as Empty, so a themed font colour leaves Color empty and is
					// described only by ColorType and Tint.
					oldStyleData.Font.Tint = tint1;
					oldStyleData.Font.Color = Color.Empty;
					
					if (oldStyleData.Font.Tint == 3.0)
					{
						oldStyleData.Font.ColorStyle = CellColorStyle.DefaultStyle;
						oldStyleData.Font.Color = Color.Empty;
						oldStyleData.Font.Tint = 0.0;
					}
					else if (oldStyleData.Font.Tint == 2.0)
					{
						oldStyleData.Font.ColorStyle = CellColorStyle.DirectColor;
						oldStyleData.Font.Color = Color.FromArgb(color1);
						oldStyleData.Font.Tint = 0.0;
					}
					else
					{
						oldStyleData.Font.ColorStyle = CellColorStyle.Themed;
						oldStyleData.Font.ColorType = (ThemeColorType)color1;
					}
					break;
			}
			
			return oldStyleData;			
		}
	}

}
