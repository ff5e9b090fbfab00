using System;
using System.Runtime.InteropServices;

namespace MakeDiffs
{
	/// <summary>
	/// What the tool says to the client window: the registered message ids, the progress codes
	/// and the Win32 calls that carry them, and the process-wide cancel flag.
	/// </summary>
	internal static class Utilities
	{
		public const string ProductName = "MakeDiffs";

		/// <summary>
		/// 1 once a cancel is asked for; read and set through Interlocked.
		/// </summary>
		public static long CancellationPending;

		public static int WM_MAKEDIFFS_LOADED;
		public static int WM_MAKEDIFFS_EXIT;
		public static int WM_MAKEDIFFS_CANCEL;
		public static int WM_MAKEDIFFS_PROGRESS;
		public static int WM_MAKEDIFFS_RESPONSE_CANCEL;
		public static int WM_MAKEDIFFS_RESULTS_READY;
		public static int WM_MAKEDIFFS_WORKBOOK_READY;
		public static int WM_MAKEDIFFS_CHECK_ALIVE;
		public static int WM_MAKEDIFFS_ROLLBACK_DONE;

		public enum MakeDifsModes
		{
			Unknown,
			Comparing,
			Rollback,
			Batch
		}

		/// <summary>
		/// The steps, in the order CompareBuilder.StartSafe walks them; a step goes in the low byte
		/// of a progress message.
		/// </summary>
		public enum MakeDifsProgressMessages
		{
			LoadingCellsStatus = 1,
			OpeningDocument,
			PreparingDocuments,
			SearchForDifferences,
			PreparingResults,
			ProcessingOutputData,
			WorkbookReady2,
			RollingBackChanges,
			Result,
			RawResults,
			Error,
			ExitImmediately
		}

		public enum MakeDifsProgressSubmessages
		{
			Started,
			Finished,
			Failed,
			Canceled
		}

		public enum MakeDifsExitCodes
		{
			ExitWithComplete,
			ExitWithCancel,
			ExitWithFailed
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public uint cbData;
			public IntPtr lpData;
		}

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern int RegisterWindowMessage(string lpString);

		[DllImport("user32.dll")]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("kernel32.dll")]
		public static extern int GetCurrentProcessId();
	}
}
