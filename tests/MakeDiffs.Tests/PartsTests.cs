/*
 * Checks single components outside any job: the line differ, the side-by-side builder, string
 * similarity, reading a results record back through CellArray, and deriving per-file batch
 * options. Each test builds its input in memory; the base Fixture still creates the temporary
 * folder and resets shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MakeDiffs.Tests
{
	/// <summary>
	/// The parts the jobs rest on, taken one by one.
	/// </summary>
	public class PartsTests : Fixture
	{
		[Fact]
		public void The_differ_gives_the_changed_blocks_in_order()
		{
			string n = Environment.NewLine;
			// Old lines a b c d against new lines a x c d e: b is replaced by x, and e is
			// appended.
			DiffResult result = new Differ(MatchModes.BestMatch, null, null).CreateLineDiffs("a" + n + "b" + n + "c" + n + "d", "a" + n + "x" + n + "c" + n + "d" + n + "e", false);

			// Traced: "1 1 1 1" deletes one line at A index 1 (b) and inserts one at B index 1
			// (x); "4 0 4 1" deletes nothing and inserts e at B index 4.
			Assert.Equal(new[] { "1 1 1 1", "4 0 4 1" }, result.DiffBlocks.Select(b => b.DeleteStartA + " " + b.DeleteCountA + " " + b.InsertStartB + " " + b.InsertCountB));
		}

		[Fact]
		public void Best_match_pairs_edited_lines_in_order_in_a_large_block_too()
		{
			StringList oldLines = new StringList(true);
			StringList newLines = new StringList(true);
			for (int i = 0; i < 600; i++)
			{
				// Fields are separated by \0, and each pair differs only in the middle field, so
				// every line is an edit rather than an insert or delete.
				oldLines.AppendLine("key" + i + "\0alpha\0" + i);
				newLines.AppendLine("key" + i + "\0gamma\0" + i);
			}

			SideBySideDiffModel model = new SideBySideDiffBuilder(new Differ(MatchModes.BestMatch, null, null), MatchModes.BestMatch, null, null, false).BuildDiffModel(oldLines, newLines);

			// Positions are 1-based; all 600 lines on both sides must be paired in order as
			// Modified.
			Assert.Equal(Enumerable.Range(1, 600).Select(i => "Modified " + i), model.OldText.Lines.Select(l => l.Type + " " + l.Position));
			Assert.Equal(Enumerable.Range(1, 600).Select(i => "Modified " + i), model.NewText.Lines.Select(l => l.Type + " " + l.Position));
		}

		[Fact]
		public void String_similarity_counts_shingles_at_the_same_places()
		{
			StringSimilarity similarity = new StringSimilarity();

			// One differing last character still keeps the score at 0.75.
			Assert.Equal(0.75, similarity.Similarity("pear\u00005", "pear\u00006"));
			Assert.Equal(1.0, similarity.Similarity("ab", "ab"));
			Assert.Equal(0.0, similarity.Similarity("ab", "ac"));
			// Same letters, but shifted by one place, so they score 0.
			Assert.Equal(0.0, similarity.Similarity("xpear", "pear!"));
		}

		[Fact]
		public void Cell_array_reads_back_the_header_and_records_and_refuses_an_index_out_of_range()
		{
			WorkbookDescriptor descriptor = new WorkbookDescriptor(CompareDirection.ByRows, -1, MarkDiffType.FontColor, false);
			// Two rows by three columns; row 1 is then set to Modified.
			descriptor.Initialize(2, 3, 0, false, true, true, new List<int>());
			descriptor.SetRowStatus(1, (byte)ChangeType.Modified, 0);
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			// The header is followed by one hand-written cell record; its int 0xFFFF0000 comes
			// back as the cell's old font colour.
			descriptor.WriteDiffsHeader(writer);
			writer.Write((byte)ChangeType.Modified);
			writer.Write(1);
			writer.Write(2);
			writer.Write((short)1);
			writer.Write(unchecked((int)0xFFFF0000));
			writer.Write(0);
			writer.Write((byte)0);
			writer.Write((byte)0);
			writer.Write(2.0);
			writer.Write(0.0);
			writer.Write(0xFF);

			// The reader skips 12 bytes, the size of the three Int32 values Results passes over.
			stream.Position = 12;
			CellArray cells = new CellArray(new BinaryReader(stream), MarkDiffType.FontColor);
			// Row 1, set to Modified, reads back as status 4, and its cell 1,2 carries the same
			// status.
			Assert.Equal(new byte[] { 0, 4 }, new[] { cells[0], cells[1] });
			Assert.Equal(0, cells.GetRowCrossReference(1));
			Assert.Equal(4, cells[1, 2]);
			Assert.Equal(1, cells.GetCellCrossReference(1, 2));
			Assert.Equal(unchecked((int)0xFFFF0000), cells.GetOldStyle(1, 2).Font.Color.ToArgb());

			stream.Position = 12;
			// Overwriting the first byte CellArray reads must make it refuse the stream.
			stream.WriteByte(1);
			stream.Position = 12;
			Assert.Throws<InvalidDataException>(() => new CellArray(new BinaryReader(stream), MarkDiffType.FontColor));
		}

		[Fact]
		public void Batch_options_for_a_file_come_from_the_master_and_that_file()
		{
			MakeDiffsOptions options = new MakeDiffsOptions { MasterFilePath = "m.xlsx", MasterSheetName = "M", MasterRange = "A1:B2", MarkCells = true };

			// The Batch arrays are still null; empty arrays then give ArgumentException, and index
			// 2 of two files gives IndexOutOfRangeException.
			Assert.Throws<ArgumentNullException>(() => options.GetCompareOptionsByBatchIndex(0));
			options.BatchFilePaths = new string[0];
			options.BatchSheetNames = new string[0];
			options.BatchRanges = new string[0];
			Assert.Throws<ArgumentException>(() => options.GetCompareOptionsByBatchIndex(0));
			options.BatchFilePaths = new[] { "a.xlsx", "b.xlsx" };
			options.BatchSheetNames = new[] { "A", "B" };
			options.BatchRanges = new[] { "A1:B2", "C3:D4" };
			Assert.Throws<IndexOutOfRangeException>(() => options.GetCompareOptionsByBatchIndex(2));

			// File 1 pairs the master as side 1 with b.xlsx as side 2; MarkCells is not carried
			// over.
			MakeDiffsOptions second = options.GetCompareOptionsByBatchIndex(1);
			Assert.Equal(new[] { "m.xlsx", "b.xlsx", "M", "B", "A1:B2", "C3:D4" }, new[] { second.FilePath1, second.FilePath2, second.SheetName1, second.SheetName2, second.Range1, second.Range2 });
			Assert.False(second.MarkCells);
		}
	}
}
