/*
 * Runs as a hidden window process that compares spreadsheet ranges for a client window and talks
 * to it only through window messages. ParseArgs must run first: it registers the shared message
 * ids, opens the event log and fills the static Options from "/name=value" arguments. The client
 * then either sends WM_PROCESS_DOCUMENTS or, in batch mode, a WM_COPYDATA options payload, and
 * either one starts a worker thread that runs one or more CompareBuilder instances. The worker and
 * WndProc share state through static Interlocked flags and counters. When the work ends, the
 * result is marshalled back to the UI thread, reported to the client, and the application exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;  
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MakeDiffs
{
    public class MainForm : Form
    {
        /// <summary>
        /// Worker thread created by ProcessDocuments. The cancel handler and the exit handler test
        /// it to decide whether to exit at once or wait. Application_ApplicationExit sets it back
        /// to null.
        /// </summary>
        private Thread startThread;

        /// <summary>
        /// Makes MainForm_Shown hide the window only on its first Shown event, so a later explicit
        /// Show is not undone.
        /// </summary>
        private bool firstStart = true;

        /// <summary>
        /// Application event log with source "MakeDiffs", created in ParseArgs. While it is null,
        /// WriteToSysLog does nothing. Dispose sets it back to null.
        /// </summary>
        internal static EventLog SysLog;
        /// <summary>
        /// Set to 1 when StartWorker begins and back to 0 in StartWorkerComplete. It is only ever
        /// written through Interlocked.
        /// </summary>
        internal static long ProcessStarted;
        /// <summary>
        /// Set to 1 by the cancel message or on exit. StartWorker reads it to decide whether the
        /// run completed. Nothing in this class resets it to 0.
        /// </summary>
        internal static long ProcessCancelled;
        /// <summary>
        /// Reset to 0 at the start of each worker run and set to 1 when any compare task reports
        /// IsFailed.
        /// </summary>
        internal static long ProcessFailed; 
        /// <summary>
        /// Stamped with DateTime.Now.ToBinary() each time a worker run starts.
        /// </summary>
        internal static long SessionID;
        /// <summary>
        /// Number of batch compare tasks that have started but not yet completed. Task start and
        /// complete events raise and lower it, and StartWorker polls it until it reaches zero.
        /// </summary>
        internal static long ProcessBatchCounter;
        /// <summary>
        /// One options instance shared by every path. InitOptions sets the defaults, then ParseArgs
        /// and the WM_COPYDATA payload overwrite them, and the whole instance is passed to the
        /// worker thread.
        /// </summary>
        internal static MakeDiffsOptions Options;

        /// <summary>
        /// Compare instances created on the worker thread. ClearResources stops and disposes them
        /// and then empties the list.
        /// </summary>
        private List<CompareBuilder> compareBuilders = new List<CompareBuilder>();

        /// <summary>
        /// Standard Win32 message a process uses to pass a block of data to another window. Here it
        /// carries batch options in, and serialized errors out.
        /// </summary>
        internal const int WM_COPYDATA = 0x004A; // from winuser.h
        internal const int WM_USER = 0x0400;
        /// <summary>
        /// Private message in the WM_USER range: 0x0400 + 1001 = 2025. It asks this window to start
        /// processing the options it already has.
        /// </summary>
        internal const int WM_PROCESS_DOCUMENTS = WM_USER + 1001;
        /// <summary>
        /// 0x0400 + 1002 = 2026. It asks this window to announce its handle back to the client.
        /// </summary>
        internal const int WM_REQUEST_OPTIONS = WM_USER + 1002;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Does not subscribe to the exit or unhandled-exception events, unlike the constructor
        /// that takes arguments.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            InitOptions();
        }

        /// <summary>
        /// The args are not read here. The caller passes them to ParseArgs separately, and
        /// ParseArgs also registers the message ids that WndProc compares against.
        /// </summary>
        public MainForm(string[] args)
        {
            InitializeComponent();

            Application.ApplicationExit += new System.EventHandler(this.Application_ApplicationExit);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            InitOptions();
        }

        /// <summary>
        /// Application_ApplicationExit may already have called ClearResources. Running it again
        /// finds an empty builder list and only the temp files that still remain.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClearResources();

                if (SysLog != null)
                {
                    SysLog.Close();
                    SysLog.Dispose();
                    // SysLog is static, so once it is cleared here every later WriteToSysLog call
                    // from any thread becomes a no-op.
                    SysLog = null;
                }

                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The native window is created with this fixed caption text, whatever the Form's Text
        /// property holds.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Caption = @"MakeDiffsExcelTool";
                return cp;
            }
        }

        /// <summary>
        /// Sets the defaults before any argument or message is parsed. Mode starts as Unknown, so
        /// ParseArgs must supply a recognized /mode or validation rejects the run. The four
        /// StatusColor defaults pair a colour with a label: removed rows blue "Unique", inserted
        /// rows red "Unique", modified green "Different", unchanged white "Matched".
        /// </summary>
        private void InitOptions()
        {
            Options.Mode = Utilities.MakeDifsModes.Unknown;
            Options.IncludeFormatting = false;
            Options.AddStatusLine = false;
            Options.AddStatusLabel = false;
            Options.CompareDirection = CompareDirection.ByRows;
            Options.IncludeHidden = true;
            Options.MarkCells = true;
            Options.CreateNewOutputFile = true;
            Options.DeletedColor = new StatusColor { Color = Color.Blue, Label = "Unique" };
            Options.InsertedColor = new StatusColor { Color = Color.Red, Label = "Unique" };
            Options.ModifiedColor = new StatusColor { Color = Color.Green, Label = "Different" };
            Options.UnchangedColor = new StatusColor { Color = Color.White, Label = "Matched" };
            Options.MarkDiffType = MarkDiffType.BottomBorder;
            Options.IgnoreEmptyRowsColumns = false;
            Options.IgnoreFormulas = true;
            Options.StatusLineIndex = 0;

            Options.MatchMode = MatchModes.BestMatch;

            // Both key column lists must exist before parsing, because the command-line and
            // WM_COPYDATA paths append to them with AddRange instead of assigning new lists.
            Options.KeyColumnIndexes1 = new List<int>();
            Options.KeyColumnIndexes2 = new List<int>();
            Options.SortRows = false;
            Options.TaskId = 0;

            Options.UseTPL = false;

            return;
        }

        /// <summary>
        /// The form is built minimized, borderless and absent from the taskbar. Hiding it on the
        /// first Shown leaves a window handle for messaging without any visible UI.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            if (firstStart)
            {
                firstStart = false;
                // Don't show initially
                this.Visible = false;
            }
        }

        /// <summary>
        /// Unwraps exactly one level of InnerException. An Aspose.Cells CellsException becomes a
        /// plain ApplicationException with the same message, and any other inner exception is
        /// returned as is. Without an inner exception, the argument comes back unchanged.
        /// StartWorker wraps failures as "Runtime error." with the real cause inside, so this
        /// recovers that cause before SendProgressData serializes it.
        /// </summary>
        private Exception GetWellKnownException(System.Exception e)
        {
            Exception ex = e;
            if (ex.InnerException != null)
            {
                if (ex.InnerException is Aspose.Cells.CellsException)
                    ex = new ApplicationException(ex.InnerException.Message);
                else ex = ex.InnerException;
            }

            return ex;
        }

        /// <summary>
        /// Stops any builder still busy before disposing it, then empties the list so a second call
        /// does nothing. It then deletes every "ValueList_*.bin" file in the user's temp folder,
        /// whichever process created it. A file that cannot be deleted, for example because it is
        /// still open, is skipped silently.
        /// </summary>
        private void ClearResources()
        {
            if (compareBuilders != null)
            {
                foreach (var compareBuilder in compareBuilders)
                {
                    if (compareBuilder.IsBusy)
                        compareBuilder.Stop();
                    compareBuilder.Dispose();
                }
                compareBuilders.Clear();
            }

            if (Directory.Exists(Path.GetTempPath()))
            {
                var files = Directory.GetFiles(Path.GetTempPath(), "ValueList_*.bin");
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        File.Delete(files[i]);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Answers the client's messages. Each handled message sets Result to 1, except the alive
        /// check, which returns the process id. Anything unrecognized goes to the default handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Utilities.WM_MAKEDIFFS_CANCEL)
            {
                // Cancel diff.
                Interlocked.Exchange(ref ProcessCancelled, 1);
                Interlocked.Exchange(ref Utilities.CancellationPending, 1);

                // Posted rather than sent, so the acknowledgement does not block this handler
                // waiting on the client.
                if (Options.ClientWindowHandle != IntPtr.Zero)
                    Utilities.PostMessage(Options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_RESPONSE_CANCEL, IntPtr.Zero, IntPtr.Zero);

                // If we don't have a thread or we do have a thread but it isn't running anymore
                if (startThread == null || (startThread != null && !startThread.IsAlive))
                {
                    // And it wasn't rollback
                    if (m.LParam.ToInt64() != (int)Utilities.MakeDifsModes.Rollback)
                        Utilities.SendMessage(Options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS,
                                              (IntPtr)(int)Utilities.MakeDifsProgressMessages.ExitImmediately,
                                              (IntPtr)(int)Utilities.MakeDifsExitCodes.ExitWithCancel);

                    // Exit immediately
                    Application.Exit();
                }
                //else wait for thread to exit by its own. 

                m.Result = (IntPtr)1;
            }
            else if (m.Msg == WM_PROCESS_DOCUMENTS)
            {
                // Starts the worker with the options collected so far from the command line.
                ProcessDocuments();

                m.Result = (IntPtr)1;
            }
            else if (m.Msg == WM_REQUEST_OPTIONS)
            {
                // WParam carries this window's handle, so the client learns where to direct its
                // WM_COPYDATA options and cancel requests.
                Utilities.SendMessage(Options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_LOADED, this.Handle, IntPtr.Zero);

                m.Result = (IntPtr)1;
            }
            else if (m.Msg == Utilities.WM_MAKEDIFFS_CHECK_ALIVE)
            {
                // The client gets this process's id as the message result, which proves the window
                // is alive and identifies which process owns it.
                m.Result = (IntPtr)(Utilities.GetCurrentProcessId());
            }
            else if (m.Msg == WM_COPYDATA)
            {
                // LParam points to a COPYDATASTRUCT in this process's address space, valid only
                // while the sender's SendMessage is in progress. Only copy type 0x000A is read.
                // Any other type is acknowledged with result 1 and ignored.
                var copyData = (Utilities.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(Utilities.COPYDATASTRUCT));
                int copyType = (int)copyData.dwData.ToInt64();
                if (copyType == 0x000A)
                {
                    // The string is read up to its first null character, ignoring cbData. It
                    // matches the UTF-16 text that SendProgressData itself sends with
                    // StringToHGlobalUni, and is then re-encoded as UTF-8 bytes for the SOAP
                    // parser.
                    var data = Marshal.PtrToStringAuto(copyData.lpData);
                    if (data != null && data.Length > 0)
                    {
                        try
                        {
                            Hashtable serializedOptions;
                            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(data)))
                            {
                                // The formatter accepts only the types OptionsBinder lists. Any
                                // other type in the payload throws, and the catch below reports it
                                // as an error.
                                var f = new System.Runtime.Serialization.Formatters.Soap.SoapFormatter(null, new StreamingContext(StreamingContextStates.CrossProcess));
                                f.Binder = new OptionsBinder();
                                // If the root object is not a Hashtable, the cast throws
                                // InvalidCastException, which takes the same error-and-exit path.
                                serializedOptions = (Hashtable)f.Deserialize(ms);
                            }

                            #region Options

                            // Every key is optional, and an absent key keeps the value from the
                            // command line or InitOptions. A value of the wrong type fails its
                            // cast. For example, "IncludeFormatting" sent as the string "true"
                            // throws and ends the process with an error.
                            if (serializedOptions.Contains("MasterFilePath"))
                                Options.MasterFilePath = (string)serializedOptions["MasterFilePath"];
                            if (serializedOptions.Contains("BatchFilePaths"))
                                Options.BatchFilePaths = (string[])serializedOptions["BatchFilePaths"];
                            if (serializedOptions.Contains("MasterSheetName"))
                                Options.MasterSheetName = (string)serializedOptions["MasterSheetName"];
                            if (serializedOptions.Contains("BatchSheetNames"))
                                Options.BatchSheetNames = (string[])serializedOptions["BatchSheetNames"];
                            if (serializedOptions.Contains("MasterRange"))
                                Options.MasterRange = (string)serializedOptions["MasterRange"];
                            if (serializedOptions.Contains("BatchRanges"))
                                Options.BatchRanges = (string[])serializedOptions["BatchRanges"];

                            if (serializedOptions.Contains("IncludeFormatting"))
                                Options.IncludeFormatting = (bool)serializedOptions["IncludeFormatting"];
                            if (serializedOptions.Contains("IncludeHidden"))
                                Options.IncludeHidden = (bool)serializedOptions["IncludeHidden"];

                            // Quotes are stripped and the text is compared without regard to case.
                            // Only "bycolumns" selects ByColumns, and any other text, including an
                            // empty string, selects ByRows.
                            if (serializedOptions.Contains("CompareDirection"))
                                Options.CompareDirection =
                                    ((string)serializedOptions["CompareDirection"]).Replace("\"", string.Empty).
                                        Equals("bycolumns", StringComparison.OrdinalIgnoreCase)
                                        ? CompareDirection.ByColumns
                                        : CompareDirection.ByRows;
                            if (serializedOptions.Contains("CreateNewOutputFile"))
                                Options.CreateNewOutputFile = (bool)serializedOptions["CreateNewOutputFile"];

                            // The colour is a packed ARGB int with alpha in the top byte. For
                            // example, -65536 is 0xFFFF0000, which gives opaque red. Only the
                            // colour is replaced, so the label set in InitOptions stays.
                            // "ExistsOnlyIn1Color" maps to DeletedColor and "ExistsOnlyIn2Color"
                            // maps to InsertedColor.
                            if (serializedOptions.Contains("ExistsOnlyIn1Color"))
                                Options.DeletedColor.Color = Color.FromArgb((int)serializedOptions["ExistsOnlyIn1Color"]);
                            if (serializedOptions.Contains("ExistsOnlyIn2Color"))
                                Options.InsertedColor.Color = Color.FromArgb((int)serializedOptions["ExistsOnlyIn2Color"]);
                            if (serializedOptions.Contains("ModifiedColor"))
                                Options.ModifiedColor.Color = Color.FromArgb((int)serializedOptions["ModifiedColor"]);
                            // Any text other than "fontColor" or "cellBackColor", compared without
                            // case, falls back to BottomBorder.
                            if (serializedOptions.Contains("MarkDiffType"))
                            {
                                string type = ((string)serializedOptions["MarkDiffType"]);
                                if (type.Equals("fontColor", StringComparison.OrdinalIgnoreCase))
                                    Options.MarkDiffType = MarkDiffType.FontColor;
                                else if (type.Equals("cellBackColor", StringComparison.OrdinalIgnoreCase))
                                    Options.MarkDiffType = MarkDiffType.CellBackColor;
                                else
                                    Options.MarkDiffType = MarkDiffType.BottomBorder;
                            }
                            if (serializedOptions.Contains("IgnoreEmptyRowsColumns"))
                                Options.IgnoreEmptyRowsColumns = (bool)serializedOptions["IgnoreEmptyRowsColumns"];
                            if (serializedOptions.Contains("IgnoreFormulas"))
                                Options.IgnoreFormulas = (bool)serializedOptions["IgnoreFormulas"];
                            if (serializedOptions.Contains("IgnoreLeadTrailSpaces"))
                                Options.IgnoreLeadTrailSpaces = (bool)serializedOptions["IgnoreLeadTrailSpaces"];

                            // The codes read as sums: 9 is 1 plus 8, 10 is 2 plus 8 and 12 is 4
                            // plus 8, each adding KeyColumns to the base mode of 1, 2 or 4. Every
                            // other value, including 0 and 8, selects OneToOne.
                            if (serializedOptions.Contains("MatchMode"))
                            {
                                int mm = (int)serializedOptions["MatchMode"];
                                switch (mm)
                                {
                                    case 1:
                                        Options.MatchMode = MatchModes.FirstMatch;
                                        break;
                                    case 2:
                                        Options.MatchMode = MatchModes.BestMatch;
                                        break;
                                    case 4:
                                        Options.MatchMode = MatchModes.FullMatchOnly;
                                        break;
                                    case 9:
                                        Options.MatchMode = MatchModes.FirstMatch | MatchModes.KeyColumns;
                                        break;
                                    case 10:
                                        Options.MatchMode = MatchModes.BestMatch | MatchModes.KeyColumns;
                                        break;
                                    case 12:
                                        Options.MatchMode = MatchModes.FullMatchOnly | MatchModes.KeyColumns;
                                        break;
                                    default:
                                        Options.MatchMode = MatchModes.OneToOne;
                                        break;
                                }
                            }

                            // The comma list is parsed leniently. Entries that int.TryParse
                            // rejects are dropped, and surrounding spaces are accepted. For
                            // example, "1, x,3" yields [1, 3]. In batch mode the same list applies
                            // to both sides.
                            if (serializedOptions.Contains("KeyColumnIndexes"))
                            {
                                string indxs = ((string)serializedOptions["KeyColumnIndexes"]);
                                var list = new List<int>();
                                if (!string.IsNullOrEmpty(indxs))
                                {
                                    int indx;
                                    string[] parts = indxs.Split(',');
                                    for (int i = 0; i < parts.Length; i++)
                                    {
                                        if (int.TryParse(parts[i], out indx))
                                            list.Add(indx);
                                    }
                                }
                                // AddRange appends, so a later options message adds its indexes
                                // after those already held instead of replacing them.
                                Options.KeyColumnIndexes1.AddRange(list);
                                Options.KeyColumnIndexes2.AddRange(list);
                            }
                            if (serializedOptions.Contains("SortRows"))
                                Options.SortRows = (bool)serializedOptions["SortRows"];

                            #endregion Options

                            // Removes absolute-reference markers, so "$A$1:$C$10" becomes
                            // "A1:C10".
                            if (!string.IsNullOrEmpty(Options.MasterRange))
                                Options.MasterRange = Options.MasterRange.Replace("$", "");

                            #region Validation

                            // The master file, sheet and range must be non-empty, and each batch
                            // array must be non-null with at least one element. The three batch
                            // arrays are not compared with each other for length.
                            if (string.IsNullOrEmpty(Options.MasterFilePath))
                                throw new ArgumentException("The 'MasterFilePath' option is empty.", "masterFilePath");
                            if (string.IsNullOrEmpty(Options.MasterSheetName))
                                throw new ArgumentException("The 'MasterSheetName' option is empty.", "masterSheetName");
                            if (string.IsNullOrEmpty(Options.MasterRange))
                                throw new ArgumentException("The 'MasterRange' option is empty.", "masterRange");
                            if (Options.BatchFilePaths == null)
                                throw new ArgumentException("The 'BatchFilePaths' option is 'null'.", "batchFilePaths");
                            if (Options.BatchSheetNames == null)
                                throw new ArgumentException("The 'BatchSheetNames' option is 'null'.", "batchSheetNames");
                            if (Options.BatchRanges == null)
                                throw new ArgumentException("The 'BatchRanges' option is 'null'.", "batchRanges");

                            if (Options.BatchFilePaths.Length == 0) throw new ArgumentException("The 'BatchFilePaths' option is empty.", "length");
                            if (Options.BatchSheetNames.Length == 0) throw new ArgumentException("The 'BatchSheetNames' option is empty.", "length");
                            if (Options.BatchRanges.Length == 0) throw new ArgumentException("The 'BatchRanges' option is empty.", "length");

                            // Strips "$" from each batch range as was done for the master range. A
                            // null element throws here and is reported through the catch.
                            for (int i = 0; i < Options.BatchRanges.Length; i++)
                                Options.BatchRanges[i] = Options.BatchRanges[i].Replace("$", "");

                            if (Options.CompareDirection == CompareDirection.None)
                                throw new ArgumentException("The 'CompareDirection' option is not set.", "compareDirection");
                            // The Hashtable carries no Mode key, so Batch must already have come
                            // from "/mode=batch" on the command line.
                            if (Options.Mode != Utilities.MakeDifsModes.Batch)
                                throw new ArgumentException("Wrong comparing mode.", "mode");

                            #endregion Validation

                            // Batch work is always run in parallel. The worker starts directly
                            // from this message, with no separate WM_PROCESS_DOCUMENTS needed.
                            Options.MultiThreaded = true;
                            ProcessDocuments();
                        }
                        catch (Exception e)
                        {
                            // Any parse, cast or validation failure is sent to the client as a
                            // serialized exception, and the process then exits without doing any
                            // comparison.
                            SendProgressData(Options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, e);
                            Application.Exit();
                        }
                    }
                }

                // The payload is acknowledged with 1 whether it was processed, ignored or failed.
                // Failures are reported separately through the error data.
                m.Result = (IntPtr)1;
            }
            else
            {
                // Pass message to default handler.
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Runs when the application exits. Builders are stopped and temp files removed first, then
        /// a still-running worker gets the cancel flags and up to 5000 ms to finish before it is
        /// aborted. The client is told about the exit last.
        /// </summary>
        private void Application_ApplicationExit(object sender, System.EventArgs e)
        {
            ClearResources();

            if (startThread != null)
            {
                try
                {
                    // Is our thread still working?
                    if (startThread.IsAlive)
                    {
                        Interlocked.Exchange(ref ProcessCancelled, 1);
                        Interlocked.Exchange(ref Utilities.CancellationPending, 1);

                        // Wait up to five seconds until the thread exits
                        startThread.Join(5000);

                        // If it isn't yet, end it by brute force
                        if (startThread.IsAlive)
                        {
                            startThread.Abort();
                        }
                    }
                }
                finally
                {
                    // Cleared in finally so the handle is released even if Join or Abort throws.
                    startThread = null;
                }
            }

            // SendMessage blocks until the client has handled the exit notice.
            if (Options.ClientWindowHandle != IntPtr.Zero)
                Utilities.SendMessage(Options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_EXIT, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Logs the message when the event log is available and otherwise shows it in a box owned
        /// by this form. The application exits either way. A non-Exception exception object
        /// produces no message, but the application still exits.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                if (SysLog != null) WriteToSysLog(ex.Message, EventLogEntryType.Error);
                else MessageBox.Show(this, ex.Message, Utilities.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            Application.Exit();
        }

        /// <summary>
        /// Static so the worker thread and UI code can both call it. Locking on the log object
        /// keeps writes from different threads one at a time. Failures to write are swallowed so
        /// logging can never raise a new error.
        /// </summary>
        internal static void WriteToSysLog(string text, EventLogEntryType entryType)
        {
            if (SysLog != null)
                lock (SysLog)
                {
                    try
                    {
                        SysLog.WriteEntry(text, entryType);
                    }
                    catch (Exception)
                    {
                        // Do nothing (exception "Efficient native stack for thread was not created.")
                    }
                }
        }

        /// <summary>
        /// An empty array shows a message box and returns false without exiting, leaving the caller
        /// to decide. A null array passes that check but fails in the foreach, which lands in the
        /// catch below. Any other failure logs or reports the error, calls Application.Exit and
        /// returns false. True means the options are valid for the chosen mode and the Aspose
        /// license is set.
        /// </summary>
        public bool ParseArgs(string[] args)
        {
            if (args != null && args.Length == 0)
            {
                MessageBox.Show(this, "Wrong command line.", Utilities.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }

            // Set up messages
            Utilities.WM_MAKEDIFFS_LOADED = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_LOADED");
            // RegisterWindowMessage returns the same id in every process for the same name, so the
            // client, registering the same strings, gets matching message numbers. These must be
            // set before WndProc can recognize cancel or alive checks.
            Utilities.WM_MAKEDIFFS_EXIT = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_EXIT");
            Utilities.WM_MAKEDIFFS_CANCEL = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_CANCEL");
            Utilities.WM_MAKEDIFFS_PROGRESS = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_PROGRESS");
            Utilities.WM_MAKEDIFFS_RESPONSE_CANCEL = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_RESPONSE_CANCEL");
            Utilities.WM_MAKEDIFFS_RESULTS_READY = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_RESULTS_READY");
            Utilities.WM_MAKEDIFFS_WORKBOOK_READY = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_WORKBOOK_READY");
            Utilities.WM_MAKEDIFFS_CHECK_ALIVE = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_CHECK_ALIVE");
            Utilities.WM_MAKEDIFFS_ROLLBACK_DONE = Utilities.RegisterWindowMessage("WM_MAKEDIFFS_ROLLBACK_DONE");

            // Set up log
            try
            {
                // Creating an event source usually needs administrative rights. If this fails, the
                // error is ignored, and SysLog can stay non-null without a Source, so later writes
                // fail quietly inside WriteToSysLog.
                SysLog = new System.Diagnostics.EventLog();
                SysLog.BeginInit();
                if (!System.Diagnostics.EventLog.SourceExists("MakeDiffs"))
                    System.Diagnostics.EventLog.CreateEventSource("MakeDiffs", "Application");
                SysLog.EndInit();
                SysLog.Source = "MakeDiffs";
                SysLog.Log = "Application";
            }
            catch (Exception)
            {
                // Do nothing
            }

            try
            {
                // Each argument is matched by case-insensitive prefix at position 0, and its value
                // has every double quote removed. Unknown arguments are ignored, and a repeated
                // name overwrites the earlier value. For example, /range1="$A$1:$B$5" stores
                // $A$1:$B$5.
                foreach (string arg in args)
                {
                    if (arg.IndexOf("/mode=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // A mode that matches none of the three names leaves Mode unchanged. For
                        // non-batch runs that means Unknown, which is rejected below.
                        string mode = arg.Substring("/mode=".Length);
                        mode = mode.Replace("\"", string.Empty);
                        if (mode.Equals(Utilities.MakeDifsModes.Comparing.ToString(), StringComparison.OrdinalIgnoreCase))
                            Options.Mode = Utilities.MakeDifsModes.Comparing;
                        else if (mode.Equals(Utilities.MakeDifsModes.Rollback.ToString(), StringComparison.OrdinalIgnoreCase))
                            Options.Mode = Utilities.MakeDifsModes.Rollback;
                        else if(mode.Equals(Utilities.MakeDifsModes.Batch.ToString(), StringComparison.OrdinalIgnoreCase))
                            Options.Mode = Utilities.MakeDifsModes.Batch;
                    }
                    else if (arg.IndexOf("/parent=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string clw = arg.Substring("/parent=".Length);
                        // The handle must be a decimal integer. A non-numeric value throws
                        // FormatException, and because the handle is still zero, the catch can
                        // only log it.
                        Options.ClientWindowHandle = (IntPtr)Int64.Parse(clw.Replace("\"", string.Empty));
                    }
                    else if (arg.IndexOf("/filePath1=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Options.FilePath1 = arg.Substring("/filePath1=".Length);
                        Options.FilePath1 = Options.FilePath1.Replace("\"", string.Empty);
                    }
                    else if (arg.IndexOf("/filePath2=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Options.FilePath2 = arg.Substring("/filePath2=".Length);
                        Options.FilePath2 = Options.FilePath2.Replace("\"", string.Empty);
                    }
                    else if (arg.IndexOf("/sheetName1=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Options.SheetName1 = arg.Substring("/sheetName1=".Length);
                        Options.SheetName1 = Options.SheetName1.Replace("\"", string.Empty);
                    }
                    else if (arg.IndexOf("/sheetName2=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Options.SheetName2 = arg.Substring("/sheetName2=".Length);
                        Options.SheetName2 = Options.SheetName2.Replace("\"", string.Empty);
                    }
                    else if (arg.IndexOf("/range1=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Options.Range1 = arg.Substring("/range1=".Length);
                        Options.Range1 = Options.Range1.Replace("\"", string.Empty);
                    }
                    else if (arg.IndexOf("/range2=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Options.Range2 = arg.Substring("/range2=".Length);
                        Options.Range2 = Options.Range2.Replace("\"", string.Empty);
                    }
                    else if (arg.IndexOf("/includeFormatting=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string includeFormatting = arg.Substring("/includeFormatting=".Length);
                        // bool.Parse accepts "true" or "false" in any case. Other text throws
                        // FormatException and aborts startup through the catch. The other boolean
                        // switches below behave the same way.
                        Options.IncludeFormatting = bool.Parse(includeFormatting.Replace("\"", string.Empty));
                    }
                    else if (arg.IndexOf("/includeHidden=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string includeHidden = arg.Substring("/includeHidden=".Length);
                        Options.IncludeHidden = bool.Parse(includeHidden.Replace("\"", string.Empty));
                    }
                    else if (arg.IndexOf("/compareDirection=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string compareDirection = arg.Substring("/compareDirection=".Length);
                        Options.CompareDirection =
                            compareDirection.Replace("\"", string.Empty).Equals("bycolumns", StringComparison.OrdinalIgnoreCase) ?
                            CompareDirection.ByColumns :
                            CompareDirection.ByRows;
                    }
                    else if (arg.IndexOf("/addStatusLine=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string addStatusLine = arg.Substring("/addStatusLine=".Length);
                        Options.AddStatusLine = bool.Parse(addStatusLine.Replace("\"", string.Empty));
                    }
                    else if (arg.IndexOf("/addStatusLabel=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string addStatusLabel = arg.Substring("/addStatusLabel=".Length);
                        Options.AddStatusLabel = bool.Parse(addStatusLabel.Replace("\"", string.Empty));

                        Trace.WriteLine("Ixnenex AddStatusLabel = " + Options.AddStatusLabel.ToString());
                    }
                    else if (arg.IndexOf("/markCells=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string markCells = arg.Substring("/markCells=".Length);
                        Options.MarkCells = bool.Parse(markCells.Replace("\"", string.Empty));
                    }
                    else if (arg.IndexOf("/createNewOutputFile=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string createNewOutputFile = arg.Substring("/createNewOutputFile=".Length);
                        Options.CreateNewOutputFile = bool.Parse(createNewOutputFile.Replace("\"", string.Empty));
                    }
                    else if (arg.IndexOf("/deletedColor=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Unlike the WM_COPYDATA path, the command line replaces the whole
                        // StatusColor with a new one and a fixed label. int.Parse failures abort
                        // startup.
                        Options.DeletedColor = new StatusColor { 
                            Color = Color.FromArgb(int.Parse(arg.Substring("/deletedColor=".Length).Replace("\"", string.Empty)))
                            , Label = "Unique"
                        };
                    }
                    else if (arg.IndexOf("/insertedColor=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Options.InsertedColor = new StatusColor { Color = Color.FromArgb(int.Parse(arg.Substring("/insertedColor=".Length).Replace("\"", string.Empty)))
                        , Label = "Unique"};
                    }
                    else if (arg.IndexOf("/modifiedColor=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Options.ModifiedColor = new StatusColor { Color = Color.FromArgb(int.Parse(arg.Substring("/modifiedColor=".Length).Replace("\"", string.Empty)))
                        , Label = "Different"};
                    }
                    else if (arg.IndexOf("/markDiffType=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Any text other than "fontColor" or "cellBackColor", compared without
                        // case, falls back to BottomBorder.
                        string type = arg.Substring("/markDiffType=".Length).Replace("\"", string.Empty);
                        if(type.Equals("fontColor", StringComparison.OrdinalIgnoreCase))
                            Options.MarkDiffType = MarkDiffType.FontColor;
                        else if (type.Equals("cellBackColor", StringComparison.OrdinalIgnoreCase))
                            Options.MarkDiffType = MarkDiffType.CellBackColor;
                        else
                            Options.MarkDiffType = MarkDiffType.BottomBorder;
                    }
                    else if (arg.IndexOf("/ignoreEmptyRowsColumns=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string ignoreEmptyRowsColumns = arg.Substring("/ignoreEmptyRowsColumns=".Length);
                        Options.IgnoreEmptyRowsColumns = bool.Parse(ignoreEmptyRowsColumns.Replace("\"", string.Empty));
                    }
                    else if (arg.IndexOf("/ignoreFormulas=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string ignoreFormulas = arg.Substring("/ignoreFormulas=".Length);
                        Options.IgnoreFormulas = bool.Parse(ignoreFormulas.Replace("\"", string.Empty));
                    }
                    else if (arg.IndexOf("/ignoreLeadTrailSpaces=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string ignoreLeadTrailSpaces = arg.Substring("/ignoreLeadTrailSpaces=".Length);
                        Options.IgnoreLeadTrailSpaces = bool.Parse(ignoreLeadTrailSpaces.Replace("\"", string.Empty));
                    }
                    else if (arg.IndexOf("/hiddenSheetName1=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string hiddenSheetName1 = arg.Substring("/hiddenSheetName1=".Length);
                        Options.HiddenSheetName1 = hiddenSheetName1.Replace("\"", string.Empty);
                    }
                    else if (arg.IndexOf("/hiddenSheetName2=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string hiddenSheetName2 = arg.Substring("/hiddenSheetName2=".Length);
                        Options.HiddenSheetName2 = hiddenSheetName2.Replace("\"", string.Empty);
                    }
                    else if (arg.IndexOf("/matchMode=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // The value is compared as exact text, so "09" or " 2" does not match and
                        // selects OneToOne. The numeric codes mirror the ones accepted in the
                        // WM_COPYDATA options.
                        string matchMode = arg.Substring("/matchMode=".Length).Replace("\"", string.Empty);
                        if (matchMode.Equals("1"))
                            Options.MatchMode = MatchModes.FirstMatch;
                        else if (matchMode.Equals("2")) // Toggle MatchModes.BestMatch
                            Options.MatchMode = MatchModes.BestMatch;
                        else if (matchMode.Equals("4")) // Toggle MatchModes.FullMatchOnly
                            Options.MatchMode = MatchModes.FullMatchOnly;
                        else if (matchMode.Equals("9")) // Toggle MatchModes.KeyColumns
                            Options.MatchMode = MatchModes.FirstMatch | MatchModes.KeyColumns;
                        else if (matchMode.Equals("10")) // Toggle MatchModes.BestMatch and Toggle MatchModes.KeyColumns
                            Options.MatchMode = MatchModes.BestMatch | MatchModes.KeyColumns;
                        else if (matchMode.Equals("12")) // Toggle MatchModes.FullMatchOnly and Toggle MatchModes.KeyColumns
                            Options.MatchMode = MatchModes.FullMatchOnly | MatchModes.KeyColumns;
                        else
                            Options.MatchMode = MatchModes.OneToOne;
                    }
                    else if (arg.IndexOf("/keyColumnIndexes1=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Side 1 and side 2 get separate lists here, each parsed leniently.
                        // Non-integers are dropped, so "2,a,5" adds [2, 5].
                        string indxs1 = arg.Substring("/keyColumnIndexes1=".Length).Replace("\"", string.Empty);
                        var list = new List<int>();
                        if (!string.IsNullOrEmpty(indxs1))
                        {
                            int indx1;
                            string[] parts = indxs1.Split(',');
                            foreach (var item in parts)
                            {
                                if (int.TryParse(item, out indx1))
                                    list.Add(indx1);
                            }
                        }
                        Options.KeyColumnIndexes1.AddRange(list);
                    }
                    else if (arg.IndexOf("/keyColumnIndexes2=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string indxs2 = arg.Substring("/keyColumnIndexes2=".Length).Replace("\"", string.Empty);
                        var list = new List<int>();
                        if (!string.IsNullOrEmpty(indxs2))
                        {
                            foreach (var item in indxs2.Split(','))
                            {
                                int indx2;
                                if (int.TryParse(item, out indx2))
                                    list.Add(indx2);
                            }
                        }
                        Options.KeyColumnIndexes2.AddRange(list);
                    }
                    else if (arg.IndexOf("/sortRows=", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string sortRows = arg.Substring("/sortRows=".Length);
                        Options.SortRows = bool.Parse(sortRows.Replace("\"", string.Empty));
                    }
                }

                // A client window is required in every mode, batch included, because all results
                // and errors are reported to it.
                if (Options.ClientWindowHandle == IntPtr.Zero)
                    throw new ArgumentException("The 'parent' option doesn't exists in the command line.", "parent");

                // Non-batch runs must be complete from the command line alone, so every required
                // field is checked here. Batch fields arrive later through WM_COPYDATA.
                if (Options.Mode != Utilities.MakeDifsModes.Batch)
                {
                    if (!string.IsNullOrEmpty(Options.Range1))
                        Options.Range1 = Options.Range1.Replace("$", "");
                    if (!string.IsNullOrEmpty(Options.Range2))
                        Options.Range2 = Options.Range2.Replace("$", "");

                    if (string.IsNullOrEmpty(Options.SheetName1))
                        throw new ArgumentException("The 'SheetName1' option is empty.", "sheetName1");
                    if (string.IsNullOrEmpty(Options.SheetName2))
                        throw new ArgumentException("The 'SheetName2' option is empty.", "sheetName2");
                    if (Options.CompareDirection == CompareDirection.None)
                        throw new ArgumentException("The 'CompareDirection' option is not set.", "compareDirection");
                    if (string.IsNullOrEmpty(Options.Range1))
                        throw new ArgumentException("The 'Range1' option is empty.", "range1");
                    if (string.IsNullOrEmpty(Options.Range2))
                        throw new ArgumentException("The 'Range2' option is empty.", "range2");
                    if (Options.Mode != Utilities.MakeDifsModes.Comparing && Options.Mode != Utilities.MakeDifsModes.Rollback)
                        throw new ArgumentException("Unknown mode.", "mode");
                    // When either side has key columns, both must have the same count. For
                    // example, "1,2" against "3" is rejected.
                    if (Options.KeyColumnIndexes1.Count > 0 || Options.KeyColumnIndexes2.Count > 0)
                        if (Options.KeyColumnIndexes1.Count != Options.KeyColumnIndexes2.Count)
                            throw new ArgumentException("The 'KeyColumnIndexes1' and 'KeyColumnIndexes2' options should have the same number of elements.", "KeyColumnIndexes");

                    if (Options.Mode == Utilities.MakeDifsModes.Comparing)
                    {
                        // We have to check whether it is real new diff and not just to open an existing one.
                        if (string.IsNullOrEmpty(Options.FilePath1))
                            throw new ArgumentException("The 'FilePath1' option is empty.", "filePath1");
                        if (string.IsNullOrEmpty(Options.FilePath2))
                            throw new ArgumentException("The 'FilePath2' option is empty.", "filePath2");

                        // Comparing of different file in one workbk is not multithreading because of access conflict.
                        if(Options.FilePath1.Equals(Options.FilePath2, StringComparison.OrdinalIgnoreCase))
                            Options.MultiThreaded = false;
                        else
                            Options.MultiThreaded = true;
                    }
                    else if (Options.Mode == Utilities.MakeDifsModes.Rollback)
                    {
                        // Rollback needs only one of the two paths, and always runs
                        // single-threaded.
                        if (string.IsNullOrEmpty(Options.FilePath1) && string.IsNullOrEmpty(Options.FilePath2))
                            throw new ArgumentException("The 'FilePath1' and 'FilePath2' arguments are empty.");
                        Options.MultiThreaded = false;
                    }

                    // When no status line is requested, cell marking is forced on, so differences
                    // still get marked in the cells.
                    if (!Options.AddStatusLine)
                        Options.MarkCells = true;
                }
                else
                {
                    // Batch mode is always multithreaded. Its batch-specific options are validated
                    // when the WM_COPYDATA payload arrives.
                    Options.MultiThreaded = true;
                }

                // Set Aspose license
                var license = new Aspose.Cells.License();
                // The license is loaded by file name. If loading throws, the catch below reports
                // the error and startup ends.
                license.SetLicense("Aspose.Cells.lic");

                return true;
            }
            catch (Exception e)
            {
                // With a client handle, the error is sent to the client as serialized data.
                // Without one, it can only go to the event log.
                if(Options.ClientWindowHandle != IntPtr.Zero)
                    SendProgressData(Options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, e);
                else WriteToSysLog(e.Message, EventLogEntryType.Error);

                Application.Exit();
            }

            return false;
        }

        /// <summary>
        /// Starts the worker thread with the shared Options, then tells the client this window has
        /// loaded. Batch mode posts the notice without waiting and puts the Batch mode value in
        /// LParam. Other modes send it and wait for the client to return. A failure to start is
        /// reported to the client, and the process exits.
        /// </summary>
        private void ProcessDocuments()
        {
            try
            {
                // Set up and start a background task
                this.startThread = new Thread(StartWorker);
                
                // The worker runs at the highest thread priority.
                this.startThread.Priority = ThreadPriority.Highest;

                this.startThread.Start(Options);

                if(Options.Mode == Utilities.MakeDifsModes.Batch)
                    Utilities.PostMessage(Options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_LOADED, this.Handle, (IntPtr)(int)Utilities.MakeDifsModes.Batch);
                else
                    Utilities.SendMessage(Options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_LOADED, this.Handle, IntPtr.Zero);

            }
            catch (Exception e)
            {
                SendProgressData(Options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, e);
                Application.Exit();
            }
        }

        /// <summary>
        /// Signature used to marshal the worker's outcome onto the UI thread through Invoke.
        /// </summary>
        private delegate void StartWorkerComplete_EventHandler(object state, bool cancelled, bool aborted);
        /// <summary>
        /// Runs on the background thread. It creates the compare instances, runs them, and hands
        /// StartWorkerComplete an outcome: true for completed, false for cancelled or failed, or an
        /// Exception.
        /// </summary>
        private void StartWorker(object args)
        {
            Interlocked.Exchange(ref ProcessStarted, 1);

            bool aborted = false;
            // Starts as false, so any path that does not reach the success test below reports as
            // "not completed".
            object docState = false; // if finished well: true - diff completed, false - cancelled, so rollback can be safely called
            var opts = (MakeDiffsOptions)args;
            try
            {
                Interlocked.Exchange(ref ProcessFailed, 0);
                Interlocked.Exchange(ref SessionID, DateTime.Now.ToBinary());

                if (opts.Mode == Utilities.MakeDifsModes.Batch)
                {
                    // Create compare instances/tasks
                    for (int i = 0; i < opts.BatchFilePaths.Length; i++)
                    {
                        // One builder per batch file, with options selected by its index i. The
                        // start and complete handlers are attached before StartAsync, so every
                        // task moves ProcessBatchCounter.
                        var compareBuilder = new CompareBuilder(opts.GetCompareOptionsByBatchIndex(i), i);
                        compareBuilder.OnThreadStart += this.Cb_OnThreadStart;
                        compareBuilder.OnThreadComplete += this.Cb_OnThreadComplete;

                        // Both source files of each pair are reset to Undefined through
                        // CompareBuilder's static state before any task runs.
                        CompareBuilder.SetSourceFileState(compareBuilder.Options.FilePath1, SourceFileStates.Undefined, null);
                        CompareBuilder.SetSourceFileState(compareBuilder.Options.FilePath2, SourceFileStates.Undefined, null);
                        compareBuilders.Add(compareBuilder);
                    }

                    // Run tasks
                    for(int i = 0; i < compareBuilders.Count; i++)
                        compareBuilders[i].StartAsync(true);

                    // Wait for all to complete
                    while(Interlocked.Read(ref ProcessBatchCounter) > 0)
                        Thread.Sleep(200);
                }
                else
                {
                    //Create compare instance/single task
                    var compareBuilder = new CompareBuilder(opts, 0);

                    CompareBuilder.SetSourceFileState(compareBuilder.Options.FilePath1, SourceFileStates.Undefined, null);
                    CompareBuilder.SetSourceFileState(compareBuilder.Options.FilePath2, SourceFileStates.Undefined, null);
                    compareBuilders.Add(compareBuilder);

                    // The single non-batch comparison is started with Start rather than
                    // StartAsync.
                    compareBuilders[0].Start();
                }

                // The run counts as complete only when no cancel arrived and no task reported a
                // failure. For example, one failed task out of three leaves docState false.
                if (Interlocked.Read(ref ProcessCancelled) == 0 && Interlocked.Read(ref ProcessFailed) == 0)
                    docState = true; //diff completed
            }
            catch (ThreadAbortException)
            {
                // A ThreadAbortException is rethrown automatically at the end of this catch unless
                // the abort is reset.
                aborted = true;
            }
            catch (Exception e)
            {
                // The real error is kept as InnerException. GetWellKnownException unwraps it again
                // before it is sent to the client.
                docState = new Exception("Runtime error.", e);
            }

            // Invoke runs StartWorkerComplete on the UI thread and blocks this thread until it
            // returns. The cancelled flag is read at this moment.
            this.Invoke(new StartWorkerComplete_EventHandler(StartWorkerComplete), new object[] { docState, Interlocked.Read(ref ProcessCancelled) == 1, aborted });
        }

        private void Cb_OnThreadStart(object sender, OnCompareTaskStartEventArgs e)
        {
            // These events can come from task threads, so the counter changes only through
            // Interlocked.
            Interlocked.Increment(ref ProcessBatchCounter);
        }

        private void Cb_OnThreadComplete(object sender, OnCompareTaskCompleteEventArgs e)
        {
            // A task that reports IsFailed also raises ProcessFailed, which turns the whole run's
            // outcome into failure.
            Interlocked.Decrement(ref ProcessBatchCounter);
            if(e.IsFailed)
                Interlocked.Exchange(ref ProcessFailed, 1);
        }

        /// <summary>
        /// Reports the outcome and always ends the process. true sends ExitWithComplete. false
        /// sends ExitWithCancel if a cancel was seen, or ExitWithFailed if a task failed, and sends
        /// nothing otherwise or when aborted. An Exception sends ExitWithFailed followed by the
        /// serialized error.
        /// </summary>
        private void StartWorkerComplete(object state, bool cancelled, bool aborted)
        {
            // Marks the run as finished before the client is told.
            Interlocked.Exchange(ref ProcessStarted, 0);

            if (state is bool)
            {
                // Finish well - diff complete
                if (((bool)state) == true)
                {
                    // SendMessage blocks until the client has handled the completion code, so it
                    // is processed before Application.Exit below.
                    Utilities.SendMessage(Options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS,
                                          (IntPtr)(int)Utilities.MakeDifsProgressMessages.RawResults,
                                          (IntPtr)(int)Utilities.MakeDifsExitCodes.ExitWithComplete);
                }
                //else finish well - was cancelled or already processed by other properly working thread, so rollback can be safely called
                // Or it was aborted;
                // If it was aborted, all we can do now is just to quit
                else if (!aborted)
                {
                    // Send response and exit only if there were explicit cancel or explicit fail.
                    if (cancelled)
                    {
                        Utilities.SendMessage(Options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS,
                                              (IntPtr)(int)Utilities.MakeDifsProgressMessages.RawResults,
                                              (IntPtr)(int)Utilities.MakeDifsExitCodes.ExitWithCancel);
                    }
                    else if (Interlocked.Read(ref ProcessFailed) == 1)
                    {
                        Utilities.SendMessage(Options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS,
                            (IntPtr) (int) Utilities.MakeDifsProgressMessages.RawResults,
                            (IntPtr) (int) Utilities.MakeDifsExitCodes.ExitWithFailed);
                    }
                }
            }
            else if (state is Exception)
            {
                // Unwraps the "Runtime error." wrapper so the client receives the underlying
                // cause, or a plain ApplicationException for an Aspose.Cells failure.
                var error = (Exception)state;
                error = GetWellKnownException(error);
                Utilities.SendMessage(Options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS,
                                      (IntPtr)(int)Utilities.MakeDifsProgressMessages.RawResults,
                                      (IntPtr)(int)Utilities.MakeDifsExitCodes.ExitWithFailed);

                // The error data follows the failure code, so the client learns first that the run
                // failed and then why.
                SendProgressData(Options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, error);
            }

            Application.Exit(); // Quit the application.
        }

        /// <summary>
        /// Returns false when there is no client window or when anything throws, and in that case
        /// logs the error. Only the Error message carries a payload: any other message type returns
        /// true without sending anything. The exception is SOAP-serialized as UTF-16 text and
        /// delivered with WM_COPYDATA, with dwData set to the message code.
        /// </summary>
        internal static bool SendProgressData(IntPtr clientWindowHandle, Utilities.MakeDifsProgressMessages message, Exception error)
        {
            if (clientWindowHandle == IntPtr.Zero)
                return false;

            IntPtr ptrCopyData = IntPtr.Zero;
            // The message code travels in dwData, so the receiver can tell payload kinds apart the
            // same way this window checks copy type 0x000A.
            var cds = new Utilities.COPYDATASTRUCT { dwData = (IntPtr)(int)message };
            try
            {
                if (message == Utilities.MakeDifsProgressMessages.Error)
                {
                    // Serialize exception directly to string without saving it to file
                    StringBuilder data = null;
                    using (var ms = new MemoryStream())
                    {
                        var f = new System.Runtime.Serialization.Formatters.Soap.SoapFormatter(null, new StreamingContext(StreamingContextStates.CrossProcess));
                        try
                        {
                            // Exceptions holding non-serializable data make Serialize throw. That
                            // case is handled below.
                            f.Serialize(ms, error);
                        }
                        catch (Exception)
                        {
                            // If the exception is not serializable:
                            if (ms.Length > 0)
                                ms.SetLength(0);

                            // Create new base exception with just a message
                            error = new ApplicationException(error.Message);
                            // The stream is emptied first so the output does not start with a
                            // partial first attempt. If this second attempt also throws, the outer
                            // catch logs it and false is returned.
                            f.Serialize(ms, error);
                        }

                        #region Work with streams

                        if (ms.Length > 0)
                        {
                            ms.Position = 0;
                            data = new StringBuilder();
                            // SOAP output is XML text, so the UTF-8 bytes decode cleanly into a
                            // string for sending.
                            data.Append(Encoding.UTF8.GetString(ms.ToArray()));
                        }

                        #endregion Work with streams
                    }

                    if (data != null)
                    {
                        // The byte count is for UTF-16 text plus its null terminator. For example,
                        // 100 characters give (100 + 1) * 2 = 202 bytes.
                        cds.cbData = (uint)((data.Length + 1) * 2);
                        cds.lpData = Marshal.StringToHGlobalUni(data.ToString());
                        ptrCopyData = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
                        // Marshal data from a managed object to an unmanaged block of memory.
                        Marshal.StructureToPtr(cds, ptrCopyData, false);
                        // SendMessage returns only after the client has handled WM_COPYDATA, so
                        // freeing both blocks in finally cannot pull memory out from under the
                        // reader.
                        Utilities.SendMessage(clientWindowHandle, WM_COPYDATA, IntPtr.Zero, ptrCopyData);
                        data.Clear();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                WriteToSysLog(ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                // Both unmanaged blocks are freed whatever happens. The string block is freed
                // through the copy of its pointer held in cds.
                if (ptrCopyData != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptrCopyData);
                if (cds.lpData != IntPtr.Zero)
                    Marshal.FreeHGlobal(cds.lpData);
            }

            return false;
        }

        /// <summary>
        /// Binds only the types that the batch options' Hashtable holds, so that a message sent to
        /// this window cannot make the formatter create any other type.
        /// </summary>
        private sealed class OptionsBinder : SerializationBinder
        {
            /// <summary>
            /// Only these six types can be created. Matching uses the full type name alone, with
            /// the assembly name ignored. For example, "System.String[]" binds to string[], and
            /// anything else throws SerializationException.
            /// </summary>
            private static readonly Type[] OptionTypes = { typeof(Hashtable), typeof(object[]), typeof(string), typeof(string[]), typeof(bool), typeof(int) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type type in OptionTypes)
                {
                    if (type.FullName == typeName)
                        return type;
                }
                throw new SerializationException("The type '" + typeName + "' is not one of the batch options' types.");
            }
        }

        /// <summary>
        /// Builds a small, borderless, minimized window that is absent from the taskbar.
        /// MainForm_Shown is hooked up here and hides it on first show, so the form serves only as
        /// a message target.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(93, 67);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.ResumeLayout(false);
        }
    }
}
