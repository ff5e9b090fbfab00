using System;
using System.Collections.Generic;

namespace MakeDiffs
{
    /// <summary>
    /// The step that leads into a snake of Myers' edit graph: Delete moves right (a line of the
    /// old side), Insert moves down (a line of the new side).
    /// </summary>
    public enum Edit
    {
        None,
        Delete,
        Insert
    }

    internal interface IDiffer
    {
        /// <summary>
        /// Compares two texts line by line; lines are separated by Environment.NewLine.
        /// </summary>
        DiffResult CreateLineDiffs(string oldText, string newText, bool ignoreWhiteSpace);

        /// <summary>
        /// Compares two lists of lines in their given order.
        /// </summary>
        DiffResult CreateLineDiffs(StringList oldLines, StringList newLines);
    }

    /// <summary>
    /// Line differ based on Myers' O(ND) shortest edit script in linear space. The blocks of the
    /// result come in ascending order.
    /// </summary>
    internal class Differ : IDiffer
    {
        private const char FieldSeparator = '\0';

        /// <summary>
        /// Key field positions of each side; both null unless lines are matched by key columns.
        /// </summary>
        private readonly List<int> keyColumns1;
        private readonly List<int> keyColumns2;

        /// <summary>
        /// With MatchModes.KeyColumns and key positions on both sides, two lines match when their
        /// key fields are equal; otherwise when their whole texts are equal.
        /// </summary>
        public Differ(MatchModes matchMode, List<int> keyColumns1, List<int> keyColumns2)
        {
            if ((matchMode & MatchModes.KeyColumns) != 0
                && keyColumns1 != null && keyColumns1.Count > 0
                && keyColumns2 != null && keyColumns2.Count > 0)
            {
                this.keyColumns1 = keyColumns1;
                this.keyColumns2 = keyColumns2;
            }
        }

        public DiffResult CreateLineDiffs(string oldText, string newText, bool ignoreWhiteSpace)
        {
            if (oldText == null)
            {
                throw new ArgumentNullException("oldText");
            }

            if (newText == null)
            {
                throw new ArgumentNullException("newText");
            }

            return CreateLineDiffs(SplitLines(oldText), SplitLines(newText), ignoreWhiteSpace);
        }

        public DiffResult CreateLineDiffs(StringList oldLines, StringList newLines)
        {
            if (oldLines == null)
            {
                throw new ArgumentNullException("oldLines");
            }

            if (newLines == null)
            {
                throw new ArgumentNullException("newLines");
            }

            return CreateLineDiffs(oldLines, newLines, false);
        }

        /// <summary>
        /// Splits a text at Environment.NewLine. A final separator ends the last line rather than
        /// starting an empty one, so an empty text has no lines.
        /// </summary>
        internal static StringList SplitLines(string text)
        {
            string[] lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            int count = lines[lines.Length - 1].Length == 0 ? lines.Length - 1 : lines.Length;
            StringList result = new StringList(false);
            for (int i = 0; i < count; i++)
            {
                result.AppendLine(lines[i]);
            }

            return result;
        }

        private DiffResult CreateLineDiffs(StringList oldLines, StringList newLines, bool ignoreWhiteSpace)
        {
            ModificationData dataA = new ModificationData(oldLines);
            ModificationData dataB = new ModificationData(newLines);
            Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
            dataA.HashedPieces = Hash(oldLines, keyColumns1, ignoreWhiteSpace, ids);
            dataB.HashedPieces = Hash(newLines, keyColumns2, ignoreWhiteSpace, ids);

            // A line with no equal on the other side is modified whatever the script, so only the
            // others go through Myers; with many such lines this saves most of the work.
            int[] indexesA = Matchable(dataA.HashedPieces, dataB.HashedPieces, ids.Count);
            int[] indexesB = Matchable(dataB.HashedPieces, dataA.HashedPieces, ids.Count);
            int[] a = Select(dataA.HashedPieces, indexesA);
            int[] b = Select(dataB.HashedPieces, indexesB);
            bool[] modA = new bool[a.Length];
            bool[] modB = new bool[b.Length];
            int[] forward = new int[a.Length + b.Length + 3];
            int[] reverse = new int[a.Length + b.Length + 3];
            MarkModifications(a, modA, 0, a.Length, b, modB, 0, b.Length, forward, reverse);

            dataA.Modifications = Expand(oldLines.Count, indexesA, modA);
            dataB.Modifications = Expand(newLines.Count, indexesB, modB);

            return new DiffResult(oldLines, newLines, CollectBlocks(dataA.Modifications, dataB.Modifications));
        }

