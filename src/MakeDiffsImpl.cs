/*
 * Compares one sheet range from each of two spreadsheets, marks the differences inside the
 * workbooks, writes a binary results file per side, and can later undo those marks. The usual
 * order is SetWorkbook1 and SetWorkbook2 with workbooks from OpenWorkbook, then PrepareWorkbook
 * for each side to fill a WorkbookDescriptor with line text and empty-line marks, then
 * CompareDocuments to build side-by-side diff panes unless matching is one-to-one, then
 * PrepareResults to store line and cell statuses in the descriptors, and finally ModifyWorkbook
 * per side. RollbackWorkbook instead works from CellArray data installed through LoadCellsStatus
 * and SetCellsStatus1 or SetCellsStatus2. Long loops poll the shared MainForm.ProcessCancelled
 * counter and stop early when it reads 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Drawing;
using Aspose.Cells;
using Aspose.Cells.Drawing;

namespace MakeDiffs
{
    /// <summary>
    /// Keeps per-side state in pairs of fields, side 1 and side 2. Most public methods take a
    /// workbookIndex and pick the pair with a ternary on the value 1, so any other value selects
    /// side 2 there; LoadCellsStatus and the path writing in ModifyWorkbook instead test for 1 and
    /// 2 separately and do nothing for other values.
    /// </summary>
    internal class MakeDiffsImpl : IDisposable
    {
        /// <summary>
        /// Guards the release steps in Dispose so they run once; a second call skips them and only
        /// repeats GC.SuppressFinalize.
        /// </summary>
        private bool disposed = false;
        private Workbook workbook1 = null;
        private WorkbookDescriptor workbookDescriptor1 = null;
        private Workbook workbook2 = null;
        private WorkbookDescriptor workbookDescriptor2 = null;
        /// <summary>
        /// The two diff panes are set by CompareDocuments only when the run was not cancelled.
        /// PrepareResults and ModifyWorkbook throw when they are missing, except under one-to-one
        /// matching, which never builds them.
        /// </summary>
        private DiffPaneModel diffModel1 = null;
        private DiffPaneModel diffModel2 = null;
        /// <summary>
        /// Per-line and per-cell statuses plus stored old styles, read back from a results file.
        /// Only RollbackWorkbook reads them, and SetCellsStatus1 or SetCellsStatus2 dispose the
        /// previous array before replacing it.
        /// </summary>
        private CellArray cellArray1 = null;
        private CellArray cellArray2 = null;
        /// <summary>
        /// Stream each workbook was loaded from. It stays open while the workbook is in use, so an
        /// exclusive open made by OpenWorkbook keeps other programs from writing the file;
        /// CloseWorkbooksStreams must close it before the same path is overwritten by a save.
        /// </summary>
        private FileStream workbookStream1 = null;
        private FileStream workbookStream2 = null;
        /// <summary>
        /// Start true and turn false only when a workbook arrives without a stream. From then on
        /// Dispose leaves that workbook undisposed and CloseWorkbooksStreams skips that side;
        /// nothing sets the flag back to true.
        /// </summary>
        private bool stream1Owner = true;
        private bool stream2Owner = true;

        /// <summary>
        /// Mode fixed at construction. OpenWorkbook uses this value, not options.Mode, to decide
        /// between an exclusive read-write open and a shared read-only open.
        /// </summary>
        private Utilities.MakeDifsModes mode;

        /// <summary>
        /// Flag bits OR-ed into a cell's status byte on top of its ChangeType. Status checks in
        /// this class mask with 15, which keeps only the low four bits, so the bits 64 and 128
        /// never change the outcome of a comparison against Modified, while the unmasked byte is
        /// what goes into result records.
        /// </summary>
        private const byte ConditionalFormattingFlag = 64;
        private const byte FormulaModifiedFlag = 64;
        private const byte FormatModifiedFlag = 128;

        public MakeDiffsImpl(Utilities.MakeDifsModes mode) 
        {
            this.mode = mode;
        }

        /// <summary>
        /// Releases owned workbooks, both descriptors and any owned streams. An exception from a
        /// workbook's own Dispose is swallowed so the descriptors and streams are still released
        /// afterwards; descriptors are disposed regardless of stream ownership.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                if (stream1Owner && workbook1 != null)
                {
                    try
                    {
                        workbook1.Dispose();
                    }
                    catch (Exception)
                    {
                        //Do nothing.
                    }
                    workbook1 = null;
                }
                if (stream2Owner && workbook2 != null)
                {
                    try
                    {
                        workbook2.Dispose();
                    }
                    catch (Exception)
                    {
                        //Do nothing.
                    }
                    workbook2 = null;
                }
                if (workbookDescriptor1 != null)
                {
                    workbookDescriptor1.Dispose();
                    workbookDescriptor1 = null;
                }
                if (workbookDescriptor2 != null)
                {
                    workbookDescriptor2.Dispose();
                    workbookDescriptor2 = null;
                }
                // Index 3 makes CloseWorkbooksStreams close both streams in a single locked pass.
                CloseWorkbooksStreams(3);
            }
            GC.SuppressFinalize(this);
        }

        public Workbook Workbook1
        {
            get { return workbook1; }
        }

        public WorkbookDescriptor WorkbookDescriptor1
        {
            get { return workbookDescriptor1; }
        }

        public Workbook Workbook2
        {
            get { return workbook2; }
        }

        public WorkbookDescriptor WorkbookDescriptor2
        {
            get { return workbookDescriptor2; }
        }

        public DiffPaneModel DiffModel1
        {
            get { return diffModel1; }
        }

        public DiffPaneModel DiffModel2
        {
            get { return diffModel2; }
        }

        /// <summary>
        /// streamIndex selects stream 1, stream 2, or 3 for both; any other value closes nothing.
        /// The lock on this instance keeps two callers from disposing the same stream at once, each
        /// field is set to null afterwards so a repeat call does nothing, and errors from Dispose
        /// are ignored.
        /// </summary>
        public void CloseWorkbooksStreams(int streamIndex)
        {
            lock (this)
            {
                if (stream1Owner && (streamIndex == 1 || streamIndex == 3) && workbookStream1 != null)
                {
                    try
                    {
                        workbookStream1.Dispose();
                    }
                    catch (Exception)
                    {
                        //Do nothing.
                    }
                    workbookStream1 = null;
                }
                if (stream2Owner && (streamIndex == 2 || streamIndex == 3) && workbookStream2 != null)
                {
                    try
                    {
                        workbookStream2.Dispose();
                    }
                    catch (Exception)
                    {
                        //Do nothing.
                    }
                    workbookStream2 = null;
                }
            }
        }

        /// <summary>
        /// Stores the workbook and its stream. When a workbook is given, a new descriptor is built
        /// from the global MainForm.Options, with 0 as its second argument when a status line is to
        /// be added and -1 otherwise. Passing a null workbook clears the workbook field but keeps
        /// whatever descriptor was there before.
        /// </summary>
        public void SetWorkbook1(Workbook workbook, FileStream fileStream)
        {
            workbook1 = workbook;
            workbookStream1 = fileStream;
            if (workbook != null)
            {
                workbookDescriptor1 = new WorkbookDescriptor(MainForm.Options.CompareDirection, MainForm.Options.AddStatusLine ? 0 : -1, MainForm.Options.MarkDiffType, MainForm.Options.SortRows);
                // A workbook handed over without a stream is treated as owned elsewhere, so later
                // Dispose calls will not dispose it.
                if (fileStream == null)
                {
                    stream1Owner = false;
                }
            }
        }

        /// <summary>
        /// Same steps as SetWorkbook1 for side 2; the two sides share only the global options read
        /// when the descriptor is built.
        /// </summary>
        public void SetWorkbook2(Workbook workbook, FileStream fileStream)
        {
            workbook2 = workbook;
            workbookStream2 = fileStream;
            if (workbook != null)
            {
                workbookDescriptor2 = new WorkbookDescriptor(MainForm.Options.CompareDirection, MainForm.Options.AddStatusLine ? 0 : -1, MainForm.Options.MarkDiffType, MainForm.Options.SortRows);
                if (fileStream == null)
                {
                    stream2Owner = false;
                }
            }
        }

        /// <summary>
        /// Installs the status array RollbackWorkbook uses for side 1, disposing any previous one,
        /// and writes the workbook path into the global options as FilePath1. A statusLineIndex of
        /// -1 leaves the global StatusLineIndex untouched; both sides write that same global field,
        /// so the later call with a real index wins.
        /// </summary>
        public void SetCellsStatus1(CellArray cellArray, string workbookPath, int statusLineIndex)
        {
            if (cellArray1 != null)
            {
                cellArray1.Dispose();
            }
            cellArray1 = cellArray;
            MainForm.Options.FilePath1 = workbookPath;
            if (statusLineIndex != -1)
            {
                MainForm.Options.StatusLineIndex = statusLineIndex;
            }
        }

        /// <summary>
        /// Side 2 counterpart of SetCellsStatus1, writing FilePath2 and sharing the same global
        /// StatusLineIndex.
        /// </summary>
        public void SetCellsStatus2(CellArray cellArray, string workbookPath, int statusLineIndex)
        {
            if (cellArray2 != null)
            {
                cellArray2.Dispose();
            }
            cellArray2 = cellArray;
            MainForm.Options.FilePath2 = workbookPath;
            if (statusLineIndex != -1)
            {
                MainForm.Options.StatusLineIndex = statusLineIndex;
            }
        }

        /// <summary>
        /// Reads a results file whose path is options.FilePath1 or options.FilePath2. The file
        /// begins with a string, returned as workbookPath, then three ints of which only the middle
        /// one is kept as statusLineIndex, then the body that CellArray reads. For an index other
        /// than 1 or 2, or an empty path, nothing is read and the method returns null with the out
        /// values left as an empty string and -1.
        /// </summary>
        public CellArray LoadCellsStatus(int workbookIndex, MakeDiffsOptions options, out string workbookPath, out int statusLineIndex)
        {
            workbookPath = string.Empty;
            statusLineIndex = -1;
            CellArray result = null;
            string filePath = string.Empty;
            if (workbookIndex == 1)
            {
                filePath = options.FilePath1;
            }
            else if (workbookIndex == 2)
            {
                filePath = options.FilePath2;
            }
            if (!string.IsNullOrEmpty(filePath))
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    workbookPath = br.ReadString();
                    // The three ints are read strictly in order; skipping too few or too many
                    // would misalign every value read after them, including the whole CellArray
                    // body.
                    br.ReadInt32();
                    statusLineIndex = br.ReadInt32();
                    br.ReadInt32();
                    // CellArray continues reading from the same reader, so it starts exactly after
                    // the third int; it also receives the mark type from options.
                    result = new CellArray(br, options.MarkDiffType);
                }
            }
            return result;
        }

        /// <summary>
        /// Opens the chosen side's file and loads it with automatic format detection and every data
        /// type. The stream is handed back through fileStream rather than closed, so it can be
        /// stored with SetWorkbook1 or SetWorkbook2 and closed later by CloseWorkbooksStreams.
        /// </summary>
        public Workbook OpenWorkbook(int workbookIndex, MakeDiffsOptions options, out FileStream fileStream)
        {
            fileStream = null;
            // Any index other than 1 uses FilePath2.
            string filePath = workbookIndex == 1 ? options.FilePath1 : options.FilePath2;
            // In rollback mode a side without a path is not an error; returning null tells the
            // caller there is nothing to open for that side, with fileStream left null.
            if (options.Mode == Utilities.MakeDifsModes.Rollback && string.IsNullOrEmpty(filePath))
            {
                return null;
            }
            // Comparing and rollback runs open read-write with FileShare.None, so nothing else can
            // open the file until the stream is closed; every other mode opens read-only and lets
            // other processes read, write or delete it meanwhile.
            if (mode == Utilities.MakeDifsModes.Comparing || mode == Utilities.MakeDifsModes.Rollback)
            {
                fileStream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            else
            {
                fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            }
            // LoadFormat.Auto lets the library detect the file format instead of requiring a
            // matching extension.
            LoadOptions loadOptions = new LoadOptions(LoadFormat.Auto);
            // MemoryPreference asks the library to favour lower memory use over speed, which
            // matters for large sheets; the same setting is applied to each Cells object read
            // later.
            loadOptions.MemorySetting = MemorySetting.MemoryPreference;
            loadOptions.LoadFilter = new LoadFilter(LoadDataFilterOptions.All);
            return new Workbook(fileStream, loadOptions);
        }

        /// <summary>
        /// Fills one side's descriptor from its sheet range in up to three passes: empty lines,
        /// then positions with hidden and empty checks and key-column remapping, then, unless
        /// matching is one-to-one, each kept cell's text, formula and style hash, closed per line
        /// with EOR. Both workbooks must be set even though only one is read. A cancel stops the
        /// passes early and leaves the descriptor partly filled.
        /// </summary>
        public void PrepareWorkbook(int workbookIndex, MakeDiffsOptions options, long sessionId, bool ignoreEmptyRowsColumns)
        {
            // Both sides must be loaded before either side is prepared, so a missing workbook
            // fails here before any descriptor work starts.
            if (Workbook1 == null || Workbook2 == null)
            {
                throw new ApplicationException("Unexpected error. Documents are not ready to compare.");
            }
            Workbook workbook = workbookIndex == 1 ? workbook1 : workbook2;
            WorkbookDescriptor descriptor = workbookIndex == 1 ? workbookDescriptor1 : workbookDescriptor2;
            string spreadsheetName = workbookIndex == 1 ? options.SheetName1 : options.SheetName2;
            string spreadsheetRange = workbookIndex == 1 ? options.Range1 : options.Range2;

            // This is the options' own list, not a copy, so the removals and index rewrites below
            // change the list that CompareDocuments later hands to Differ. Running this method
            // twice with the same options would rewrite already rewritten indexes, so it should
            // run once per side per options object.
            List<int> keyColumnIndexes = workbookIndex == 1 ? options.KeyColumnIndexes1 : options.KeyColumnIndexes2;
            // Key-column handling is used only when the match-mode flag is set and the list has
            // entries; an empty list turns it off for this side.
            bool keyColumns = ((options.MatchMode & MatchModes.KeyColumns) > 0) && keyColumnIndexes.Count > 0;
            // Sheets are looked up by name; an unknown name gives null and is turned into an error
            // instead of failing later.
            Worksheet worksheet = workbook.Worksheets[spreadsheetName];
            if (worksheet == null)
            {
                throw new ApplicationException("Unknown sheet name.");
            }
            Cells cells = worksheet.Cells;
            if (cells == null)
            {
                throw new ApplicationException("Failed to get cells.");
            }
            cells.MemorySetting = MemorySetting.MemoryPreference;
            // The range text comes straight from options, for example "B2:D10". FirstRow and
            // FirstColumn are its zero-based sheet offsets, added below to range indexes to get
            // the sheet indexes that the hidden-row and hidden-column tests need.
            Range range = cells.CreateRange(spreadsheetRange);
            if (range == null)
            {
                //Should never happen.
                return;
            }
            // By rows the descriptor's rows are sheet rows and its columns sheet columns; by
            // columns they swap, so in this class the descriptor's row and column methods really
            // mean line and position in both directions.
            if (options.CompareDirection == CompareDirection.ByRows)
            {
                // The formatting argument is inverted: the descriptor ignores formatting unless
                // IncludeFormatting is set.
                descriptor.Initialize(range.RowCount, range.ColumnCount, sessionId, ignoreEmptyRowsColumns, options.IgnoreFormulas, !options.IncludeFormatting, keyColumnIndexes);
            }
            else
            {
                descriptor.Initialize(range.ColumnCount, range.RowCount, sessionId, ignoreEmptyRowsColumns, options.IgnoreFormulas, !options.IncludeFormatting, keyColumnIndexes);
            }
            int firstRow = range.FirstRow;
            int firstColumn = range.FirstColumn;
            // BeginWrite is called before any SetEmptyRow, SetEmptyColumn or AddCellData call on
            // this descriptor.
            descriptor.BeginWrite();
            if (options.CompareDirection == CompareDirection.ByRows)
            {
                //Ignore entire rows if required.
                if (options.IgnoreEmptyRowsColumns || options.MatchMode == MatchModes.OneToOne)
                {
                    // Empty rows are recorded when empty lines are to be skipped, and also under
                    // one-to-one matching, whose pairing in PrepareResults uses these marks to
                    // decide which extra lines become Deleted or Inserted. Hidden rows are skipped
                    // first, so a hidden row is never marked empty even if it is.
                    for (int i = 0; i < range.RowCount; ++i)
                    {
                        // A cancel breaks this pass, the column pass then stops at its own first
                        // check, and the method returns before data collection.
                        if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                        {
                            break;
                        }
                        if (!options.IncludeHidden && cells.IsRowHidden(i + firstRow))
                        {
                            continue;
                        }
                        if (IsRowEmpty(range, i, options.IgnoreLeadTrailSpaces))
                        {
                            descriptor.SetEmptyRow(i);
                        }
                    }
                }
                // vc counts the columns that reach the descriptor so far, and each key column
                // index is rewritten to vc, its position among those kept columns. Example: five
                // columns with column 1 hidden and keys [0, 3] end as keys [0, 2], because column
                // 3 is the third kept column.
                int vc = 0;
                // Find ignored columns.
                for (int j = 0; j < range.ColumnCount; ++j)
                {
                    if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                    {
                        break;
                    }
                    // Hidden columns are tested before emptiness, so they never reach
                    // SetEmptyColumn; a hidden key column is dropped from the key list and does
                    // not advance vc.
                    if (!options.IncludeHidden && cells.IsColumnHidden(j + firstColumn))
                    {
                        descriptor.HasHiddenColumns = true;
                        // Remove ignored key columns
                        if (keyColumns)
                        {
                            int findResult = keyColumnIndexes.IndexOf(j);
                            if (findResult >= 0)
                            {
                                keyColumnIndexes.RemoveAt(findResult);
                            }
                        }
                        continue;
                    }
                    // Emptiness is recorded whether or not empty columns are ignored; only when
                    // they are ignored is the column left out of vc and, if it was a key, removed
                    // from the keys. Without that option an empty key column stays a key and is
                    // remapped as usual.
                    if (IsColumnEmpty(range, j, options.IgnoreLeadTrailSpaces))
                    {
                        descriptor.HasEmptyColumns = true;
                        descriptor.SetEmptyColumn(j);
                        if (options.IgnoreEmptyRowsColumns)
                        {
                            if (!keyColumns)
                            {
                                continue;
                            }
                            int findResult = keyColumnIndexes.IndexOf(j);
                            if (findResult < 0)
                            {
                                continue;
                            }
                            keyColumnIndexes.RemoveAt(findResult);
                            continue;
                        }
                    }
                    // IndexOf runs on the list as it is being rewritten; every rewritten value is
                    // at most the column it came from, which is below the current j, so a
                    // rewritten entry cannot be mistaken for the current column.
                    if (keyColumns)
                    {
                        int findResult = keyColumnIndexes.IndexOf(j);
                        if (findResult >= 0)
                        {
                            keyColumnIndexes[findResult] = vc;
                        }
                    }
                    ++vc;
                 }
                 // Returning here on cancel keeps a partial column pass from feeding cell data to
                 // the descriptor.
                 if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                 {
                     return;
                 }
                 // Collect cells' data.
                 if (options.MatchMode != MatchModes.OneToOne)
                 {
                     // One-to-one matching reads the cells directly in PrepareResults, so only the
                     // other modes copy text into the descriptor. The skip order here, hidden
                     // first and then empty when ignored, is the same one PrepareResults and
                     // ModifyWorkbook use when they walk lines, which keeps line ordinals in step
                     // across the methods.
                     for (int row = 0; row < range.RowCount; ++row)
                     {
                         if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                         {
                             break;
                         }
                         //Check for hidden rows.
                         if (!options.IncludeHidden && cells.IsRowHidden(row + firstRow))
                         {
                             continue;
                         }
                         //Check for empty rows.
                         if (options.IgnoreEmptyRowsColumns && descriptor.IsRowEmpty(row))
                         {
                             continue;
                         }
                         for (int col = 0; col < range.ColumnCount; ++col)
                         {
                             // A cancel breaks only this row's cell loop; EOR still closes the
                             // partial row, the outer check stops the row loop at its next step,
                             // and Sort still runs.
                             if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                             {
                                 break;
                             }
                             // Check for hidden columns.
                             if (!options.IncludeHidden && cells.IsColumnHidden(col + firstColumn))
                             {
                                 continue;
                             }
                             // Process conditional columns.
                             if (options.IgnoreEmptyRowsColumns && descriptor.IsColumnEmpty(col))
                             {
                                 continue;
                             }

                             // A null cell is still added with empty text, formula and style, so
                             // every kept line has an entry at every kept position and positions
                             // stay aligned between rows.
                             Cell cell = range.GetCellOrNull(row, col);
                             if (cell != null)
                             {
                                 // With formatting, the displayed text is used and the style is
                                 // reduced to a hash; without it, the value text without number
                                 // formatting is used and the style entry is empty, so two cells
                                 // holding the same number with different number formats then
                                 // match.
                                 if (options.IncludeFormatting)
                                 {
                                     string text = options.IgnoreLeadTrailSpaces ? cell.StringValue.Trim() : cell.StringValue;
                                     // A missing formula is passed as an empty string, so a plain
                                     // value and a cell without a formula give the same formula
                                     // entry.
                                     descriptor.AddCellData(row, col, text, cell.Formula == null ? string.Empty : cell.Formula, StyleToHashedText(cell, workbook));
                                 }
                                 else
                                 {
                                     string text = options.IgnoreLeadTrailSpaces ? cell.StringValueWithoutFormat.Trim() : cell.StringValueWithoutFormat;
                                     descriptor.AddCellData(row, col, text, cell.Formula == null ? string.Empty : cell.Formula, string.Empty);
                                 }
                             }
                             else
                             {
                                 descriptor.AddCellData(row, col, string.Empty, string.Empty, string.Empty);
                             }
                         }
                         // EOR closes the current line in the descriptor; it runs for every row
                         // that got past the hidden and empty checks.
                         descriptor.EOR();
                     }
                     // Sort is called only in this by-rows branch, after all lines have been
                     // written.
                     descriptor.Sort();
                 } 
            }
            else
            {
                // Ignore entire columns.
                if (options.IgnoreEmptyRowsColumns || options.MatchMode == MatchModes.OneToOne)
                {
                    // By columns, sheet columns are the lines, so an empty sheet column is stored
                    // with SetEmptyRow and an empty sheet row with SetEmptyColumn below; every
                    // reader in this class uses the same swapped calls.
                    for (int col = 0; col < range.ColumnCount; ++col)
                    {
                        if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                        {
                            break;
                        }
                        //Check for hidden columns.
                        if (!options.IncludeHidden && cells.IsColumnHidden(col + firstColumn))
                        {
                            continue;
                        }
                        if (IsColumnEmpty(range, col, options.IgnoreLeadTrailSpaces))
                        {
                            descriptor.SetEmptyRow(col);
                        }
                    }
                }
                // Empty sheet rows are recorded as empty positions whatever IgnoreEmptyRowsColumns
                // and MatchMode say; hidden rows are skipped and never marked.
                for (int row = 0; row < range.RowCount; ++row)
                {
                    if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                    {
                        break;
                    }
                    //Check for hidden rows.
                    if (!options.IncludeHidden && cells.IsRowHidden(row + firstRow))
                    {
                        continue;
                    }
                    if (IsRowEmpty(range, row, options.IgnoreLeadTrailSpaces))
                    {
                        descriptor.SetEmptyColumn(row);
                    }
                }
                // Stops before data collection on cancel, as in the by-rows branch.
                if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                {
                    return;
                }
                // Collect cells' data.
                if (options.MatchMode != MatchModes.OneToOne)
                {
                    // Data is added per sheet column, with the column as the descriptor line and
                    // the row as the position, mirroring the by-rows loop. In this direction no
                    // Sort call follows and key column indexes are not remapped.
                    for (int col = 0; col < range.ColumnCount; ++col)
                    {
                        if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                        {
                            break;
                        }
                        // Check for hidden columns.
                        if (!options.IncludeHidden && cells.IsColumnHidden(col + firstColumn))
                        {
                            continue;
                        }
                        // Check for empty columns.
                        if (options.IgnoreEmptyRowsColumns && descriptor.IsRowEmpty(col))
                        {
                            continue;
                        }

                        for (int row = 0; row < range.RowCount; ++row)
                        {
                            if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                            {
                                break;
                            }
                            //Check for hidden rows.
                            if (!options.IncludeHidden && cells.IsRowHidden(row + firstRow))
                            {
                                continue;
                            }
                            // Check for empty rows.
                            if (options.IgnoreEmptyRowsColumns && descriptor.IsColumnEmpty(row))
                            {
                                continue;
                            }

                            Cell cell = range.GetCellOrNull(row, col);
                            if (cell != null)
                            {
                                if (options.IncludeFormatting)
                                {
                                    string text = options.IgnoreLeadTrailSpaces ? cell.StringValue.Trim() : cell.StringValue;
                                    descriptor.AddCellData(col, row, text, cell.Formula == null ? string.Empty : cell.Formula, StyleToHashedText(cell, workbook));
                                }
                                else
                                {
                                    string text = options.IgnoreLeadTrailSpaces ? cell.StringValueWithoutFormat.Trim() : cell.StringValueWithoutFormat;
                                    descriptor.AddCellData(col, row, text, cell.Formula == null ? string.Empty : cell.Formula, string.Empty);
                                }
                            }
                            else
                            {
                                descriptor.AddCellData(col, row, string.Empty, string.Empty, string.Empty);
                            }
                        }
                        descriptor.EOR();
                    }
                }
            }
        }

        /// <summary>
        /// Reduces the text to an MD5 digest written as 32 uppercase hex digits, so a long style
        /// description becomes a short fixed-length token. Equal inputs always give equal tokens,
        /// because the digest is taken over the UTF-8 bytes of the text.
        /// </summary>
        private string ToHashedString(string inputString)
        {
            //Create a new MD5 Crypto Service Provider.
            MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();
            //Convert string to bytes (using UTF-8).
            byte[] hashBytes = md5Provider.ComputeHash(Encoding.UTF8.GetBytes(inputString));
            // BitConverter.ToString yields pairs such as "0A-1F"; dropping the dashes leaves
            // "0A1F", two hex digits per digest byte.
            return BitConverter.ToString(hashBytes).Replace("-", String.Empty);
        }

        /// <summary>
        /// Serializes the cell's display style into one string and hashes it, so PrepareWorkbook
        /// can store formats as comparable text. Values are appended without separators in a fixed
        /// order; both workbooks pass through this same routine, so changing the order or the set
        /// of properties changes every hash alike. Unlike AreStylesEqual, the parent style is not
        /// part of this text.
        /// </summary>
        private string StyleToHashedText(Cell cell, Workbook workbook)
        {
            Style cellStyle = cell.GetDisplayStyle();
            StringBuilder buf = new StringBuilder();
            // Enum values are appended as numbers here by casting, while some font and border
            // enums are appended by name through their default string form; either way the same
            // style always gives the same text.
            buf.Append((int)cellStyle.HorizontalAlignment);
            buf.Append((int)cellStyle.VerticalAlignment);
            buf.Append(cellStyle.IndentLevel);
            buf.Append(cellStyle.RotationAngle);
            buf.Append(cellStyle.IsGradient);
            buf.Append(cellStyle.ForegroundColor.ToArgb());
            buf.Append(cellStyle.BackgroundColor.ToArgb());
            // A theme colour adds its type and tint; when it is null nothing is appended, so the
            // text simply gets shorter rather than carrying a placeholder as fonts and borders do.
            if (cellStyle.BackgroundThemeColor != null)
            {
                buf.Append((int)cellStyle.BackgroundThemeColor.ColorType);
                buf.Append(cellStyle.BackgroundThemeColor.Tint);
            }
            if (cellStyle.ForegroundThemeColor != null)
            {
                buf.Append((int)cellStyle.ForegroundThemeColor.ColorType);
                buf.Append(cellStyle.ForegroundThemeColor.Tint);
            }
            FontToText(cellStyle.Font, buf);
            buf.Append(cellStyle.CultureCustom);
            buf.Append(cellStyle.Custom);
            buf.Append(cellStyle.IsFormulaHidden);
            buf.Append(cellStyle.IsJustifyDistributed);
            buf.Append(cellStyle.IsLocked);
            buf.Append(cellStyle.IsTextWrapped);
            buf.Append(cellStyle.Name);
            buf.Append(cellStyle.Number);
            buf.Append((int)cellStyle.Pattern);
            buf.Append(cellStyle.ShrinkToFit);
            buf.Append((int)cellStyle.TextDirection);
            buf.Append(cellStyle.Borders.DiagonalColor.ToArgb());
            buf.Append((int)cellStyle.Borders.DiagonalStyle);
            BorderToText(cellStyle.Borders[BorderType.LeftBorder], buf);
            BorderToText(cellStyle.Borders[BorderType.RightBorder], buf);
            BorderToText(cellStyle.Borders[BorderType.TopBorder], buf);
            BorderToText(cellStyle.Borders[BorderType.BottomBorder], buf);
            BorderToText(cellStyle.Borders[BorderType.DiagonalDown], buf);
            BorderToText(cellStyle.Borders[BorderType.DiagonalUp], buf);
            BorderToText(cellStyle.Borders[BorderType.Horizontal], buf);
            BorderToText(cellStyle.Borders[BorderType.Vertical], buf);
            return ToHashedString(buf.ToString());
        }

        /// <summary>
        /// Appends the font's fields in a fixed order. A missing theme colour writes -1 for both
        /// type and tint, and enums such as CapsType, StrikeType and Underline are appended by
        /// name.
        /// </summary>
        private void FontToText(Aspose.Cells.Font font, StringBuilder buffer)
        {
            buffer.Append(font.Name);
            buffer.Append(font.Size);
            buffer.Append(font.ThemeColor == null ? -1 : (int)font.ThemeColor.ColorType);
            buffer.Append(font.ThemeColor == null ? -1 : font.ThemeColor.Tint);
            buffer.Append(font.Color.ToArgb());
            buffer.Append(font.CapsType);
            buffer.Append(font.Charset);
            buffer.Append(font.DoubleSize);
            buffer.Append(font.ScriptOffset);
            buffer.Append(font.IsStrikeout);
            buffer.Append(font.StrikeType);
            buffer.Append(font.Underline);
            buffer.Append(font.IsBold);
            buffer.Append(font.IsItalic);
            buffer.Append(font.IsSubscript);
            buffer.Append(font.IsSuperscript);
            buffer.Append(font.IsNormalizeHeights);
        }

        /// <summary>
        /// Appends one border's theme colour type and tint, or -1 twice when there is none, then
        /// its ARGB colour and its line style, the same fields AreBordersEqual compares.
        /// </summary>
        private void BorderToText(Border border, StringBuilder buffer)
        {
            buffer.Append(border.ThemeColor == null ? -1 : (int)border.ThemeColor.ColorType);
            buffer.Append(border.ThemeColor == null ? -1 : border.ThemeColor.Tint);
            buffer.Append(border.Color.ToArgb());
            buffer.Append(border.LineStyle);
        }

        /// <summary>
        /// A range row is empty when every cell in it is null or has empty displayed text; with
        /// ignoreSpaces a cell holding only spaces counts as empty too. index is relative to the
        /// range. The displayed text is used even when formatting is excluded from the comparison,
        /// and the scan stops at the first non-empty cell.
        /// </summary>
        private bool IsRowEmpty(Range range, int index, bool ignoreSpaces)
        {
            Cell cell;
            string text;
            for (int i = 0; i < range.ColumnCount; ++i)
            {
                cell = range.GetCellOrNull(index, i);
                if (cell != null)
                {
                    text = ignoreSpaces ? cell.StringValue.Trim() : cell.StringValue;
                    if (!string.IsNullOrEmpty(text))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Column form of IsRowEmpty: it walks the range's rows at one range column with the same
        /// null, trim and empty-text rules.
        /// </summary>
        private bool IsColumnEmpty(Range range, int index, bool ignoreSpaces)
        {
            Cell cell;
            string text;
            for (int i = 0; i < range.RowCount; ++i)
            {
                cell = range.GetCellOrNull(i, index);
                if (cell != null)
                {
                    text = ignoreSpaces ? cell.StringValue.Trim() : cell.StringValue;
                    if (!string.IsNullOrEmpty(text))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the line diff over the two descriptors with the match mode and the key-column lists
        /// that PrepareWorkbook may have remapped. Descriptors without an in-memory buffer supply
        /// text lines plus sorted index lists; if either side has a buffer, both are converted to
        /// text and SortRows must be off. The new panes are stored only when the run was not
        /// cancelled, otherwise the previous values stay.
        /// </summary>
        public void CompareDocuments(MakeDiffsOptions options)
        {
            if (WorkbookDescriptor1 == null || WorkbookDescriptor2 == null)
            {
                throw new ApplicationException("Unexpected error. Documents' data is not ready to compare.");
            }
            // The same two key lists go to both the Differ and the builder, so both work from the
            // same key columns.
            SideBySideDiffBuilder diffBuilder = new SideBySideDiffBuilder(new Differ(options.MatchMode, options.KeyColumnIndexes1, options.KeyColumnIndexes2), options.MatchMode, options.KeyColumnIndexes1, options.KeyColumnIndexes2, false);
            if (!WorkbookDescriptor1.IsMemoryBuffer && !WorkbookDescriptor2.IsMemoryBuffer) // No in-memory buffer.
            {
                SideBySideDiffModel diffModel = diffBuilder.BuildDiffModel(WorkbookDescriptor1.GetTextLines(), WorkbookDescriptor2.GetTextLines(), WorkbookDescriptor1.SortedListIndexes, WorkbookDescriptor2.SortedListIndexes);
                if (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                {
                    diffModel1 = diffModel.OldText;
                    diffModel2 = diffModel.NewText;
                }
                return;
            }
            // Sorted index lists reach the builder only on the path above, so SortRows cannot be
            // honoured here and is rejected before any diff work starts.
            if (options.SortRows)
            {
                throw new ApplicationException("It is not possiible to use in-memory buffer when the 'SortRows' option is turned on.");
            }
            SideBySideDiffModel textDiffModel = diffBuilder.BuildDiffModel(WorkbookDescriptor1.ConvertToText(), WorkbookDescriptor2.ConvertToText());
            if (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
            {
                this.diffModel1 = textDiffModel.OldText;
                this.diffModel2 = textDiffModel.NewText;
            }
        }

        /// <summary>
        /// Turns the comparison into row and cell statuses inside both descriptors. One-to-one
        /// matching pairs kept lines by order and compares their cells directly. Other modes walk
        /// both diff panes in step: Modified or Unchanged pairs are compared cell by cell, Deleted
        /// lines mark every kept cell on side 1 and Inserted lines every kept cell on side 2, and
        /// each row status stores a partner line on the other side.
        /// </summary>
        public void PrepareResults(MakeDiffsOptions options, long sessionId)
        {
            // One-to-one matching needs no diff panes; it reads both sheets afresh and relies on
            // the empty-line marks PrepareWorkbook always sets in this mode.
            if (options.MatchMode == MatchModes.OneToOne)
            {
                Worksheet worksheet1 = Workbook1.Worksheets[options.SheetName1];
                if (worksheet1 == null)
                {
                    throw new ApplicationException("Unknown sheet name.");
                }
                Cells cells1 = worksheet1.Cells;
                if (cells1 == null)
                {
                    throw new ApplicationException("Failed to get cells.");
                }
                cells1.MemorySetting = MemorySetting.MemoryPreference;
                Range range1 = cells1.CreateRange(options.Range1);
                if (range1 == null)
                {
                    //Should never happen.
                    return;
                }
                Cell cell1, cell2;
                string sessionIdStr = string.Empty;
                Worksheet worksheet2 = Workbook2.Worksheets[options.SheetName2];
                if (worksheet2 == null)
                {
                    throw new ApplicationException("Unknown sheet name.");
                }
                Cells cells2 = worksheet2.Cells;
                if (cells2 == null)
                {
                    throw new ApplicationException("Failed to get cells.");
                }
                cells2.MemorySetting = MemorySetting.MemoryPreference;
                Range range2 = cells2.CreateRange(options.Range2);
                if (range2 == null)
                {
                    //Should never happen.
                    return;
                }
                // The loop runs to the longer range. The shorter side stops advancing at its
                // line count, so its extra lines are reported as deleted or inserted. A line is a
                // sheet row by rows and a sheet column by columns.
                int lines1 = LineCount(range1, options.CompareDirection);
                int lines2 = LineCount(range2, options.CompareDirection);
                int positions1 = PositionCount(range1, options.CompareDirection);
                int positions2 = PositionCount(range2, options.CompareDirection);
                int maxLines = Math.Max(lines1, lines2);
                // Ranges with no lines on either side leave every status untouched.
                if (maxLines <= 0)
                {
                    return;
                }
                int firstRow1 = range1.FirstRow;
                int firstColumn1 = range1.FirstColumn;
                int firstRow2 = range2.FirstRow;
                int firstColumn2 = range2.FirstColumn;
                {
                    // Positions are walked to the wider side's count; once the narrower side's
                    // counter passes its end, its cell stays null and the other side's extra
                    // positions are compared against nothing.
                    int maxColumns = Math.Max(positions1, positions2);

                    int n1 = 0;
                    int n2 = 0;

                    int count1;
                    int count2;
                    // readCount and dataCount always move together, so the loop runs at most
                    // maxLines times, one pairing step each, and a cancel ends it sooner.
                    int readCount = 0;
                    int dataCount = 0;
                    // n1 and n2 are range-relative line indexes that skip hidden and empty lines
                    // on each side independently. The visible line k on one side is compared with
                    // the visible line k on the other.
                    for (; readCount < maxLines || dataCount < maxLines; ++readCount, ++dataCount)
                    {
                        // Each side skips its own hidden lines and, when ignored, empty lines
                        // before pairing, so a hidden line on one side does not shift the lines of
                        // the other side.
                        if (n1 < lines1)
                        {
                            if (!options.IncludeHidden)
                            {
                                for (; n1 < lines1 && IsLineHidden(cells1, range1, n1, options.CompareDirection); ++n1);
                            }
                            if (options.IgnoreEmptyRowsColumns)
                            {
                                for (; n1 < lines1 && WorkbookDescriptor1.IsRowEmpty(n1); ++n1);
                            }
                        }
                        if (n2 < lines2)
                        {
                            if (!options.IncludeHidden)
                            {
                                for (; n2 < lines2 && IsLineHidden(cells2, range2, n2, options.CompareDirection); ++n2);
                            }
                            if (options.IgnoreEmptyRowsColumns)
                            {
                                for (; n2 < lines2 && WorkbookDescriptor2.IsRowEmpty(n2); ++n2);
                            }
                        }
                        if (n1 < lines1 && n2 < lines2)
                        {
                            count1 = 0;
                            count2 = 0;
                            bool changed1 = false;
                            bool changed2 = false;
                            for (int j = 0; j < maxColumns; ++j)
                            {
                                if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                {
                                    break;
                                }
                                // Position counters skip hidden and, when ignored, empty positions
                                // independently per side, so the k-th kept position on one side is
                                // compared with the k-th kept position on the other.
                                if (!options.IncludeHidden)
                                {
                                    for (; count1 < positions1 && IsPositionHidden(cells1, range1, count1, options.CompareDirection); ++count1);
                                }
                                if (options.IgnoreEmptyRowsColumns)
                                {
                                    for (; count1 < positions1 && WorkbookDescriptor1.IsColumnEmpty(count1); ++count1) ;
                                }
                                if (!options.IncludeHidden)
                                {
                                    for (; count2 < positions2 && IsPositionHidden(cells2, range2, count2, options.CompareDirection); ++count2);
                                }
                                if (options.IgnoreEmptyRowsColumns)
                                {
                                    for (; count2 < positions2 && WorkbookDescriptor2.IsColumnEmpty(count2); ++count2) ;
                                }
                                cell1 = null;
                                cell2 = null;

                                if (n1 < lines1 && count1 < positions1)
                                {
                                    cell1 = GetCell(range1, n1, count1, options.CompareDirection);
                                }
                                if (n2 < lines2 && count2 < positions2)
                                {
                                    cell2 = GetCell(range2, n2, count2, options.CompareDirection);
                                }
                                // CompareCells writes each cell's status itself; changed1 and
                                // changed2 only record whether any in-bounds cell on that side
                                // changed, which decides the row status after the loop.
                                if (CompareCells(cell1, cell2, n1, n2, count1, count2, ref options, ref sessionIdStr))
                                {
                                    if (n1 < lines1 && count1 < positions1)
                                    {
                                        changed1 = true;
                                    }
                                    if (n2 < lines2 && count2 < positions2)
                                    {
                                        changed2 = true;
                                    }
                                }
                                ++count1;
                                ++count2;
                            }
                            // Row statuses always carry the line index used on the other side in
                            // this step, so a Modified line points at the line it was compared
                            // with.
                            if (changed1)
                            {
                                WorkbookDescriptor1.SetRowStatus(n1, (byte)ChangeType.Modified, n2);
                            }
                            else
                            {
                                WorkbookDescriptor1.SetRowStatus(n1, (byte)ChangeType.Unchanged, n2);
                            }
                            if (changed2)
                            {
                                WorkbookDescriptor2.SetRowStatus(n2, (byte)ChangeType.Modified, n1);
                            }
                            else
                            {
                                WorkbookDescriptor2.SetRowStatus(n2, (byte)ChangeType.Unchanged, n1);
                            }
                        }
                        else
                        {
                            // Only one side has lines left: its remaining lines become Deleted on
                            // side 1 or Inserted on side 2, while lines marked empty get no status
                            // here.
                            if (n1 < lines1 && !WorkbookDescriptor1.IsRowEmpty(n1))
                            {
                                WorkbookDescriptor1.SetRowStatus(n1, (byte)ChangeType.Deleted, n2);
                            }
                            if (n2 < lines2 && !WorkbookDescriptor2.IsRowEmpty(n2))
                            {
                                WorkbookDescriptor2.SetRowStatus(n2, (byte)ChangeType.Inserted, n1);
                            }
                        }

                        // A side that has run out stays at its line count, and that count is the
                        // partner index written for the other side's extra lines.
                        if (n1 < lines1)
                        {
                            ++n1;
                        }
                        if (n2 < lines2)
                        {
                            ++n2;
                        }
                        if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                // Every mode except one-to-one needs both panes from CompareDocuments.
                if (DiffModel1 == null || DiffModel2 == null)
                {
                    throw new ApplicationException("Unexpected error. Compare results are not ready.");
                }
                DiffPiece lineInfo1;
                DiffPiece lineInfo2;
                DiffPiece deleted = null;
                DiffPiece inserted = null;
                // Entry k of one pane is handled together with entry k of the other, up to the
                // longer pane; Imaginary entries are treated below as no line on that side.
                int maxLines = Math.Max(DiffModel1.Lines.Count, DiffModel2.Lines.Count);
                string sessionIdStr = " ";
                if (maxLines > 0)
                {
                    Worksheet worksheet1 = Workbook1.Worksheets[options.SheetName1];
                    if (worksheet1 == null)
                    {
                        throw new ApplicationException("Unknown sheet name.");
                    }
                    Cells cells1 = worksheet1.Cells;
                    if (cells1 == null)
                    {
                        throw new ApplicationException("Failed to get cells.");
                    }
                    cells1.MemorySetting = MemorySetting.MemoryPreference;
                    Range range1 = cells1.CreateRange(options.Range1);
                    // If the first range cannot be created, nothing is marked and the method ends
                    // quietly.
                    if (range1 != null)
                    {
                        Worksheet worksheet2 = Workbook2.Worksheets[options.SheetName2];
                        if (worksheet2 == null)
                        {
                            throw new ApplicationException("Unknown sheet name.");
                        }
                        Cell cell1, cell2;
                        Cells cells2 = worksheet2.Cells;
                        if (cells2 == null)
                        {
                            throw new ApplicationException("Failed to get cells.");
                        }
                        cells2.MemorySetting = MemorySetting.MemoryPreference;
                        Range range2 = cells2.CreateRange(options.Range2);
                        if (range2 != null)
                        {
                            int maxColumns;
                            int firstRow1 = range1.FirstRow;
                            int firstColumn1 = range1.FirstColumn;
                            int firstRow2 = range2.FirstRow;
                            int firstColumn2 = range2.FirstColumn;
                            int i, j;
                            // Partner line reused across a block of deleted or inserted lines; -1
                            // until a pairing inside the current block sets it.
                            int partnerRow1 = -1;
                            int partnerRow2 = -1;

                            // Both sorted index lists must exist for the sorted path. Without
                            // them, the unsorted path below is used, in either direction. Lines
                            // are sorted only by rows, so by columns never has sorted lists.
                            List<int> sortedListIndexes1 = WorkbookDescriptor1.SortedListIndexes;
                            List<int> sortedListIndexes2 = WorkbookDescriptor2.SortedListIndexes;
                            if (sortedListIndexes1 != null && sortedListIndexes2 != null)
                            {
                                if (options.CompareDirection == CompareDirection.ByRows)
                                {
                                    // The cell loops below run to the wider descriptor's column
                                    // count, so each side's bounds checks decide which positions
                                    // get a status.
                                    maxColumns = Math.Max(this.WorkbookDescriptor1.Columns, this.WorkbookDescriptor2.Columns);
                                    int line1 = 0;
                                    int line2 = 0;
                                    // Positions in the sorted lists advance only for non-Imaginary
                                    // entries, so each real line on a side uses exactly one sorted
                                    // entry.
                                    int indexInArray1 = 0;
                                    int indexInArray2 = 0;
                                    for (; line1 < maxLines || line2 < maxLines; ++line1, ++line2)
                                    {
                                        lineInfo1 = null;
                                        lineInfo2 = null;
                                        i = 0;
                                        j = 0;
                                        // Reading an entry updates side 1's block state: a Deleted
                                        // line sets deleted and resets partnerRow1 to -1, any
                                        // other real line clears both, and an Imaginary entry or
                                        // an exhausted pane leaves both as they were, so a partner
                                        // found earlier in a block survives a run of Imaginary
                                        // entries.
                                        if (line1 < DiffModel1.Lines.Count)
                                        {
                                            lineInfo1 = DiffModel1.Lines[line1];
                                            if (lineInfo1.Type == ChangeType.Imaginary)
                                            {
                                                lineInfo1 = null;
                                            }
                                            else if (lineInfo1.Type == ChangeType.Deleted)
                                            {
                                                // deleted and inserted remember whether the current
                                                // block of changes is ongoing, so later lines in the
                                                // block can reuse the partner row stored in
                                                // partnerRow1 or partnerRow2.
                                                deleted = lineInfo1;
                                                partnerRow1 = -1;
                                            }
                                            else
                                            {
                                                deleted = null;
                                                partnerRow1 = -1;
                                            }
                                        }
                                        // Side 2 follows the same rules with Inserted lines,
                                        // inserted and partnerRow2.
                                        if (line2 < DiffModel2.Lines.Count)
                                        {
                                            lineInfo2 = DiffModel2.Lines[line2];
                                            if (lineInfo2.Type == ChangeType.Imaginary)
                                            {
                                                lineInfo2 = null;
                                            }
                                            else if (lineInfo2.Type == ChangeType.Inserted)
                                            {
                                                inserted = lineInfo2;
                                                partnerRow2 = -1;
                                            }
                                            else
                                            {
                                                inserted = null;
                                                partnerRow2 = -1;
                                            }
                                        }
                                        // The sorted entry is this line's ordinal among kept rows;
                                        // when hidden or empty rows are skipped, the walk below
                                        // turns it into a range row index. Example: ordinal 2 with
                                        // only row 1 hidden gives kept rows 0, 2 and 3, so i ends
                                        // at 3.
                                        if (lineInfo1 != null)
                                        {
                                            i = sortedListIndexes1[indexInArray1];
                                            // With every row kept, the ordinal already is the row
                                            // index and no walk is needed.
                                            if (!options.IncludeHidden || options.IgnoreEmptyRowsColumns)
                                            {
                                                int ordinal1 = i;
                                                i = 0;
                                                // An ordinal beyond the kept rows leaves i at
                                                // RowCount after the walk.
                                                while (i < range1.RowCount)
                                                {
                                                    if (!options.IncludeHidden && cells1.IsRowHidden(i + firstRow1))
                                                    {
                                                        ++i;
                                                        continue;
                                                    }
                                                    else if (options.IgnoreEmptyRowsColumns && WorkbookDescriptor1.IsRowEmpty(i))
                                                    {
                                                        ++i;
                                                        continue;
                                                    }
                                                    if (--ordinal1 < 0)
                                                    {
                                                        break;
                                                    }
                                                    ++i;
                                                }
                                            }
                                        }
                                        // Same ordinal-to-row walk for side 2, using side 2's
                                        // hidden rows and empty marks.
                                        if (lineInfo2 != null)
                                        {
                                            j = sortedListIndexes2[indexInArray2];
                                            if (!options.IncludeHidden || options.IgnoreEmptyRowsColumns)
                                            {
                                                int ordinal2 = j;
                                                j = 0;
                                                while (j < range2.RowCount)
                                                {
                                                    if (!options.IncludeHidden && cells2.IsRowHidden(j + firstRow2))
                                                    {
                                                        ++j;
                                                        continue;
                                                    }
                                                    else if (options.IgnoreEmptyRowsColumns && WorkbookDescriptor2.IsRowEmpty(j))
                                                    {
                                                        ++j;
                                                        continue;
                                                    }
                                                    if (--ordinal2 < 0)
                                                    {
                                                        break;
                                                    }
                                                    ++j;
                                                }
                                            }
                                        }

                                        // Side 1 is handled here only for real lines that are
                                        // neither Modified nor Unchanged and only while i is
                                        // inside the descriptor: the row status and partner are
                                        // set first, then a Deleted line has every kept cell
                                        // marked Deleted.
                                        if (lineInfo1 != null && i < this.workbookDescriptor1.Rows && lineInfo1.Type != ChangeType.Modified && lineInfo1.Type != ChangeType.Unchanged)
                                        {
                                            if (lineInfo2 != null && lineInfo2.Type == ChangeType.Inserted)
                                            {
                                                // A deleted line paired with an inserted block
                                                // points past the whole run of inserted lines. For
                                                // example, with 3 consecutive inserted lines
                                                // starting at j=5, the partner row becomes 8. Later
                                                // deleted lines in the same block reuse this value
                                                // through partnerRow2.
                                                int unsortedLine = lineInfo2.UnsortedLine;
                                                int partnerRow = j;
                                                while (unsortedLine < DiffModel2.UnsortedLines.Count && DiffModel2.UnsortedLines[unsortedLine].Type == ChangeType.Inserted)
                                                {
                                                    ++unsortedLine;
                                                    ++partnerRow;
                                                }
                                                this.WorkbookDescriptor1.SetRowStatus(i, (byte)lineInfo1.Type, partnerRow);
                                                partnerRow2 = partnerRow;
                                            }
                                            else
                                            {
                                                // No inserted line opposite: inside an inserted
                                                // block the stored partnerRow2 is reused, otherwise
                                                // the partner is j, which is 0 whenever side 2 has
                                                // no real line in this step.
                                                if (inserted != null)
                                                {
                                                    this.WorkbookDescriptor1.SetRowStatus(i, (byte)lineInfo1.Type, partnerRow2);
                                                }
                                                else
                                                {
                                                    this.WorkbookDescriptor1.SetRowStatus(i, (byte)lineInfo1.Type, j);
                                                }
                                            }

                                            // deleted
                                            if (lineInfo1.Type == ChangeType.Deleted)
                                            {
                                                // n1 and n2 step through kept columns on both sides
                                                // in parallel, so each deleted cell stores as its
                                                // partner the side-2 column it lines up with; c1
                                                // only limits the number of steps to the wider
                                                // descriptor.
                                                int n1 = 0;
                                                int n2 = 0;
                                                for (int c1 = 0; c1 < maxColumns; ++c1, ++n1, ++n2)
                                                {
                                                    if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                                    {
                                                        break;
                                                    }
                                                    if (!options.IncludeHidden)
                                                    {
                                                        for (; n1 < range1.ColumnCount && cells1.IsColumnHidden(n1 + firstColumn1); ++n1);
                                                        for (; n2 < range2.ColumnCount && cells2.IsColumnHidden(n2 + firstColumn2); ++n2);
                                                    }
                                                    if (options.IgnoreEmptyRowsColumns)
                                                    {
                                                        for (; n1 < range1.ColumnCount && WorkbookDescriptor1.IsColumnEmpty(n1); ++n1) ;
                                                        for (; n2 < range2.ColumnCount && WorkbookDescriptor2.IsColumnEmpty(n2); ++n2) ;
                                                    }
                                                    // Both Rows and Columns are checked because
                                                    // maxColumns spans the wider of the two descriptors
                                                    // and can run past this side's columns.
                                                    if (i < this.WorkbookDescriptor1.Rows && n1 < this.WorkbookDescriptor1.Columns)
                                                    {
                                                        this.WorkbookDescriptor1.SetCellStatus(i, n1, (byte)ChangeType.Deleted, (short)n2);
                                                    }
                                                }
                                            }
                                        }
                                        // Side 2 counterpart: real lines that are neither Modified
                                        // nor Unchanged get a row status and partner, and Inserted
                                        // lines then mark their kept cells.
                                        if (lineInfo2 != null && j < this.WorkbookDescriptor2.Rows && lineInfo2.Type != ChangeType.Modified && lineInfo2.Type != ChangeType.Unchanged)
                                        {
                                            if (lineInfo1 != null && lineInfo1.Type == ChangeType.Deleted)
                                            {
                                                int unsortedLine = lineInfo1.UnsortedLine;
                                                int partnerRow = i;
                                                while (--unsortedLine >= 0 && DiffModel1.UnsortedLines[unsortedLine].Type == ChangeType.Deleted)
                                                {
                                                    --partnerRow;
                                                }
                                                this.WorkbookDescriptor2.SetRowStatus(j, (byte)lineInfo2.Type, partnerRow);
                                                partnerRow1 = partnerRow;
                                            }
                                            else
                                            {
                                                // Otherwise, inside a deleted block the saved
                                                // partnerRow1 is used, else i, which is 0 whenever
                                                // side 1 has no real line in this step.
                                                if (deleted != null)
                                                {
                                                    this.WorkbookDescriptor2.SetRowStatus(j, (byte)lineInfo2.Type, partnerRow1);
                                                }
                                                else
                                                {
                                                    this.WorkbookDescriptor2.SetRowStatus(j, (byte)lineInfo2.Type, i);
                                                }
                                            }

                                            // inserted
                                            if (lineInfo2.Type == ChangeType.Inserted)
                                            {
                                                // Mirrors the deleted-cell loop: each kept side-2
                                                // cell is marked Inserted with the side-1 column it
                                                // lines up with as partner.
                                                int n1 = 0;
                                                int n2 = 0;
                                                for (int c1 = 0; c1 < maxColumns; ++c1, ++n1, ++n2)
                                                {
                                                    if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                                    {
                                                        break;
                                                    }
                                                    if (!options.IncludeHidden)
                                                    {
                                                        for (; n1 < range1.ColumnCount && cells1.IsColumnHidden(n1 + firstColumn1); ++n1);
                                                        for (; n2 < range2.ColumnCount && cells2.IsColumnHidden(n2 + firstColumn2); ++n2);
                                                    }
                                                    if (options.IgnoreEmptyRowsColumns)
                                                    {
                                                        for (; n1 < range1.ColumnCount && WorkbookDescriptor1.IsColumnEmpty(n1); ++n1) ;
                                                        for (; n2 < range2.ColumnCount && WorkbookDescriptor2.IsColumnEmpty(n2); ++n2) ;
                                                    }
                                                    if (j < this.WorkbookDescriptor2.Rows && n2 < this.WorkbookDescriptor2.Columns)
                                                    {
                                                        this.WorkbookDescriptor2.SetCellStatus(j, n2, (byte)ChangeType.Inserted, (short)n1);
                                                    }
                                                }
                                            }
                                        }
                                        // Both sides have a real line. With key-column matching,
                                        // Unchanged pairs are compared cell by cell as well as
                                        // Modified pairs, and their row statuses then come from
                                        // that comparison; without keys only Modified pairs are
                                        // compared.
                                        if (lineInfo1 != null && lineInfo2 != null)
                                        {
                                            bool changesDetected;
                                            if ((options.MatchMode & MatchModes.KeyColumns) > 0)
                                            {
                                                changesDetected = lineInfo1.Type == ChangeType.Modified && lineInfo2.Type == ChangeType.Modified ||
                                                lineInfo1.Type == ChangeType.Unchanged && lineInfo2.Type == ChangeType.Unchanged;
                                            }
                                            else
                                            {
                                                changesDetected = lineInfo1.Type == ChangeType.Modified && lineInfo2.Type == ChangeType.Modified;
                                            }
                                            if (changesDetected)
                                            {
                                                int n1 = 0;
                                                int n2 = 0;
                                                bool changed1 = false;
                                                bool changed2 = false;
                                                // Here n1 and n2 are incremented at the end of the
                                                // body instead of in the loop header; the skips
                                                // still run before each use, so the columns pair up
                                                // the same way as in the deleted and inserted loops.
                                                for (int c1 = 0; c1 < maxColumns; ++c1)
                                                {
                                                    if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                                    {
                                                        break;
                                                    }
                                                    if (!options.IncludeHidden)
                                                    {
                                                        for (; n1 < range1.ColumnCount && cells1.IsColumnHidden(n1 + firstColumn1); ++n1);
                                                        for (; n2 < range2.ColumnCount && cells2.IsColumnHidden(n2 + firstColumn2); ++n2);
                                                    }
                                                    if (options.IgnoreEmptyRowsColumns)
                                                    {
                                                        for (; n1 < range1.ColumnCount && WorkbookDescriptor1.IsColumnEmpty(n1); ++n1) ;
                                                        for (; n2 < range2.ColumnCount && WorkbookDescriptor2.IsColumnEmpty(n2); ++n2) ;
                                                    }
                                                    cell1 = null;
                                                    cell2 = null;

                                                    // Indexes outside either range leave that cell null,
                                                    // and CompareCells treats it as a missing cell.
                                                    if (i < range1.RowCount && n1 < range1.ColumnCount)
                                                    {
                                                        cell1 = range1[i, n1];
                                                    }
                                                    if (j < range2.RowCount && n2 < range2.ColumnCount)
                                                    {
                                                        cell2 = range2[j, n2];
                                                    }
                                                    // The line and column indexes passed to CompareCells
                                                    // are range-relative, the same index space the
                                                    // descriptors use.
                                                    if (CompareCells(cell1, cell2, i, j, n1, n2, ref options, ref sessionIdStr))
                                                    {
                                                        if (i < WorkbookDescriptor1.Rows && n1 < WorkbookDescriptor1.Columns)
                                                        {
                                                            changed1 = true;
                                                        }
                                                        if (j < WorkbookDescriptor2.Rows && n2 < WorkbookDescriptor2.Columns)
                                                        {
                                                            changed2 = true;
                                                        }
                                                    }
                                                    ++n1;
                                                    ++n2;
                                                }
                                                // The row status follows the cell results, not the
                                                // diff's type: a Modified pair in which no cell
                                                // differs ends up Unchanged on both sides.
                                                if (changed1)
                                                {
                                                    if (i < this.WorkbookDescriptor1.Rows)
                                                    {
                                                        this.WorkbookDescriptor1.SetRowStatus(i, (byte)ChangeType.Modified, j);
                                                    }
                                                }
                                                else
                                                {
                                                    if (i < this.WorkbookDescriptor1.Rows)
                                                    {
                                                        this.WorkbookDescriptor1.SetRowStatus(i, (byte)ChangeType.Unchanged, j);
                                                    }
                                                }
                                                if (changed2)
                                                {
                                                    if (j < this.WorkbookDescriptor2.Rows)
                                                    {
                                                        this.WorkbookDescriptor2.SetRowStatus(j, (byte)ChangeType.Modified, i);
                                                    }
                                                }
                                                else
                                                {
                                                    if (j < this.WorkbookDescriptor2.Rows)
                                                    {
                                                        this.WorkbookDescriptor2.SetRowStatus(j, (byte)ChangeType.Unchanged, i);
                                                    }
                                                }
                                            }
                                            else if (lineInfo1.Type == ChangeType.Unchanged && lineInfo2.Type == ChangeType.Unchanged)
                                            {
                                                if (i < this.WorkbookDescriptor1.Rows)
                                                {
                                                    this.WorkbookDescriptor1.SetRowStatus(i, (byte)ChangeType.Unchanged, j);
                                                }
                                                if (j < this.WorkbookDescriptor2.Rows)
                                                {
                                                    this.WorkbookDescriptor2.SetRowStatus(j, (byte)ChangeType.Unchanged, i);
                                                }
                                            }
                                        }
                                        // Sorted-list positions advance once per real line,
                                        // matching the one entry each real line read above.
                                        if (lineInfo1 != null)
                                        {
                                            ++indexInArray1;
                                        }
                                        if (lineInfo2 != null)
                                        {
                                            ++indexInArray2;
                                        }
                                        if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                        {
                                            break;
                                        }
                                    }
                                    return;
                                }
                            }
                            else
                            {
                                // Without both sorted lists, i and j are range line indexes that
                                // move once per real entry and first skip hidden and, when
                                // ignored, empty lines, so the k-th real entry of a pane lands on
                                // the k-th kept line of its range. This path also handles
                                // by-columns comparisons.
                                int lines1 = LineCount(range1, options.CompareDirection);
                                int lines2 = LineCount(range2, options.CompareDirection);
                                int positions1 = PositionCount(range1, options.CompareDirection);
                                int positions2 = PositionCount(range2, options.CompareDirection);
                                maxColumns = Math.Max(this.WorkbookDescriptor1.Columns, this.WorkbookDescriptor2.Columns);
                                i = 0;
                                j = 0;
                                int line1 = 0;
                                int line2 = 0;
                                for (; line1 < maxLines || line2 < maxLines; ++line1, ++line2)
                                {
                                    lineInfo1 = null;
                                    lineInfo2 = null;
                                    if (line1 < DiffModel1.Lines.Count)
                                    {
                                        lineInfo1 = DiffModel1.Lines[line1];
                                        if (lineInfo1.Type == ChangeType.Imaginary)
                                        {
                                            lineInfo1 = null;
                                        }
                                        else if (lineInfo1.Type == ChangeType.Deleted)
                                        {
                                            deleted = lineInfo1;
                                            partnerRow1 = -1;
                                        }
                                        else
                                        {
                                            deleted = null;
                                            partnerRow1 = -1;
                                        }
                                    }
                                    if (line2 < DiffModel2.Lines.Count)
                                    {
                                        lineInfo2 = DiffModel2.Lines[line2];
                                        if (lineInfo2.Type == ChangeType.Imaginary)
                                        {
                                            lineInfo2 = null;
                                        }
                                        else if (lineInfo2.Type == ChangeType.Inserted)
                                        {
                                            inserted = lineInfo2;
                                            partnerRow2 = -1;
                                        }
                                        else
                                        {
                                            inserted = null;
                                            partnerRow2 = -1;
                                        }
                                    }
                                    if (lineInfo1 != null)
                                    {
                                        if (!options.IncludeHidden)
                                        {
                                            for (; i < lines1 && IsLineHidden(cells1, range1, i, options.CompareDirection); ++i);
                                        }
                                        if (options.IgnoreEmptyRowsColumns)
                                        {
                                            for (; i < lines1 && WorkbookDescriptor1.IsRowEmpty(i); ++i) ;
                                        }
                                    }
                                    if (lineInfo2 != null)
                                    {
                                        if (!options.IncludeHidden)
                                        {
                                            for (; j < lines2 && IsLineHidden(cells2, range2, j, options.CompareDirection); ++j);
                                        }
                                        if (options.IgnoreEmptyRowsColumns)
                                        {
                                            for (; j < lines2 && WorkbookDescriptor2.IsRowEmpty(j); ++j) ;
                                        }
                                    }
                                    if (lineInfo1 != null && i < this.workbookDescriptor1.Rows && lineInfo1.Type != ChangeType.Modified && lineInfo1.Type != ChangeType.Unchanged)
                                    {
                                        // Here the run of Inserted lines is counted forward
                                        // through the aligned pane from the current step, rather
                                        // than through UnsortedLines as on the sorted path.
                                        // Example: two inserted lines starting at j = 4 give
                                        // partner 6.
                                        if (lineInfo2 != null && lineInfo2.Type == ChangeType.Inserted)
                                        {
                                            int n = line2;
                                            int partnerRow = j;
                                            while (n < DiffModel2.Lines.Count && DiffModel2.Lines[n].Type == ChangeType.Inserted)
                                            {
                                                ++n;
                                                ++partnerRow;
                                            }
                                            this.WorkbookDescriptor1.SetRowStatus(i, (byte)lineInfo1.Type, partnerRow);
                                            partnerRow2 = partnerRow;
                                        }
                                        else
                                        {
                                            if (inserted != null)
                                            {
                                                this.WorkbookDescriptor1.SetRowStatus(i, (byte)lineInfo1.Type, partnerRow2);
                                            }
                                            else
                                            {
                                                this.WorkbookDescriptor1.SetRowStatus(i, (byte)lineInfo1.Type, j);
                                            }
                                        }

                                        // deleted
                                        if (lineInfo1.Type == ChangeType.Deleted)
                                        {
                                            int n1 = 0;
                                            int n2 = 0;
                                            for (int c1 = 0; c1 < maxColumns; ++c1, ++n1, ++n2)
                                            {
                                                if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                                {
                                                    break;
                                                }
                                                // On this path position skips are direction-aware
                                                // through IsPositionHidden and PositionCount,
                                                // because it serves both directions.
                                                if (!options.IncludeHidden)
                                                {
                                                    for (; n1 < positions1 && IsPositionHidden(cells1, range1, n1, options.CompareDirection); ++n1);
                                                    for (; n2 < positions2 && IsPositionHidden(cells2, range2, n2, options.CompareDirection); ++n2);
                                                }
                                                if (options.IgnoreEmptyRowsColumns)
                                                {
                                                    for (; n1 < positions1 && WorkbookDescriptor1.IsColumnEmpty(n1); ++n1) ;
                                                    for (; n2 < positions2 && WorkbookDescriptor2.IsColumnEmpty(n2); ++n2) ;
                                                }
                                                if (i < this.WorkbookDescriptor1.Rows && n1 < this.WorkbookDescriptor1.Columns)
                                                {
                                                    this.WorkbookDescriptor1.SetCellStatus(i, n1, (byte)ChangeType.Deleted, (short)n2);
                                                }
                                            }
                                        }
                                    }
                                    if (lineInfo2 != null && j < this.WorkbookDescriptor2.Rows && lineInfo2.Type != ChangeType.Modified && lineInfo2.Type != ChangeType.Unchanged)
                                    {
                                        // As on the sorted path, an inserted line opposite a
                                        // deleted one points to the start of the deleted run, here
                                        // counted backwards through the pane from line1.
                                        if (lineInfo1 != null && lineInfo1.Type == ChangeType.Deleted)
                                        {
                                            int n = line1;
                                            int partnerRow = i;
                                            while (--n >= 0 && DiffModel1.Lines[n].Type == ChangeType.Deleted)
                                            {
                                                --partnerRow;
                                            }
                                            this.WorkbookDescriptor2.SetRowStatus(j, (byte)lineInfo2.Type, partnerRow);
                                            partnerRow1 = partnerRow;
                                        }
                                        else
                                        {
                                            if (deleted != null)
                                            {
                                                this.WorkbookDescriptor2.SetRowStatus(j, (byte)lineInfo2.Type, partnerRow1);
                                            }
                                            else
                                            {
                                                this.WorkbookDescriptor2.SetRowStatus(j, (byte)lineInfo2.Type, i);
                                            }
                                        }

                                        // inserted
                                        if (lineInfo2.Type == ChangeType.Inserted)
                                        {
                                            int n1 = 0;
                                            int n2 = 0;
                                            for (int c1 = 0; c1 < maxColumns; ++c1, ++n1, ++n2)
                                            {
                                                if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                                {
                                                    break;
                                                }
                                                if (!options.IncludeHidden)
                                                {
                                                    for (; n1 < positions1 && IsPositionHidden(cells1, range1, n1, options.CompareDirection); ++n1);
                                                    for (; n2 < positions2 && IsPositionHidden(cells2, range2, n2, options.CompareDirection); ++n2);
                                                }
                                                if (options.IgnoreEmptyRowsColumns)
                                                {
                                                    for (; n1 < positions1 && WorkbookDescriptor1.IsColumnEmpty(n1); ++n1) ;
                                                    for (; n2 < positions2 && WorkbookDescriptor2.IsColumnEmpty(n2); ++n2) ;
                                                }
                                                if (j < this.WorkbookDescriptor2.Rows && n2 < this.WorkbookDescriptor2.Columns)
                                                {
                                                    this.WorkbookDescriptor2.SetCellStatus(j, n2, (byte)ChangeType.Inserted, (short)n1);
                                                }
                                            }
                                        }
                                    }
                                    if (lineInfo1 != null && lineInfo2 != null)
                                    {
                                        bool changesDetected;
                                        if ((options.MatchMode & MatchModes.KeyColumns) > 0)
                                        {
                                            changesDetected = lineInfo1.Type == ChangeType.Modified && lineInfo2.Type == ChangeType.Modified ||
                                                lineInfo1.Type == ChangeType.Unchanged && lineInfo2.Type == ChangeType.Unchanged;
                                        }
                                        else
                                        {
                                            changesDetected = lineInfo1.Type == ChangeType.Modified && lineInfo2.Type == ChangeType.Modified;
                                        }
                                        if (changesDetected)
                                        {
                                            int n1 = 0;
                                            int n2 = 0;
                                            bool changed1 = false;
                                            bool changed2 = false;
                                            for (int c1 = 0; c1 < maxColumns; ++c1)
                                            {
                                                if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                                {
                                                    break;
                                                }
                                                if (!options.IncludeHidden)
                                                {
                                                    for (; n1 < positions1 && IsPositionHidden(cells1, range1, n1, options.CompareDirection); ++n1);
                                                    for (; n2 < positions2 && IsPositionHidden(cells2, range2, n2, options.CompareDirection); ++n2);
                                                }
                                                if (options.IgnoreEmptyRowsColumns)
                                                {
                                                    for (; n1 < positions1 && WorkbookDescriptor1.IsColumnEmpty(n1); ++n1) ;
                                                    for (; n2 < positions2 && WorkbookDescriptor2.IsColumnEmpty(n2); ++n2) ;
                                                }
                                                cell1 = null;
                                                cell2 = null;

                                                // GetCell swaps the indexes by columns, so i and j
                                                // stay line indexes and n1 and n2 position indexes
                                                // in both directions.
                                                if (i < lines1 && n1 < positions1)
                                                {
                                                    cell1 = GetCell(range1, i, n1, options.CompareDirection);
                                                }
                                                if (j < lines2 && n2 < positions2)
                                                {
                                                    cell2 = GetCell(range2, j, n2, options.CompareDirection);
                                                }
                                                if (CompareCells(cell1, cell2, i, j, n1, n2, ref options, ref sessionIdStr))
                                                {
                                                    if (i < WorkbookDescriptor1.Rows && n1 < WorkbookDescriptor1.Columns)
                                                    {
                                                        changed1 = true;
                                                    }
                                                    if (j < WorkbookDescriptor2.Rows && n2 < WorkbookDescriptor2.Columns)
                                                    {
                                                        changed2 = true;
                                                    }
                                                }
                                                ++n1;
                                                ++n2;
                                            }
                                            if (changed1)
                                            {
                                                if (i < this.WorkbookDescriptor1.Rows)
                                                {
                                                    this.WorkbookDescriptor1.SetRowStatus(i, (byte)ChangeType.Modified, j);
                                                }
                                            }
                                            else
                                            {
                                                if (i < this.WorkbookDescriptor1.Rows)
                                                {
                                                    this.WorkbookDescriptor1.SetRowStatus(i, (byte)ChangeType.Unchanged, j);
                                                }
                                            }
                                            if (changed2)
                                            {
                                                if (j < this.WorkbookDescriptor2.Rows)
                                                {
                                                    this.WorkbookDescriptor2.SetRowStatus(j, (byte)ChangeType.Modified, i);
                                                }
                                            }
                                            else
                                            {
                                                if (j < this.WorkbookDescriptor2.Rows)
                                                {
                                                    this.WorkbookDescriptor2.SetRowStatus(j, (byte)ChangeType.Unchanged, i);
                                                }
                                            }
                                        }
                                        else if (lineInfo1.Type == ChangeType.Unchanged && lineInfo2.Type == ChangeType.Unchanged)
                                        {
                                            if (i < this.WorkbookDescriptor1.Rows)
                                            {
                                                this.WorkbookDescriptor1.SetRowStatus(i, (byte)ChangeType.Unchanged, j);
                                            }
                                            if (j < this.WorkbookDescriptor2.Rows)
                                            {
                                                this.WorkbookDescriptor2.SetRowStatus(j, (byte)ChangeType.Unchanged, i);
                                            }
                                        }
                                    }
                                    // A sheet line is consumed only when its pane had a real entry
                                    // in this step, so an Imaginary entry never uses up a line of
                                    // the range.
                                    if (lineInfo1 != null)
                                    {
                                        ++i;
                                    }
                                    if (lineInfo2 != null)
                                    {
                                        ++j;
                                    }
                                    if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public static object LockObject = new object();

        /// <summary>
        /// How many lines the range has: its rows by rows, its columns by columns.
        /// </summary>
        private static int LineCount(Range range, CompareDirection direction)
        {
            return direction == CompareDirection.ByRows ? range.RowCount : range.ColumnCount;
        }

        /// <summary>
        /// The other dimension of the range from LineCount: columns by rows, rows by columns.
        /// </summary>
        private static int PositionCount(Range range, CompareDirection direction)
        {
            return direction == CompareDirection.ByRows ? range.ColumnCount : range.RowCount;
        }

        /// <summary>
        /// line is range-relative; adding FirstRow or FirstColumn turns it into the sheet index the
        /// hidden test expects.
        /// </summary>
        private static bool IsLineHidden(Cells cells, Range range, int line, CompareDirection direction)
        {
            return direction == CompareDirection.ByRows ? cells.IsRowHidden(line + range.FirstRow) : cells.IsColumnHidden(line + range.FirstColumn);
        }

        /// <summary>
        /// A position runs across lines, so its hidden test is the line test in the opposite
        /// direction: a sheet column by rows, a sheet row by columns.
        /// </summary>
        private static bool IsPositionHidden(Cells cells, Range range, int position, CompareDirection direction)
        {
            return IsLineHidden(cells, range, position, direction == CompareDirection.ByRows ? CompareDirection.ByColumns : CompareDirection.ByRows);
        }

        /// <summary>
        /// The cell at a line and a position of the range, in either direction.
        /// </summary>
        private static Cell GetCell(Range range, int line, int position, CompareDirection direction)
        {
            return direction == CompareDirection.ByRows ? range[line, position] : range[position, line];
        }

        /// <summary>
        /// Compares two cells in three stages, text first, then formulas, then formats, and a later
        /// stage runs only when no earlier one found a difference, so a cell gets at most one of
        /// the formula or format flags. Each side's status is written only when its row and column
        /// lie inside its descriptor, with the other side's column as partner. Returns whether a
        /// difference was found.
        /// </summary>
        private bool CompareCells(Cell cell1, Cell cell2, int row1, int row2, int column1, int column2, ref MakeDiffsOptions options, ref string sessionIdStr)
        {
            // text1 stays null for a missing cell, while an existing cell with no text gives an
            // empty string; string.Equals treats those as different, so a missing cell opposite an
            // empty one counts as a text difference.
            string text1 = null;
            string text2 = null;
            string form1 = string.Empty;
            string form2 = string.Empty;
            if (cell1 != null)
            {
                if (options.IncludeFormatting)
                {
                    text1 = options.IgnoreLeadTrailSpaces ? cell1.StringValue.Trim() : cell1.StringValue;
                }
                else
                {
                    text1 = options.IgnoreLeadTrailSpaces ? cell1.StringValueWithoutFormat.Trim() : cell1.StringValueWithoutFormat;
                }
                form1 = cell1.Formula == null ? string.Empty : cell1.Formula;
            }
            if (cell2 != null)
            {
                if (options.IncludeFormatting)
                {
                    text2 = options.IgnoreLeadTrailSpaces ? cell2.StringValue.Trim() : cell2.StringValue;
                }
                else
                {
                    text2 = options.IgnoreLeadTrailSpaces ? cell2.StringValueWithoutFormat.Trim() : cell2.StringValueWithoutFormat;
                }
                form2 = cell2.Formula == null ? string.Empty : cell2.Formula;
            }
            bool changesDetected = false;
            // The text stage is an ordinal, case-sensitive comparison, and it reports a difference
            // only when at least one side is inside its descriptor.
            if (!string.Equals(text1, text2))
            {
                if (row1 < WorkbookDescriptor1.Rows && column1 < WorkbookDescriptor1.Columns)
                {
                    // A cell whose conditional formatting touches the property tied to the current
                    // mark type gets the conditional flag instead of a plain Modified.
                    if (IsConflictWithConditionalFormatting(cell1, ref options))
                    {
                        WorkbookDescriptor1.SetCellStatus(row1, column1, (byte)ChangeType.Modified | ConditionalFormattingFlag, (short)column2);
                    }
                    else
                    {
                        WorkbookDescriptor1.SetCellStatus(row1, column1, (byte)ChangeType.Modified, (short)column2);
                    }
                    changesDetected = true;
                }
                if (row2 < WorkbookDescriptor2.Rows && column2 < WorkbookDescriptor2.Columns)
                {
                    if (IsConflictWithConditionalFormatting(cell2, ref options))
                    {
                        WorkbookDescriptor2.SetCellStatus(row2, column2, (byte)ChangeType.Modified | ConditionalFormattingFlag, (short)column1);
                    }
                    else
                    {
                        WorkbookDescriptor2.SetCellStatus(row2, column2, (byte)ChangeType.Modified, (short)column1);
                    }
                    changesDetected = true;
                }
            }
            // The formula stage runs only when the texts matched and formulas are not ignored. It
            // ignores case, so "=sum(A1)" and "=SUM(A1)" count as equal, and unlike the text stage
            // it reports a difference even when neither side is inside its descriptor.
            if (!changesDetected && !options.IgnoreFormulas && string.Compare(form1, form2, true) != 0)
            {
                changesDetected = true;
                if (row1 < WorkbookDescriptor1.Rows && column1 < WorkbookDescriptor1.Columns)
                {
                    if (IsConflictWithConditionalFormatting(cell1, ref options))
                    {
                        WorkbookDescriptor1.SetCellStatus(row1, column1, (byte)ChangeType.Modified | ConditionalFormattingFlag, (short)column2);
                    }
                    else
                    {
                        WorkbookDescriptor1.SetCellStatus(row1, column1, (byte)ChangeType.Modified | FormulaModifiedFlag, (short)column2);
                    }
                }
                if (row2 < WorkbookDescriptor2.Rows && column2 < WorkbookDescriptor2.Columns)
                {
                    if (IsConflictWithConditionalFormatting(cell2, ref options))
                    {
                        WorkbookDescriptor2.SetCellStatus(row2, column2, (byte)ChangeType.Modified | ConditionalFormattingFlag, (short)column1);
                    }
                    else
                    {
                        WorkbookDescriptor2.SetCellStatus(row2, column2, (byte)ChangeType.Modified | FormulaModifiedFlag, (short)column1);
                    }
                }
            }
            // The format stage needs both cells present and formatting included, and compares the
            // full display styles field by field rather than the hashes stored by PrepareWorkbook.
            if (!changesDetected && options.IncludeFormatting && cell1 != null && cell2 != null && !IsFormatEqual(cell1, cell2))
            {
                changesDetected = true;
                if (row1 < WorkbookDescriptor1.Rows && column1 < WorkbookDescriptor1.Columns)
                {
                    WorkbookDescriptor1.SetCellStatus(row1, column1, (byte)ChangeType.Modified | FormatModifiedFlag, (short)column2);
                }
                if (row2 < WorkbookDescriptor2.Rows && column2 < WorkbookDescriptor2.Columns)
                {
                    WorkbookDescriptor2.SetCellStatus(row2, column2, (byte)ChangeType.Modified | FormatModifiedFlag, (short)column1);
                }
            }
            // Unchanged is written only when no stage found a difference; a cell outside its
            // descriptor never gets a status here.
            if (!changesDetected)
            {
                if (row1 < WorkbookDescriptor1.Rows && column1 < WorkbookDescriptor1.Columns)
                {
                    WorkbookDescriptor1.SetCellStatus(row1, column1, (byte)ChangeType.Unchanged, (short)column2);
                }
                if (row2 < WorkbookDescriptor2.Rows && column2 < WorkbookDescriptor2.Columns)
                {
                    WorkbookDescriptor2.SetCellStatus(row2, column2, (byte)ChangeType.Unchanged, (short)column1);
                }
            }
            return changesDetected;
        }

        /// <summary>
        /// Reports whether the cell's display style, which includes conditional formatting, differs
        /// in a property tied to the current mark type. When GetFormatConditions returns null the
        /// answer is always false. The border mark tests the left-border modify flag, the fill mark
        /// the foreground and background modify flags, and the font mark compares the display font
        /// colour with the stored one.
        /// </summary>
        private bool IsConflictWithConditionalFormatting(Cell cell, ref MakeDiffsOptions options)
        {
            FormatConditionCollection cellFormats = cell.GetFormatConditions();
            if (cellFormats != null)
            {
                if (options.MarkDiffType == MarkDiffType.BottomBorder) // Cell border
                {
                    Style cellStyle = cell.GetDisplayStyle();
                    if (cellStyle.IsModified(StyleModifyFlag.LeftBorder))
                    {
                        return true;
                    }
                }
                else if (options.MarkDiffType == MarkDiffType.CellBackColor)
                {
                    Style cellStyle = cell.GetDisplayStyle();
                    if (cellStyle.IsModified(StyleModifyFlag.ForegroundColor) || cellStyle.IsModified(StyleModifyFlag.BackgroundColor))
                    {
                        return true;
                    }
                }
                else
                {
                    Style displayStyle = cell.GetDisplayStyle();
                    Style style = cell.GetStyle();
                    if (displayStyle.Font.Color != style.Font.Color)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Both cells are compared through their display styles, so conditional formatting that
        /// currently applies counts as part of each cell's format.
        /// </summary>
        private bool IsFormatEqual(Cell cell1, Cell cell2)
        {
            Style style1 = cell1.GetDisplayStyle();
            Style style2 = cell2.GetDisplayStyle();
            return AreStylesEqual(style1, style2);
        }

        /// <summary>
        /// Field-by-field equality of two styles that returns at the first difference. Theme
        /// colours count as equal when both references match or when both are set with the same
        /// type and tint, and one set against one null is a difference. Parent styles are compared
        /// recursively and all eight border kinds go through AreBordersEqual. HighlightCell also
        /// uses this to test a cell against the workbook's default style.
        /// </summary>
        internal bool AreStylesEqual(Style style1, Style style2)
        {
            if (style1.HorizontalAlignment != style2.HorizontalAlignment)
            {
                return false;
            }
            if (style1.VerticalAlignment != style2.VerticalAlignment)
            {
                return false;
            }
            if (style1.IndentLevel != style2.IndentLevel)
            {
                return false;
            }
            if (style1.RotationAngle != style2.RotationAngle)
            {
                return false;
            }
            if (style1.IsGradient != style2.IsGradient)
            {
                return false;
            }
            if (style1.ForegroundColor != style2.ForegroundColor)
            {
                return false;
            }
            if (style1.BackgroundColor != style2.BackgroundColor)
            {
                return false;
            }
            // The reference check comes first, so two null theme colours are equal without their
            // members ever being read.
            if (style1.BackgroundThemeColor != style2.BackgroundThemeColor)
            {
                if (style1.BackgroundThemeColor != null && style2.BackgroundThemeColor != null)
                {
                    if (style1.BackgroundThemeColor.ColorType != style2.BackgroundThemeColor.ColorType)
                    {
                        return false;
                    }
                    if (style1.BackgroundThemeColor.Tint != style2.BackgroundThemeColor.Tint)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            if (style1.ForegroundThemeColor != style2.ForegroundThemeColor)
            {
                if (style1.ForegroundThemeColor != null && style2.ForegroundThemeColor != null)
                {
                    if (style1.ForegroundThemeColor.ColorType != style2.ForegroundThemeColor.ColorType)
                    {
                        return false;
                    }
                    if (style1.ForegroundThemeColor.Tint != style2.ForegroundThemeColor.Tint)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            if (!AreFontsEqual(style1.Font, style2.Font))
            {
                return false;
            }
            if (style1.CultureCustom != style2.CultureCustom)
            {
                return false;
            }
            if (style1.Custom != style2.Custom)
            {
                return false;
            }
            if (style1.IsFormulaHidden != style2.IsFormulaHidden)
            {
                return false;
            }
            if (style1.IsJustifyDistributed != style2.IsJustifyDistributed)
            {
                return false;
            }
            if (style1.IsLocked != style2.IsLocked)
            {
                return false;
            }
            if (style1.IsTextWrapped != style2.IsTextWrapped)
            {
                return false;
            }
            if (style1.Name != style2.Name)
            {
                return false;
            }
            if (style1.Number != style2.Number)
            {
                return false;
            }
            // The recursion stops when both parent references are the same object, including both
            // null.
            if (style1.ParentStyle != style2.ParentStyle)
            {
                if (style1.ParentStyle != null && style2.ParentStyle != null)
                {
                    if (!AreStylesEqual(style1.ParentStyle, style2.ParentStyle))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            if (style1.Pattern != style2.Pattern)
            {
                return false;
            }
            if (style1.ShrinkToFit != style2.ShrinkToFit)
            {
                return false;
            }
            if (style1.TextDirection != style2.TextDirection)
            {
                return false;
            }
            if (style1.Borders.DiagonalColor != style2.Borders.DiagonalColor)
            {
                return false;
            }
            if (style1.Borders.DiagonalStyle != style2.Borders.DiagonalStyle)
            {
                return false;
            }
            if (!AreBordersEqual(style1.Borders[BorderType.LeftBorder], style2.Borders[BorderType.LeftBorder]))
            {
                return false;
            }
            if (!AreBordersEqual(style1.Borders[BorderType.RightBorder], style2.Borders[BorderType.RightBorder]))
            {
                return false;
            }
            if (!AreBordersEqual(style1.Borders[BorderType.TopBorder], style2.Borders[BorderType.TopBorder]))
            {
                return false;
            }
            if (!AreBordersEqual(style1.Borders[BorderType.BottomBorder], style2.Borders[BorderType.BottomBorder]))
            {
                return false;
            }
            if (!AreBordersEqual(style1.Borders[BorderType.DiagonalDown], style2.Borders[BorderType.DiagonalDown]))
            {
                return false;
            }
            if (!AreBordersEqual(style1.Borders[BorderType.DiagonalUp], style2.Borders[BorderType.DiagonalUp]))
            {
                return false;
            }
            if (!AreBordersEqual(style1.Borders[BorderType.Horizontal], style2.Borders[BorderType.Horizontal]))
            {
                return false;
            }
            if (!AreBordersEqual(style1.Borders[BorderType.Vertical], style2.Borders[BorderType.Vertical]))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// A missing theme colour becomes -1 for both type and tint, so two borders without theme
        /// colours pass these two steps and differ only by colour or line style.
        /// </summary>
        private bool AreBordersEqual(Border border1, Border border2)
        {
            int tc1 = border1.ThemeColor == null ? -1 : (int)border1.ThemeColor.ColorType;
            int tc2 = border2.ThemeColor == null ? -1 : (int)border2.ThemeColor.ColorType;
            if (tc1 != tc2)
            {
                return false;
            }

            double t1 = border1.ThemeColor == null ? -1 : border1.ThemeColor.Tint;
            double t2 = border2.ThemeColor == null ? -1 : border2.ThemeColor.Tint;
            if (t1 != t2)
            {
                return false;
            }

            if (border1.Color != border2.Color)
            {
                return false;
            }
            if (border1.LineStyle != border2.LineStyle)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the same font fields FontToText serializes, in the same order, with -1 used for
        /// type and tint when a font has no theme colour.
        /// </summary>
        private bool AreFontsEqual(Aspose.Cells.Font font1, Aspose.Cells.Font font2)
        {
            if (font1.Name != font2.Name)
            {
                return false;
            }
            if (font1.Size != font2.Size)
            {
                return false;
            }


            int tc1 = font1.ThemeColor == null ? -1 : (int)font1.ThemeColor.ColorType;
            int tc2 = font2.ThemeColor == null ? -1 : (int)font2.ThemeColor.ColorType;
            if (tc1 != tc2)
            {
                return false;
            }

            double t1 = font1.ThemeColor == null ? -1 : font1.ThemeColor.Tint;
            double t2 = font2.ThemeColor == null ? -1 : font2.ThemeColor.Tint;
            if (t1 != t2)
            {
                return false;
            }


            if (font1.Color != font2.Color)
            {
                return false;
            }
            if (font1.CapsType != font2.CapsType)
            {
                return false;
            }
            if (font1.Charset != font2.Charset)
            {
                return false;
            }
            if (font1.DoubleSize != font2.DoubleSize)
            {
                return false;
            }
            if (font1.ScriptOffset != font2.ScriptOffset)
            {
                return false;
            }
            if (font1.IsStrikeout != font2.IsStrikeout)
            {
                return false;
            }
            if (font1.StrikeType != font2.StrikeType)
            {
                return false;
            }
            if (font1.Underline != font2.Underline)
            {
                return false;
            }
            if (font1.IsBold != font2.IsBold)
            {
                return false;
            }
            if (font1.IsItalic != font2.IsItalic)
            {
                return false;
            }
            if (font1.IsSubscript != font2.IsSubscript)
            {
                return false;
            }
            if (font1.IsSuperscript != font2.IsSuperscript)
            {
                return false;
            }
            if (font1.IsNormalizeHeights != font2.IsNormalizeHeights)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns a packed timestamp into digits: the bits from 16 up as a plain number, then bits 8
        /// to 15 and bits 0 to 7, each padded to two places. Example: (5 &lt;&lt; 16) | (3 &lt;&lt;
        /// 8) | 9 = 328457 formats as "5", " 3" and " 9", and replacing spaces with zeros gives
        /// "50309"; low fields of 100 or more take three digits.
        /// </summary>
        private string TimestampToString(int timestamp)
        {
            return string.Format("{0}{1,2:d}{2,2:d}", timestamp >> 16, (timestamp & 65280) >> 8, timestamp & 255).Replace(' ', '0');
        }

        /// <summary>
        /// Writes one side's results file into the temp folder and, when marking is on, highlights
        /// changed cells and status-line cells in that workbook. The file holds a path, the
        /// descriptor's header, one fixed-order record per reported cell and a closing int 0xFF.
        /// With saveResults the file is closed, the client window is notified and an altered
        /// workbook is saved. Returns whether the workbook itself was altered, not whether
        /// differences exist.
        /// </summary>
        public bool ModifyWorkbook(int workbookIndex, MakeDiffsOptions options, bool saveResults, int fileTimestamp, out string resultsFilePath)
        {
            resultsFilePath = string.Empty;
            // One-to-one results live only in the descriptors, so the diff panes are required only
            // for the other match modes.
            if (options.MatchMode == MatchModes.OneToOne)
            {
                if (WorkbookDescriptor1 == null || WorkbookDescriptor2 == null)
                {
                    throw new ApplicationException("Unexpected error. Output data is not ready.");
                }
            }
            else if (WorkbookDescriptor1 == null || WorkbookDescriptor2 == null || DiffModel1 == null || DiffModel2 == null)
            {
                throw new ApplicationException("Unexpected error. Output data is not ready.");
            }
            FileStream fileStream = null;
            BinaryWriter bw = null;
            bool changesDetected = false;
            try
            {
                Workbook workbook = workbookIndex == 1 ? workbook1 : workbook2;
                WorkbookDescriptor workbookDescriptor = workbookIndex == 1 ? workbookDescriptor1 : workbookDescriptor2;
                string spreadsheetName = workbookIndex == 1 ? options.SheetName1 : options.SheetName2;
                string spreadsheetRange = workbookIndex == 1 ? options.Range1 : options.Range2;
                string resultsFileName;
                // Example: timestamp text "50309" for side 1 gives md_50309_1.bin, and in batch
                // mode with task id 4 it gives md_50309_4_1.bin. FileMode.Create replaces an
                // existing file of the same name.
                if (options.Mode != Utilities.MakeDifsModes.Batch)
                {
                    resultsFileName = string.Format("md_{0}_{1}.bin", TimestampToString(fileTimestamp), workbookIndex);
                }
                else
                {
                    resultsFileName = string.Format("md_{0}_{1}_{2}.bin", TimestampToString(fileTimestamp), options.TaskId, workbookIndex);
                }
                resultsFilePath = Path.Combine(Path.GetTempPath(), resultsFileName);

                fileStream = new FileStream(resultsFilePath, FileMode.Create, FileAccess.ReadWrite);
                if (fileStream == null)
                {
                    throw new IOException("Can't create output file.");
                }

                bw = new BinaryWriter(fileStream);
                // The first field is the side's workbook path, or, when CreateNewOutputFile is
                // set, the sibling with a leading underscore, so dir/report.xlsx becomes
                // dir/_report.xlsx. No path is written for indexes other than 1 and 2.
                if (workbookIndex == 1)
                {
                    string filePath;
                    if (options.CreateNewOutputFile)
                    {
                        filePath = Path.Combine(Path.GetDirectoryName(options.FilePath1), "_" + Path.GetFileName(options.FilePath1));
                    }
                    else
                    {
                        filePath = options.FilePath1;
                    }
                    bw.Write(filePath);
                }
                else if (workbookIndex == 2)
                {
                    string filePath;
                    if (options.CreateNewOutputFile)
                    {
                        filePath = Path.Combine(Path.GetDirectoryName(options.FilePath2), "_" + Path.GetFileName(options.FilePath2));
                    }
                    else
                    {
                        filePath = options.FilePath2;
                    }
                    bw.Write(filePath);
                }
                workbookDescriptor.WriteDiffsHeader(bw);
                // A descriptor with no rows or no columns produces a file holding only the path,
                // the header and the terminator, and the workbook is left untouched.
                if (workbookDescriptor.Rows > 0 && workbookDescriptor.Columns > 0)
                {
                    Worksheet worksheet = workbook.Worksheets[spreadsheetName];
                    if (worksheet == null)
                    {
                        throw new ApplicationException("Unknown sheet name.");
                    }
                    Cells cells = worksheet.Cells;
                    if (cells == null)
                    {
                        throw new ApplicationException("Failed to get cells.");
                    }
                    cells.MemorySetting = MemorySetting.MemoryPreference;
                    bool usingStatusLine = false;
                    int row1, col1;
                    // The range text is parsed into zero-based corners: "B2:D10" gives row1 1,
                    // col1 1, row2 9 and col2 3, and a single cell such as "B2" gives a one-cell
                    // range.
                    CellsHelper.CellNameToIndex(spreadsheetRange.Split(new char[] { ':' })[0], out row1, out col1);
                    int row2, col2;
                    if (spreadsheetRange.Contains(":"))
                    {
                        CellsHelper.CellNameToIndex(spreadsheetRange.Split(new char[] { ':' })[1], out row2, out col2);
                    }
                    else
                    {
                        col2 = col1;
                        row2 = row1;
                    }

                    // Inserting the status line at sheet index 0 shifts every cell one place right
                    // by rows or one place down by columns, so both range corners move by one to
                    // keep covering the compared data; a line's status cell then sits at column 0
                    // or row 0.
                    if (options.AddStatusLine && InsertStatusLine(cells, options.CompareDirection))
                    {
                        usingStatusLine = true;
                        if (options.CompareDirection == CompareDirection.ByRows)
                        {
                            col1++;
                            col2++;
                        }
                        else
                        {
                            row1++;
                            row2++;
                        }
                    }
                    // The status cell lookups below use firstRow and firstColumn taken from the
                    // range that Cells.CreateRange returns.
                    Range range = cells.CreateRange(row1, col1, row2 - row1 + 1, col2 - col1 + 1);
                    // Records are written line by line in descriptor order, and the row status
                    // decides the treatment: Unchanged only marks the status cell, Inserted or
                    // Deleted covers every kept cell of the line, and Modified only the cells
                    // whose masked status is Modified.
                    if (range != null)
                    {
                        ChangeType changeStatus;
                        ChangeType cellStatus;
                        int firstRow = range.FirstRow;
                        int firstColumn = range.FirstColumn;
                        if (options.CompareDirection == CompareDirection.ByRows)
                        {
                            for (int i = 0; i < workbookDescriptor.Rows; ++i)
                            {
                                // The hidden and empty skips match those in PrepareWorkbook, so
                                // line i here is the same sheet line that was compared.
                                if (!options.IncludeHidden && cells.IsRowHidden(i + firstRow))
                                {
                                    continue;
                                }
                                if (options.IgnoreEmptyRowsColumns && workbookDescriptor.IsRowEmpty(i))
                                {
                                    continue;
                                }
                                changeStatus = (ChangeType)workbookDescriptor.GetRowStatus(i);
                                if (changeStatus == ChangeType.Unchanged)
                                {
                                    Trace.WriteLine("UNCHANGED 1");
                                    if (usingStatusLine)
                                    {
                                        // firstRow is a sheet index, so the status cell stays on
                                        // this line's sheet row even when the range does not start
                                        // at row 0.
                                        HighlightStatusLineCell(cells[i + firstRow, 0], changeStatus, ref options);
                                        changesDetected = true;
                                    }
                                }
                                else if (changeStatus == ChangeType.Inserted || changeStatus == ChangeType.Deleted)
                                {
                                    if (usingStatusLine)
                                    {
                                        HighlightStatusLineCell(cells[i + firstRow, 0], changeStatus, ref options);
                                        changesDetected = true;
                                    }
                                    // Inserted and Deleted lines walk range.ColumnCount, while
                                    // Modified lines below walk the descriptor's Columns.
                                    for (int j = 0; j < range.ColumnCount; ++j)
                                    {
                                        if (!options.IncludeHidden && cells.IsColumnHidden(j + firstColumn))
                                        {
                                            continue;
                                        }
                                        if (options.IgnoreEmptyRowsColumns && workbookDescriptor.IsColumnEmpty(j))
                                        {
                                            continue;
                                        }
                                        // When marking is off, or HighlightCell finds no cell, a
                                        // record with zeroed colour, type and tint fields is
                                        // written in the same field order HighlightCell uses; such
                                        // a record does not count as altering the workbook.
                                        if (options.MarkCells && HighlightCell(workbookDescriptor, bw, range, i, j, changeStatus, worksheet, ref options))
                                        {
                                            changesDetected = true;
                                        }
                                        else
                                        {
                                            // Field order: status byte, line, position, cell
                                            // reference, two ints of old colours, a fill-type
                                            // byte, a line-style byte and two doubles of tints.
                                            bw.Write((byte)changeStatus);
                                            bw.Write((int)i);
                                            bw.Write((int)j);
                                            bw.Write(workbookDescriptor.GetCellReference(i, j));
                                            bw.Write((int)0);
                                            bw.Write((int)0);
                                            bw.Write((byte)0);
                                            bw.Write((byte)0);
                                            bw.Write((double)0);
                                            bw.Write((double)0);
                                        }
                                    }
                                }
                                else if (changeStatus == ChangeType.Modified)
                                {
                                    // A modified line's status cell is painted once, at its first
                                    // modified cell; a Modified line with no cell whose masked
                                    // status is Modified gets neither a status mark nor records.
                                    bool statusLineUpdated = false;
                                    for (int j = 0; j < workbookDescriptor.Columns; ++j)
                                    {
                                        if (!options.IncludeHidden && cells.IsColumnHidden(j + firstColumn))
                                        {
                                            continue;
                                        }
                                        if (options.IgnoreEmptyRowsColumns && workbookDescriptor.IsColumnEmpty(j))
                                        {
                                            continue;
                                        }
                                        cellStatus = (ChangeType)workbookDescriptor.GetCellStatus(i, j);
                                        // Masking with 15 drops the 64 and 128 flag bits, so a
                                        // cell flagged for a formula, format or conditional-format
                                        // change still counts as Modified, while the unmasked
                                        // value goes into the record.
                                        if ((cellStatus & (ChangeType)15) == ChangeType.Modified)
                                        {
                                            if (usingStatusLine && !statusLineUpdated)
                                            {
                                                HighlightStatusLineCell(cells[i + firstRow, 0], changeStatus, ref options);
                                                changesDetected = true;
                                                statusLineUpdated = true;
                                            }
                                            if (options.MarkCells && HighlightCell(workbookDescriptor, bw, range, i, j, cellStatus, worksheet, ref options))
                                            {
                                                changesDetected = true;
                                            }
                                            else
                                            {
                                                bw.Write((byte)cellStatus);
                                                bw.Write((int)i);
                                                bw.Write((int)j);
                                                bw.Write(workbookDescriptor.GetCellReference(i, j));
                                                bw.Write((int)0);
                                                bw.Write((int)0);
                                                bw.Write((byte)0);
                                                bw.Write((byte)0);
                                                bw.Write((double)0);
                                                bw.Write((double)0);
                                            }
                                        }
                                    }
                                }
                                // A cancel ends the line walk, but the save step below still runs
                                // with whatever was marked so far.
                                if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // By columns the descriptor's rows are sheet columns: line skips use
                            // IsColumnHidden, position skips IsRowHidden, the status cell is
                            // cells[0, i + firstColumn], and records carry -1 in place of the cell
                            // reference.
                            for (int i = 0; i < workbookDescriptor.Rows; ++i)
                            {
                                if (!options.IncludeHidden && cells.IsColumnHidden(i + firstColumn))
                                {
                                    continue;
                                }
                                if (options.IgnoreEmptyRowsColumns && workbookDescriptor.IsRowEmpty(i))
                                {
                                    continue;
                                }
                                changeStatus = (ChangeType)workbookDescriptor.GetRowStatus(i);
                                if (changeStatus == ChangeType.Unchanged)
                                {
                                    Trace.WriteLine("UNCHANGED 2");
                                    if (usingStatusLine)
                                    {
                                        HighlightStatusLineCell(cells[0, i + firstColumn], changeStatus, ref options);
                                        changesDetected = true;
                                    }
                                }
                                else if (changeStatus == ChangeType.Inserted || changeStatus == ChangeType.Deleted)
                                {
                                    if (usingStatusLine)
                                    {
                                        HighlightStatusLineCell(cells[0, i + firstColumn], changeStatus, ref options);
                                        changesDetected = true;
                                    }
                                    for (int j = 0; j < range.RowCount; ++j)
                                    {
                                        if (!options.IncludeHidden && cells.IsRowHidden(j + firstRow))
                                        {
                                            continue;
                                        }
                                        if (options.IgnoreEmptyRowsColumns && workbookDescriptor.IsColumnEmpty(j))
                                        {
                                            continue;
                                        }
                                        if (options.MarkCells && HighlightCell(workbookDescriptor, bw, range, i, j, changeStatus, worksheet, ref options))
                                        {
                                            changesDetected = true;
                                        }
                                        else
                                        {
                                            bw.Write((byte)changeStatus);
                                            bw.Write((int)i);
                                            bw.Write((int)j);
                                            bw.Write((short)-1);
                                            bw.Write((int)0);
                                            bw.Write((int)0);
                                            bw.Write((byte)0);
                                            bw.Write((byte)0);
                                            bw.Write((double)0);
                                            bw.Write((double)0);
                                        }
                                    }
                                }
                                else if (changeStatus == ChangeType.Modified)
                                {
                                    bool statusLineUpdated = false;
                                    for (int j = 0; j < workbookDescriptor.Columns; ++j)
                                    {
                                        if (!options.IncludeHidden && cells.IsRowHidden(j + firstRow))
                                        {
                                            continue;
                                        }
                                        if (options.IgnoreEmptyRowsColumns && workbookDescriptor.IsColumnEmpty(j))
                                        {
                                            continue;
                                        }
                                        cellStatus = (ChangeType)workbookDescriptor.GetCellStatus(i, j);
                                        if ((cellStatus & (ChangeType)15) == ChangeType.Modified)
                                        {
                                            if (usingStatusLine && !statusLineUpdated)
                                            {
                                                HighlightStatusLineCell(cells[0, i + firstColumn], changeStatus, ref options);
                                                changesDetected = true;
                                                statusLineUpdated = true;
                                            }
                                            if (options.MarkCells && HighlightCell(workbookDescriptor, bw, range, i, j, cellStatus, worksheet, ref options))
                                            {
                                                changesDetected = true;
                                            }
                                            else
                                            {
                                                bw.Write((byte)cellStatus);
                                                bw.Write((int)i);
                                                bw.Write((int)j);
                                                bw.Write((short)-1);
                                                bw.Write((int)0);
                                                bw.Write((int)0);
                                                bw.Write((byte)0);
                                                bw.Write((byte)0);
                                                bw.Write((double)0);
                                                bw.Write((double)0);
                                            }
                                        }
                                    }
                                }
                                if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                                {
                                    break;
                                }
                            }
                        }
                        // Save results.
                        if (saveResults == true)
                        {
                            // The terminator is written and the file closed before the message is
                            // posted, so the client finds a complete file; nulling both fields
                            // keeps the finally block from writing the terminator a second time.
                            bw.Write(0xFF);
                            bw.Flush();
                            bw.Dispose();
                            bw = null;
                            fileStream.Dispose();
                            fileStream = null;
                            // The message carries the file timestamp and a packed value with the
                            // task id shifted up eight bits and the file index in the low bits;
                            // task 3 with file index 2 gives 770.
                            int param = (options.TaskId << 8) | options.FileIndex;
                            Utilities.PostMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_RESULTS_READY, (IntPtr)fileTimestamp, (IntPtr)param);
                            // The workbook is saved only when it was altered, that is when a
                            // status cell or a cell highlight was applied.
                            if (changesDetected)
                            {
                                // A named hidden sheet is recreated as very hidden before the
                                // save, replacing any sheet with that name.
                                string hiddenSheetName = workbookIndex == 1 ? options.HiddenSheetName1 : options.HiddenSheetName2;
                                if (!string.IsNullOrEmpty(hiddenSheetName))
                                {
                                    if (workbook.Worksheets[hiddenSheetName] != null)
                                    {
                                        workbook.Worksheets.RemoveAt(hiddenSheetName);
                                    }
                                    Worksheet newWorksheet = workbook.Worksheets.Add(hiddenSheetName);
                                    newWorksheet.IsVisible = false;
                                    newWorksheet.VisibilityType = VisibilityType.VeryHidden;
                                }

                                string filePath = options.FileIndex == 1 ? options.FilePath1 : options.FilePath2;
                                string tempFilePath;
                                // CreateNewOutputFile saves beside the source under a leading
                                // underscore; otherwise the source file itself is overwritten,
                                // which is why its stream is closed first.
                                if (options.CreateNewOutputFile)
                                {
                                    tempFilePath = Path.Combine(Path.GetDirectoryName(filePath), "_" + Path.GetFileName(filePath));
                                }
                                else
                                {
                                    tempFilePath = filePath;
                                    CloseWorkbooksStreams(workbookIndex); // before workbook.Save
                                }
                                // An existing target is deleted before the save; failures are
                                // ignored and left for the save to report.
                                if (File.Exists(tempFilePath))
                                {
                                    try
                                    {
                                        File.Delete(tempFilePath);
                                    }
                                    catch (Exception)
                                    {
                                        //Do nothing. Hopefully it has been closed already.
                                    }
                                }
                                // SaveFormat.Auto lets the library choose the format from the
                                // target's extension, and Zip64 is switched on only in 64-bit
                                // processes.
                                OoxmlSaveOptions saveOptions = new OoxmlSaveOptions(SaveFormat.Auto);
                                if (Environment.Is64BitProcess)
                                {
                                    saveOptions.EnableZip64 = true;
                                }
                                workbook.Save(tempFilePath, saveOptions);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including exceptions: without saveResults this is where the
                // terminator is written and the file closed.
                if (bw != null)
                {
                    bw.Write(0xFF);
                    bw.Flush();
                    bw.Dispose();
                }
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
            }
            return changesDetected;
        }

        /// <summary>
        /// Inserts one empty column by rows, or one empty row by columns, at sheet index 0, and
        /// always reports success.
        /// </summary>
        private bool InsertStatusLine(Cells cells, CompareDirection direction)
        {
            if (direction == CompareDirection.ByRows)
            {
                cells.InsertColumns(0, 1, true);
            }
            else
            {
                cells.InsertRows(0, 1, true);
            }
            return true;
        }

        /// <summary>
        /// Captures the cell's current look in a result record and then paints the chosen mark in
        /// the status colour. The meaning of the record's colour, fill-type, line-style and tint
        /// fields depends on the mark type, as traced below. Returns false without writing anything
        /// when the indexes fall outside the range, and the caller then writes a plain record
        /// instead.
        /// </summary>
        private bool HighlightCell(WorkbookDescriptor workbookDescriptor, BinaryWriter bw, Range range, int row, int column, ChangeType cellStatus, Worksheet worksheet, ref MakeDiffsOptions options)
        {
            Trace.WriteLine("@@@ Ixnenex HighlightCell");
            Cell cell = null;
            // By columns row indexes a sheet column within the range and column a sheet row, hence
            // the swapped bounds and indexer.
            if (options.CompareDirection == CompareDirection.ByRows)
            {
                if (row < range.RowCount && column < range.ColumnCount)
                {
                    cell = range[row, column];
                }
            }
            else if (row < range.ColumnCount && column < range.RowCount)
            {
                cell = range[column, row];
            }
            if (cell != null)
            {
                // Tints start at 2 and colours at Color.Empty's ARGB, with no line style and no
                // fill type, and keep these values wherever the chosen mark type does not
                // overwrite them.
                double borderTint = 2;
                double backgroundTint = 2;
                int borderColor = System.Drawing.Color.Empty.ToArgb();
                int backgroundColor = System.Drawing.Color.Empty.ToArgb();
                CellBorderType borderLineStyle = CellBorderType.None;
                BackgroundType backgroundType = BackgroundType.None;

                // The modified colour is the default; only an exact Deleted or Inserted status
                // switches colours, so a Modified status carrying a flag bit keeps the modified
                // colour.
                StatusColor statusColor = options.ModifiedColor;
                if (cellStatus == ChangeType.Deleted)
                {
                    statusColor = options.DeletedColor;
                }
                else if (cellStatus == ChangeType.Inserted)
                {
                    statusColor = options.InsertedColor;
                }
                Style cellStyle = cell.GetStyle();

                // The conditional flag changes only the status written to the record; the mark is
                // painted either way.
                if (IsConflictWithConditionalFormatting(cell, ref options))
                {
                    cellStatus = (ChangeType)((byte)cellStatus | ConditionalFormattingFlag);
                }
                if (options.MarkDiffType == MarkDiffType.BottomBorder) // Cell border
                {
                    // Border mark: the old top border is recorded as no line with tint 3, as a
                    // direct colour with tint 2 and its ARGB, or as a theme colour with its tint
                    // and type number.
                    Border border = cellStyle.Borders[BorderType.TopBorder];
                    borderLineStyle = border.LineStyle;
                    if (borderLineStyle == CellBorderType.None)
                    {
                        borderTint = 3; // bright
                        borderColor = System.Drawing.Color.Empty.ToArgb();
                    }
                    else if (border.ThemeColor == null || (border.ThemeColor != null && border.ThemeColor.ColorType == ThemeColorType.StyleColor))
                    {
                        borderTint = 2;
                        borderColor = border.Color.ToArgb();
                    }
                    else
                    {
                        borderTint = border.ThemeColor.Tint;
                        borderColor = (int)border.ThemeColor.ColorType;
                    }

                    // A thick top border goes on the cell and, below, a thick bottom border on the
                    // cell one sheet row down; both are applied through a one-cell range with only
                    // the border flag set in the StyleFlag.
                    cellStyle.SetBorder(BorderType.TopBorder, CellBorderType.Thick, statusColor.Color);
                    Range cellRange = worksheet.Cells.CreateRange(cell.Name);
                    cellRange.ApplyStyle(cellStyle, new StyleFlag { Borders = true });
                    // Skips the neighbour on the last row of the range so the mark does not
                    // spread below it, in either direction.
                    if (cell.Row - range.FirstRow < range.RowCount - 1)
                    {
                        cell = worksheet.Cells[cell.Row + 1, cell.Column];
                        cellStyle = cell.GetStyle();
                        cellStyle.SetBorder(BorderType.BottomBorder, CellBorderType.Thick, statusColor.Color);
                        cellRange = worksheet.Cells.CreateRange(cell.Name);
                        cellRange.ApplyStyle(cellStyle, new StyleFlag { Borders = true });
                    }
                }
                else if (options.MarkDiffType == MarkDiffType.CellBackColor)
                {
                    // Fill mark with a gradient: the first colour goes into the background fields
                    // and the second into the border fields, the gradient style with bit 0x80 set
                    // into the fill-type byte and the variant into the line-style byte; theme
                    // colours store tint and type instead of ARGB.
                    if (cellStyle.IsGradient)
                    {
                        Color color1;
                        Color color2;
                        GradientStyleType gradientStyle;
                        int gradientVariant;

                        cellStyle.GetTwoColorGradient(out color1, out color2, out gradientStyle, out gradientVariant);
                        if (cellStyle.ForegroundThemeColor == null)
                        {
                            backgroundTint = 2;
                            backgroundColor = color1.ToArgb();
                        }
                        else
                        {
                            backgroundTint = cellStyle.ForegroundThemeColor.Tint;
                            backgroundColor = (int)cellStyle.ForegroundThemeColor.ColorType;
                        }

                        if (cellStyle.BackgroundThemeColor == null)
                        {
                            borderTint = 2;
                            borderColor = color2.ToArgb();
                        }
                        else
                        {
                            borderTint = cellStyle.BackgroundThemeColor.Tint;
                            borderColor = (int)cellStyle.BackgroundThemeColor.ColorType;
                        }

                        backgroundType = (BackgroundType)((byte)gradientStyle | 0x80);
                        borderLineStyle = (CellBorderType)gradientVariant;
                    }
                    else
                    {
                        // Plain fill: its pattern is stored, the foreground colour in the
                        // background fields and the background colour in the border fields. A zero
                        // ARGB, or black under a pattern value above 1, is stored as colour 0 with
                        // tint 3.
                        backgroundType = cellStyle.Pattern;
                        if (cellStyle.ForegroundThemeColor == null || (cellStyle.ForegroundThemeColor != null && cellStyle.ForegroundThemeColor.ColorType == ThemeColorType.StyleColor))
                        {
                            if (cellStyle.ForegroundColor.ToArgb() == 0)
                            {
                                backgroundTint = 3;
                                backgroundColor = 0;
                            }
                            else
                            {
                                backgroundTint = 2;
                                backgroundColor = cellStyle.ForegroundColor.ToArgb();
                            }
                        }
                        else
                        {
                            backgroundTint = cellStyle.ForegroundThemeColor.Tint;
                            backgroundColor = (int)cellStyle.ForegroundThemeColor.ColorType;
                        }
                        if (cellStyle.BackgroundThemeColor == null || (cellStyle.BackgroundThemeColor != null && cellStyle.BackgroundThemeColor.ColorType == ThemeColorType.StyleColor))
                        {
                            if (cellStyle.BackgroundColor.ToArgb() == 0 || (cellStyle.BackgroundColor == System.Drawing.Color.Black && (int)cellStyle.Pattern > 1))
                            {
                                borderTint = 3;
                                borderColor = 0;
                            }
                            else
                            {
                                borderTint = 2;
                                borderColor = cellStyle.BackgroundColor.ToArgb();
                            }
                        }
                        else
                        {
                            borderTint = cellStyle.BackgroundThemeColor.Tint;
                            borderColor = (int)cellStyle.BackgroundThemeColor.ColorType;
                        }
                    }
                    // The cell then gets a solid fill in the status colour with the gradient
                    // switched off.
                    cellStyle.IsGradient = false;
                    cellStyle.Pattern = BackgroundType.Solid;
                    cellStyle.ForegroundColor = statusColor.Color;
                    cell.SetStyle(cellStyle);
                }
                else
                {
                    // Font mark: a cell whose style equals the workbook default records tint 3
                    // with the starting colour values; otherwise the font's direct colour with
                    // tint 2, Color.Empty becoming 0, or its theme tint and type. Only the font
                    // colour is then changed.
                    if (AreStylesEqual(worksheet.Workbook.DefaultStyle, cellStyle))
                    {
                        borderTint = 3;
                    }
                    else if (cellStyle.Font.ThemeColor == null || (cellStyle.Font.ThemeColor != null && cellStyle.Font.ThemeColor.ColorType == ThemeColorType.StyleColor))
                    {
                        borderTint = 2;
                        borderColor = (cellStyle.Font.Color == Color.Empty) ? 0 : cellStyle.Font.Color.ToArgb();
                    }
                    else
                    {
                        borderTint = cellStyle.Font.ThemeColor.Tint;
                        borderColor = (int)cellStyle.Font.ThemeColor.ColorType;
                    }
                    cellStyle.Font.Color = statusColor.Color;
                    cell.SetStyle(cellStyle, new StyleFlag { FontColor = true });
                }

                // Same field order as the plain records in ModifyWorkbook, with the captured
                // values in place of the zeros.
                bw.Write((byte)cellStatus);
                bw.Write((int)row);
                bw.Write((int)column);
                bw.Write(workbookDescriptor.GetCellReference(row, column));
                bw.Write(borderColor);
                bw.Write(backgroundColor);
                bw.Write((byte)backgroundType);
                bw.Write((byte)borderLineStyle);
                bw.Write(borderTint);
                bw.Write(backgroundTint);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Paints one status-line cell in the colour for its line's status: a solid fill for the
        /// fill mark and a thick left border for any other mark. Unchanged lines get no paint but
        /// still get the label text when labels are on. Returns true whenever a cell is given.
        /// </summary>
        private bool HighlightStatusLineCell(Cell cell, ChangeType cellStatus, ref MakeDiffsOptions options)
        {
            Trace.WriteLine(string.Format("@@@ Ixnenex HighlightStatusLineCell [Column={0}, Row={1}]", cell.Column, cell.Row));
            if (cell != null)
            {
                StatusColor statusColor = options.ModifiedColor;
                if (cellStatus == ChangeType.Unchanged)
                {
                    statusColor = options.UnchangedColor;
                }
                else if (cellStatus == ChangeType.Deleted)
                {
                    statusColor = options.DeletedColor;
                }
                else if (cellStatus == ChangeType.Inserted)
                {
                    statusColor = options.InsertedColor;
                }
                Style cellStyle = cell.GetStyle();

                if (options.MarkDiffType == MarkDiffType.CellBackColor)
                {
                    if (cellStatus != ChangeType.Unchanged)
                    {
                        cellStyle.Pattern = BackgroundType.Solid;
                        cellStyle.ForegroundColor = statusColor.Color;
                        cell.SetStyle(cellStyle);
                    }
                    if (options.AddStatusLabel)
                    {
                        cell.Value = statusColor.Label;
                    }
                }
                else
                {
                    if (cellStatus != ChangeType.Unchanged)
                    {
                        cellStyle.SetBorder(BorderType.LeftBorder, CellBorderType.Thick, statusColor.Color);
                        cell.SetStyle(cellStyle, new StyleFlag { Borders = true });
                    }
                    if (options.AddStatusLabel)
                    {
                        cell.Value = statusColor.Label;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Undoes status-line and cell marks in one side's workbook using the status array
        /// installed for that side: the status line is removed, each marked cell whose mark is
        /// still in place gets its stored look back, and the result can be saved. At least one
        /// array must exist and the chosen side's too; a side with no workbook returns false.
        /// Returns whether anything changed.
        /// </summary>
        public bool RollbackWorkbook(int workbookIndex, MakeDiffsOptions options, bool saveResults, out string tempFilePath)
        {
            tempFilePath = string.Empty;
            if (cellArray1 == null && cellArray2 == null)
            {
                throw new ApplicationException("Unexpected error. Input data is not ready.");
            }
            Workbook workbook = workbookIndex == 1 ? workbook1 : workbook2;
            if (workbook == null)
            {
                return false;
            }

            // Set on the workbook before any border is restored below.
            workbook.Settings.UpdateAdjacentCellsBorder = true;
            CellArray cellArray = workbookIndex == 1 ? cellArray1 : cellArray2;
            if (cellArray == null)
            {
                throw new ApplicationException("Unexpected error. Workbook is ready but input data is empty.");
            }
            bool changesDetected = false;
            OldStyleData oldstyle;
            string spreadsheetName = workbookIndex == 1 ? options.SheetName1 : options.SheetName2;
            string spreadsheetRange = workbookIndex == 1 ? options.Range1 : options.Range2;
            string filePath = workbookIndex == 1 ? options.FilePath1 : options.FilePath2;
            if (workbookIndex == 1)
            {
                // Saving always goes first to the underscore-prefixed sibling, for example
                // dir/_report.xlsx, which then replaces the source file.
                tempFilePath = Path.Combine(Path.GetDirectoryName(options.FilePath1), "_" + Path.GetFileName(options.FilePath1));
            }
            else if (workbookIndex == 2)
            {
                tempFilePath = Path.Combine(Path.GetDirectoryName(options.FilePath2), "_" + Path.GetFileName(options.FilePath2));
            }
            Worksheet worksheet = workbook.Worksheets[spreadsheetName];
            if (worksheet == null)
            {
                throw new ApplicationException("Unknown sheet name.");
            }
            Cells cells = worksheet.Cells;
            if (cells == null)
            {
                throw new ApplicationException("Failed to get cells.");
            }
            cells.MemorySetting = MemorySetting.MemoryPreference;

            // Remove status line
            if (options.AddStatusLine && options.StatusLineIndex >= 0)
            {
                // Removing the status line first shifts the cells back by one, so coordinates
                // taken from the range text below refer to the sheet as it is after removal.
                RemoveStatusLine(cells, options.CompareDirection, options.StatusLineIndex);
                changesDetected = true;
            }

            // Cells are restored only when marking is on. The range keeps the top-left corner of
            // the range text and takes its size from the array, with rows and columns swapped by
            // columns.
            if (cellArray.Rows > 0 && cellArray.Columns > 0 && options.MarkCells)
            {
                int row1, col1;
                CellsHelper.CellNameToIndex(spreadsheetRange.Split(new char[] { ':' })[0], out row1, out col1);
                Range range;
                if (options.CompareDirection == CompareDirection.ByRows)
                {
                    range = cells.CreateRange(row1, col1, cellArray.Rows, cellArray.Columns);
                }
                else
                {
                    range = cells.CreateRange(row1, col1, cellArray.Columns, cellArray.Rows);
                }
                if (range != null)
                {
                    ChangeType changeStatus, cellStatus;
                    int firstRow = range.FirstRow;
                    int firstColumn = range.FirstColumn;
                    if (options.CompareDirection == CompareDirection.ByRows)
                    {
                        for (int i = 0; i < cellArray.Rows; ++i)
                        {
                            if (!options.IncludeHidden && cells.IsRowHidden(i + firstRow))
                            {
                                continue;
                            }
                            // cellArray[i] is the line status and cellArray[i, j] a cell status,
                            // masked with 15 as when writing. Unlike ModifyWorkbook, empty lines
                            // and positions are not skipped here, only hidden ones.
                            changeStatus = (ChangeType)cellArray[i];
                            if (changeStatus == ChangeType.Inserted || changeStatus == ChangeType.Deleted)
                            {
                                for (int j = 0; j < range.ColumnCount; ++j)
                                {
                                    if (!options.IncludeHidden && cells.IsColumnHidden(j + firstColumn))
                                    {
                                        continue;
                                    }
                                    // GetOldStyle returns the stored look for that cell, which
                                    // RollbackCell puts back if the mark is still there.
                                    oldstyle = cellArray.GetOldStyle(i, j);
                                    if (RollbackCell(range, i, j, changeStatus, worksheet, ref oldstyle, ref options))
                                    {
                                        changesDetected = true;
                                    }
                                }
                            }
                            else if (changeStatus == ChangeType.Modified)
                            {
                                for (int j = 0; j < cellArray.Columns; ++j)
                                {
                                    if (!options.IncludeHidden && cells.IsColumnHidden(j + firstColumn))
                                    {
                                        continue;
                                    }
                                    cellStatus = (ChangeType)cellArray[i, j];
                                    if ((cellStatus & (ChangeType)15) == ChangeType.Modified)
                                    {
                                        oldstyle = cellArray.GetOldStyle(i, j);
                                        if (RollbackCell(range, i, j, cellStatus, worksheet, ref oldstyle, ref options))
                                        {
                                            changesDetected = true;
                                        }
                                    }
                                }
                            }
                            if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < cellArray.Rows; ++i)
                        {
                            if (!options.IncludeHidden && cells.IsColumnHidden(i + firstColumn))
                            {
                                continue;
                            }
                            changeStatus = (ChangeType)cellArray[i];
                            if (changeStatus == ChangeType.Inserted || changeStatus == ChangeType.Deleted)
                            {
                                for (int j = 0; j < range.RowCount; ++j)
                                {
                                    if (!options.IncludeHidden && cells.IsRowHidden(j + firstRow))
                                    {
                                        continue;
                                    }
                                    oldstyle = cellArray.GetOldStyle(i, j);
                                    if (RollbackCell(range, i, j, changeStatus, worksheet, ref oldstyle, ref options))
                                    {
                                        changesDetected = true;
                                    }
                                }
                            }
                            else if (changeStatus == ChangeType.Modified)
                            {
                                for (int j = 0; j < cellArray.Columns; ++j)
                                {
                                    if (!options.IncludeHidden && cells.IsRowHidden(j + firstRow))
                                    {
                                        continue;
                                    }
                                    cellStatus = (ChangeType)cellArray[i, j];
                                    if ((cellStatus & (ChangeType)15) == ChangeType.Modified)
                                    {
                                        oldstyle = cellArray.GetOldStyle(i, j);
                                        if (RollbackCell(range, i, j, cellStatus, worksheet, ref oldstyle, ref options))
                                        {
                                            changesDetected = true;
                                        }
                                    }
                                }
                            }
                            if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // Save changes
            if (saveResults)
            {
                // Nothing is saved when nothing changed, but the stream is still closed below so
                // the file is released.
                if (changesDetected)
                {
                    string hiddenSheetName = workbookIndex == 1 ? options.HiddenSheetName1 : options.HiddenSheetName2;
                    if (!string.IsNullOrEmpty(hiddenSheetName))
                    {
                        if (workbook.Worksheets[hiddenSheetName] != null)
                        {
                            workbook.Worksheets.RemoveAt(hiddenSheetName);
                        }
                        Worksheet newWorksheet = workbook.Worksheets.Add(hiddenSheetName);
                        newWorksheet.IsVisible = false;
                        newWorksheet.VisibilityType = VisibilityType.VeryHidden;
                    }
                    CloseWorkbooksStreams(workbookIndex); // must be closed before save because we want to replace the file
                    if (File.Exists(tempFilePath))
                    {
                        try
                        {
                            File.Delete(tempFilePath);
                        }
                        catch (Exception)
                        {
                            //Do nothing. Hopefully it has been closed already.
                        }
                    }
                    OoxmlSaveOptions saveOptions = new OoxmlSaveOptions(SaveFormat.Auto);
                    if (Environment.Is64BitProcess)
                    {
                        saveOptions.EnableZip64 = true;
                    }
                    // The save goes to the sibling path, then the source is deleted and the
                    // sibling moved into its place; if the delete or move fails, the saved sibling
                    // stays on disk.
                    workbook.Save(tempFilePath, saveOptions);
                    File.Delete(filePath);
                    File.Move(tempFilePath, filePath);
                }
                else
                {
                    CloseWorkbooksStreams(workbookIndex);
                }
            }
            return changesDetected;
        }

        /// <summary>
        /// Deletes the status column by rows, or the status row by columns, at the stored sheet
        /// index, and always returns true.
        /// </summary>
        private bool RemoveStatusLine(Cells cells, CompareDirection direction, int statusLineIndex)
        {
            if (direction == CompareDirection.ByRows)
            {
                cells.DeleteColumn(statusLineIndex, true);
            }
            else
            {
                cells.DeleteRow(statusLineIndex);
            }
            return true;
        }

        /// <summary>
        /// Restores one cell only when its current look still matches the mark the status colour
        /// would have produced; otherwise it returns false and leaves the cell as it is. The mark
        /// type comes from the stored style data, not from options.MarkDiffType.
        /// </summary>
        private bool RollbackCell(Range range, int row, int column, ChangeType cellStatus, Worksheet worksheet, ref OldStyleData prevStyle, ref MakeDiffsOptions options)
        {
            Trace.WriteLine("@@@ Ixnenex RollbackCell");
            Cell cell = null;
            if (options.CompareDirection == CompareDirection.ByRows)
            {
                if (row < range.RowCount && column < range.ColumnCount)
                {
                    cell = range[row, column];
                }
            }
            else if (row < range.ColumnCount && column < range.RowCount)
            {
                cell = range[column, row];
            }
            if (cell != null)
            {
                // Colour choice follows HighlightCell: only an exact Deleted or Inserted status
                // switches away from the modified colour.
                StatusColor statusColor = options.ModifiedColor;
                if (cellStatus == ChangeType.Deleted)
                {
                    statusColor = options.DeletedColor;
                }
                else if (cellStatus == ChangeType.Inserted)
                {
                    statusColor = options.InsertedColor;
                }
                Style cellStyle = cell.GetStyle();
                if (prevStyle.MarkType == MarkDiffType.BottomBorder)
                {
                    Border border = cellStyle.Borders[BorderType.TopBorder];
                    // The border mark counts as present only when the top border is thick and its
                    // ARGB equals the status colour.
                    if (border.LineStyle != CellBorderType.Thick || border.ArgbColor != statusColor.Color.ToArgb())
                    {
                        return false;
                    }
                    Range cellsRange = worksheet.Cells.CreateRange(cell.Name);
                    Cell cell2 = null;
                    Style cellStyle2 = null;
                    Range cellRange2 = null;
                    // As when marking, the cell one sheet row below is restored too, except on the
                    // range's last row.
                    if (cell.Row - range.FirstRow < range.RowCount - 1)
                    {
                        cell2 = worksheet.Cells[cell.Row + 1, cell.Column];
                        cellStyle2 = cell2.GetStyle();
                        cellRange2 = worksheet.Cells.CreateRange(cell2.Name);
                    }
                    // The stored colour style chooses the restore: default removes both borders, a
                    // direct colour puts back the old line style and colour, and anything else
                    // rebuilds a theme colour from type and tint.
                    if (prevStyle.Borders.ColorStyle == CellColorStyle.DefaultStyle)
                    {
                        cellStyle.SetBorder(BorderType.TopBorder, CellBorderType.None, Color.Empty);
                        if (cellStyle2 != null)
                        {
                            cellStyle2.SetBorder(BorderType.BottomBorder, CellBorderType.None, Color.Empty);
                        }
                    }
                    else if (prevStyle.Borders.ColorStyle == CellColorStyle.DirectColor)
                    {
                        cellStyle.SetBorder(BorderType.TopBorder, prevStyle.Borders.BorderType, prevStyle.Borders.Color);
                        if (cellStyle2 != null)
                        {
                            cellStyle2.SetBorder(BorderType.BottomBorder, prevStyle.Borders.BorderType, prevStyle.Borders.Color);
                        }
                    }
                    else
                    {
                        Border border2 = null;
                        Border border1 = cellStyle.Borders[BorderType.TopBorder];
                        if (cellStyle2 != null)
                        {
                            border2 = cellStyle2.Borders[BorderType.BottomBorder];
                        }
                        border1.ThemeColor = new ThemeColor(prevStyle.Borders.ColorType, prevStyle.Borders.Tint);
                        border1.LineStyle = prevStyle.Borders.BorderType;
                        if (border2 != null)
                        {
                            border2.ThemeColor = new ThemeColor(prevStyle.Borders.ColorType, prevStyle.Borders.Tint);
                            border2.LineStyle = prevStyle.Borders.BorderType;
                        }
                    }
                    cellsRange.ApplyStyle(cellStyle, new StyleFlag { Borders = true });
                    if (cellRange2 != null && cellStyle2 != null)
                    {
                        cellRange2.ApplyStyle(cellStyle2, new StyleFlag { Borders = true });
                    }
                }
                else if (prevStyle.MarkType == MarkDiffType.CellBackColor)
                {
                    // The fill mark counts as present only for a solid, non-gradient fill whose
                    // foreground ARGB equals the status colour.
                    if (cellStyle.IsGradient || cellStyle.Pattern != BackgroundType.Solid || cellStyle.ForegroundArgbColor != statusColor.Color.ToArgb())
                    {
                        return false;
                    }
                    // A stored gradient is rebuilt from its two colours, Color.Empty where they
                    // were theme colours, plus its style and variant, and theme colours are then
                    // reapplied by type and tint.
                    if (prevStyle.Background.GradientStyle != GradientStyleType.Unknown)
                    {
                        Color currentColor1 = Color.Empty;
                        Color currentColor2 = Color.Empty;
                        if (prevStyle.Background.ColorStyle1 == CellColorStyle.DirectColor)
                        {
                            currentColor1 = prevStyle.Background.Color1;
                        }
                        if (prevStyle.Background.ColorStyle2 == CellColorStyle.DirectColor)
                        {
                            currentColor2 = prevStyle.Background.Color2;
                        }
                        cellStyle.SetTwoColorGradient(currentColor1, currentColor2, prevStyle.Background.GradientStyle, prevStyle.Background.Variant);
                        if (prevStyle.Background.ColorStyle1 == CellColorStyle.DirectColor)
                        {
                            cellStyle.ForegroundColor = prevStyle.Background.Color1;
                        }
                        else
                        {
                            cellStyle.ForegroundThemeColor = new ThemeColor(prevStyle.Background.ColorType1, prevStyle.Background.Tint1);
                        }
                        if (prevStyle.Background.ColorStyle2 == CellColorStyle.DirectColor)
                        {
                            cellStyle.BackgroundColor = prevStyle.Background.Color2;
                        }
                        else
                        {
                            cellStyle.BackgroundThemeColor = new ThemeColor(prevStyle.Background.ColorType2, prevStyle.Background.Tint2);
                        }
                    }
                    else
                    {
                        // Plain fills get their pattern back; the background colour is restored
                        // only for pattern values from Solid upward in the enum's order.
                        cellStyle.Pattern = prevStyle.Background.Pattern;
                        if (prevStyle.Background.ColorStyle1 == CellColorStyle.DefaultStyle)
                        {
                            cellStyle.ForegroundColor = System.Drawing.Color.Empty;
                        }
                        else if (prevStyle.Background.ColorStyle1 == CellColorStyle.DirectColor)
                        {
                            cellStyle.ForegroundColor = prevStyle.Background.Color1;
                        }
                        else
                        {
                            cellStyle.ForegroundThemeColor = new ThemeColor(prevStyle.Background.ColorType1, prevStyle.Background.Tint1);
                        }
                        if (prevStyle.Background.Pattern >= BackgroundType.Solid)
                        {
                            if (prevStyle.Background.ColorStyle2 == CellColorStyle.DefaultStyle)
                            {
                                cellStyle.BackgroundColor = System.Drawing.Color.Empty;
                            }
                            else if (prevStyle.Background.ColorStyle2 == CellColorStyle.DirectColor)
                            {
                                cellStyle.BackgroundColor = prevStyle.Background.Color2;
                            }
                            else
                            {
                                cellStyle.BackgroundThemeColor = new ThemeColor(prevStyle.Background.ColorType2, prevStyle.Background.Tint2);
                            }
                        }
                    }
                    cell.SetStyle(cellStyle);
                }
                else
                {
                    // The font mark counts as present when the font's ARGB equals the status
                    // colour.
                    if (cellStyle.Font.ArgbColor != statusColor.Color.ToArgb())
                    {
                        return false;
                    }
                    if (prevStyle.Font.ColorStyle == CellColorStyle.DefaultStyle)
                    {
                        // A cell recorded with the default colour style gets the workbook's
                        // default style as a whole, which also resets any other formatting on that
                        // cell.
                        cell.SetStyle(worksheet.Workbook.DefaultStyle);
                    }
                    else
                    {
                        if (prevStyle.Font.ColorStyle == CellColorStyle.DirectColor)
                        {
                            // The theme colour is cleared before the direct colour is set, so the
                            // restored font uses the stored ARGB.
                            cellStyle.Font.ThemeColor = null;
                            cellStyle.Font.Color = prevStyle.Font.Color;
                        }
                        else
                        {
                            cellStyle.Font.ThemeColor = new ThemeColor(prevStyle.Font.ColorType, prevStyle.Font.Tint);
                        }
                        cell.SetStyle(cellStyle);
                    }
                }
                return true;
            }
            return false;
        }
    }
}
