using System.Collections.Generic;

namespace MakeDiffs
{
	/// <summary>
	/// Represent one single piece of diff line
	/// </summary>
	internal class DiffPiece
	{
		#region Constructors

		/// <summary>
		/// Create an instance of DiffPiece
		/// </summary>
		/// <param name="type">Change type to be set</param>
		/// <param name="position">Position</param>
		public DiffPiece(ChangeType type, int? position = null, bool keyValue=false)
		{
			// Position stays null when none is given, as for deleted lines that have no position
			// in the new text.
			Position = position;
			Type = type;
            KeyValue = keyValue;
            // -1 means no unsorted line index has been assigned yet.
            UnsortedLine = -1;
		}

		/// <summary>
		/// Create an instance of DiffPiece
		/// </summary>
		public DiffPiece()
			: this(ChangeType.Imaginary)
		{
		}

		#endregion

		/// <summary>
		/// Gets or sets exclusion type
		/// </summary>
		/// <value>
		/// Line state on diff pane
		/// </value>
		public ChangeType Type { get; set; }

        /// <summary>
        /// Gets or sets position
        /// </summary>
        public int? Position { get; set; }

        public int UnsortedLine { get; set; }

        public bool KeyValue { get; set; }

        /// <summary>
        /// Starts as an empty list, so it is not null unless a caller sets it to null.
        /// </summary>
        public List<DiffPiece> SubPieces { get; set; } = new List<DiffPiece>();

	}
}