        /// <summary>
        /// Indexes of the lines whose id also occurs among the other side's ids.
        /// </summary>
        private static int[] Matchable(int[] hashed, int[] otherHashed, int idCount)
        {
            bool[] present = new bool[idCount];
            foreach (int id in otherHashed)
            {
                present[id] = true;
            }

            List<int> indexes = new List<int>(hashed.Length);
            for (int i = 0; i < hashed.Length; i++)
            {
                if (present[hashed[i]])
                {
                    indexes.Add(i);
                }
            }

            return indexes.ToArray();
        }

        private static int[] Select(int[] hashed, int[] indexes)
        {
            int[] selected = new int[indexes.Length];
            for (int i = 0; i < indexes.Length; i++)
            {
                selected[i] = hashed[indexes[i]];
            }

            return selected;
        }

        /// <summary>
        /// Marks for all lines: those left out of the script are modified.
        /// </summary>
        private static bool[] Expand(int count, int[] indexes, bool[] modifications)
        {
            bool[] all = new bool[count];
            for (int i = 0; i < count; i++)
            {
                all[i] = true;
            }

            for (int i = 0; i < indexes.Length; i++)
            {
                all[indexes[i]] = modifications[i];
            }

            return all;
        }

        /// <summary>
        /// Gives every line the id of its match key; lines with equal keys get equal ids.
        /// </summary>
        private static int[] Hash(StringList lines, List<int> keyColumns, bool ignoreWhiteSpace, Dictionary<string, int> ids)
        {
            int[] hashed = new int[lines.Count];
            for (int i = 0; i < hashed.Length; i++)
            {
                string key = lines[i] ?? string.Empty;
                if (keyColumns != null)
                {
                    string[] fields = key.Split(FieldSeparator);
                    string[] keyFields = new string[keyColumns.Count];
                    for (int j = 0; j < keyFields.Length; j++)
                    {
                        int position = keyColumns[j];
                        keyFields[j] = position >= 0 && position < fields.Length ? fields[position] : string.Empty;
                    }

                    key = string.Join(FieldSeparator.ToString(), keyFields);
                }

                if (ignoreWhiteSpace)
                {
                    key = key.Trim();
                }

                int id;
                if (!ids.TryGetValue(key, out id))
                {
                    id = ids.Count;
                    ids.Add(key, id);
                }

                hashed[i] = id;
            }

            return hashed;
        }

        /// <summary>
        /// Marks the lines of A[aStart, aEnd) and B[bStart, bEnd) that are not on a shortest edit
        /// script's diagonals: the common head and tail are skipped, the rest is split at the
        /// middle snake and each half is done the same way.
        /// </summary>
        private static void MarkModifications(int[] a, bool[] modA, int aStart, int aEnd,
            int[] b, bool[] modB, int bStart, int bEnd, int[] forward, int[] reverse)
        {
            while (aStart < aEnd && bStart < bEnd && a[aStart] == b[bStart])
            {
                aStart++;
                bStart++;
            }

            while (aStart < aEnd && bStart < bEnd && a[aEnd - 1] == b[bEnd - 1])
            {
                aEnd--;
                bEnd--;
            }

            if (aStart == aEnd || bStart == bEnd)
            {
                for (int i = aStart; i < aEnd; i++)
                {
                    modA[i] = true;
                }

                for (int i = bStart; i < bEnd; i++)
                {
                    modB[i] = true;
                }

                return;
            }

            EditLengthResult snake = FindMiddleSnake(a, aStart, aEnd, b, bStart, bEnd, forward, reverse);
            MarkModifications(a, modA, aStart, snake.StartX, b, modB, bStart, snake.StartY, forward, reverse);
            MarkModifications(a, modA, snake.EndX, aEnd, b, modB, snake.EndY, bEnd, forward, reverse);
        }

