using System;
using System.Collections.Generic;

namespace MakeDiffs
{
    internal interface ISideBySideDiffBuilder
    {
        SideBySideDiffModel BuildDiffModel(string oldText, string newText);

        SideBySideDiffModel BuildDiffModel(StringList oldText, StringList newText, List<int> oldSortedIndexes = null, List<int> newSortedIndexes = null);
    }

    internal interface IInlineDiffBuilder
    {
        DiffPaneModel BuildDiffModel(string oldText, string newText);
    }

    /// <summary>
    /// Builds two panes of equal length from a line diff: line k of the old pane faces line k of
    /// the new pane. Matched lines are Unchanged; inside a changed block, paired lines are Modified
    /// on both sides, and unpaired ones are Deleted or Inserted, facing an unpaired line of the
    /// other side or Imaginary padding.
    /// </summary>
    internal class SideBySideDiffBuilder : ISideBySideDiffBuilder
    {
        /// <summary>
        /// Above this many deleted x inserted lines in one block, BestMatch pairs greedily within
        /// a window instead of by the full dynamic programme, whose time and memory grow with it.
        /// </summary>
        private const long MaxBestMatchCells = 250000;

        private const int BestMatchWindow = 100;

        private readonly IDiffer differ;

        private readonly MatchModes matchMode;

        /// <summary>
        /// Key columns are matched by the differ, so keyColumns1 and keyColumns2 only need to be
        /// given to it. No word-level SubPieces are built, whatever includeDiffText says.
        /// </summary>
        public SideBySideDiffBuilder(IDiffer differ, MatchModes matchMode, List<int> keyColumns1, List<int> keyColumns2, bool includeDiffText)
        {
            if (differ == null)
            {
                throw new ArgumentNullException("differ");
            }

            this.differ = differ;
            this.matchMode = matchMode & ~MatchModes.KeyColumns;
        }

        /// <summary>
        /// Lines are separated by Environment.NewLine; no sorting.
        /// </summary>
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

            return BuildDiffModel(Differ.SplitLines(oldText), Differ.SplitLines(newText));
        }

        /// <summary>
        /// With both index lists, line k of a side is compared as its text's line sorted[k]; each
        /// real piece then gets UnsortedLine = that original index, and UnsortedLines holds the
        /// pieces at their original indexes. Position is the 1-based line number in the text.
        /// </summary>
        public SideBySideDiffModel BuildDiffModel(StringList oldText, StringList newText, List<int> oldSortedIndexes = null, List<int> newSortedIndexes = null)
        {
            if (oldText == null)
            {
                throw new ArgumentNullException("oldText");
            }

            if (newText == null)
            {
                throw new ArgumentNullException("newText");
            }

            if (oldSortedIndexes == null || newSortedIndexes == null)
            {
                oldSortedIndexes = null;
                newSortedIndexes = null;
            }

            StringList oldLines = Reorder(oldText, oldSortedIndexes);
            StringList newLines = Reorder(newText, newSortedIndexes);
            DiffResult diff = differ.CreateLineDiffs(oldLines, newLines);

            SideBySideDiffModel model = new SideBySideDiffModel();
            Pane oldPane = new Pane(model.OldText, oldSortedIndexes);
            Pane newPane = new Pane(model.NewText, newSortedIndexes);
            int a = 0;
            int b = 0;
            foreach (DiffBlock block in diff.DiffBlocks)
            {
                for (; a < block.DeleteStartA; a++, b++)
                {
                    oldPane.Add(ChangeType.Unchanged, a);
                    newPane.Add(ChangeType.Unchanged, b);
                }

                AddBlock(block, oldLines, newLines, oldPane, newPane);
                a = block.DeleteStartA + block.DeleteCountA;
                b = block.InsertStartB + block.InsertCountB;
            }

            for (; a < oldLines.Count; a++, b++)
            {
                oldPane.Add(ChangeType.Unchanged, a);
                newPane.Add(ChangeType.Unchanged, b);
            }

            oldPane.SetUnsortedLines(oldText.Count);
            newPane.SetUnsortedLines(newText.Count);

            return model;
        }

        private static StringList Reorder(StringList text, List<int> sortedIndexes)
        {
            if (sortedIndexes == null)
            {
                return text;
            }

            StringList lines = new StringList(false);
            foreach (int index in sortedIndexes)
            {
                lines.AppendLine(text[index]);
            }

            return lines;
        }

        /// <summary>
        /// Emits a block row by row, both sides in order. Between two pairs, the unpaired deleted
        /// and inserted lines face each other, the shorter run padded with Imaginary lines.
        /// </summary>
        private void AddBlock(DiffBlock block, StringList oldLines, StringList newLines, Pane oldPane, Pane newPane)
        {
            int deleted = block.DeleteCountA;
            int inserted = block.InsertCountB;
            int[] partners = Pair(block, oldLines, newLines);
            int i = 0;
            int j = 0;
            while (i < deleted || j < inserted)
            {
                int nextI = i;
                while (nextI < deleted && partners[nextI] < 0)
                {
                    nextI++;
                }

                int nextJ = nextI < deleted ? partners[nextI] : inserted;
                for (; i < nextI || j < nextJ; i++, j++)
                {
                    oldPane.Add(i < nextI ? ChangeType.Deleted : ChangeType.Imaginary, block.DeleteStartA + i);
                    newPane.Add(j < nextJ ? ChangeType.Inserted : ChangeType.Imaginary, block.InsertStartB + j);
                }

                if (nextI < deleted)
                {
                    oldPane.Add(ChangeType.Modified, block.DeleteStartA + nextI);
                    newPane.Add(ChangeType.Modified, block.InsertStartB + nextJ);
                }

                i = nextI + 1;
                j = nextJ + 1;
            }
        }

