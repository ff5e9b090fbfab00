/*
 * Holds the settings for one spreadsheet comparison run, both for a single pair of files (the 1/2
 * fields) and for a batch that compares one master against several others.
 * GetCompareOptionsByBatchIndex turns the batch form into the pair form. The master fills the
 * first side and the batch entry at the given index fills the second, so a batch can run as a
 * series of pair comparisons.
 */
using System;
using System.Collections.Generic;

namespace MakeDiffs
{
	internal struct MakeDiffsOptions
	{
		public Utilities.MakeDifsModes Mode;
		public IntPtr ClientWindowHandle;
		public bool MultiThreaded;

		public string FilePath1;
		public string FilePath2;

		public string SheetName1;
		public string SheetName2;

		public string Range1;
		public string Range2;

		public bool IncludeFormatting;
		public bool IncludeHidden;
		public CompareDirection CompareDirection;
		public bool AddStatusLine;
		public bool AddStatusLabel;
		public bool MarkCells;
		public int FileIndex;
		public bool CreateNewOutputFile;
		public StatusColor DeletedColor;
		public StatusColor InsertedColor;
		public StatusColor ModifiedColor;
		public StatusColor UnchangedColor;

		public MarkDiffType MarkDiffType;

		public bool IgnoreEmptyRowsColumns;
		public bool IgnoreFormulas;
		public bool IgnoreLeadTrailSpaces;
		public int StatusLineIndex;

		public string HiddenSheetName1;
		public string HiddenSheetName2;

		public MatchModes MatchMode;
		/// <summary>
		/// These lists are assigned by reference into each per-batch options value, so all derived
		/// values share the same list instances.
		/// </summary>
		public List<int> KeyColumnIndexes1;
		public List<int> KeyColumnIndexes2;
		public bool SortRows;

		public string MasterFilePath;
		public string[] BatchFilePaths;

		public string MasterSheetName;
		public string[] BatchSheetNames;

		public string MasterRange;
		public string[] BatchRanges;

		public int TaskId;
		public bool UseTPL;

		/// <summary>
		/// Fields left out of the initializer, such as UnchangedColor, FileIndex, StatusLineIndex,
		/// TaskId and the master/batch fields, take their defaults in the result. Cell marking and
		/// the status line and label are always switched off.
		/// </summary>
		public MakeDiffsOptions GetCompareOptionsByBatchIndex(int batchFileIndex)
		{
			if (BatchFilePaths == null || BatchSheetNames == null || BatchRanges == null)
			{
				throw new ArgumentNullException(nameof(BatchFilePaths), "The file list is not initialized.");
			}

			if (BatchFilePaths.Length == 0 || BatchSheetNames.Length == 0 || BatchRanges.Length == 0)
			{
				throw new ArgumentException("The file list cannot be empty.", nameof(BatchFilePaths));
			}

			// Only BatchFilePaths is checked against the index. For example, index 2 reads element
			// 2 of all three arrays, so BatchSheetNames and BatchRanges must be at least as long.
			if (batchFileIndex >= BatchFilePaths.Length)
			{
				throw new IndexOutOfRangeException("Index is out of range.");
			}

			return new MakeDiffsOptions
			{
				Mode = Mode,
				ClientWindowHandle = ClientWindowHandle,
				MultiThreaded = MultiThreaded,

				FilePath1 = MasterFilePath,
				FilePath2 = BatchFilePaths[batchFileIndex],

				SheetName1 = MasterSheetName,
				SheetName2 = BatchSheetNames[batchFileIndex],

				Range1 = MasterRange,
				Range2 = BatchRanges[batchFileIndex],

				IncludeFormatting = IncludeFormatting,
				IncludeHidden = IncludeHidden,
				CompareDirection = CompareDirection,
				CreateNewOutputFile = CreateNewOutputFile,
				DeletedColor = DeletedColor,
				InsertedColor = InsertedColor,
				ModifiedColor = ModifiedColor,
				MarkDiffType = MarkDiffType,
				IgnoreEmptyRowsColumns = IgnoreEmptyRowsColumns,
				IgnoreFormulas = IgnoreFormulas,
				HiddenSheetName1 = HiddenSheetName1,
				HiddenSheetName2 = HiddenSheetName2,
				MatchMode = MatchMode,
				KeyColumnIndexes1 = KeyColumnIndexes1,
				KeyColumnIndexes2 = KeyColumnIndexes2,
				SortRows = SortRows,
				MarkCells = false,
				AddStatusLine = false,
				AddStatusLabel = false,
				UseTPL = UseTPL,
				IgnoreLeadTrailSpaces = IgnoreLeadTrailSpaces
			};
		}
	}
}
