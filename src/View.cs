/*
 * Turns spreadsheet cell data into text for comparison and defines small carriers for that
 * comparison's data. RangeData does the work: BeginWrite picks a storage mode, AddData and AddEOR
 * stream cells row by row into either a StringList or, if creating one fails, a single
 * StringBuilder, Text or TextLines reads the result, and Clear or Dispose releases it. DiffBlock
 * pairs a removed range in one sequence with an added range in the other, and DiffResult bundles a
 * list of such blocks with the two piece lists.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Resources;
using System.Security;
using System.Text;
using System.Windows.Forms;

using Aspose.Cells;

#endregion

namespace MakeDiffs
{
  #region LogHelper class

  /// <summary>
  /// Because of the Conditional attribute, calls to these methods, including evaluation of their
  /// arguments, are compiled only when the LOG symbol is defined.
  /// </summary>
  public static class Log
  {
    [Conditional("LOG")]
    public static void WriteLine(string format, params object[] args)
    {
    }

    [Conditional("LOG")]
    public static void Write(string format, params object[] args)
    {
    }
  }

  #endregion

  #region DiffBlock class

  /// <summary>
  /// Immutable after construction, since all four setters are private.
  /// </summary>
  public class DiffBlock
  {
    #region Constructors

    public DiffBlock(int deleteStartA, int deleteCountA,
      int insertStartB, int insertCountB)
    {
      this.DeleteStartA = deleteStartA;
      this.DeleteCountA = deleteCountA;
      this.InsertStartB = insertStartB;
      this.InsertCountB = insertCountB;
    }
    #endregion

    #region Properties

    public int DeleteStartA
    {
      get;
      private set;
    }

    public int DeleteCountA
    {
      get;
      private set;
    }

    public int InsertStartB
    {
      get;
      private set;
    }

    public int InsertCountB
    {
      get;
      private set;
    }
    #endregion
  }

  #endregion

  #region DiffResult class

  /// <summary>
  /// The piece lists can be replaced after construction, but the block list reference cannot.
  /// </summary>
  internal class DiffResult
  {
    #region Constructors

    public DiffResult(StringList piecesOld, StringList piecesNew, IList<DiffBlock> blocks)
    {
      this.PiecesOld = piecesOld;
      this.PiecesNew = piecesNew;
      this.DiffBlocks = blocks;
    }
    #endregion

    #region Properties

    public StringList PiecesOld
    {
      get;
      set;
    }

    public StringList PiecesNew
    {
      get;
      set;
    }

    public IList<DiffBlock> DiffBlocks
    {
      get;
      private set;
    }
    #endregion
  }

  #endregion

  #region EditLengthResult class

  /// <summary>
  /// A plain mutable holder with no validation; any consistency between the start and end
  /// coordinates is up to whoever fills it.
  /// </summary>
  public class EditLengthResult
  {
    #region Properties

    public int EditLength
    {
      get;
      set;
    }

    public int StartX
    {
      get;
      set;
    }

    public int EndX
    {
      get;
      set;
    }

    public int StartY
    {
      get;
      set;
    }

    public int EndY
    {
      get;
      set;
    }

    public Edit LastEdit
    {
      get;
      set;
    }
    #endregion
  }

  #endregion

  #region ModificationData class

  /// <summary>
  /// Each constructor sets only one source, so either RawData or Pieces is null depending on which
  /// overload was used; HashedPieces and Modifications stay null until assigned.
  /// </summary>
  internal class ModificationData
  {
    #region Constructors

    public ModificationData(string str)
    {
      RawData = str;
    }

    public ModificationData(StringList stringList)
    {
      Pieces = stringList;
    }
    #endregion

    #region Properties

    public int[] HashedPieces
    {
      get;
      set;
    }

    public string RawData
    {
      get;
      private set;
    }

    public bool[] Modifications
    {
      get;
      set;
    }

    public StringList Pieces
    {
      get;
      set;
    }
    #endregion
  }

  #endregion

  #region RangeData class

  internal class RangeData : IDisposable
  {
    #region Constructors

    /// <summary>
    /// Both dimensions must be at least 1; zero or negative values throw before any field is set or
    /// the cell array is allocated.
    /// </summary>
    public RangeData(int rows, int columns, CompareDirection direction,
      long sessionId, bool ignoreEmptyRowsColumns, bool ignoreFormulas,
      bool ignoreFormat, MarkDiffType markDiffType)
    {
      if (rows <= 0)
      {
        throw new ArgumentException("Rows cannot be less than or equal to zero.", "rows");
      }

      if (columns <= 0)
      {
        throw new ArgumentException("Columns cannot be less than or equal to zero.", "columns");
      }

      this.rows = rows;
      this.columns = columns;
      this.direction = direction;
      this.sessionId = sessionId;
      this.ignoreEmptyRowsColumns = ignoreEmptyRowsColumns;
      this.ignoreFormulas = ignoreFormulas;
      this.ignoreFormat = ignoreFormat;
      this.markDiffType = markDiffType;

      this.rangeData = new CellArray(this.rows, this.columns, markDiffType);
    }
    #endregion

    #region IDisposable Members

    /// <summary>
    /// Only the first call clears anything, so repeated Dispose calls are harmless.
    /// </summary>
    public void Dispose()
    {
      if (!this.disposed)
      {
        this.disposed = true;
        this.Clear(true);
      }

      GC.SuppressFinalize(this);
    }
    #endregion

    #region Properties

    public CompareDirection Direction
    {
      get { return this.direction; }
    }

    public int Rows
    {
      get { return this.rows; }
    }

    public int Columns
    {
      get { return this.columns; }
    }

    public bool IsMemoryBuffer
    {
      get { return this.useMemoryBuffer; }
    }

    /// <summary>
    /// In memory-buffer mode the buffer is turned into a string, then emptied and dropped, so a
    /// second read throws; in list mode every read rebuilds the text from the list.
    /// </summary>
    public string Text
    {
      get
      {
        if (this.useMemoryBuffer)
        {
          if (this.textBuffer == null)
          {
            throw new ApplicationException("The text buffer is empty.");
          }

          // Full collections before and after the conversion try to free room, since the builder
          // and the new string briefly coexist.
          GC.Collect();
          GC.WaitForPendingFinalizers();

          this.plainText = this.textBuffer.ToString();
          this.textBuffer.Clear();
          this.textBuffer = null;

          GC.Collect();
          GC.WaitForPendingFinalizers();
        }
        else
        {
          this.plainText = this.stringList.GetAllText();
        }

        return this.plainText;
      }
    }

    public StringList TextLines
    {
      get
      {
        return this.stringList;
      }
    }

    public CellArray Range
    {
      get { return this.rangeData; }
    }
    #endregion

    #region Public Methods

    public void BeginWrite()
    {
      // Memory-buffer mode is assumed until the StringList is created, so any exception on the way
      // leaves the object writing to the StringBuilder fallback.
      this.useMemoryBuffer = true;

      try
      {
        this.lineBuffer.Clear();

        if (this.stringList != null)
        {
          // Disposing the previous list lets BeginWrite be called again for a fresh pass.
          this.stringList.Dispose();
        }

        this.stringList = new StringList(true);

        this.useMemoryBuffer = false;
      }
      catch (Exception)
      {
        // Only reached when list setup throws; the StringBuilder then holds all rows in one block.
        this.textBuffer = new StringBuilder(defaultBufferCapacity);

        return;
      }
    }

    /// <summary>
    /// Writes one cell into the current line: a '\0' separator before every cell after the first of
    /// a row, then the value with embedded '\n' turned into spaces, then the formula and format,
    /// each after a space, unless ignored or empty. For row 3 with cells "a\nb" and "c" plus
    /// formula "=X", formulas not ignored, the line becomes "a b\0c =X".
    /// </summary>
    public void AddData(int row, int column, string value, string formula, string format)
    {
      // Set when row differs from the previous call, meaning a new row has started; only then is
      // no cell separator written.
      bool newRow = false;

      // currentRow starts at -1, so the first call with any other row number counts as a new row.
      // AddEOR does not reset it, so consecutive rows need different numbers for their first cells
      // to go without a separator.
      if (this.currentRow != row)
      {
        newRow = true;
        this.currentRow = row;
      }
      else
      {
        if (this.useMemoryBuffer)
        {
          this.textBuffer.Append(cellSeparator);
        }
        else
        {
          this.lineBuffer.Append(cellSeparator);
        }
      }

      string[] values;

      if (!string.IsNullOrEmpty(value))
      {
        values = value.Split('\n');

        string valuePart;

        for (int i = 0; i < values.Length; i++)
        {
          valuePart = values[i];

          // The flag only affects the first part; parts after the first always get a preceding
          // space, whichever branch runs.
          if (!newRow)
          {
            if (i > 0)
            {
              if (this.useMemoryBuffer)
              {
                this.textBuffer.Append(lineSeparator);
              }
              else
              {
                this.lineBuffer.Append(lineSeparator);
              }
            }
          }
          else newRow = false;

          if (this.useMemoryBuffer)
          {
            this.textBuffer.Append(valuePart);
          }
          else
          {
            this.lineBuffer.Append(valuePart);
          }
        }
      }
      else if (newRow)
      {
        newRow = false;
      }

      if (!this.ignoreFormulas)
      {
        if (!string.IsNullOrEmpty(formula))
        {
          if (this.useMemoryBuffer)
          {
            this.textBuffer.Append(lineSeparator);
            this.textBuffer.Append(formula);
          }
          else
          {
            this.lineBuffer.Append(lineSeparator);
            this.lineBuffer.Append(formula);
          }
        }
      }

      if (!this.ignoreFormat)
      {
        if (!string.IsNullOrEmpty(format))
        {
          if (this.useMemoryBuffer)
          {
            this.textBuffer.Append(lineSeparator);
            this.textBuffer.Append(format);
          }
          else
          {
            this.lineBuffer.Append(lineSeparator);
            this.lineBuffer.Append(format);
          }
        }
      }
    }

    /// <summary>
    /// Ends the current row: in buffer mode a newline is appended, while in list mode the assembled
    /// line becomes one list entry and the line buffer is emptied for the next row.
    /// </summary>
    public void AddEOR()
    {
      if (this.useMemoryBuffer)
      {
        this.textBuffer.Append(Environment.NewLine);
      }
      else
      {
        this.stringList.AppendLine(this.lineBuffer.ToString());
        this.lineBuffer.Clear();
      }
    }

    /// <summary>
    /// Without disposing, only the text storage is released and the cell array survives; with
    /// disposing, the cell array is also disposed and the dimensions drop to zero.
    /// </summary>
    public void Clear(bool disposing)
    {
      if (this.useMemoryBuffer)
      {
        if (this.textBuffer != null)
        {
          this.textBuffer.Clear();
        }
      }
      else if (this.stringList != null)
      {
        // Nulling the list means TextLines returns null afterwards until BeginWrite runs again.
        this.stringList.Dispose();
        this.stringList = null;
      }

      if (disposing)
      {
        if (this.rangeData != null)
        {
          this.rangeData.Dispose();
          this.rangeData = null;
        }

        this.rows = 0;
        this.columns = 0;
      }
    }
    #endregion

    #region Private Variables

    /// <summary>
    /// Initial capacity of the fallback StringBuilder, in characters.
    /// </summary>
    private const int defaultBufferCapacity = 1024000;

    private bool disposed = false;

    private int rows;

    private int columns;

    private StringBuilder textBuffer;
    private CellArray rangeData;

    private const string textFileName = "md_temp";

    private CompareDirection direction;

    private long sessionId;

    private int currentRow = -1;

    /// <summary>
    /// The null character marks cell boundaries within a line, separate from the spaces used inside
    /// a cell.
    /// </summary>
    private const char cellSeparator = '\0';

    private const char lineSeparator = ' ';

    private const char formulaSeparator = ' ';

    private const char formatSeparator = ' ';

    private bool ignoreEmptyRowsColumns;

    /// <summary>
    /// Both ignore flags are overwritten by the constructor, so these defaults never take effect.
    /// </summary>
    private bool ignoreFormulas = true;

    private bool ignoreFormat = true;

    private MarkDiffType markDiffType;

    /// <summary>
    /// Starts true, so Text works on the buffer before BeginWrite, where it throws because no
    /// buffer exists yet.
    /// </summary>
    private bool useMemoryBuffer = true;

    /// <summary>
    /// Collects one row's cells in list mode until AddEOR moves it into the StringList.
    /// </summary>
    private StringBuilder lineBuffer = new StringBuilder();

    private StringList stringList;

    private string plainText = String.Empty;
    #endregion
  }

  #endregion
}