        /// <summary>
        /// For each deleted line of the block, the index of the inserted line it is paired with,
        /// or -1. Pairs never cross.
        /// </summary>
        private int[] Pair(DiffBlock block, StringList oldLines, StringList newLines)
        {
            int deleted = block.DeleteCountA;
            int inserted = block.InsertCountB;
            int[] partners = new int[deleted];
            for (int i = 0; i < deleted; i++)
            {
                partners[i] = -1;
            }

            if ((matchMode & MatchModes.FullMatchOnly) != 0 || deleted == 0 || inserted == 0)
            {
                return partners;
            }

            if ((matchMode & MatchModes.BestMatch) != 0)
            {
                if ((long)deleted * inserted <= MaxBestMatchCells)
                {
                    PairBest(block, oldLines, newLines, new StringSimilarity(), partners);
                }
                else
                {
                    PairBestInWindow(block, oldLines, newLines, new StringSimilarity(), partners);
                }
            }
            else if ((matchMode & MatchModes.FirstMatch) != 0)
            {
                for (int i = 0; i < deleted && i < inserted; i++)
                {
                    partners[i] = i;
                }
            }

            return partners;
        }

        /// <summary>
        /// The non-crossing pairing with the largest total similarity, pairing only lines whose
        /// similarity is above zero. Among equal totals, earlier lines are paired.
        /// </summary>
        private static void PairBest(DiffBlock block, StringList oldLines, StringList newLines, StringSimilarity similarity, int[] partners)
        {
            int deleted = block.DeleteCountA;
            int width = block.InsertCountB + 1;
            // best[i * width + j]: the best total for the first i deleted and first j inserted lines.
            double[] best = new double[(deleted + 1) * width];
            for (int i = 1; i <= deleted; i++)
            {
                string oldLine = oldLines[block.DeleteStartA + i - 1] ?? string.Empty;
                for (int j = 1; j < width; j++)
                {
                    double value = Math.Max(best[(i - 1) * width + j], best[i * width + j - 1]);
                    double s = similarity.Similarity(oldLine, newLines[block.InsertStartB + j - 1] ?? string.Empty);
                    if (s > 0 && best[(i - 1) * width + j - 1] + s > value)
                    {
                        value = best[(i - 1) * width + j - 1] + s;
                    }

                    best[i * width + j] = value;
                }
            }

            for (int i = deleted, j = width - 1; i > 0 && j > 0;)
            {
                if (best[i * width + j] == best[i * width + j - 1])
                {
                    j--;
                }
                else if (best[i * width + j] == best[(i - 1) * width + j])
                {
                    i--;
                }
                else
                {
                    partners[--i] = --j;
                }
            }
        }

        /// <summary>
        /// For big blocks: each deleted line in turn takes the most similar of the next
        /// BestMatchWindow inserted lines after the last paired one.
        /// </summary>
        private static void PairBestInWindow(DiffBlock block, StringList oldLines, StringList newLines, StringSimilarity similarity, int[] partners)
        {
            int next = 0;
            for (int i = 0; i < block.DeleteCountA && next < block.InsertCountB; i++)
            {
                string oldLine = oldLines[block.DeleteStartA + i] ?? string.Empty;
                double bestValue = 0;
                int end = Math.Min(block.InsertCountB, next + BestMatchWindow);
                for (int j = next; j < end; j++)
                {
                    double s = similarity.Similarity(oldLine, newLines[block.InsertStartB + j] ?? string.Empty);
                    if (s > bestValue)
                    {
                        bestValue = s;
                        partners[i] = j;
                    }
                }

                if (partners[i] >= 0)
                {
                    next = partners[i] + 1;
                }
            }
        }

        /// <summary>
        /// One side of the model being built; line numbers are indexes into the compared sequence.
        /// </summary>
        private class Pane
        {
            private readonly DiffPaneModel model;

            private readonly List<int> sortedIndexes;

            public Pane(DiffPaneModel model, List<int> sortedIndexes)
            {
                this.model = model;
                this.sortedIndexes = sortedIndexes;
            }

            public void Add(ChangeType type, int line)
            {
                if (type == ChangeType.Imaginary)
                {
                    model.Lines.Add(new DiffPiece());
                    return;
                }

                int textLine = sortedIndexes == null ? line : sortedIndexes[line];
                DiffPiece piece = new DiffPiece(type, textLine + 1);
                if (sortedIndexes != null)
                {
                    piece.UnsortedLine = textLine;
                }

                model.Lines.Add(piece);
            }

            /// <summary>
            /// Only when sorted: puts every real piece at its original line index. A text line
            /// missing from the sorted indexes is left as an Imaginary piece.
            /// </summary>
            public void SetUnsortedLines(int textLineCount)
            {
                if (sortedIndexes == null)
                {
                    return;
                }

                DiffPiece[] unsorted = new DiffPiece[textLineCount];
                foreach (DiffPiece piece in model.Lines)
                {
                    if (piece.Type != ChangeType.Imaginary)
                    {
                        unsorted[piece.UnsortedLine] = piece;
                    }
                }

                for (int i = 0; i < unsorted.Length; i++)
                {
                    if (unsorted[i] == null)
                    {
                        unsorted[i] = new DiffPiece();
                    }
                }

                model.UnsortedLines = new List<DiffPiece>(unsorted);
            }
        }
    }
}
