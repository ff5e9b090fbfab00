using System;
using System.Collections.Generic;

namespace MakeDiffs
{
    /// <summary>
    /// Side-by-side builder. The IDiffer passed to the constructor is required and stays fixed for
    /// the instance's lifetime.
    /// </summary>
    internal class GoogleDiffBuilder : ISideBySideDiffBuilder
    {
        /// <summary>
        /// Word separators
        /// </summary>
        public static readonly char[] WordSeparaters = {
                                                           ' ', '\t', '.', '(', ')', '{', '}', ',', '!'
                                                       };

        private readonly IDiffer differ;

        /// <summary>
        /// Defaults to true, matching the constructor's parameter default, so both paths agree.
        /// </summary>
        private bool includeDiffText = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleDiffBuilder"/> class.
        /// </summary>
        /// <param name="differ">Differ object to be used</param>
        /// <param name="includeDiffText">if set to <c>true</c>
        /// [include diff text].</param>
        public GoogleDiffBuilder(IDiffer differ, bool includeDiffText = true)
        {
            this.differ = differ;

            // The check runs after the assignment, but the throw still stops any instance from
            // being returned.
            if (this.differ == null)
            {
                throw new ArgumentNullException("differ");
            }

            this.includeDiffText = includeDiffText;
        }

        /// <summary>
        /// Builds diff view of two documents
        /// </summary>
        /// <param name="oldText">Old text</param>
        /// <param name="newText">New text</param>
        /// <returns>Resulting diff paneView model</returns>
        public SideBySideDiffModel BuildDiffModel(string oldText, string newText)
        {
            if (oldText == null)
            {
                throw new ArgumentNullException("oldText");
            }

            if (newText == null)
            {
                throw new ArgumentNullException("newText");
            }

            return null;
        }

        /// <summary>
        /// Both sorted index lists are optional and default to null.
        /// </summary>
        public SideBySideDiffModel BuildDiffModel(StringList oldText, StringList newText, List<int> oldSortedIndexes=null, List<int> newSortedIndexes=null)
        {
            return null;
		}

		/// <summary>
		/// Call method with old text and new text
		/// </summary>
		/// <param name="oldText">Old text</param>
		/// <param name="newText">New text</param>
		/// <param name="oldPieces">List of old line pieces</param>
		/// <param name="newPieces">List of new line pieces</param>
		private delegate void PieceBuilder(string oldText, string newText, List<DiffPiece> oldPieces, List<DiffPiece> newPieces);
    }
}
