// Stand-in for the Aspose.Cells library, built on ClosedXML: which conditional formats cover a
// cell, whether their conditions hold, and what they add to the cell's displayed style.
//
// Conditions evaluated: "cell is" comparisons (equal, not equal, greater, less, at least, at
// most, between, not between), formula rules (evaluated by ClosedXML's calculation engine, with
// the formula's relative references moved from the range's top-left cell to the cell), and the
// text rules contains, does not contain, begins with, ends with, blank and not blank. Other rules
// (colour scales, data bars, icon sets, top/bottom, duplicates, averages, dates, errors) count as
// not holding. A formula that ClosedXML cannot evaluate counts as not holding.
//
// Applied parts: the fill, the font colour, bold, italic, underline, strikeout and the left, right,
// top and bottom borders. Rules are taken in the sheet's order; the first holding rule that sets a
// part wins it, and a holding rule with "stop if true" ends the search.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Aspose.Cells.Drawing;
using ClosedXML.Excel;
using ClosedXML.Parser;

namespace Aspose.Cells
{
	internal static class ConditionalFormatting
	{
		internal static List<IXLConditionalFormat> Covering(Cell cell)
		{
			int row = cell.Row + 1;
			int column = cell.Column + 1;
			List<IXLConditionalFormat> formats = new List<IXLConditionalFormat>();
			foreach (IXLConditionalFormat format in cell.Worksheet.Xl.ConditionalFormats)
			{
				if (format.Ranges.Any(r => Contains(r.RangeAddress, row, column)))
				{
					formats.Add(format);
				}
			}
			return formats;
		}

		private static bool Contains(IXLRangeAddress address, int row, int column)
		{
			return row >= address.FirstAddress.RowNumber && row <= address.LastAddress.RowNumber
				&& column >= address.FirstAddress.ColumnNumber && column <= address.LastAddress.ColumnNumber;
		}

		internal static void Overlay(Style style, Cell cell, List<IXLConditionalFormat> formats)
		{
			foreach (IXLConditionalFormat format in formats)
			{
				if (!Holds(format, cell))
				{
					continue;
				}
				Apply(style, format.Style, cell.Worksheet.Workbook);
				if (format.StopIfTrue)
				{
					break;
				}
			}
		}

		// ClosedXML gives a rule's style every part, filling the ones the rule leaves alone from its
		// defaults, so a part counts as set when it differs from those defaults.
		private static void Apply(Style style, IXLStyle xl, Workbook workbook)
		{
			Style rule = XLMap.ReadStyle(xl, workbook);
			if (rule.Pattern != BackgroundType.None && !style.IsModified(StyleModifyFlag.Pattern))
			{
				Color foreground, background;
				ThemeColor foregroundTheme, backgroundTheme;
				rule.GetFill(out foreground, out foregroundTheme, out background, out backgroundTheme);
				style.IsGradient = false;
				style.Pattern = rule.Pattern;
				style.SetFill(foreground, foregroundTheme, background, backgroundTheme);
				style.MarkModified(StyleModifyFlag.Pattern);
				style.MarkModified(StyleModifyFlag.ForegroundColor);
				if (rule.Pattern != BackgroundType.Solid)
				{
					style.MarkModified(StyleModifyFlag.BackgroundColor);
				}
			}
			if (xl.Font.FontColor != XLWorkbook.DefaultStyle.Font.FontColor && !style.IsModified(StyleModifyFlag.FontColor))
			{
				Color color;
				ThemeColor theme;
				rule.Font.GetColor(out color, out theme);
				style.Font.SetColor(color, theme);
				style.MarkModified(StyleModifyFlag.FontColor);
			}
			style.Font.IsBold |= rule.Font.IsBold;
			style.Font.IsItalic |= rule.Font.IsItalic;
			style.Font.IsStrikeout |= rule.Font.IsStrikeout;
			if (rule.Font.Underline != FontUnderlineType.None)
			{
				style.Font.Underline = rule.Font.Underline;
			}
			ApplyBorder(style, rule, BorderType.LeftBorder, StyleModifyFlag.LeftBorder);
			ApplyBorder(style, rule, BorderType.RightBorder, StyleModifyFlag.RightBorder);
			ApplyBorder(style, rule, BorderType.TopBorder, StyleModifyFlag.TopBorder);
			ApplyBorder(style, rule, BorderType.BottomBorder, StyleModifyFlag.BottomBorder);
		}

		private static void ApplyBorder(Style style, Style rule, BorderType side, StyleModifyFlag flag)
		{
			Border border = rule.Borders[side];
			if (border.LineStyle == CellBorderType.None || style.IsModified(flag))
			{
				return;
			}
			Color color;
			ThemeColor theme;
			border.GetColor(out color, out theme);
			style.Borders[side].LineStyle = border.LineStyle;
			style.Borders[side].SetColor(color, theme);
			style.MarkModified(flag);
		}

