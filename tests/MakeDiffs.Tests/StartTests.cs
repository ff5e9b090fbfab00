/*
 * Runs the built tool under mono with command-line switches and checks what it writes to standard
 * output. The first run reports a missing option as a WM_COPYDATA message to window 7, the /parent
 * value; a second run, with that option given, reports a licence refusal instead.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MakeDiffs.Tests
{
	public class StartTests
	{
		private const string Switches = "/mode=comparing /parent=7 /filePath1=a.xlsx /filePath2=b.xlsx /sheetName2=Sheet1 /range1=A1:C5 /range2=A1:C5 /compareDirection=byrows";

		[Fact]
		public void A_missing_switch_and_the_licence_refusal_are_reported_to_the_client_and_the_tool_exits()
		{
			string missing = Start(Switches);
			Assert.Contains("hwnd=7 msg=WM_COPYDATA wParam=0 dwData=11 text=", missing);
			Assert.Contains("The 'SheetName1' option is empty.", missing);
			string output = Start(Switches + " /sheetName1=Sheet1");
			Assert.Contains("The licence file 'Aspose.Cells.lic' could not be validated", output);
			Assert.DoesNotContain("SheetName1", output);
		}

		/// <summary>
		/// Starts MakeDiffs.exe as the client does and gives what the client window received.
		/// </summary>
		private static string Start(string arguments)
		{
			string exe = typeof(MainForm).Assembly.Location;
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				WorkingDirectory = Path.GetDirectoryName(exe)
			};
			using (Process process = Process.Start(start))
			{
				// Reading all output before waiting keeps a full output pipe from stalling the
				// child; the wait then allows 60 seconds.
				string output = process.StandardOutput.ReadToEnd();
				Assert.True(process.WaitForExit(60000));
				return output;
			}
		}
	}
}
