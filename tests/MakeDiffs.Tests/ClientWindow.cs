/*
 * Captures what the client window is sent. Listen points standard output at a temporary file, runs
 * the action, restores the descriptor and returns only the lines that start with "hwnd=".
 * RegisterMessages fills the Utilities message ids before any form or builder uses them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MakeDiffs.Tests
{
	/// <summary>
	/// What the stand-in client window (stubs/user32) receives: it prints a line per message on
	/// standard output, so Listen sends file descriptor 1 to a file while the action runs.
	/// </summary>
	internal static class ClientWindow
	{
		/// <summary>
		/// Every expected line names this window as "hwnd=1"; the Fixture puts it in
		/// ClientWindowHandle.
		/// </summary>
		public static readonly IntPtr Handle = (IntPtr)1;

		[DllImport("libc", SetLastError = true)]
		private static extern int dup(int fd);

		[DllImport("libc", SetLastError = true)]
		private static extern int dup2(int oldFd, int newFd);

		[DllImport("libc", SetLastError = true)]
		private static extern int open(string path, int flags, int mode);

		[DllImport("libc")]
		private static extern int close(int fd);

		public static List<string> Listen(Action action)
		{
			string path = Path.GetTempFileName();
			// Flushes output buffered before the redirect, so that it does not land in the capture
			// file.
			Console.Out.Flush();
			// Keeps a copy of the real standard output, to put back afterwards.
			int saved = dup(1);
			int fd = open(path, 0x241 /* O_WRONLY | O_CREAT | O_TRUNC */, Convert.ToInt32("644", 8));
			dup2(fd, 1);
			// After dup2, descriptor 1 refers to the file, so the original descriptor can be
			// closed without closing the capture.
			close(fd);
			try
			{
				action();
			}
			finally
			{
				// Runs even when the action throws, so buffered message lines reach the file
				// before descriptor 1 is restored.
				Console.Out.Flush();
				dup2(saved, 1);
				close(saved);
			}
			// Other output the action prints is dropped; only message lines are returned.
			List<string> lines = File.ReadAllLines(path).Where(l => l.StartsWith("hwnd=")).ToList();
			File.Delete(path);
			return lines;
		}

		/// <summary>
		/// Registers the message names as ParseArgs does.
		/// </summary>
		public static void RegisterMessages()
		{
			Utilities.WM_MAKEDIFFS_LOADED = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_LOADED");
			Utilities.WM_MAKEDIFFS_EXIT = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_EXIT");
			Utilities.WM_MAKEDIFFS_CANCEL = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_CANCEL");
			Utilities.WM_MAKEDIFFS_PROGRESS = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_PROGRESS");
			Utilities.WM_MAKEDIFFS_RESPONSE_CANCEL = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_RESPONSE_CANCEL");
			Utilities.WM_MAKEDIFFS_RESULTS_READY = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_RESULTS_READY");
			Utilities.WM_MAKEDIFFS_WORKBOOK_READY = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_WORKBOOK_READY");
			Utilities.WM_MAKEDIFFS_CHECK_ALIVE = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_CHECK_ALIVE");
			Utilities.WM_MAKEDIFFS_ROLLBACK_DONE = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_ROLLBACK_DONE");
		}
	}
}