		private static bool Holds(IXLConditionalFormat format, Cell cell)
		{
			try
			{
				switch (format.ConditionalFormatType)
				{
					case XLConditionalFormatType.CellIs:
						return CellIs(format, cell);
					case XLConditionalFormatType.Expression:
						XLCellValue result = Evaluate(format, 1, cell);
						return (result.IsBoolean && result.GetBoolean()) || (result.IsUnifiedNumber && result.GetUnifiedNumber() != 0);
					case XLConditionalFormatType.ContainsText:
						return cell.StringValue.IndexOf(Text(format), StringComparison.OrdinalIgnoreCase) >= 0;
					case XLConditionalFormatType.NotContainsText:
						return cell.StringValue.IndexOf(Text(format), StringComparison.OrdinalIgnoreCase) < 0;
					case XLConditionalFormatType.StartsWith:
						return cell.StringValue.StartsWith(Text(format), StringComparison.OrdinalIgnoreCase);
					case XLConditionalFormatType.EndsWith:
						return cell.StringValue.EndsWith(Text(format), StringComparison.OrdinalIgnoreCase);
					case XLConditionalFormatType.IsBlank:
						return cell.StringValue.Trim().Length == 0;
					case XLConditionalFormatType.NotBlank:
						return cell.StringValue.Trim().Length > 0;
					default:
						return false;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static string Text(IXLConditionalFormat format)
		{
			XLFormula value;
			return format.Values.TryGetValue(1, out value) ? value.Value : string.Empty;
		}

		private static bool CellIs(IXLConditionalFormat format, Cell cell)
		{
			XLCellValue value = cell.Xl.Value;
			int? first = Compare(value, Evaluate(format, 1, cell));
			if (first == null)
			{
				return false;
			}
			switch (format.Operator)
			{
				case XLCFOperator.Equal:
					return first == 0;
				case XLCFOperator.NotEqual:
					return first != 0;
				case XLCFOperator.GreaterThan:
					return first > 0;
				case XLCFOperator.LessThan:
					return first < 0;
				case XLCFOperator.EqualOrGreaterThan:
					return first >= 0;
				case XLCFOperator.EqualOrLessThan:
					return first <= 0;
				case XLCFOperator.Between:
				case XLCFOperator.NotBetween:
					XLCellValue bound1 = Evaluate(format, 1, cell);
					XLCellValue bound2 = Evaluate(format, 2, cell);
					int? second = Compare(value, bound2);
					int? order = Compare(bound1, bound2);
					if (second == null || order == null)
					{
						return false;
					}
					// The bounds may come in either order.
					bool between = order <= 0 ? (first >= 0 && second <= 0) : (second >= 0 && first <= 0);
					return between == (format.Operator == XLCFOperator.Between);
				default:
					return false;
			}
		}

		// A rule's formula is written for the top-left cell of its first range; its relative
		// references are moved to the cell before it is evaluated.
		private static XLCellValue Evaluate(IXLConditionalFormat format, int index, Cell cell)
		{
			XLFormula formula;
			if (!format.Values.TryGetValue(index, out formula) || string.IsNullOrEmpty(formula.Value))
			{
				return Blank.Value;
			}
			string text = formula.Value;
			if (!formula.IsFormula)
			{
				double number;
				if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				{
					return number;
				}
				return text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2).Replace("\"\"", "\"") : text;
			}
			IXLAddress topLeft = format.Ranges.First().RangeAddress.FirstAddress;
			string moved = FormulaConverter.ToA1(FormulaConverter.ToR1C1(text, topLeft.RowNumber, topLeft.ColumnNumber), cell.Row + 1, cell.Column + 1);
			return cell.Worksheet.Xl.Evaluate(moved, cell.Name);
		}

		// Compares as a worksheet does: numbers below text below logical values, text without
		// regard to case, a blank as 0, "" or FALSE to match the other side. Null for an error.
		private static int? Compare(XLCellValue value1, XLCellValue value2)
		{
			if (value1.IsError || value2.IsError)
			{
				return null;
			}
			if (value1.IsBlank)
			{
				value1 = BlankLike(value2);
			}
			if (value2.IsBlank)
			{
				value2 = BlankLike(value1);
			}
			int rank1 = Rank(value1);
			int rank2 = Rank(value2);
			if (rank1 != rank2)
			{
				return rank1.CompareTo(rank2);
			}
			if (value1.IsText)
			{
				return Math.Sign(string.Compare(value1.GetText(), value2.GetText(), StringComparison.OrdinalIgnoreCase));
			}
			if (value1.IsBoolean)
			{
				return value1.GetBoolean().CompareTo(value2.GetBoolean());
			}
			return value1.GetUnifiedNumber().CompareTo(value2.GetUnifiedNumber());
		}

		private static XLCellValue BlankLike(XLCellValue other)
		{
			if (other.IsText)
			{
				return string.Empty;
			}
			if (other.IsBoolean)
			{
				return false;
			}
			return 0;
		}

		private static int Rank(XLCellValue value)
		{
			return value.IsBoolean ? 2 : value.IsText ? 1 : 0;
		}
	}
}
