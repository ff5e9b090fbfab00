/*
 * Checks the compare rules end to end. Each test writes small workbooks from pipe-separated rows,
 * points the tool at them, sets options and runs it. It then reads back either the statuses in the
 * two results files or the fills, borders and text of the marked copies. Compare writes both books
 * over their full ranges, applies the options after Comparing and before Run, and returns side 1
 * then side 2.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Xunit;

namespace MakeDiffs.Tests
{
	/// <summary>
	/// The rules a compare rests on, read from the statuses its results files list: a line's
	/// statuses as digits (0 unchanged, 1 deleted, 2 inserted, 4 modified).
	/// </summary>
	public class RulesTests : Fixture
	{
		[Theory]
		[InlineData((int)MatchModes.OneToOne, "042")]
		[InlineData((int)MatchModes.FirstMatch, "042")]
		[InlineData((int)MatchModes.BestMatch, "024")]
		[InlineData((int)MatchModes.FullMatchOnly, "022")]
		public void Match_modes_pair_the_changed_lines_as_they_say(int matchMode, string lines2)
		{
			// Side 2 has kiwi before pear, so the modes differ on which line pairs with side-1
			// pear. OneToOne and FirstMatch take kiwi (042), BestMatch takes pear (024), and
			// FullMatchOnly takes neither, so both lines are inserted (022).
			var results = Compare(new Sheet("name|qty", "pear|5"), new Sheet("name|qty", "kiwi|9", "pear|6"), () => MainForm.Options.MatchMode = (MatchModes)matchMode);

			Assert.Equal(lines2, Lines(results[1]));
		}

		[Fact]
		public void Key_columns_match_lines_by_key_and_compare_them_cell_by_cell()
		{
			var results = Compare(new Sheet("id|qty", "1|3", "2|5"), new Sheet("id|qty", "1|4", "2|5"), () => Keys(MatchModes.FullMatchOnly, 0, 0));

			Assert.Equal("040", Lines(results[0]));
			// Row 1 matches on id 1, and only its qty cell, 3 against 4, is modified.
			Assert.Equal(new byte[] { 0, 4 }, new[] { results[0][1, 0], results[0][1, 1] });
		}

		[Fact]
		public void Sorted_lines_are_matched_by_each_side_s_own_key_columns()
		{
			// Side 1 keys on its first column and side 2 on its third, so side-1 rows 1, 2, 3 find
			// side-2 rows 2, 0, 1. Each pair differs in its other cells, hence 444.
			var results = Compare(new Sheet("1|x|a", "2|y|b", "3|z|c"), new Sheet("p|q|2", "r|s|3", "t|u|1"), () =>
			{
				Keys(MatchModes.FullMatchOnly, 0, 2);
				MainForm.Options.SortRows = true;
			});

			Assert.Equal("444", Lines(results[0]));
			Assert.Equal(new[] { 2, 0, 1 }, Enumerable.Range(0, 3).Select(i => results[0].GetRowCrossReference(i)));
		}

		[Fact]
		public void Sorted_lines_in_another_order_are_unchanged()
		{
			var results = Compare(new Sheet("apple|1", "pear|2", "plum|3"), new Sheet("plum|3", "apple|1", "pear|2"), () => MainForm.Options.SortRows = true);

			Assert.Equal("000", Lines(results[1]));
		}

		[Fact]
		public void Hidden_lines_are_left_out_unless_included()
		{
			Action<IXLWorksheet> hideRow2 = sheet => sheet.Row(2).Hide();
			Sheet sheet1 = new Sheet("apple|1", "pear|2", "plum|3") { Format = hideRow2 };
			Sheet sheet2 = new Sheet("apple|1", "pear|9", "plum|4") { Format = hideRow2 };

			var results = Compare(sheet1, sheet2, () => MainForm.Options.IncludeHidden = false);

			// Row 2 of the worksheet is the pear line; hidden on both sides, it stays 0 although 2
			// and 9 differ, while plum shows 4.
			Assert.Equal("004", Lines(results[1]));
		}

		[Fact]
		public void Empty_lines_and_positions_are_ignored_when_asked()
		{
			// Side 1's empty middle column and side 2's empty middle row are both skipped, so
			// every line counts as unchanged, the empty row included.
			var results = Compare(new Sheet("apple||1", "pear||2"), new Sheet("apple|1", "|", "pear|2"), () => MainForm.Options.IgnoreEmptyRowsColumns = true);

			Assert.Equal("00", Lines(results[0]));
			Assert.Equal("000", Lines(results[1]));
		}

		[Fact]
		public void Leading_and_trailing_spaces_are_ignored_when_asked()
		{
			// "apple " and " apple" match once trimmed, while pear still differs, 2 against 3.
			var results = Compare(new Sheet("apple |1", "pear|2"), new Sheet(" apple|1", "pear|3"), () => MainForm.Options.IgnoreLeadTrailSpaces = true);

			Assert.Equal("04", Lines(results[1]));
		}

		[Fact]
		public void A_changed_formula_with_the_same_value_is_marked_when_formulas_count()
		{
			Sheet sheet1 = new Sheet("apple|2|1") { Format = sheet => sheet.Cell("B1").FormulaA1 = "C1*2" };
			Sheet sheet2 = new Sheet("apple|2|1") { Format = sheet => sheet.Cell("B1").FormulaA1 = "C1+1" };

			var results = Compare(sheet1, sheet2, () => MainForm.Options.IgnoreFormulas = false);

			// Both B1 formulas give 2, so only the changed formula marks the cell: modified with
			// the 64 flag.
			Assert.Equal(new byte[] { 0, 4 | 64, 0 }, Enumerable.Range(0, 3).Select(c => results[1][0, c]));
		}

		[Fact]
		public void A_changed_format_is_marked_when_formatting_is_included()
		{
			Sheet sheet2 = new Sheet("apple|1", "pear|2") { Format = sheet => sheet.Cell("A2").Style.Font.Bold = true };

			var results = Compare(new Sheet("apple|1", "pear|2"), sheet2, () => MainForm.Options.IncludeFormatting = true);

			// Only the bold A2 is marked, modified with the 128 flag; the pear line's value cell
			// stays 0.
			Assert.Equal(new byte[] { 4 | 128, 0 }, new[] { results[1][1, 0], results[1][1, 1] });
		}

		[Theory]
		[InlineData((int)CompareDirection.ByRows, "|apple|1;|pear|2;|plum|3", "|apple|1;|pear|9;|plum|4", "B2:C4", "C3 C4", "C4")]
		[InlineData((int)CompareDirection.ByColumns, "|apple|pear|plum;|1|2|3", "|apple|pear|plum;|1|9|4", "B2:D3", "C3 D3", "")]
		public void The_border_mark_also_edges_the_next_row_but_not_below_the_range(int direction, string rows1, string rows2, string range, string tops, string bottoms)
		{
			// The leading ";" and "|" leave row 1 and column A empty, so the data begins at B2 as
			// the range says.
			string path1 = Book("a.xlsx", new Sheet((";" + rows1).Split(';')));
			string path2 = Book("b.xlsx", new Sheet((";" + rows2).Split(';')));
			Comparing(path1, path2, range, range);
			MainForm.Options.CompareDirection = (CompareDirection)direction;
			MainForm.Options.MatchMode = MatchModes.OneToOne;

			Run();

			string output = Path.Combine(Folder, "_b.xlsx");
			// By rows, the changed C3 and C4 get the green thick top and C4, the range's last row,
			// a thick bottom; by columns, C3 and D3 get the top and no cell gets a thick bottom.
			Assert.Equal(tops, string.Join(" ", Cells(output, "Sheet1", ThickTop(Color.Green))));
			Assert.Equal(bottoms, string.Join(" ", Cells(output, "Sheet1", s => s.Border.BottomBorder == XLBorderStyleValues.Thick)));
		}

		[Fact]
		public void A_mark_that_a_conditional_format_hides_is_flagged()
		{
			Action<IXLWorksheet> format = sheet => sheet.Range("B1:B2").AddConditionalFormat().WhenGreaterThan(5).Fill.SetBackgroundColor(XLColor.Yellow);

			var results = Compare(new Sheet("apple|1", "pear|2") { Format = format }, new Sheet("apple|1", "pear|7") { Format = format }, () => MainForm.Options.MarkDiffType = MarkDiffType.CellBackColor);

			// Both sides mark pear's qty as modified, but only side 2's 7 is above the rule's 5,
			// so only its status adds the 64 flag.
			Assert.Equal(new byte[] { 4, 4 | 64 }, new[] { results[0][1, 1], results[1][1, 1] });
		}

		[Fact]
		public void The_status_line_labels_each_line_and_rollback_removes_it()
		{
			string path1 = Book("a.xlsx", new Sheet("id|name", "1|apple", "2|pear"));
			string path2 = Book("b.xlsx", new Sheet("id|name", "1|apples", "3|plum", "2|pear"));
			Comparing(path1, path2, "A1:B3", "A1:B4");
			MainForm.Options.AddStatusLine = true;
			MainForm.Options.AddStatusLabel = true;
			MainForm.Options.MarkDiffType = MarkDiffType.CellBackColor;
			Run();
			string output = Path.Combine(Folder, "_b.xlsx");

			// The labels fill a new column A and push the data right, so B1 holds the header id;
			// rows 1 to 4 read Matched, Different, Unique, Matched.
			Assert.Equal(new[] { "Matched", "Different", "Unique", "Matched", "id" }, Column(output, "A", 4).Concat(Column(output, "B", 1)));
			// The filled cells are the status cells A2 and A3, the changed name C2 and the whole
			// unique plum row B3:C3.
			Assert.Equal(new[] { "A2", "C2", "A3", "B3", "C3" }, Filled("_b.xlsx"));
			RollingBack();
			Run();
			Assert.Equal(new[] { "id", "1", "3", "2" }, Column(output, "A", 4));
			Assert.Empty(Filled("_b.xlsx"));
		}

		[Theory]
		[InlineData((int)MatchModes.OneToOne)]
		[InlineData((int)MatchModes.BestMatch)]
		public void By_columns_marks_what_by_rows_marks_on_the_sheets_transposed_and_rolls_it_back(int matchMode)
		{
			Sheet sheet1 = new Sheet("id|name|qty", "1|apple|3", "2|pear|5", "3|plum|7");
			Sheet sheet2 = new Sheet("id|name|qty", "1|apple|4", "2|pear|5", "9|kiwi|1", "3|plum|7");
			MainForm.Options.MarkDiffType = MarkDiffType.CellBackColor;
			MainForm.Options.MatchMode = (MatchModes)matchMode;
			Compare(sheet1, sheet2, () => { });
			// Each address marked by rows is swapped, C2 to B3, to where the transposed sheets
			// should mark it by columns.
			List<string> byRows = Filled("_a.xlsx").Concat(Filled("_b.xlsx")).Select(Transpose).OrderBy(a => a).ToList();

			Comparing(Book("ta.xlsx", Transpose(sheet1)), Book("tb.xlsx", Transpose(sheet2)), "A1:D3", "A1:E3");
			MainForm.Options.CompareDirection = CompareDirection.ByColumns;
			Run();

			Assert.NotEmpty(byRows);
			Assert.Equal(byRows, Filled("_ta.xlsx").Concat(Filled("_tb.xlsx")).OrderBy(a => a));
			RollingBack();
			Run();
			Assert.Empty(Filled("_ta.xlsx").Concat(Filled("_tb.xlsx")));
		}

		private static IEnumerable<string> Column(string path, string column, int rows)
		{
			using (XLWorkbook workbook = new XLWorkbook(path))
			{
				// ToList runs the query while the workbook is still open; a lazy sequence would
				// read it after disposal.
				return Enumerable.Range(1, rows).Select(r => workbook.Worksheet("Sheet1").Cell(column + r).GetString()).ToList();
			}
		}

		private List<string> Filled(string name)
		{
			return Cells(Path.Combine(Folder, name), "Sheet1", s => s.Fill.PatternType == XLFillPatternValues.Solid);
		}

		private static string Transpose(string address)
		{
			// Swaps a one-letter column and the row number: C2 takes its column from row 2, giving
			// B, and its row from column C, giving 3, so the result is B3.
			return (char)('A' + int.Parse(address.Substring(1)) - 1) + (address[0] - 'A' + 1).ToString();
		}

		private static Sheet Transpose(Sheet sheet)
		{
			string[][] cells = sheet.Rows.Select(r => r.Split('|')).ToArray();
			// Row c of the result joins cell c of every source row, so each row needs at least as
			// many cells as the first.
			return new Sheet(Enumerable.Range(0, cells[0].Length).Select(c => string.Join("|", cells.Select(r => r[c]))).ToArray());
		}

		private CellArray[] Compare(Sheet sheet1, Sheet sheet2, Action options)
		{
			string path1 = Book("a.xlsx", sheet1);
			string path2 = Book("b.xlsx", sheet2);
			Comparing(path1, path2, Range(sheet1), Range(sheet2));
			options();
			Run();
			string workbookPath;
			return new[] { Results(ResultsFile("1"), out workbookPath), Results(ResultsFile("2"), out workbookPath) };
		}

		private static string Range(Sheet sheet)
		{
			// The last column letter comes from the widest row and the last row from the row
			// count, so rows name|qty and pear|5 give A1:B2; only single-letter columns fit.
			return "A1:" + (char)('A' + sheet.Rows.Max(r => r.Split('|').Length) - 1) + sheet.Rows.Length;
		}

		private static void Keys(MatchModes matchMode, int key1, int key2)
		{
			// Key columns are a flag added to the mode, and the indexes are zero based, so 2 names
			// the third column.
			MainForm.Options.MatchMode = matchMode | MatchModes.KeyColumns;
			MainForm.Options.KeyColumnIndexes1 = new List<int> { key1 };
			MainForm.Options.KeyColumnIndexes2 = new List<int> { key2 };
		}

		private static string Lines(CellArray results)
		{
			// Masking with 15 keeps only the line status, so flags such as 64 or 128 drop out and
			// 4|64 reads as 4.
			return string.Concat(Enumerable.Range(0, results.Rows).Select(i => results[i] & 15));
		}
	}
}
