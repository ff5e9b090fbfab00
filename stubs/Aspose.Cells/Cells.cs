// Stand-in for the Aspose.Cells library, built on ClosedXML: the cells of a sheet, ranges, single
// cells and cell names. All row and column indexes are 0-based; ClosedXML's are 1-based.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace Aspose.Cells
{
	public class Cells
	{
		private readonly Worksheet worksheet;
		private HashSet<int> hiddenRows;
		private HashSet<int> hiddenColumns;

		internal Cells(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		/// <summary>Accepted and ignored.</summary>
		public MemorySetting MemorySetting { get; set; }

		/// <summary>The cell at that place; it is created when something is written to it.</summary>
		public Cell this[int row, int column]
		{
			get { return new Cell(worksheet, row, column); }
		}

		/// <summary>A range from "A2:D9" or from a single cell name such as "C5".</summary>
		public Range CreateRange(string address)
		{
			string[] corners = address.Split(':');
			int row1, column1, row2, column2;
			CellsHelper.CellNameToIndex(corners[0], out row1, out column1);
			if (corners.Length == 1)
			{
				row2 = row1;
				column2 = column1;
			}
			else if (corners.Length == 2)
			{
				CellsHelper.CellNameToIndex(corners[1], out row2, out column2);
			}
			else
			{
				throw new CellsException("'" + address + "' is not a cell range.");
			}
			return new Range(worksheet, Math.Min(row1, row2), Math.Min(column1, column2), Math.Abs(row2 - row1) + 1, Math.Abs(column2 - column1) + 1);
		}

		public Range CreateRange(int firstRow, int firstColumn, int totalRows, int totalColumns)
		{
			if (firstRow < 0 || firstColumn < 0 || totalRows < 1 || totalColumns < 1)
			{
				throw new CellsException("The range is empty or starts before the first cell.");
			}
			return new Range(worksheet, firstRow, firstColumn, totalRows, totalColumns);
		}

		// Hidden rows and columns are read once from the rows and columns ClosedXML knows, because
		// asking ClosedXML about any other column adds a column definition to the saved file.
		public bool IsRowHidden(int row)
		{
			if (hiddenRows == null)
			{
				hiddenRows = new HashSet<int>(worksheet.Xl.Rows().Where(r => r.IsHidden).Select(r => r.RowNumber() - 1));
			}
			return hiddenRows.Contains(row);
		}

		public bool IsColumnHidden(int column)
		{
			if (hiddenColumns == null)
			{
				hiddenColumns = new HashSet<int>(worksheet.Xl.Columns().Where(c => c.IsHidden).Select(c => c.ColumnNumber() - 1));
			}
			return hiddenColumns.Contains(column);
		}

		// ClosedXML always moves formulas, conditional formats and other references with the cells,
		// so updateReference is not needed.
		public void InsertColumns(int columnIndex, int totalColumns, bool updateReference)
		{
			worksheet.Xl.Column(columnIndex + 1).InsertColumnsBefore(totalColumns);
			ForgetHidden();
		}

		public void InsertRows(int rowIndex, int totalRows, bool updateReference)
		{
			worksheet.Xl.Row(rowIndex + 1).InsertRowsAbove(totalRows);
			ForgetHidden();
		}

		public void DeleteColumn(int columnIndex, bool updateReference)
		{
			worksheet.Xl.Column(columnIndex + 1).Delete();
			ForgetHidden();
		}

		public void DeleteRow(int rowIndex)
		{
			worksheet.Xl.Row(rowIndex + 1).Delete();
			ForgetHidden();
		}

		private void ForgetHidden()
		{
			hiddenRows = null;
			hiddenColumns = null;
		}
	}

	public class Range
	{
		private readonly Worksheet worksheet;

		internal Range(Worksheet worksheet, int firstRow, int firstColumn, int rowCount, int columnCount)
		{
			this.worksheet = worksheet;
			FirstRow = firstRow;
			FirstColumn = firstColumn;
			RowCount = rowCount;
			ColumnCount = columnCount;
		}

		public int FirstRow { get; private set; }

		public int FirstColumn { get; private set; }

		public int RowCount { get; private set; }

		public int ColumnCount { get; private set; }

		/// <summary>The cell at a place relative to the range's top-left cell.</summary>
		public Cell this[int row, int column]
		{
			get { return new Cell(worksheet, FirstRow + row, FirstColumn + column); }
		}

		/// <summary>The cell at a relative place, or null when it holds neither a value nor a formula.</summary>
		public Cell GetCellOrNull(int row, int column)
		{
			Cell cell = this[row, column];
			IXLCell xl = cell.Xl;
			return (xl.HasFormula || !xl.Value.IsBlank) ? cell : null;
		}

		/// <summary>Applies the flagged parts of the style to every cell of the range.</summary>
		public void ApplyStyle(Style style, StyleFlag flag)
		{
			for (int row = 0; row < RowCount; ++row)
			{
				for (int column = 0; column < ColumnCount; ++column)
				{
					XLMap.WriteStyle(this[row, column], style, flag);
				}
			}
		}
	}

	public class Cell
	{
		private readonly Worksheet worksheet;

		internal Cell(Worksheet worksheet, int row, int column)
		{
			this.worksheet = worksheet;
			Row = row;
			Column = column;
		}

		internal IXLCell Xl
		{
			get { return worksheet.Xl.Cell(Row + 1, Column + 1); }
		}

		internal Worksheet Worksheet
		{
			get { return worksheet; }
		}

		public int Row { get; private set; }

		public int Column { get; private set; }

		/// <summary>The cell's name, such as "B3".</summary>
		public string Name
		{
			get { return CellsHelper.ColumnIndexToName(Column) + (Row + 1).ToString(CultureInfo.InvariantCulture); }
		}

		/// <summary>
		/// The value: null for a blank cell, else a string, double, bool, DateTime or TimeSpan; an
		/// error value reads as its text, such as "#DIV/0!".
		/// </summary>
		public object Value
		{
			get
			{
				XLCellValue value = Xl.Value;
				switch (value.Type)
				{
					case XLDataType.Blank:
						return null;
					case XLDataType.Boolean:
						return value.GetBoolean();
					case XLDataType.Number:
						return value.GetNumber();
					case XLDataType.DateTime:
						return value.GetDateTime();
					case XLDataType.TimeSpan:
						return value.GetTimeSpan();
					default:
						return value.ToString(CultureInfo.InvariantCulture);
				}
			}
			set
			{
				IXLCell xl = Xl;
				if (value == null)
				{
					xl.Value = Blank.Value;
				}
				else if (value is string)
				{
					xl.Value = (string)value;
				}
				else if (value is bool)
				{
					xl.Value = (bool)value;
				}
				else if (value is DateTime)
				{
					xl.Value = (DateTime)value;
				}
				else if (value is TimeSpan)
				{
					xl.Value = (TimeSpan)value;
				}
				else
				{
					xl.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
				}
			}
		}

		/// <summary>The text as displayed, with the cell's number format applied.</summary>
		public string StringValue
		{
			get { return Xl.GetFormattedString(); }
		}

		/// <summary>
		/// The plain value: text as it is, numbers (and dates as serial numbers) in the invariant
		/// culture without formatting, TRUE or FALSE, an error's text, empty for a blank cell.
		/// </summary>
		public string StringValueWithoutFormat
		{
			get
			{
				XLCellValue value = Xl.Value;
				switch (value.Type)
				{
					case XLDataType.Blank:
						return string.Empty;
					case XLDataType.Boolean:
						return value.GetBoolean() ? "TRUE" : "FALSE";
					case XLDataType.Number:
					case XLDataType.DateTime:
					case XLDataType.TimeSpan:
						return value.GetUnifiedNumber().ToString(CultureInfo.InvariantCulture);
					default:
						return value.ToString(CultureInfo.InvariantCulture);
				}
			}
		}

		/// <summary>Null for a plain value, else the formula with its leading '=', such as "=A1+1".</summary>
		public string Formula
		{
			get
			{
				IXLCell xl = Xl;
				return xl.HasFormula ? "=" + xl.FormulaA1 : null;
			}
		}

		/// <summary>A copy of the cell's style; changing it changes nothing until SetStyle or ApplyStyle.</summary>
		public Style GetStyle()
		{
			return XLMap.ReadStyle(Xl.Style, worksheet.Workbook);
		}

		/// <summary>The cell's style with what the conditional formats that hold for the cell set.</summary>
		public Style GetDisplayStyle()
		{
			Style style = GetStyle();
			List<IXLConditionalFormat> formats = ConditionalFormatting.Covering(this);
			if (formats.Count > 0)
			{
				ConditionalFormatting.Overlay(style, this, formats);
			}
			return style;
		}

		/// <summary>Null when no conditional format covers the cell.</summary>
		public FormatConditionCollection GetFormatConditions()
		{
			List<IXLConditionalFormat> formats = ConditionalFormatting.Covering(this);
			return formats.Count == 0 ? null : new FormatConditionCollection();
		}

		/// <summary>Applies the whole style.</summary>
		public void SetStyle(Style style)
		{
			XLMap.WriteStyle(this, style, null);
		}

		/// <summary>Applies only the flagged parts of the style.</summary>
		public void SetStyle(Style style, StyleFlag flag)
		{
			XLMap.WriteStyle(this, style, flag);
		}
	}

	/// <summary>The conditional formats that cover one cell; the callers only test it for null.</summary>
	public class FormatConditionCollection
	{
		internal FormatConditionCollection()
		{
		}
	}

	public static class CellsHelper
	{
		/// <summary>Splits a cell name such as "B3" (or "$B$3") into its 0-based row and column, row first.</summary>
		public static void CellNameToIndex(string cellName, out int row, out int column)
		{
			string name = (cellName ?? string.Empty).Replace("$", string.Empty).Trim().ToUpperInvariant();
			int letters = 0;
			while (letters < name.Length && name[letters] >= 'A' && name[letters] <= 'Z')
			{
				++letters;
			}
			int rowNumber;
			if (letters == 0 || letters > 3 || !int.TryParse(name.Substring(letters), NumberStyles.None, CultureInfo.InvariantCulture, out rowNumber)
				|| rowNumber < 1 || rowNumber > XLHelper.MaxRowNumber)
			{
				throw new CellsException("'" + cellName + "' is not a cell name.");
			}
			int columnNumber = 0;
			for (int i = 0; i < letters; ++i)
			{
				columnNumber = columnNumber * 26 + (name[i] - 'A' + 1);
			}
			if (columnNumber > XLHelper.MaxColumnNumber)
			{
				throw new CellsException("'" + cellName + "' is not a cell name.");
			}
			row = rowNumber - 1;
			column = columnNumber - 1;
		}

		internal static string ColumnIndexToName(int column)
		{
			string name = string.Empty;
			for (int number = column + 1; number > 0; number = (number - 1) / 26)
			{
				name = (char)('A' + (number - 1) % 26) + name;
			}
			return name;
		}
	}
}
