/*
 * Runs a two-workbook pipeline, either compare or rollback, as a fixed series of stages and
 * reports each stage to a client window through window messages. StartAsync hands StartSafe to a
 * pool task or a dedicated thread. StartSafe walks a progress enum one value at a time, and each
 * stage either splits its work into two workers, one per file index, or handles both files in turn
 * on the stage thread. The static sourceFiles table, guarded by lockObject, records per-path open
 * state, the loaded workbook and a per-file monitor, so builders that share a path can reuse one
 * workbook and take turns on it. Workers report failure and cancellation through the static
 * Interlocked flags on MainForm, and the stage loop checks those flags after every stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Excel = Aspose.Cells;
using System.Threading;
using Ixnenex.MakeDiffs;
using Ixnenex.MakeDiffs.Common;

namespace MakeDiffs
{
    /// <summary>
    /// Each builder owns one MakeDiffsImpl, which Dispose releases. All builders share the static
    /// sourceFiles table and the MainForm flags, so several builders with different task ids can
    /// run side by side and still coordinate on common files.
    /// </summary>
    internal class CompareBuilder : IDisposable
    {
        /// <summary>
        /// StartAsync raises this on the calling thread before any work starts, and it does so
        /// without a null check, so a handler must be attached before StartAsync is called.
        /// </summary>
        public event OnCompareTaskStart_EventHandler OnThreadStart;
        /// <summary>
        /// Raised once per asynchronous run with the task id and an error flag: from the TPL
        /// continuation, from StartAsyncWorker, or from StartAsync's catch when launching fails.
        /// Start, the synchronous entry, never raises it.
        /// </summary>
        public event OnCompareTaskComplete_EventHandler OnThreadComplete;

        /// <summary>
        /// Keyed by file path using the default ordinal, case-sensitive comparer. Every access in
        /// this class goes through the static helpers below, which hold lockObject, so direct
        /// access from elsewhere would bypass that lock.
        /// </summary>
        public static Dictionary<string, SourceFileData> sourceFiles = new Dictionary<string, SourceFileData>();
        /// <summary>
        /// Guards only the sourceFiles table itself. The per-file work on a workbook is serialized
        /// by each entry's own LockObject.
        /// </summary>
        private static object lockObject = new object();
        private bool disposed = false;
        private MakeDiffsOptions options;
        /// <summary>
        /// Built from options.Mode in the constructor and holds both workbooks, their streams and
        /// the results. Dispose sets it to null.
        /// </summary>
        private MakeDiffsImpl makeDiffsImpl;
        /// <summary>
        /// Set only on the non-TPL path of StartAsync. Stop joins it.
        /// </summary>
        private Thread mainThread;
        /// <summary>
        /// Set only on the TPL path. Nothing in this class waits on it; completion is reported by
        /// its continuation.
        /// </summary>
        private System.Threading.Tasks.Task<bool> mainTask;

        /// <summary>
        /// A copy of options.TaskId taken before launch, read by the task lambda and its
        /// continuation on pool threads.
        /// </summary>
        private volatile int taskId;
        //Open,Prepare,Compare,Results,Modify
        private long TaskBusy = 0;    //Interlocked

        /// <summary>
        /// A copy of the client window handle taken before launch. The TPL lambda uses it to report
        /// an error that escaped StartSafe.
        /// </summary>
        private volatile IntPtr clientWindowHandle = IntPtr.Zero;


        /// <summary>
        /// The options value is stored in this builder's field, so setting TaskId here changes only
        /// that stored value and not the caller's variable. The mode used to build the
        /// implementation is read after that assignment.
        /// </summary>
        public CompareBuilder(MakeDiffsOptions options, int id = 0)
        {
            this.options = options;
            this.options.TaskId = id;
            makeDiffsImpl = new MakeDiffsImpl(this.options.Mode);
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless, and the implementation is released only
        /// once. Dispose neither stops nor waits for a pipeline that is still running.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;

                if (makeDiffsImpl != null)
                {
                    makeDiffsImpl.Dispose();
                    makeDiffsImpl = null;
                }
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException for a path that was never registered.
        /// OpenDocumentSafe calls this only after SetSourceFileState returned false, and that
        /// happens only for a key that already exists. The out workbook is null whenever the stored
        /// Data is not a Workbook.
        /// </summary>
        public static SourceFileStates GetSourceFileState(string filePath, out Excel.Workbook workbook)
        {
            workbook = null;
            SourceFileStates state = SourceFileStates.Undefined;
            lock (lockObject)
            {
                SourceFileData fileData = sourceFiles[filePath];
                state = fileData.State;
                workbook = fileData.Data as Excel.Workbook;
            }
            return state;

        }

        /// <summary>
        /// Returns true only when it stored something. An unknown path is added as given. For a
        /// known path, the entry is replaced only if the new state differs from the current one and
        /// the current one is not Ready. Example: the first caller adds Openning and gets true, and
        /// a second caller asking for Openning gets false and waits. The first caller then sets
        /// Ready and gets true. After that, every call for the path returns false.
        /// </summary>
        public static bool SetSourceFileState(string filePath, SourceFileStates state, Excel.Workbook workbook = null)
        {
            lock (lockObject)
            {
                if (sourceFiles.ContainsKey(filePath))
                {
                    SourceFileStates curState = sourceFiles[filePath].State;
                    // A call for the same state returns false, which OpenDocumentSafe reads as
                    // "another worker is already opening this file". Ready is final, because no
                    // later call can replace a Ready entry.
                    if (curState != state && curState != SourceFileStates.Ready)
                    {
                        // Each replacement allocates a new lock object, so the monitor that
                        // GetSourceFileLockObject returns depends on when it is fetched. Once an
                        // entry is Ready it is never replaced, so its lock object stays fixed from
                        // then on.
                        sourceFiles[filePath] = new SourceFileData { State = state, Data = workbook, LockObject = new object() };
                        return true;
                    }
                }
                else
                {
                    // A newly added entry has no lock object, and Monitor.Enter on null throws
                    // ArgumentNullException. Per-file locking therefore relies on the entry having
                    // been replaced at least once, as happens when it goes from Openning to Ready.
                    sourceFiles.Add(filePath, new SourceFileData { State = state, Data = workbook });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unregistered path. The returned object is used after
        /// lockObject has been released.
        /// </summary>
        public static object GetSourceFileLockObject(string filePath)
        {
            object fileLockObject = null;
            lock (lockObject)
            {
                fileLockObject = sourceFiles[filePath].LockObject;
            }
            return fileLockObject;
        }

        #region Properties

        /// <summary>
        /// True while a stage method has set TaskBusy to 1. Each multi-file stage sets it to 1 on
        /// entry and back to 0 both on normal exit and in its catch before rethrowing.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return Interlocked.Read(ref TaskBusy) == 1;
            }
        }

        /// <summary>
        /// The options type is a value type, so this returns a copy, and changes made to that copy
        /// do not reach the builder.
        /// </summary>
        public MakeDiffsOptions Options
        {
            get { return options; }
        }

        #endregion Properties

        #region Public methods

        /// <summary>
        /// Runs the whole pipeline on the caller's thread, using id 0 in every progress tag instead
        /// of options.TaskId. Exceptions propagate to the caller, and neither the start event nor
        /// the complete event is raised.
        /// </summary>
        public void Start()
        {
            StartSafe(0);
        }

        /// <summary>
        /// The task id and window handle are copied into volatile fields before the work launches,
        /// and OnThreadStart fires on this thread first. With useTPL the work runs on a pool task
        /// whose bool result is the error flag. Otherwise it runs on a new thread that receives a
        /// copy of the options.
        /// </summary>
        public void StartAsync(bool useTPL)
        {
            try
            {
                options.UseTPL = useTPL;
                taskId = options.TaskId;
                clientWindowHandle = options.ClientWindowHandle;
                OnThreadStart(this, new OnCompareTaskStartEventArgs(options.TaskId));
                if (useTPL)
                {
                    // The lambda catches every Exception and returns the error flag, so the task
                    // does not fault in the normal case, and its Result can be read in the
                    // continuation.
                    mainTask = System.Threading.Tasks.Task<bool>.Factory.StartNew(() =>
                        {
                            bool error = false;
                            try
                            {
                                StartSafe(taskId);
                            }
                            catch (Exception ex)
                            {
                                error = true;
                                MainForm.SendProgressData(clientWindowHandle, Utilities.MakeDifsProgressMessages.Error, ex);
                            }
                            return error; 
                        });
                    // The continuation runs on a pool thread after the task ends and passes
                    // res.Result as the error flag to OnThreadComplete.
                    mainTask.ContinueWith((res) => OnThreadComplete(this, new OnCompareTaskCompleteEventArgs(taskId, res.Result)));
                }
                else
                {
                    // A dedicated thread is used here so that Stop can Join it. On the TPL path
                    // Stop has nothing to join.
                    mainThread = new Thread(new ParameterizedThreadStart(StartAsyncWorker));
                    mainThread.Priority = ThreadPriority.Normal;
                    mainThread.Start(options);
                }
            }
            catch (Exception exc)
            {
                // Launch failed, which includes a start handler that threw. The error is reported
                // and completion is signalled with error set to true, so the client does not wait
                // for a run that never began.
                MainForm.SendProgressData(options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, exc);
                OnThreadComplete(this, new OnCompareTaskCompleteEventArgs(options.TaskId, true));
            }
        }

        /// <summary>
        /// Sets the shared cancel flag unless a failure is already recorded; the stage loop clears
        /// that flag itself after a failure. The flag is static, so the request reaches every
        /// running builder. Stop then blocks until the dedicated thread ends. In TPL mode it
        /// returns at once.
        /// </summary>
        public void Stop()
        {
            if (Interlocked.Read(ref MainForm.ProcessFailed) == 0)
            {
                Interlocked.Exchange(ref MainForm.ProcessCancelled, 1);
            }

            if (mainThread != null && mainThread.IsAlive)
            {
                mainThread.Join();
            }
        }

        #endregion Public methods

        #region Methods

        //(Open, Prepare, Compare, Results, Modify) or (LoadCellsStatus, Open, Rollback)
        private void StartSafe(int id)
        {
            // Each loop pass packs the id and the stage into a tag, sends Started, runs the stage,
            // reports Failed, Canceled or Finished, and then advances the stage by one enum value
            // until it reaches Result. SendMessage blocks until the client window handles the
            // message. If ProcessCancelled is already 1 when a pass begins, the loop ends without
            // sending anything.
            int progressMsg;
            if (options.Mode == Utilities.MakeDifsModes.Comparing || options.Mode == Utilities.MakeDifsModes.Batch)
            {
                Utilities.MakeDifsProgressMessages progress = Utilities.MakeDifsProgressMessages.OpeningDocument;

                #region Comparing

                while(Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                {
                    // The stage sits in the low byte and the id in the bits above it. Example: id
                    // 3 with a stage value of 2 gives (3 << 8) | 2 = 770, that is 0x302.
                    progressMsg = (id << 8) | (int)progress;
                    switch (progress)
                    {
                        case Utilities.MakeDifsProgressMessages.OpeningDocument:
                            Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Started);
                            OpenDocuments(options);
                            break;
                        case Utilities.MakeDifsProgressMessages.PreparingDocuments:
                            Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Started);
                            PrepareDocuments(options);
                            break;
                        case Utilities.MakeDifsProgressMessages.SearchForDifferences:
                            Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Started);
                            // In OneToOne match mode this stage sends Started and Finished but
                            // runs no comparison.
                            if (options.MatchMode != MatchModes.OneToOne)
                            {
                                CompareDocuments(options);
                            }
                            break;
                        case Utilities.MakeDifsProgressMessages.PreparingResults:
                            Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Started);
                            PrepareResults(options);
                            break;
                        case Utilities.MakeDifsProgressMessages.ProcessingOutputData:
                            Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Started);
                            ModifyDocuments(options);
                            break;
                    }

                    // Failure is tested before cancellation because a failing worker also sets
                    // ProcessCancelled. Clearing it here leaves only ProcessFailed at 1, and the
                    // stage is reported as Failed rather than Canceled.
                    if(Interlocked.Read(ref MainForm.ProcessFailed) == 1)
                    {
                        Interlocked.Exchange(ref MainForm.ProcessCancelled, 0);
                        Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Failed);
                        break;
                    }
                    if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                    {
                        Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Canceled);
                        break;
                    }
                    else
                    {
                        if(progress != Utilities.MakeDifsProgressMessages.RollingBackChanges)
                        {
                            Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Finished);
                        }
                    }

                    // The stages follow the enum's numeric order. Any value between the start
                    // value and Result that has no case runs nothing and sends no Started, only
                    // Finished when that is not suppressed.
                    progress++;
                    if (progress == Utilities.MakeDifsProgressMessages.Result)
                    {
                        break;
                    }
                }

                #endregion
            }
            else if (options.Mode == Utilities.MakeDifsModes.Rollback)
            {
                // Rollback starts from an earlier enum value and only three of its stage values
                // have cases in the switch.
                Utilities.MakeDifsProgressMessages progress = Utilities.MakeDifsProgressMessages.LoadingCellsStatus;

                #region Rollback

                while (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                {
                    progressMsg = (id << 8) | (int)progress;
                    switch (progress)
                    {
                        case Utilities.MakeDifsProgressMessages.LoadingCellsStatus:
                            Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Started);
                            // From here on this builder's options field holds a copy of
                            // MainForm.Options instead of the options it was built with. Later
                            // stages and progress messages therefore use that copy's task id,
                            // paths and window handle.
                            LoadCellsStatus(options);
                            options = MainForm.Options;
                            // Forces parallel work when both paths are set and name different
                            // files, compared ignoring case. Example: "a.xlsx" against "A.XLSX"
                            // counts as the same file, so MultiThreaded keeps whatever value
                            // MainForm.Options had.
                            if (!String.IsNullOrEmpty(options.FilePath1) && !String.IsNullOrEmpty(options.FilePath2) 
                                && !options.FilePath1.Equals(MainForm.Options.FilePath2, StringComparison.OrdinalIgnoreCase))
                            {
                                options.MultiThreaded = true;
                            }
                            break;
                        case Utilities.MakeDifsProgressMessages.OpeningDocument:
                            Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Started);
                            OpenDocuments(options);
                            break;
                        case Utilities.MakeDifsProgressMessages.RollingBackChanges:
                            Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Started);
                            RollbackDocuments(options);
                            break;
                    }

                    if (Interlocked.Read(ref MainForm.ProcessFailed) == 1)
                    {
                        Interlocked.Exchange(ref MainForm.ProcessCancelled, 0);
                        Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Failed);
                        break;
                    }
                    if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                    {
                        Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Canceled);
                        break;
                    }
                    else
                    {
                        // Finished is sent only for stage values outside the inclusive range from
                        // ProcessingOutputData to WorkbookReady2.
                        if ((progress < Utilities.MakeDifsProgressMessages.ProcessingOutputData) 
                            || (progress > Utilities.MakeDifsProgressMessages.WorkbookReady2))
                        {
                            Utilities.SendMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_PROGRESS, (IntPtr)progressMsg, (IntPtr)Utilities.MakeDifsProgressSubmessages.Finished);
                        }
                    }

                    progress++;
                    if(progress == Utilities.MakeDifsProgressMessages.Result)
                    {
                        break;
                    }
                }
                #endregion
            }
            else
            {
                // Any mode other than Comparing, Batch or Rollback ends here. In asynchronous
                // runs, the caller's catch turns this exception into an Error message and a
                // completion with error set to true.
                throw new Exception("Unknown comparing mode.");
            }
        }

        /// <summary>
        /// Entry point of the dedicated thread. args is the options copy passed at Thread.Start,
        /// and its TaskId tags the completion, while errors go to the field's window handle, which
        /// the rollback stage may have replaced. A failure handled inside a worker ends the loop
        /// without throwing, so error stays false in that case.
        /// </summary>
        private void StartAsyncWorker(object args)
        {
            bool error = false;
            MakeDiffsOptions options = (MakeDiffsOptions)args;
            try
            {
                StartSafe(options.TaskId);
            }
            catch(Exception ex)
            {
                error = true;
                MainForm.SendProgressData(this.options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, ex);
            }

            OnThreadComplete(this, new OnCompareTaskCompleteEventArgs(options.TaskId, error));
        }

        /// <summary>
        /// Unwraps one level. Workers wrap the original error as "Thread error.", so the
        /// InnerException is the original. Example: an IOException comes back as that IOException,
        /// while an Aspose CellsException becomes an ApplicationException carrying only its
        /// message. An exception with no inner exception is returned unchanged.
        /// </summary>
        private Exception GetWellKnownException(Exception e)
        {
            Exception exc = e;
            if (exc.InnerException != null)
            {
                if (exc.InnerException is Aspose.Cells.CellsException)
                {
                    exc = new ApplicationException(exc.InnerException.Message);
                }
                else
                {
                    exc = exc.InnerException;
                }
            }
            return exc;
        }

        #region Loading Cells Style

        /// <summary>
        /// Unlike the other stages, this always runs two workers, one per file index, whatever
        /// MultiThreaded says. Workers report their own failures through the MainForm flags, so an
        /// exception escapes here only from starting or waiting on the workers.
        /// </summary>
        private void LoadCellsStatus(MakeDiffsOptions options)
        {
            Thread t1 = null, t2 = null;
            try
            {
                Interlocked.Exchange(ref TaskBusy, 1);

                if (options.UseTPL)
                {
                    // The this argument becomes the task's state object, and the lambda ignores
                    // it.
                    System.Threading.Tasks.Task<bool>[] tasks = new System.Threading.Tasks.Task<bool>[2];
                    // MakeDiffsOptions is a struct, so each local is its own copy with its own
                    // FileIndex.
                    MakeDiffsOptions options1 = options; options1.FileIndex = 1;
                    MakeDiffsOptions options2 = options; options2.FileIndex = 2;
                    tasks[0] = System.Threading.Tasks.Task<bool>.Factory.StartNew((_) => LoadCellsStatusSafe(options1), this);
                    tasks[1] = System.Threading.Tasks.Task<bool>.Factory.StartNew((_) => LoadCellsStatusSafe(options2), this);
                    System.Threading.Tasks.Task.WaitAll(tasks);
                }
                else
                {
                    t1 = new Thread(new ParameterizedThreadStart(LoadCellsStatus_Worker));
                    t2 = new Thread(new ParameterizedThreadStart(LoadCellsStatus_Worker));

                    MakeDiffsOptions options1 = options; options1.FileIndex = 1;
                    t1.Start(options1);
                    MakeDiffsOptions options2 = options; options2.FileIndex = 2;
                    t2.Start(options2);

                    // Polls every 200 ms until both threads end, with no timeout. Cancellation
                    // does not break this wait, so each worker has to return on its own.
                    while ((t1.IsAlive) || (t2.IsAlive))
                    {
                        Thread.Sleep(200);
                    }
                }

                Interlocked.Exchange(ref TaskBusy, 0);
            }
            catch (Exception e)
            {
                // TaskBusy is reset before the exception is rethrown, and the bare throw keeps the
                // original stack trace.
                Interlocked.Exchange(ref TaskBusy, 0);
                throw;
            }
            finally
            {
                // By the time the polling loop has finished, both threads are normally done. This
                // finally only acts when an exception left a thread still alive, and only when
                // MultiThreaded is set.
                if (options.MultiThreaded)
                {
                    if ((t1 != null) && (t1.IsAlive))
                    {
                        t1.Abort();
                        t1 = null;
                    }
                    if ((t2 != null) && (t2.IsAlive))
                    {
                        t2.Abort();
                        t2 = null;
                    }
                }
            }
        }

        /// <summary>
        /// Thread entry point: unboxes the per-file options copy. The bool result is discarded, so
        /// the outcome is visible only through the MainForm flags.
        /// </summary>
        private void LoadCellsStatus_Worker(object args)
        {
            LoadCellsStatusSafe((MakeDiffsOptions)args);
        }

        /// <summary>
        /// Loads the cell-status array for one file index and hands it, together with its message
        /// and limit, to implementation slot 1 or 2, which takes ownership. On abort or error the
        /// array is disposed here instead. Returns true on success.
        /// </summary>
        private bool LoadCellsStatusSafe(MakeDiffsOptions options)
        {
            bool res = true;
            CellArray cellsStatus = null;
            int cellsStatusLimit = -1;
            string optionsMessage = String.Empty;
            try
            {
                cellsStatus = makeDiffsImpl.LoadCellsStatus(options.FileIndex, options, out optionsMessage, out cellsStatusLimit);
                switch (options.FileIndex)
                {
                    case 1:
                        makeDiffsImpl.SetCellsStatus1(cellsStatus, optionsMessage, cellsStatusLimit);
                        break;
                    case 2:
                        makeDiffsImpl.SetCellsStatus2(cellsStatus, optionsMessage, cellsStatusLimit);
                        break;
                }
            }
            catch (ThreadAbortException abortException)
            {
                // An aborted worker frees its array but leaves the flags alone and reports
                // nothing.
                res = false;
                if (cellsStatus != null)
                {
                    cellsStatus.Dispose();
                    cellsStatus = null;
                }
            }
            catch (Exception e)
            {
                res = false;
                if (cellsStatus != null)
                {
                    cellsStatus.Dispose();
                    cellsStatus = null;
                }
                // The wrapper exists only so that GetWellKnownException can unwrap it. Setting
                // both flags stops the other worker's waits and makes the stage loop report
                // Failed.
                Exception exc = new Exception("Thread error.", e);
                Interlocked.Exchange(ref MainForm.ProcessFailed, 1);
                Interlocked.Exchange(ref MainForm.ProcessCancelled, 1);
                exc = GetWellKnownException(exc);
                MainForm.SendProgressData(this.options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, exc);
            }
            finally
            {
                // Every worker clears ProcessStarted when it ends, whether it succeeded or not, so
                // with two workers the first one to finish clears it.
                Interlocked.Exchange(ref MainForm.ProcessStarted, 0);
            }
            return res;
        }

        /// <summary>
        /// With MultiThreaded, each file is opened in its own worker, and the workers coordinate
        /// through sourceFiles. Otherwise one workbook is opened, from file 1 or else from file 2,
        /// and installed in both slots with the same stream. Later single-file stages therefore act
        /// on one shared object.
        /// </summary>
        private void OpenDocuments(MakeDiffsOptions options)
        {
            Thread t1 = null, t2 = null;
            Excel.Workbook workbook = null;

            try
            {
                Interlocked.Exchange(ref TaskBusy, 1);
                if (options.MultiThreaded)
                {
                    if (options.UseTPL)
                    {
                        System.Threading.Tasks.Task<bool>[] tasks = new System.Threading.Tasks.Task<bool>[2];
                        MakeDiffsOptions options1 = options; options1.FileIndex = 1;
                        MakeDiffsOptions options2 = options; options2.FileIndex = 2;
                        tasks[0] = System.Threading.Tasks.Task<bool>.Factory.StartNew((_) => OpenDocumentSafe(options1), this);
                        tasks[1] = System.Threading.Tasks.Task<bool>.Factory.StartNew((_) => OpenDocumentSafe(options2), this);
                        System.Threading.Tasks.Task.WaitAll(tasks);
                    }
                    else
                    {
                        t1 = new Thread(new ParameterizedThreadStart(OpenDocument_Worker));
                        t2 = new Thread(new ParameterizedThreadStart(OpenDocument_Worker));

                        MakeDiffsOptions options1 = options; options1.FileIndex = 1;
                        t1.Start(options1);
                        MakeDiffsOptions options2 = options; options2.FileIndex = 2;
                        t2.Start(options2);

                        while ((t1.IsAlive) || (t2.IsAlive))
                        {
                            Thread.Sleep(200);
                        }
                    }

                }
                else
                {
                    SetSourceFileState(options.FilePath1, SourceFileStates.Openning);
                    FileStream fs;
                    workbook = makeDiffsImpl.OpenWorkbook(1, options, out fs);
                    // File 2 is tried only when file 1 yielded no workbook, and only then is
                    // FilePath2 marked Openning. The out stream belongs to whichever call produced
                    // the workbook.
                    if(workbook == null)
                    {
                        SetSourceFileState(options.FilePath2, SourceFileStates.Openning);
                        workbook = makeDiffsImpl.OpenWorkbook(2, options, out fs);
                    }
                    makeDiffsImpl.SetWorkbook1(workbook, fs);
                    makeDiffsImpl.SetWorkbook2(workbook, fs);
                    // Both paths name this workbook, and Ready gives each of them the lock object
                    // that PrepareResults takes, also where the two spellings differ in case.
                    SetSourceFileState(options.FilePath1, SourceFileStates.Ready, workbook);
                    SetSourceFileState(options.FilePath2, SourceFileStates.Ready, workbook);
                }

                Interlocked.Exchange(ref TaskBusy, 0);
            }
            catch (Exception e)
            {
                // Only the single-threaded path owns the workbook at this point. In multithreaded
                // mode each worker cleans up after itself.
                if ((!options.MultiThreaded) && (workbook != null))
                {
                    workbook.Dispose();
                    workbook = null;
                }

                Interlocked.Exchange(ref TaskBusy, 0);
                throw;
            }
            finally
            {
                if (options.MultiThreaded)
                {
                    if ((t1 != null) && (t1.IsAlive))
                    {
                        t1.Abort();
                        t1 = null;
                    }
                    if ((t2 != null) && (t2.IsAlive))
                    {
                        t2.Abort();
                        t2 = null;
                    }
                }
            }
        }

        /// <summary>
        /// Thread entry point for one file index. The bool result is discarded.
        /// </summary>
        private void OpenDocument_Worker(object args)
        {
            OpenDocumentSafe((MakeDiffsOptions)args);
        }

        /// <summary>
        /// If this worker registers the path as Openning first, it opens the file itself. If
        /// another worker is already opening it, this one polls every 200 ms while the state stays
        /// Openning. It then takes the stored workbook: a Ready entry yields the shared workbook,
        /// and a reset entry yields null, in which case this worker opens the file itself.
        /// Cancellation during the wait returns true without installing anything.
        /// </summary>
        private bool OpenDocumentSafe(MakeDiffsOptions options)
        {
            bool res = true;
            Excel.Workbook workbook = null;
            FileStream fileStream = null;
            string filePath = (options.FileIndex == 1) ? options.FilePath1 : options.FilePath2;
            try
            {
                if (!SetSourceFileState(filePath, SourceFileStates.Openning))
                { // Wait while source file state is changed and permits us to continue
                    // The first test of this condition already fills workbook. For an entry that
                    // is already Ready the body never runs, and the shared workbook is reused
                    // without reopening the file.
                    while (GetSourceFileState(filePath, out workbook) == SourceFileStates.Openning)
                    {
                        if (Interlocked.Read(ref MainForm.ProcessCancelled) == 1)
                        {
                            return true;
                        }
                        Thread.Sleep(200);
                    }
                }

                // The file is opened only when no shared workbook was obtained. A reused workbook
                // is installed with a null stream.
                if (workbook == null)
                {
                    workbook = makeDiffsImpl.OpenWorkbook(options.FileIndex, options, out fileStream);
                }

                if (workbook != null)
                {
                    switch (options.FileIndex)
                    {
                        case 1:
                            makeDiffsImpl.SetWorkbook1(workbook, fileStream);
                            break;
                        case 2:
                            makeDiffsImpl.SetWorkbook2(workbook, fileStream);
                            break;
                    }
                    // Marks the path Ready with this workbook, so later callers for the same path
                    // reuse it. If the entry was already Ready, the call changes nothing.
                    SetSourceFileState(filePath, SourceFileStates.Ready, workbook);
                }
                else
                {
                    // The open returned no workbook. Resetting the entry to Undefined ends any
                    // other worker's wait, and that worker then tries the open itself. Only
                    // ProcessFailed is set here, not ProcessCancelled.
                    SetSourceFileState(filePath, SourceFileStates.Undefined, null);
                    Interlocked.Exchange(ref MainForm.ProcessFailed, 1);
                    MainForm.SendProgressData(this.options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, new ApplicationException("Unexpected error. Failed to open workbook."));
                }
            }
            catch(ThreadAbortException abortException)
            {
                res = false;
                // The entry is released only when nothing was opened. Any workbook held is
                // disposed, and the failure is flagged and reported without setting
                // ProcessCancelled.
                if (workbook == null)
                {
                    SetSourceFileState(filePath, SourceFileStates.Undefined, null);
                }
                if (workbook != null)
                {
                    workbook.Dispose();
                    workbook = null;
                }
                Interlocked.Exchange(ref MainForm.ProcessFailed, 1);
                MainForm.SendProgressData(this.options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, new ApplicationException("Unexpected error. Failed to open workbook."));
            }
            catch (Exception e)
            {
                res = false;
                // On an ordinary error both flags are set, so the stage loop reports Failed and
                // the other worker's wait ends.
                SetSourceFileState(filePath, SourceFileStates.Undefined, null);
                if (workbook != null)
                {
                    workbook.Dispose();
                    workbook = null;
                }
                Exception exc = new Exception("Thread error.", e);
                Interlocked.Exchange(ref MainForm.ProcessFailed, 1);
                Interlocked.Exchange(ref MainForm.ProcessCancelled, 1);
                exc = GetWellKnownException(exc);
                MainForm.SendProgressData(this.options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, exc);
            }
            finally
            {
                Interlocked.Exchange(ref MainForm.ProcessStarted, 0);
            }
            return res;
        }

        #endregion Loading Cells Style

        #region PrepareDocuments

        /// <summary>
        /// With MultiThreaded, each file is prepared in its own worker under that file's monitor.
        /// Otherwise files 1 and 2 are prepared one after the other on the stage thread with no
        /// per-file lock. SessionID is read atomically for each call.
        /// </summary>
        private void PrepareDocuments(MakeDiffsOptions options)
        {
            Thread t1 = null, t2 = null;

            try
            {
                Interlocked.Exchange(ref TaskBusy, 1);
                if (options.MultiThreaded)
                {
                    if (options.UseTPL)
                    {
                        System.Threading.Tasks.Task<bool>[] tasks = new System.Threading.Tasks.Task<bool>[2];
                        MakeDiffsOptions options1 = options; options1.FileIndex = 1;
                        MakeDiffsOptions options2 = options; options2.FileIndex = 2;
                        tasks[0] = System.Threading.Tasks.Task<bool>.Factory.StartNew((_) => PrepareDocumentSafe(options1), this);
                        tasks[1] = System.Threading.Tasks.Task<bool>.Factory.StartNew((_) => PrepareDocumentSafe(options2), this);
                        System.Threading.Tasks.Task.WaitAll(tasks);
                    }
                    else
                    {
                        t1 = new Thread(new ParameterizedThreadStart(PrepareDocument_Worker));
                        t2 = new Thread(new ParameterizedThreadStart(PrepareDocument_Worker));

                        MakeDiffsOptions options1 = options; options1.FileIndex = 1;
                        t1.Start(options1);
                        MakeDiffsOptions options2 = options; options2.FileIndex = 2;
                        t2.Start(options2);

                        while ((t1.IsAlive) || (t2.IsAlive))
                        {
                            Thread.Sleep(200);
                        }
                    }

                }
                else
                {
                    makeDiffsImpl.PrepareWorkbook(1, options, Interlocked.Read(ref MainForm.SessionID), options.IgnoreEmptyRowsColumns);

                    makeDiffsImpl.PrepareWorkbook(2, options, Interlocked.Read(ref MainForm.SessionID), options.IgnoreEmptyRowsColumns);
                }

                Interlocked.Exchange(ref TaskBusy, 0);
            }
            catch (Exception e)
            {
                Interlocked.Exchange(ref TaskBusy, 0);
                throw;
            }
            finally
            {
                if (options.MultiThreaded)
                {
                    if ((t1 != null) && (t1.IsAlive))
                    {
                        t1.Abort();
                        t1 = null;
                    }
                    if ((t2 != null) && (t2.IsAlive))
                    {
                        t2.Abort();
                        t2 = null;
                    }
                }
            }
        }

        /// <summary>
        /// Thread entry point for one file index. The bool result is discarded.
        /// </summary>
        private void PrepareDocument_Worker(object args)
        {
            PrepareDocumentSafe((MakeDiffsOptions)args);
        }

        /// <summary>
        /// Holds the file's monitor while preparing, so builders that share a path, or two indexes
        /// that name the same file, prepare one at a time. Exit looks the lock object up again by
        /// path. That finds the object that was entered only because a Ready entry is never
        /// replaced.
        /// </summary>
        private bool PrepareDocumentSafe(MakeDiffsOptions options)
        {
            bool res = true;
            string filePath = (options.FileIndex == 1) ? options.FilePath1 : options.FilePath2;
            try
            {
                System.Threading.Monitor.Enter(GetSourceFileLockObject(filePath));

                makeDiffsImpl.PrepareWorkbook(options.FileIndex, options, Interlocked.Read(ref MainForm.SessionID), options.IgnoreEmptyRowsColumns);
            }
            catch (ThreadAbortException abortException)
            {
                res = false;
            }
            catch(Exception e)
            {
                res = false;
                Exception exc = new Exception("Thread error.", e);
                Interlocked.Exchange(ref MainForm.ProcessFailed, 1);
                Interlocked.Exchange(ref MainForm.ProcessCancelled, 1);
                exc = GetWellKnownException(exc);
                MainForm.SendProgressData(this.options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, exc);
            }
            finally
            {
                System.Threading.Monitor.Exit(GetSourceFileLockObject(filePath));
                Interlocked.Exchange(ref MainForm.ProcessStarted, 0);
            }
            return res;
        }

        #endregion PrepareDocuments

        #region CompareDocuments

        /// <summary>
        /// A single call on the stage thread with no worker split and no TaskBusy change.
        /// Exceptions propagate out of StartSafe.
        /// </summary>
        private void CompareDocuments(MakeDiffsOptions options)
        {
            //Aspose
            makeDiffsImpl.CompareDocuments(options);
        }

        #endregion CompareDocuments

        #region PrepareResults

        /// <summary>
        /// Holding both monitors keeps workers from other builders that share either file out of
        /// that file for the whole call. Exceptions propagate after the locks are released. Both
        /// lock objects are fetched before the try, so an unregistered path throws before any lock
        /// is taken.
        /// </summary>
        private void PrepareResults(MakeDiffsOptions options)
        {
            object lockObject1 = GetSourceFileLockObject(options.FilePath1);
            object lockObject2 = GetSourceFileLockObject(options.FilePath2);
            bool lockTaken1 = false, lockTaken2 = false;
            try
            {
                // Both files are locked in a fixed order, 1 then 2, and released in reverse. Any
                // other code that takes both locks must use the same order to avoid deadlock. If
                // the two paths are the same, the same monitor is entered twice, which is allowed
                // because monitors are reentrant. Only a lock that was taken is released.
                System.Threading.Monitor.Enter(lockObject1, ref lockTaken1);
                System.Threading.Monitor.Enter(lockObject2, ref lockTaken2);

                makeDiffsImpl.PrepareResults(options, Interlocked.Read(ref MainForm.SessionID));
            }
            finally
            {
                if (lockTaken2)
                    System.Threading.Monitor.Exit(lockObject2);
                if (lockTaken1)
                    System.Threading.Monitor.Exit(lockObject1);
            }
        }

        #endregion PrepareResults

        #region ModifyDocuments

        /// <summary>
        /// With MultiThreaded, each worker modifies, saves and announces its own file. The
        /// single-threaded path modifies files 1 and 2 in turn, posts RESULTS_READY after each, and
        /// saves the shared workbook once if either file changed. The finally deletes the out paths
        /// from ModifyWorkbook unless the whole sequence completed.
        /// </summary>
        private void ModifyDocuments(MakeDiffsOptions options)
        {
            Thread t1 = null, t2 = null;
            bool res = false;
            string filePath1 = String.Empty;
            string filePath2 = String.Empty;
            try
            {
                Interlocked.Exchange(ref TaskBusy, 1);
                if (options.MultiThreaded)
                {
                    if (options.UseTPL)
                    {
                        System.Threading.Tasks.Task<bool>[] tasks = new System.Threading.Tasks.Task<bool>[2];
                        MakeDiffsOptions options1 = options; options1.FileIndex = 1;
                        MakeDiffsOptions options2 = options; options2.FileIndex = 2;
                        tasks[0] = System.Threading.Tasks.Task<bool>.Factory.StartNew((_) => ModifyDocumentSafe(options1), this);
                        tasks[1] = System.Threading.Tasks.Task<bool>.Factory.StartNew((_) => ModifyDocumentSafe(options2), this);
                        System.Threading.Tasks.Task.WaitAll(tasks);
                    }
                    else
                    {
                        t1 = new Thread(new ParameterizedThreadStart(ModifyDocument_Worker));
                        t2 = new Thread(new ParameterizedThreadStart(ModifyDocument_Worker));

                        MakeDiffsOptions options1 = options; options1.FileIndex = 1;
                        t1.Start(options1);
                        MakeDiffsOptions options2 = options; options2.FileIndex = 2;
                        t2.Start(options2);

                        while ((t1.IsAlive) || (t2.IsAlive))
                        {
                            Thread.Sleep(200);
                        }
                    }
                    // Set as soon as both workers have ended, whatever their outcome. The workers
                    // delete their own temporary files, and the two out paths stay empty in this
                    // mode.
                    res = true;
                }
                else
                {
                    //Single thread
                    int timestamp = TimeToTimestamp(DateTime.Now);
                    //Changes for the first file
                    if (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                    {
                        // The false argument selects this non-worker mode, where the workers pass
                        // true. The result says whether the file changed, and the out path is
                        // cleaned up in the finally if the run stops early.
                        bool res1 = makeDiffsImpl.ModifyWorkbook(1, options, false, timestamp, out filePath1);
                        //Send results ready for the first file
                        if (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                        {
                            //tag contains file index in lower byte, as well as task id in other parts
                            int tag = (options.TaskId << 8) | 1;
                            // PostMessage returns at once, unlike the blocking SendMessage used
                            // for progress. Example: TaskId 2 gives a tag of 513 for the first
                            // file and 514 for the second.
                            Utilities.PostMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_RESULTS_READY, (IntPtr)timestamp, (IntPtr)tag);

                            //Changes for the second file
                            bool res2 = makeDiffsImpl.ModifyWorkbook(2, options, false, timestamp, out filePath2);
                            //Send results ready for the second file
                            if (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                            {
                                tag = (options.TaskId << 8) | 2;
                                Utilities.PostMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_RESULTS_READY, (IntPtr)timestamp, (IntPtr)tag);

                                // The workbook is saved only if at least one file changed, but
                                // WORKBOOK_READY is posted either way, with lParam set to 0 when
                                // nothing changed.
                                if (res1 || res2)
                                {
                                    // Any sheet with this name is removed first, so the workbook
                                    // ends up with exactly one such sheet. VeryHidden keeps it out
                                    // of Excel's unhide list.
                                    if (res1 && !string.IsNullOrEmpty(options.HiddenSheetName1))
                                    {
                                        if (makeDiffsImpl.Workbook1.Worksheets[options.HiddenSheetName1] != null)
                                        {
                                            makeDiffsImpl.Workbook1.Worksheets.RemoveAt(options.HiddenSheetName1);
                                        }
                                        Excel.Worksheet sheet = makeDiffsImpl.Workbook1.Worksheets.Add(options.HiddenSheetName1);
                                        sheet.IsVisible = false;
                                        sheet.VisibilityType = Excel.VisibilityType.VeryHidden;
                                    }

                                    if (res2 && !string.IsNullOrEmpty(options.HiddenSheetName2))
                                    {
                                        // In this single-threaded path the two slots hold the same
                                        // workbook object, so the second marker sheet also goes
                                        // into Workbook1.
                                        if (makeDiffsImpl.Workbook1.Worksheets[options.HiddenSheetName2] != null)
                                        {
                                            makeDiffsImpl.Workbook1.Worksheets.RemoveAt(options.HiddenSheetName2);
                                        }
                                        Excel.Worksheet sheet = makeDiffsImpl.Workbook1.Worksheets.Add(options.HiddenSheetName2);
                                        sheet.IsVisible = false;
                                        sheet.VisibilityType = Excel.VisibilityType.VeryHidden;
                                    }

                                    string filePath = null;
                                    // A new output file is a sibling with a "_" prefix. Example:
                                    // dir\book.xlsx becomes dir\_book.xlsx. Otherwise the source
                                    // is overwritten, and the workbook streams are closed before
                                    // it is deleted and rewritten.
                                    if (options.CreateNewOutputFile)
                                    {
                                        string fileDir = Path.GetDirectoryName(options.FilePath1);
                                        string fileName = Path.GetFileName(options.FilePath1);
                                        filePath = Path.Combine(fileDir, "_" + fileName);
                                    }
                                    else
                                    {
                                        filePath = options.FilePath1;
                                        makeDiffsImpl.CloseWorkbooksStreams(3);
                                    }

                                    // Any existing file is deleted first, and a failed delete is
                                    // ignored, leaving Save to overwrite the file or throw.
                                    if (File.Exists(filePath))
                                    {
                                        try
                                        {
                                            File.Delete(filePath);
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }

                                    // With Auto the library chooses the format from the file
                                    // extension. Zip64 is turned on only in 64-bit processes.
                                    Excel.OoxmlSaveOptions saveOptions = new Excel.OoxmlSaveOptions(Excel.SaveFormat.Auto);
                                    if (Environment.Is64BitProcess)
                                    {
                                        saveOptions.EnableZip64 = true;
                                    }
                                    makeDiffsImpl.Workbook1.Save(filePath, saveOptions);
                                }
                                // The tag's low byte is 3 here, where the per-file messages carry
                                // 1 or 2. lParam is 1 if either file changed.
                                Utilities.PostMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_WORKBOOK_READY, (IntPtr)((options.TaskId << 8) | 3), (IntPtr)((res1 || res2) ? 1 : 0));
                                res = true;
                            }
                        }
                    }
                }

                Interlocked.Exchange(ref TaskBusy, 0);
            }
            catch (Exception e)
            {
                Interlocked.Exchange(ref TaskBusy, 0);
                throw;
            }
            finally
            {
                if (options.MultiThreaded)
                {
                    if ((t1 != null) && (t1.IsAlive))
                    {
                        t1.Abort();
                        t1 = null;
                    }
                    if ((t2 != null) && (t2.IsAlive))
                    {
                        t2.Abort();
                        t2 = null;
                    }
                }
                // This runs when cancellation stopped the sequence early or an exception escaped.
                // Delete failures are ignored.
                if (!res)
                {
                    if (!String.IsNullOrEmpty(filePath1) && File.Exists(filePath1))
                    {
                        try
                        {
                            File.Delete(filePath1);
                        }
                        catch (Exception e)
                        {
                        }
                    }
                    if (!String.IsNullOrEmpty(filePath2) && File.Exists(filePath2))
                    {
                        try
                        {
                            File.Delete(filePath2);
                        }
                        catch (Exception e)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Packs the date as year &lt;&lt; 16, month &lt;&lt; 8, day, and drops the time of day, so
        /// runs on the same day share one value. Example: month 12 and day 31 give 0x0C1F in the
        /// low 16 bits.
        /// </summary>
        private int TimeToTimestamp(DateTime time)
        {
            return ((time.Year << 16) | (time.Month << 8) | time.Day);
        }

        /// <summary>
        /// Thread entry point for one file index. The bool result is discarded.
        /// </summary>
        private void ModifyDocument_Worker(object args)
        {
            ModifyDocumentSafe((MakeDiffsOptions)args);
        }

        /// <summary>
        /// Under the file's monitor, modifies one workbook into a temporary file, closes that
        /// index's streams and posts WORKBOOK_READY with the index and a changed flag. It returns
        /// true only when not cancelled. Otherwise the temporary file is deleted after the monitor
        /// has been released.
        /// </summary>
        private bool ModifyDocumentSafe(MakeDiffsOptions options)
        {
            bool res = false;
            bool isDocWithChanges = false;
            //Timestamp for all temporary files
            int timestamp = TimeToTimestamp(DateTime.Now);
            string tempFilePath = String.Empty;
            string filePath = (options.FileIndex == 1) ? options.FilePath1 : options.FilePath2;
            try
            {
                System.Threading.Monitor.Enter(GetSourceFileLockObject(filePath));

                isDocWithChanges = makeDiffsImpl.ModifyWorkbook(options.FileIndex, options, true, timestamp, out tempFilePath);

                makeDiffsImpl.CloseWorkbooksStreams(options.FileIndex);

                if (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                {
                    Utilities.PostMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_WORKBOOK_READY, (IntPtr)((options.TaskId << 8) | options.FileIndex), (IntPtr)(isDocWithChanges ? 1 : 0));
                    res = true;
                }
            }
            catch(ThreadAbortException threadEx)
            {

            }
            catch (Exception exc)
            {
                Exception e = new Exception("Thread error.", exc);
                Interlocked.Exchange(ref MainForm.ProcessFailed, 1);
                Interlocked.Exchange(ref MainForm.ProcessCancelled, 1);
                e = GetWellKnownException(e);
                MainForm.SendProgressData(this.options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, e);
            }
            finally
            {
                System.Threading.Monitor.Exit(GetSourceFileLockObject(filePath));
                Interlocked.Exchange(ref MainForm.ProcessStarted, 0);
            }

            if (!res)
            {
                if (!String.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
                {
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            return res;
        }

        #endregion ModifyDocuments

        #region Rollback

        /// <summary>
        /// With MultiThreaded, each file is rolled back in its own worker. Otherwise files 1 and 2
        /// are handled in turn: the hidden marker sheet is removed, the stream is closed, the
        /// workbook is saved to the temporary path from RollbackWorkbook, and that file then
        /// replaces the original. The finally always deletes temporary files that are left over.
        /// </summary>
        private void RollbackDocuments(MakeDiffsOptions options)
        {
            Thread t1 = null, t2 = null;
            string filePath1 = string.Empty;
            string filePath2 = string.Empty;

            try
            {
                Interlocked.Exchange(ref TaskBusy, 1);

                if (options.MultiThreaded)
                {
                    if (options.UseTPL)
                    {
                        System.Threading.Tasks.Task<bool>[] tasks = new System.Threading.Tasks.Task<bool>[2];
                        MakeDiffsOptions options1 = options; options1.FileIndex = 1;
                        MakeDiffsOptions options2 = options; options2.FileIndex = 2;
                        tasks[0] = System.Threading.Tasks.Task<bool>.Factory.StartNew((_) => RollbackDocumentSafe(options1), this);
                        tasks[1] = System.Threading.Tasks.Task<bool>.Factory.StartNew((_) => RollbackDocumentSafe(options2), this);
                        System.Threading.Tasks.Task.WaitAll(tasks);
                    }
                    else
                    {
                        t1 = new Thread(new ParameterizedThreadStart(RollbackDocument_Worker));
                        t2 = new Thread(new ParameterizedThreadStart(RollbackDocument_Worker));

                        MakeDiffsOptions options1 = options; options1.FileIndex = 1;
                        t1.Start(options1);
                        MakeDiffsOptions options2 = options; options2.FileIndex = 2;
                        t2.Start(options2);

                        while ((t1.IsAlive) || (t2.IsAlive))
                        {
                            Thread.Sleep(200);
                        }
                    }
                }
                else
                {
                    if (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                    {
                        // Returns whether a rollback was applied and, through the out parameter,
                        // the temporary path to save to.
                        bool res1 = makeDiffsImpl.RollbackWorkbook(1, options, false, out filePath1);

                        if (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                        {
                            if (res1)
                            {
                                if (!string.IsNullOrEmpty(options.HiddenSheetName1)
                                    && makeDiffsImpl.Workbook1.Worksheets[options.HiddenSheetName1] != null)
                                {
                                    makeDiffsImpl.Workbook1.Worksheets.RemoveAt(options.HiddenSheetName1);
                                }

                                // The file's stream is closed before the original is deleted and
                                // replaced.
                                makeDiffsImpl.CloseWorkbooksStreams(1);

                                if (File.Exists(filePath1))
                                {
                                    try
                                    {
                                        File.Delete(filePath1);
                                    }
                                    catch (Exception ex)
                                    {
                                        //NOP
                                    }
                                }

                                Excel.OoxmlSaveOptions saveOptions = new Excel.OoxmlSaveOptions(Excel.SaveFormat.Auto);
                                if (Environment.Is64BitProcess)
                                {
                                    saveOptions.EnableZip64 = true;
                                }
                                // Saving to the temporary path first leaves the original untouched
                                // if Save throws, and the finally then removes the partial
                                // temporary file.
                                makeDiffsImpl.Workbook1.Save(filePath1, saveOptions);
                                File.Delete(options.FilePath1);  //MoveTo overwrite destFileName is bugged
                                File.Move(filePath1, options.FilePath1);
                            }

                            bool res2 = makeDiffsImpl.RollbackWorkbook(2, options, false, out filePath2);

                            if (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                            {
                                if (res2)
                                {
                                    if (!string.IsNullOrEmpty(options.HiddenSheetName2)
                                        && makeDiffsImpl.Workbook2.Worksheets[options.HiddenSheetName2] != null)
                                    {
                                        makeDiffsImpl.Workbook2.Worksheets.RemoveAt(options.HiddenSheetName2);
                                    }

                                    makeDiffsImpl.CloseWorkbooksStreams(2);

                                    if (File.Exists(filePath2))
                                    {
                                        try
                                        {
                                            File.Delete(filePath2);
                                        }
                                        catch (Exception ex)
                                        {
                                            //NOP
                                        }
                                    }

                                    Excel.OoxmlSaveOptions saveOptions = new Excel.OoxmlSaveOptions(Excel.SaveFormat.Auto);
                                    if (Environment.Is64BitProcess)
                                    {
                                        saveOptions.EnableZip64 = true;
                                    }
                                    makeDiffsImpl.Workbook2.Save(filePath2, saveOptions);
                                    File.Delete(options.FilePath2); //MoveTo overwrite destFileName is bugged
                                    File.Move(filePath2, options.FilePath2);
                                }
                                // wParam reflects the first file's result. lParam is 3, where the
                                // per-file workers send their file index.
                                Utilities.PostMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_ROLLBACK_DONE, (IntPtr)(res1 ? 1 : 0), (IntPtr)3);
                            }
                        }
                    }
                }

                Interlocked.Exchange(ref TaskBusy, 0);
            }
            catch (Exception e)
            {
                Interlocked.Exchange(ref TaskBusy, 0);
                throw;
            }
            finally
            {
                if (options.MultiThreaded)
                {
                    if ((t1 != null) && (t1.IsAlive))
                    {
                        t1.Abort();
                        t1 = null;
                    }
                    if ((t2 != null) && (t2.IsAlive))
                    {
                        t2.Abort();
                        t2 = null;
                    }
                }
                // This runs on every exit. After a successful move the temporary path no longer
                // exists, so only leftovers are deleted.
                if (!String.IsNullOrEmpty(filePath1) && File.Exists(filePath1))
                {
                    try
                    {
                        File.Delete(filePath1);
                    }
                    catch (Exception e)
                    {
                    }
                }
                if (!String.IsNullOrEmpty(filePath2) && File.Exists(filePath2))
                {
                    try
                    {
                        File.Delete(filePath2);
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Thread entry point for one file index. The bool result is discarded.
        /// </summary>
        private void RollbackDocument_Worker(object args)
        {
            RollbackDocumentSafe((MakeDiffsOptions)args);
        }

        /// <summary>
        /// Under the file's monitor, rolls back one workbook with worker mode set to true and posts
        /// ROLLBACK_DONE with the result and the file index. It returns true only when not
        /// cancelled. Otherwise the temporary file is deleted after the monitor has been released.
        /// </summary>
        private bool RollbackDocumentSafe(MakeDiffsOptions options)
        {
            bool res = false;
            string filePath = (options.FileIndex == 1) ? options.FilePath1 : options.FilePath2;
            bool rollbackRes = false;
            string tempFilePath = string.Empty;
            try
            {
                System.Threading.Monitor.Enter(GetSourceFileLockObject(filePath));

                rollbackRes = makeDiffsImpl.RollbackWorkbook(options.FileIndex, options, true, out tempFilePath);

                if (Interlocked.Read(ref MainForm.ProcessCancelled) == 0)
                {
                    Utilities.PostMessage(options.ClientWindowHandle, Utilities.WM_MAKEDIFFS_ROLLBACK_DONE, (IntPtr)(rollbackRes ? 1 : 0), (IntPtr)options.FileIndex);
                    res = true;
                }
            }
            catch (ThreadAbortException threadEx)
            {

            }
            catch (Exception e)
            {
                Exception exc = new Exception("Thread error.", e);
                Interlocked.Exchange(ref MainForm.ProcessFailed, 1);
                Interlocked.Exchange(ref MainForm.ProcessCancelled, 1);
                exc = GetWellKnownException(exc);
                MainForm.SendProgressData(this.options.ClientWindowHandle, Utilities.MakeDifsProgressMessages.Error, exc);
            }
            finally
            {
                // The lock object is looked up again by path, which finds the entered object only
                // because a Ready entry is never replaced.
                System.Threading.Monitor.Exit(GetSourceFileLockObject(filePath));
                Interlocked.Exchange(ref MainForm.ProcessStarted, 0);
            }

            if (!res)
            {
                if (!String.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
                {
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            return res;
        }

        #endregion Rollback

        #endregion Methods
    }
}
