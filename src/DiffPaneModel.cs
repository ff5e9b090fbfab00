using System.Collections.Generic;

namespace MakeDiffs
{
    /// <summary>
    /// A helper class which wraps the lines of the output into a List of DiffPiece.
    /// For some builders there is a need to construct the model step by step.
    /// </summary>
    internal class DiffPaneModel
    {
        /// <summary>
        /// Gets the lines.
        /// </summary>
        /// <value>The lines.</value>
        public List<DiffPiece> Lines { get; set; }
        /// <summary>
        /// Null until a builder fills it, so readers must check for null. Lines, by contrast,
        /// starts as an empty list.
        /// </summary>
        public List<DiffPiece> UnsortedLines { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffPaneModel"/> class.
        /// </summary>
        public DiffPaneModel()
        {
            Lines = new List<DiffPiece>();
            UnsortedLines = null;
        }
    }
}
