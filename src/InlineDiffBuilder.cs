/*
 * Turns a line diff of two texts into a flat inline list of DiffPiece entries that follows the new
 * text in order. BuildDiffModel checks both inputs, asks the injected differ for line diffs and
 * passes the result to BuildDiffPieces, which fills the model's Lines. Unchanged and inserted
 * entries carry a 1-based position in the new text, while deleted entries carry none.
 */
using System;
using System.Collections.Generic;

namespace MakeDiffs
{
    /// <summary>
    /// Building a list of DiffPiece showing differences between two texts in inline view.
    /// </summary>
    class InlineDiffBuilder : IInlineDiffBuilder
    {
        private readonly IDiffer differ;

        /// <summary>
        /// Initializes a new instance of the <see cref="InlineDiffBuilder"/> class.
        /// </summary>
        /// <param name="differ">differ mehod used for diffing of two different strings</param>
        public InlineDiffBuilder(IDiffer differ)
        {
            this.differ = differ;

            if (this.differ == null)
            {
                throw new ArgumentNullException("differ");
            }
        }

        /// <summary>
        /// Builds a list of DiffPiece from two text documents
        /// </summary>
        /// <param name="oldText">Old text</param>
        /// <param name="newText">New text</param>
        /// <returns>Diff model</returns>
        public DiffPaneModel BuildDiffModel(string oldText, string newText)
        {
            if (oldText == null)
            {
                throw new ArgumentNullException("oldText");
            }

            if (newText == null)
            {
                throw new ArgumentNullException("newText");
            }

            DiffPaneModel model = new DiffPaneModel();
            DiffResult diff = differ.CreateLineDiffs(oldText, newText, true);

            BuildDiffPieces(diff, model.Lines);

            return model;
        }

        private static void BuildDiffPieces(DiffResult diffResult, List<DiffPiece> pieces)
        {
            // Counts the new-text lines already emitted; it is the only cursor, since deleted
            // lines have no new-text position.
            int newPosition = 0;

            foreach (DiffBlock block in diffResult.DiffBlocks)
            {
                // Lines between the previous block and this block's start in the new text are
                // unchanged; e.g. InsertStartB 2 with the cursor at 0 adds positions 1 and 2.
                for (; newPosition < block.InsertStartB; newPosition++)
                {
                    pieces.Add(new DiffPiece(ChangeType.Unchanged, newPosition + 1));
                }

                // Deletions and insertions are paired up to the smaller count and written as a run
                // of deletions followed by the matching run of insertions.
                var countTypeEdit = Math.Min(block.DeleteCountA, block.InsertCountB);
                for (int j = 0; j < countTypeEdit; j++)
                {
                    pieces.Add(new DiffPiece(ChangeType.Deleted));
                }

                for (int j = 0; j < countTypeEdit; j++)
                {
                    pieces.Add(new DiffPiece(ChangeType.Inserted, newPosition + 1));
                    newPosition++;
                }

                // Leftover lines from the longer side follow; e.g. 3 deleted and 1 inserted at
                // start 2 gives Deleted, Inserted at 3, Deleted, Deleted.
                if (block.DeleteCountA > block.InsertCountB)
                    for (int j = countTypeEdit; j < block.DeleteCountA; j++)
                        pieces.Add(new DiffPiece(ChangeType.Deleted));

                else
                    for (int k = countTypeEdit; k < block.InsertCountB; k++)
                    {
                        pieces.Add(new DiffPiece(ChangeType.Inserted, newPosition + 1));
                        newPosition++;
                    }
            }

            // After the last block, the remaining new-text lines up to PiecesNew.Count are
            // unchanged.
            for (; newPosition < diffResult.PiecesNew.Count; newPosition++)
            {
                pieces.Add(new DiffPiece(ChangeType.Unchanged, newPosition + 1));
            }
        }
    }
}
