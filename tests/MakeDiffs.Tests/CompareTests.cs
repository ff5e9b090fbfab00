/*
 * Runs whole compares and rollbacks, either through MainForm's WM_PROCESS_DOCUMENTS or through
 * Fixture.Run, then checks the client's messages, the marks in the output workbooks and the
 * results files. Comparing sets the options for two sheets, and Run builds a CompareBuilder on
 * them. The marked copies appear in the test folder as the source name with a leading underscore,
 * unless CreateNewOutputFile is false. Rollback tests first compare, then switch to RollingBack,
 * which points FilePath1 and FilePath2 at the two results files. They then compare cell signatures
 * taken before and after.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
			// Against a.xlsx, qty of row 2 goes from 3 to 4 and the row "9|kiwi|1" is inserted
			// before pear.
			string path2 = Book("b.xlsx", new Sheet("id|name|qty", "1|apple|4", "9|kiwi|1", "2|pear|5", "3|plum|7"));
			// The form comes first because a new form resets the option defaults that Comparing
			// and MatchMode then set.
			TestForm form = NewForm();
			Comparing(path1, path2, "A1:C4", "A1:C5");
			MainForm.Options.MatchMode = MatchModes.FullMatchOnly;
			IntPtr handle = IntPtr.Zero;

			var messages = RunForm(form, f =>
			{
				handle = f.Handle;
				f.Deliver(MainForm.WM_PROCESS_DOCUMENTS, IntPtr.Zero, IntPtr.Zero);
			});

			Assert.Contains("hwnd=1 msg=WM_MAKEDIFFS_LOADED wParam=" + handle + " lParam=0", messages);
			// The first eleven progress messages, reduced by the regex to "wParam lParam", must
			// come in exactly this order.
			Assert.Equal(new[] { "2 0", "2 1", "3 0", "3 1", "4 0", "4 1", "5 0", "5 1", "6 0", "6 1", "7 1" }, messages.Where(m => m.Contains("msg=WM_MAKEDIFFS_PROGRESS")).Select(m => Regex.Replace(m, ".*wParam=(.*) lParam=", "$1 ")).Take(11));
			// One results file is ready per side.
			Assert.Equal(2, messages.Count(m => m.Contains("msg=WM_MAKEDIFFS_RESULTS_READY")));
			// Sorted first, because the two sides run on separate threads when the paths differ
			// and may report in either order.
			Assert.Equal(new[] { "hwnd=1 msg=WM_MAKEDIFFS_WORKBOOK_READY wParam=1 lParam=1", "hwnd=1 msg=WM_MAKEDIFFS_WORKBOOK_READY wParam=2 lParam=1" }, messages.Where(m => m.Contains("WORKBOOK_READY")).OrderBy(m => m));
			Assert.Equal("hwnd=1 msg=WM_MAKEDIFFS_PROGRESS wParam=" + (int)Utilities.MakeDifsProgressMessages.RawResults + " lParam=" + (int)Utilities.MakeDifsExitCodes.ExitWithComplete, messages.Last());
			// Row 2 changed: deleted on side 1, inserted on side 2; row "9|kiwi|1" inserted.
			Assert.Equal(new[] { "A2", "B2", "C2" }, Cells(Path.Combine(Folder, "_a.xlsx"), "Sheet1", ThickTop(Color.Blue)));
			Assert.Equal(new[] { "A2", "B2", "C2", "A3", "B3", "C3" }, Cells(Path.Combine(Folder, "_b.xlsx"), "Sheet1", ThickTop(Color.Red)));
			string workbookPath;
			// The side-2 results file records _b.xlsx as its workbook; rows 1 and 2 have status 2,
			// and cell 2,1 (kiwi) is Inserted.
			using (CellArray results = Results(ResultsFile("2"), out workbookPath))
			{
				Assert.Equal(Path.Combine(Folder, "_b.xlsx"), workbookPath);
				Assert.Equal(new byte[] { 0, 2, 2, 0, 0 }, Enumerable.Range(0, 5).Select(i => results[i]).ToArray());
				Assert.Equal((byte)ChangeType.Inserted, results[2, 1]);
			}
		}

		[Fact]
		public void An_unknown_sheet_fails_the_step_and_reaches_the_client_as_an_error()
		{
			string path1 = Book("a.xlsx", new Sheet("a|1"));
			string path2 = Book("b.xlsx", new Sheet("a|1"));
			// The second side names a sheet that b.xlsx lacks.
			Comparing(path1, path2, "A1:B1", "A1:B1", "Sheet1", "Sheet9");

			var messages = Run();

			// The error text comes in a WM_COPYDATA line whose dwData is the Error progress code,
			// and the last message reports PreparingDocuments as Failed.
			Assert.Contains(messages, m => m.StartsWith("hwnd=1 msg=WM_COPYDATA wParam=0 dwData=" + (int)Utilities.MakeDifsProgressMessages.Error) && m.Contains("Unknown sheet name."));
			Assert.Equal("hwnd=1 msg=WM_MAKEDIFFS_PROGRESS wParam=" + (int)Utilities.MakeDifsProgressMessages.PreparingDocuments + " lParam=" + (int)Utilities.MakeDifsProgressSubmessages.Failed, messages.Last());
		}

		[Theory]
		[InlineData("book.xlsx")]
		[InlineData("BOOK.xlsx")] // the same workbook for the client (paths ignore case), one thread
		public void Compare_two_sheets_of_one_workbook_marks_both_in_one_output_with_the_hidden_sheets(string name2)
		{
			// Both sheets live in one workbook and differ only in qty, 10 against 13, so only B2
			// is marked on each.
			string path = Book("book.xlsx", new Sheet("name|qty", "apple|10") { Name = "Old" }, new Sheet("name|qty", "apple|13") { Name = "New" });
			// With BOOK.xlsx the paths differ only in case, so Comparing still turns MultiThreaded
			// off.
			Comparing(path, Path.Combine(Folder, name2), "A1:B2", "A1:B2", "Old", "New");
			MainForm.Options.HiddenSheetName1 = "md1";
			MainForm.Options.HiddenSheetName2 = "md2";

			Run();

			string output = Path.Combine(Folder, "_book.xlsx");
			Assert.Equal(new[] { "B2" }, Cells(output, "Old", ThickTop(Color.Green)));
			Assert.Equal(new[] { "B2" }, Cells(output, "New", ThickTop(Color.Green)));
			using (XLWorkbook workbook = new XLWorkbook(output))
			{
				// The two hidden sheets are written VeryHidden, so they cannot be unhidden from
				// Excel's menu.
				Assert.Equal(XLWorksheetVisibility.VeryHidden, workbook.Worksheet("md1").Visibility);
				Assert.Equal(XLWorksheetVisibility.VeryHidden, workbook.Worksheet("md2").Visibility);
			}
		}

		[Fact]
		public void Two_sheets_marked_in_place_with_status_lines_roll_back_to_the_original_workbook()
		{
			string path = Book("book.xlsx", new Sheet("name|qty", "apple|10", "pear|3") { Name = "Old" }, new Sheet("name|qty", "apple|13", "kiwi|2", "pear|3") { Name = "New" });
			// Taken before the compare, because with CreateNewOutputFile false the marks go into
			// this very file.
			List<string> original = Signatures(path, "Old").Concat(Signatures(path, "New")).ToList();
			Comparing(path, path, "A1:B3", "A1:B4", "Old", "New");
			MainForm.Options.HiddenSheetName1 = "md1";
			MainForm.Options.HiddenSheetName2 = "md2";
			MainForm.Options.AddStatusLine = true;
			MainForm.Options.CreateNewOutputFile = false;
			MainForm.Options.MarkDiffType = MarkDiffType.FontColor;
			Run();
			// Marks are font colours here, so the test looks for cells whose font colour is set to
			// something other than black.
			Assert.Equal(new[] { "C2", "B3", "C3" }, Cells(path, "New", s => s.Font.FontColor.ColorType == XLColorType.Color && s.Font.FontColor.Color.ToArgb() != System.Drawing.Color.Black.ToArgb()));

			RollingBack();
			var messages = Run();

			Assert.Contains("hwnd=1 msg=WM_MAKEDIFFS_ROLLBACK_DONE wParam=1 lParam=3", messages);
			// Every cell's string, borders, fill and font colour on both sheets must be back as
			// before.
			Assert.Equal(original, Signatures(path, "Old").Concat(Signatures(path, "New")));
			using (XLWorkbook workbook = new XLWorkbook(path))
			{
				// Only the two original sheets remain, so rollback also removed md1 and md2.
				Assert.Equal(new[] { "Old", "New" }, workbook.Worksheets.Select(w => w.Name));
			}
		}

		[Theory]
		[InlineData((int)MarkDiffType.BottomBorder)]
		[InlineData((int)MarkDiffType.CellBackColor)]
		[InlineData((int)MarkDiffType.FontColor)]
		public void Rollback_from_the_results_files_removes_the_marks_and_restores_the_old_formatting(int markDiffType)
		{
			// Theme colours with tints and coloured top borders on the cells that change, so
			// rollback must restore them as they were, not only their RGB values.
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
			// The compare must have altered the marked copy; otherwise the rollback check below
			// would pass trivially.
			Assert.NotEqual(Signatures(path1), Signatures(output1));

			RollingBack();
			var messages = Run();

			Assert.Contains("hwnd=1 msg=WM_MAKEDIFFS_ROLLBACK_DONE wParam=1 lParam=1", messages);
			// Rollback rewrites the marked copies; their signatures must match the untouched
			// sources again.
			Assert.Equal(Signatures(path1), Signatures(output1));
			Assert.Equal(Signatures(path2), Signatures(Path.Combine(Folder, "_b.xlsx")));
		}

		/// <summary>
		/// Each cell's top border, fill and font colour; and any thick bottom border.
		/// </summary>
		private static List<string> Signatures(string path, string sheet = "Sheet1")
		{
			using (XLWorkbook workbook = new XLWorkbook(path))
			{
				// A1:D5 covers every cell the tests write, plus a spare column and row.
				return workbook.Worksheet(sheet).Range("A1:D5").Cells(c => true).Select(c => c.Address + ":" + c.GetString() + ":" + c.Style.Border.TopBorder + Describe(c.Style.Border.TopBorderColor)
					+ " " + c.Style.Fill.PatternType + Describe(c.Style.Fill.BackgroundColor) + " " + Describe(c.Style.Font.FontColor)
					+ (c.Style.Border.BottomBorder == XLBorderStyleValues.Thick ? " thick bottom" : "")).ToList();
			}
		}

		private static string Describe(XLColor color)
		{
			// Theme colours print as theme/tint, RGB colours as ARGB hex, anything else as "#"
			// followed by its index.
			return color.ColorType == XLColorType.Theme ? color.ThemeColor + "/" + color.ThemeTint : color.ColorType == XLColorType.Color ? color.Color.ToArgb().ToString("X") : "#" + color.Indexed;
		}
	}
}
