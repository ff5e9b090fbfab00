using System;
using System.Collections.Generic;
using System.Text;

namespace MakeDiffs
{
	/// <summary>
	/// The lines of one side's text, kept in memory.
	/// </summary>
	internal class StringList : IDisposable
	{
		private const int preallocatedLines = 1024;

		private List<string> lines;

		/// <summary>
		/// With preallocate, room for the first lines is taken at once.
		/// </summary>
		public StringList(bool preallocate)
		{
			lines = preallocate ? new List<string>(preallocatedLines) : new List<string>();
		}

		public int Count
		{
			get { return lines.Count; }
		}

		public string this[int index]
		{
			get { return lines[index]; }
		}

		public void AppendLine(string line)
		{
			lines.Add(line);
		}

		/// <summary>
		/// The lines joined by new lines.
		/// </summary>
		public string GetAllText()
		{
			return string.Join(Environment.NewLine, lines);
		}

		public void Dispose()
		{
			lines = null;
		}
	}
}
