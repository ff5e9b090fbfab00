using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Xunit;

namespace MakeDiffs.Tests
{
	public class CompareTests : Fixture
	{
		[Fact]
		public void Compare_two_files_marks_changed_inserted_and_deleted_cells_and_lists_them()
		{
			string path1 = Book("a.xlsx", new Sheet("id|name|qty", "1|apple|3", "2|pear|5", "3|plum|7"));
			string path2 = Book("b.xlsx", new Sheet("id|name|qty", "1|apple|4", "9|kiwi|1", "2|pear|5", "3|plum|7"));
			Comparing(path1, path2, "A1:C4", "A1:C5");
			MainForm.Options.MatchMode = MatchModes.FullMatchOnly;

			var messages = Run();

			Assert.Contains(messages, m => m.Contains("WM_MAKEDIFFS_WORKBOOK_READY"));
			Assert.DoesNotContain(messages, m => m.Contains("WM_COPYDATA"));
			// Row 2 changed: deleted on side 1, inserted on side 2; row "9|kiwi|1" inserted.
			Assert.Equal(new[] { "A2", "B2", "C2" }, Cells(Path.Combine(Folder, "_a.xlsx"), "Sheet1", ThickTop(Color.Blue)));
			Assert.Equal(new[] { "A2", "B2", "C2", "A3", "B3", "C3" }, Cells(Path.Combine(Folder, "_b.xlsx"), "Sheet1", ThickTop(Color.Red)));
			string workbookPath;
			using (CellArray results = Results(ResultsFile("2"), out workbookPath))
			{
				Assert.Equal(Path.Combine(Folder, "_b.xlsx"), workbookPath);
				Assert.Equal(new byte[] { 0, 2, 2, 0, 0 }, Enumerable.Range(0, 5).Select(i => results[i]).ToArray());
				Assert.Equal((byte)ChangeType.Inserted, results[2, 1]);
			}
		}

		[Fact]
		public void Compare_two_sheets_of_one_workbook_marks_both_in_one_output_with_the_hidden_sheets()
		{
			string path = Book("book.xlsx", new Sheet("name|qty", "apple|10") { Name = "Old" }, new Sheet("name|qty", "apple|13") { Name = "New" });
			Comparing(path, path, "A1:B2", "A1:B2", "Old", "New");
			MainForm.Options.HiddenSheetName1 = "md1";
			MainForm.Options.HiddenSheetName2 = "md2";

			Run();

			string output = Path.Combine(Folder, "_book.xlsx");
			Assert.Equal(new[] { "B2" }, Cells(output, "Old", ThickTop(Color.Green)));
			Assert.Equal(new[] { "B2" }, Cells(output, "New", ThickTop(Color.Green)));
			using (XLWorkbook workbook = new XLWorkbook(output))
			{
				Assert.Equal(XLWorksheetVisibility.VeryHidden, workbook.Worksheet("md1").Visibility);
				Assert.Equal(XLWorksheetVisibility.VeryHidden, workbook.Worksheet("md2").Visibility);
			}
		}

		[Theory]
		[InlineData((int)MarkDiffType.BottomBorder)]
		[InlineData((int)MarkDiffType.CellBackColor)]
		[InlineData((int)MarkDiffType.FontColor)]
		public void Rollback_from_the_results_files_removes_the_marks_and_restores_the_old_formatting(int markDiffType)
		{
			Action<IXLWorksheet> format = sheet =>
			{
				sheet.Cell("C2").Style.Fill.SetBackgroundColor(XLColor.Yellow).Font.SetFontColor(XLColor.FromTheme(XLThemeColor.Accent2, 0.4)).Border.SetTopBorder(XLBorderStyleValues.Thin).Border.SetTopBorderColor(XLColor.Red);
				sheet.Cell("B3").Style.Fill.SetBackgroundColor(XLColor.FromTheme(XLThemeColor.Accent1, -0.25)).Font.SetFontColor(XLColor.Orange).Border.SetTopBorder(XLBorderStyleValues.Medium).Border.SetTopBorderColor(XLColor.FromTheme(XLThemeColor.Accent5));
			};
			string path1 = Book("a.xlsx", new Sheet("id|name|qty", "1|apple|3", "2|pear|5", "3|plum|7") { Format = format });
			string path2 = Book("b.xlsx", new Sheet("id|name|qty", "1|apple|4", "2|peach|5", "3|plum|7") { Format = format });
			Comparing(path1, path2, "A1:C4", "A1:C4");
			MainForm.Options.MarkDiffType = (MarkDiffType)markDiffType;
			Run();
			string output1 = Path.Combine(Folder, "_a.xlsx");
			Assert.NotEqual(Signatures(path1), Signatures(output1));

			MainForm.Options.Mode = Utilities.MakeDifsModes.Rollback;
			MainForm.Options.FilePath1 = ResultsFile("1");
			MainForm.Options.FilePath2 = ResultsFile("2");
			MainForm.Options.MultiThreaded = false;
			var messages = Run();

			Assert.Contains("hwnd=1 msg=WM_MAKEDIFFS_ROLLBACK_DONE wParam=1 lParam=1", messages);
			Assert.Equal(Signatures(path1), Signatures(output1));
			Assert.Equal(Signatures(path2), Signatures(Path.Combine(Folder, "_b.xlsx")));
		}

		/// <summary>
		/// Each cell's top border, fill and font colour; and any thick bottom border.
		/// </summary>
		private static List<string> Signatures(string path)
		{
			using (XLWorkbook workbook = new XLWorkbook(path))
			{
				return workbook.Worksheet("Sheet1").Range("A1:D5").Cells(c => true).Select(c => c.Address + ":" + c.Style.Border.TopBorder + Describe(c.Style.Border.TopBorderColor)
					+ " " + c.Style.Fill.PatternType + Describe(c.Style.Fill.BackgroundColor) + " " + Describe(c.Style.Font.FontColor)
					+ (c.Style.Border.BottomBorder == XLBorderStyleValues.Thick ? " thick bottom" : "")).ToList();
			}
		}

		private static string Describe(XLColor color)
		{
			return color.ColorType == XLColorType.Theme ? color.ThemeColor + "/" + color.ThemeTint : color.ColorType == XLColorType.Color ? color.Color.ToArgb().ToString("X") : "#" + color.Indexed;
		}
	}
}