        /// <summary>
        /// Runs furthest-reaching paths from both corners until they overlap and returns the snake
        /// where they meet, in absolute line numbers. Both ranges must be non-empty with differing
        /// first and last lines. v[k] holds the furthest x on diagonal k = x - y reached with at
        /// most d edits, or -1; paths never leave the edit graph.
        /// </summary>
        private static EditLengthResult FindMiddleSnake(int[] a, int aStart, int aEnd,
            int[] b, int bStart, int bEnd, int[] forward, int[] reverse)
        {
            int n = aEnd - aStart;
            int m = bEnd - bStart;
            int delta = n - m;
            bool odd = (delta & 1) != 0;
            // Diagonals lie in [-m, n]; their neighbours need one more slot on each side.
            int offset = m + 1;
            for (int i = 0; i < n + m + 3; i++)
            {
                forward[i] = -1;
                reverse[i] = -1;
            }

            int max = (n + m + 1) / 2;
            for (int d = 0; d <= max; d++)
            {
                // Diagonals of round d have the parity of d.
                int low = Math.Max(-d, -m + ((d + m) & 1));
                int high = Math.Min(d, n);
                for (int k = low; k <= high; k += 2)
                {
                    Edit edit;
                    int x = Step(forward, offset, k, d, n, m, out edit);
                    if (x < 0)
                    {
                        continue;
                    }

                    int y = x - k;
                    int startX = x;
                    int startY = y;
                    while (x < n && y < m && a[aStart + x] == b[bStart + y])
                    {
                        x++;
                        y++;
                    }

                    forward[offset + k] = x;
                    int c = delta - k;
                    if (odd && c >= -(d - 1) && c <= d - 1 && reverse[offset + c] >= 0 && x + reverse[offset + c] >= n)
                    {
                        return new EditLengthResult
                        {
                            EditLength = 2 * d - 1,
                            StartX = aStart + startX,
                            StartY = bStart + startY,
                            EndX = aStart + x,
                            EndY = bStart + y,
                            LastEdit = edit
                        };
                    }
                }

                // The same from the far corner on the reversed sequences: x and y count back from
                // aEnd and bEnd, and diagonal c faces the forward diagonal delta - c.
                for (int c = low; c <= high; c += 2)
                {
                    Edit edit;
                    int x = Step(reverse, offset, c, d, n, m, out edit);
                    if (x < 0)
                    {
                        continue;
                    }

                    int y = x - c;
                    int startX = x;
                    int startY = y;
                    while (x < n && y < m && a[aEnd - 1 - x] == b[bEnd - 1 - y])
                    {
                        x++;
                        y++;
                    }

                    reverse[offset + c] = x;
                    int k = delta - c;
                    if (!odd && k >= -d && k <= d && forward[offset + k] >= 0 && x + forward[offset + k] >= n)
                    {
                        return new EditLengthResult
                        {
                            EditLength = 2 * d,
                            StartX = aEnd - x,
                            StartY = bEnd - y,
                            EndX = aEnd - startX,
                            EndY = bEnd - startY,
                            LastEdit = edit
                        };
                    }
                }
            }

            throw new InvalidOperationException("No middle snake found.");
        }

        /// <summary>
        /// Where a path on diagonal k starts its snake in round d: the furthest of the path already
        /// there, one step down from k + 1 (insert) and one step right from k - 1 (delete), taking
        /// only steps that stay inside the graph. -1 when k has no path yet.
        /// </summary>
        private static int Step(int[] v, int offset, int k, int d, int n, int m, out Edit edit)
        {
            edit = Edit.None;
            if (d == 0)
            {
                return 0;
            }

            int x = v[offset + k];
            int down = v[offset + k + 1];
            int right = v[offset + k - 1];
            if (down >= 0 && down - k <= m && down > x)
            {
                x = down;
                edit = Edit.Insert;
            }

            if (right >= 0 && right < n && right + 1 > x)
            {
                x = right + 1;
                edit = Edit.Delete;
            }

            return x;
        }

        /// <summary>
        /// Turns the marks into blocks: each run of marked lines on either side, up to the next
        /// pair of unmarked lines, is one block.
        /// </summary>
        private static List<DiffBlock> CollectBlocks(bool[] modA, bool[] modB)
        {
            List<DiffBlock> blocks = new List<DiffBlock>();
            int posA = 0;
            int posB = 0;
            while (posA < modA.Length || posB < modB.Length)
            {
                if (posA < modA.Length && posB < modB.Length && !modA[posA] && !modB[posB])
                {
                    posA++;
                    posB++;
                    continue;
                }

                int startA = posA;
                int startB = posB;
                while (posA < modA.Length && modA[posA])
                {
                    posA++;
                }

                while (posB < modB.Length && modB[posB])
                {
                    posB++;
                }

                blocks.Add(new DiffBlock(startA, posA - startA, startB, posB - startB));
            }

            return blocks;
        }
    }
}
