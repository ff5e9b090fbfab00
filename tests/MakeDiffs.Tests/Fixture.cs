using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ClosedXML.Excel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MakeDiffs.Tests
{
	/// <summary>
	/// The licence check refuses every start, so the tests begin behind it: they set the options
	/// that ParseArgs sets from the switches and drive the program's own classes from there.
	/// </summary>
	public abstract class Fixture : IDisposable
	{
		protected readonly string Folder = Path.Combine(Path.GetTempPath(), "md-test-" + Guid.NewGuid().ToString("N"));

		protected Fixture()
		{
			Directory.CreateDirectory(Folder);
			ClientWindow.RegisterMessages();
			foreach (string file in ResultsFiles())
			{
				File.Delete(file);
			}
			Interlocked.Exchange(ref MainForm.ProcessCancelled, 0);
			Interlocked.Exchange(ref MainForm.ProcessFailed, 0);
			Interlocked.Exchange(ref MainForm.ProcessBatchCounter, 0);
			Interlocked.Exchange(ref Utilities.CancellationPending, 0);
			MainForm.Options = new MakeDiffsOptions();
			using (new MainForm())
			{
				// The constructor sets the option defaults.
			}
			MainForm.Options.ClientWindowHandle = ClientWindow.Handle;
		}

		public void Dispose()
		{
			Directory.Delete(Folder, true);
			foreach (string file in ResultsFiles())
			{
				File.Delete(file);
			}
		}

		internal static IEnumerable<string> ResultsFiles()
		{
			return Directory.GetFiles(Path.GetTempPath(), "md_" + DateTime.Now.ToString("yyyyMMdd") + "_*.bin");
		}

		internal static string ResultsFile(string suffix)
		{
			return Path.Combine(Path.GetTempPath(), "md_" + DateTime.Now.ToString("yyyyMMdd") + "_" + suffix + ".bin");
		}

		/// <summary>
		/// Writes an .xlsx whose sheets hold the given rows (cells by rows, from A1).
		/// </summary>
		protected string Book(string name, params Sheet[] sheets)
		{
			string path = Path.Combine(Folder, name);
			using (XLWorkbook workbook = new XLWorkbook())
			{
				foreach (Sheet sheet in sheets)
				{
					IXLWorksheet worksheet = workbook.AddWorksheet(sheet.Name);
					for (int r = 0; r < sheet.Rows.Length; r++)
					{
						string[] cells = sheet.Rows[r].Split('|');
						for (int c = 0; c < cells.Length; c++)
						{
							double number;
							if (double.TryParse(cells[c], out number))
							{
								worksheet.Cell(r + 1, c + 1).Value = number;
							}
							else if (cells[c].Length > 0)
							{
								worksheet.Cell(r + 1, c + 1).Value = cells[c];
							}
						}
					}
					if (sheet.Format != null)
					{
						sheet.Format(worksheet);
					}
				}
				workbook.SaveAs(path);
			}
			return path;
		}

		/// <summary>
		/// The options a compare of two sheets gets from its switches.
		/// </summary>
		protected void Comparing(string path1, string path2, string range1, string range2, string sheet1 = "Sheet1", string sheet2 = "Sheet1")
		{
			MainForm.Options.Mode = Utilities.MakeDifsModes.Comparing;
			MainForm.Options.FilePath1 = path1;
			MainForm.Options.FilePath2 = path2;
			MainForm.Options.SheetName1 = sheet1;
			MainForm.Options.SheetName2 = sheet2;
			MainForm.Options.Range1 = range1;
			MainForm.Options.Range2 = range2;
			MainForm.Options.MultiThreaded = !path1.Equals(path2, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The options a rollback gets from its switches: the compare's, with the two results files.
		/// </summary>
		protected static void RollingBack()
		{
			MainForm.Options.Mode = Utilities.MakeDifsModes.Rollback;
			MainForm.Options.FilePath1 = ResultsFile("1");
			MainForm.Options.FilePath2 = ResultsFile("2");
			MainForm.Options.MultiThreaded = false;
		}

		/// <summary>
		/// Runs one compare or rollback as MainForm.StartWorker does, as a new process would (no
		/// workbook left open by an earlier run); gives the client's messages.
		/// </summary>
		protected List<string> Run()
		{
			CompareBuilder.sourceFiles.Clear();
			Interlocked.Exchange(ref MainForm.SessionID, DateTime.Now.ToBinary());
			return ClientWindow.Listen(() =>
			{
				using (CompareBuilder compareBuilder = new CompareBuilder(MainForm.Options, 0))
				{
					CompareBuilder.SetSourceFileState(compareBuilder.Options.FilePath1, SourceFileStates.Undefined, null);
					CompareBuilder.SetSourceFileState(compareBuilder.Options.FilePath2, SourceFileStates.Undefined, null);
					compareBuilder.Start();
				}
			});
		}

		/// <summary>
		/// The statuses a results file lists, read back as rollback reads them.
		/// </summary>
		internal static CellArray Results(string file, out string workbookPath)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
			{
				workbookPath = reader.ReadString();
				reader.ReadInt32();
				reader.ReadInt32();
				reader.ReadInt32();
				return new CellArray(reader, MainForm.Options.MarkDiffType);
			}
		}

		/// <summary>
		/// The cells (by name) of a sheet of a saved workbook whose style passes the test.
		/// </summary>
		protected static List<string> Cells(string path, string sheet, Func<IXLStyle, bool> test)
		{
			using (XLWorkbook workbook = new XLWorkbook(path))
			{
				return workbook.Worksheet(sheet).Range("A1:H12").Cells(c => test(c.Style)).Select(c => c.Address.ToString()).ToList();
			}
		}

		protected static Func<IXLStyle, bool> ThickTop(System.Drawing.Color color)
		{
			return s => s.Border.TopBorder == XLBorderStyleValues.Thick && s.Border.TopBorderColor.Color.ToArgb() == color.ToArgb();
		}

		protected static Func<IXLStyle, bool> SolidFill(System.Drawing.Color color)
		{
			return s => s.Fill.PatternType == XLFillPatternValues.Solid && s.Fill.BackgroundColor.ColorType == XLColorType.Color && s.Fill.BackgroundColor.Color.ToArgb() == color.ToArgb();
		}

		protected static Func<IXLStyle, bool> FontColor(System.Drawing.Color color)
		{
			return s => s.Font.FontColor.ColorType == XLColorType.Color && s.Font.FontColor.Color.ToArgb() == color.ToArgb();
		}

		/// <summary>
		/// A new form sets the option defaults again, as the program's start does before
		/// ParseArgs reads the switches.
		/// </summary>
		internal static TestForm NewForm()
		{
			TestForm form = new TestForm();
			MainForm.Options.ClientWindowHandle = ClientWindow.Handle;
			return form;
		}

		/// <summary>
		/// Runs a MainForm under Application.Run and, once it is shown, hands it the client's
		/// messages; the form's own Application.Exit ends the run.
		/// </summary>
		internal static List<string> RunForm(TestForm form, Action<TestForm> client)
		{
			return ClientWindow.Listen(() =>
			{
				form.Shown += (sender, e) => client(form);
				using (new System.Threading.Timer(_ => form.BeginInvoke((Action)Application.Exit), null, 120000, Timeout.Infinite))
				{
					Application.Run(form);
				}
			});
		}
	}

	/// <summary>
	/// A sheet's rows from A1, each as its cells joined by '|'; numbers are stored as numbers.
	/// </summary>
	public class Sheet
	{
		public string Name = "Sheet1";
		public string[] Rows;
		public Action<IXLWorksheet> Format;

		public Sheet(params string[] rows)
		{
			Rows = rows;
		}
	}

	/// <summary>
	/// MainForm as the client's messages reach it.
	/// </summary>
	public class TestForm : MainForm
	{
		public IntPtr Deliver(int msg, IntPtr wParam, IntPtr lParam)
		{
			Message m = Message.Create(Handle, msg, wParam, lParam);
			WndProc(ref m);
			return m.Result;
		}
	}
}
