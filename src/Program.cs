/*
 * Builds the main form from the command-line arguments and runs its message loop only if ParseArgs
 * returns true; otherwise the process just ends.
 */
using System;
using System.Windows.Forms;

namespace MakeDiffs
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			MainForm mainForm = new MainForm(args);
			if (mainForm.ParseArgs(args))
			{
				Application.Run(mainForm);
			}
		}
	}
}
