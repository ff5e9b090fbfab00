/*
 * Drives a MainForm through the client's window messages and checks what it answers. Each test
 * starts from the options the Fixture constructor resets, sets Mode, then runs the form under
 * RunForm, whose callback delivers the messages once the form is shown. The answers are the lines
 * the client window prints, captured by ClientWindow.Listen, so the assertions compare strings
 * built from message names, wParam and lParam. Batch tests pack their options into a
 * SOAP-serialised Hashtable sent by WM_COPYDATA through CopyData. They then read the binary
 * results files back through Results to check the status of each row.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using System.Text;
using Xunit;

namespace MakeDiffs.Tests
{
	public class ClientMessageTests : Fixture
	{
		[Fact]
		public void Check_alive_request_options_and_cancel_are_answered()
		{
			// Set inside the callback, because the form's handle and answers exist only once the
			// form is shown; otherwise alive stays Zero.
			IntPtr alive = IntPtr.Zero;
			string handle = null;
			var messages = RunForm(NewForm(), form =>
			{
				handle = form.Handle.ToString();
				// CHECK_ALIVE answers through m.Result, which Deliver returns; the test expects
				// the current process id there.
				alive = form.Deliver(Utilities.WM_MAKEDIFFS_CHECK_ALIVE, IntPtr.Zero, IntPtr.Zero);
				form.Deliver(MainForm.WM_REQUEST_OPTIONS, IntPtr.Zero, IntPtr.Zero);
				form.Deliver(Utilities.WM_MAKEDIFFS_CANCEL, IntPtr.Zero, IntPtr.Zero);
			});

			Assert.Equal(Process.GetCurrentProcess().Id, alive.ToInt32());
			// Only the first three captured lines are compared: LOADED carrying the form's handle
			// as wParam, the cancel answer, then a progress message pairing ExitImmediately with
			// ExitWithCancel. The REQUEST_OPTIONS delivered before the cancel puts no line between
			// them.
			Assert.Equal(new[]
			{
				"hwnd=1 msg=WM_MAKEDIFFS_LOADED wParam=" + handle + " lParam=0",
				"hwnd=1 msg=WM_MAKEDIFFS_RESPONSE_CANCEL wParam=0 lParam=0",
				"hwnd=1 msg=WM_MAKEDIFFS_PROGRESS wParam=" + (int)Utilities.MakeDifsProgressMessages.ExitImmediately + " lParam=" + (int)Utilities.MakeDifsExitCodes.ExitWithCancel
			}, messages.Take(3));
			// The Fixture resets ProcessCancelled to 0, so exactly one cancel must have been
			// counted.
			Assert.Equal(1, MainForm.ProcessCancelled);
		}

		[Fact]
		public void Batch_options_in_copy_data_compare_the_master_with_each_file()
		{
			string master = Book("master.xlsx", new Sheet("a|1", "b|2", "c|3"));
			string same = Book("same.xlsx", new Sheet("a|1", "b|2", "c|3"));
			// Same as the master except for a leading row "x" and a last row of c|4 against c|3.
			string other = Book("other.xlsx", new Sheet("x", "a|1", "b|2", "c|4"));
			TestForm testForm = NewForm();
			// Set after NewForm, because a new form resets the option defaults, Mode included.
			MainForm.Options.Mode = Utilities.MakeDifsModes.Batch;
			// Keys are option names; each Batch array is index-aligned, one entry per batch file,
			// and the master range may use absolute $ references.
			Hashtable options = new Hashtable
			{
				{ "MasterFilePath", master }, { "MasterSheetName", "Sheet1" }, { "MasterRange", "$A$1:$B$3" },
				{ "BatchFilePaths", new[] { same, other } }, { "BatchSheetNames", new[] { "Sheet1", "Sheet1" } },
				{ "BatchRanges", new[] { "A1:B3", "A1:B4" } }, { "MatchMode", 4 }, { "CompareDirection", "byrows" }
			};

			var messages = RunForm(testForm, form => CopyData(form, options));

			Assert.Contains("hwnd=1 msg=WM_MAKEDIFFS_PROGRESS wParam=" + (int)Utilities.MakeDifsProgressMessages.RawResults + " lParam=0", messages);
			string workbookPath;
			// Results files are told apart by their suffix; this one lists three rows, all status
			// 0, as the master and same.xlsx hold the same cells.
			using (CellArray results = Results(ResultsFile("0_2"), out workbookPath))
			{
				Assert.Equal(new byte[] { 0, 0, 0 }, Enumerable.Range(0, 3).Select(i => results[i]).ToArray());
			}
			using (CellArray results = Results(ResultsFile("1_2"), out workbookPath))
			{
				// Four rows, as in other.xlsx: rows 0 ("x") and 3 ("c|4") carry status 2, and cell
				// 3,1 (the 4) is marked Inserted.
				Assert.Equal(new byte[] { 2, 0, 0, 2 }, Enumerable.Range(0, 4).Select(i => results[i]).ToArray());
				Assert.Equal((byte)ChangeType.Inserted, results[3, 1]);
			}
			using (CellArray results = Results(ResultsFile("1_1"), out workbookPath))
			{
				// Only the master's last row, c|3, is flagged, with status 1.
				Assert.Equal(new byte[] { 0, 0, 1 }, Enumerable.Range(0, 3).Select(i => results[i]).ToArray());
			}
			// The batch run leaves no underscore-prefixed output workbook in the folder.
			Assert.False(File.Exists(Path.Combine(Folder, "_other.xlsx")));
		}

		[Fact]
		public void Batch_key_columns_match_the_batch_file_by_key()
		{
			string master = Book("m1.xlsx", new Sheet("Id|Name|City", "1|Anna|Oslo", "2|Bob|Rome"));
			// Same Ids and cities as the master, but the names are swapped between Id 1 and Id 2,
			// so matching on column 0 pairs each row with a differently placed row.
			string batch = Book("m2.xlsx", new Sheet("Id|Name|City", "2|Anna|Oslo", "1|Bob|Rome"));
			TestForm testForm = NewForm();
			MainForm.Options.Mode = Utilities.MakeDifsModes.Batch;
			Hashtable options = new Hashtable
			{
				{ "MasterFilePath", master }, { "MasterSheetName", "Sheet1" }, { "MasterRange", "A1:C3" },
				{ "BatchFilePaths", new[] { batch } }, { "BatchSheetNames", new[] { "Sheet1" } },
				{ "BatchRanges", new[] { "A1:C3" } }, { "MatchMode", 10 }, { "KeyColumnIndexes", "0" }, { "CompareDirection", "byrows" }
			};

			RunForm(testForm, form => CopyData(form, options));

			string workbookPath;
			// Master side: row 1 has status 1 and row 2 status 4; status 4 is what a row set to
			// Modified reads back as.
			using (CellArray results = Results(ResultsFile("0_1"), out workbookPath))
				Assert.Equal(new byte[] { 0, 1, 4 }, Enumerable.Range(0, 3).Select(i => results[i]).ToArray());
			using (CellArray results = Results(ResultsFile("0_2"), out workbookPath))
				Assert.Equal(new byte[] { 0, 4, 2 }, Enumerable.Range(0, 3).Select(i => results[i]).ToArray());
		}

		[Fact]
		public void Batch_options_without_a_master_are_reported_as_an_error()
		{
			TestForm testForm = NewForm();
			MainForm.Options.Mode = Utilities.MakeDifsModes.Batch;

			// Only a sheet name is given, so the option check fails on the missing path and its
			// text reaches the client in a WM_COPYDATA line.
			var messages = RunForm(testForm, form => CopyData(form, new Hashtable { { "MasterSheetName", "Sheet1" } }));

			Assert.Contains(messages, m => m.Contains("msg=WM_COPYDATA") && m.Contains("The 'MasterFilePath' option is empty."));
		}

		[Fact]
		public void A_failed_batch_task_is_reported_to_the_client_as_failed()
		{
			string master = Book("master.xlsx", new Sheet("a|1"));
			string other = Book("other.xlsx", new Sheet("a|1"));
			TestForm testForm = NewForm();
			MainForm.Options.Mode = Utilities.MakeDifsModes.Batch;
			// other.xlsx has no Sheet9, so the single batch task fails when it opens that sheet.
			Hashtable options = new Hashtable
			{
				{ "MasterFilePath", master }, { "MasterSheetName", "Sheet1" }, { "MasterRange", "A1:B1" }, { "BatchFilePaths", new[] { other } },
				{ "BatchSheetNames", new[] { "Sheet9" } }, { "BatchRanges", new[] { "A1:B1" } }, { "CompareDirection", "byrows" }
			};

			var messages = RunForm(testForm, form => CopyData(form, options));

			Assert.Contains(messages, m => m.Contains("msg=WM_COPYDATA") && m.Contains("Unknown sheet name."));
			// The failure is also counted in the final RawResults progress, which carries
			// ExitWithFailed instead of 0.
			Assert.Contains("hwnd=1 msg=WM_MAKEDIFFS_PROGRESS wParam=" + (int)Utilities.MakeDifsProgressMessages.RawResults + " lParam=" + (int)Utilities.MakeDifsExitCodes.ExitWithFailed, messages);
		}

		[Fact]
		public void Batch_options_holding_a_type_that_no_option_takes_are_refused()
		{
			string master = Book("master.xlsx", new Sheet("a|1"));
			TestForm testForm = NewForm();
			MainForm.Options.Mode = Utilities.MakeDifsModes.Batch;
			// "Source" holds a Uri, a type no option takes; the refusal text names the type and no
			// results file gets written.
			Hashtable options = new Hashtable
			{
				{ "MasterFilePath", master }, { "MasterSheetName", "Sheet1" }, { "MasterRange", "A1:B1" }, { "BatchFilePaths", new[] { master } },
				{ "BatchSheetNames", new[] { "Sheet1" } }, { "BatchRanges", new[] { "A1:B1" } }, { "CompareDirection", "byrows" }, { "Source", new Uri(master) }
			};

			var messages = RunForm(testForm, form => CopyData(form, options));

			Assert.Contains(messages, m => m.Contains("msg=WM_COPYDATA") && m.Contains("System.Uri"));
			Assert.Empty(ResultsFiles());
		}

		/// <summary>
		/// Hands the form the batch options as the client does: a SOAP Hashtable in WM_COPYDATA.
		/// </summary>
		private static void CopyData(TestForm form, Hashtable options)
		{
			string text;
			using (MemoryStream stream = new MemoryStream())
			{
				// The CrossProcess context marks the serialisation as meant for another process;
				// the SOAP text is what the form decodes from lpData.
				new SoapFormatter(null, new StreamingContext(StreamingContextStates.CrossProcess)).Serialize(stream, options);
				text = Encoding.UTF8.GetString(stream.ToArray());
			}
			Utilities.COPYDATASTRUCT data = new Utilities.COPYDATASTRUCT { dwData = (IntPtr)0x0A, lpData = Marshal.StringToHGlobalAuto(text) };
			// cbData is set from the string's character count.
			data.cbData = (uint)text.Length;
			// The structure is copied to unmanaged memory so that its pointer can travel as
			// lParam, as WM_COPYDATA carries it.
			IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(data));
			Marshal.StructureToPtr(data, pointer, false);
			form.Deliver(MainForm.WM_COPYDATA, IntPtr.Zero, pointer);
		}
	}
}
