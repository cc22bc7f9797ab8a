/*
 * Polls the aqua web service for Ranorex tasks on a background thread, compiles each task's
 * Ranorex project, runs the executable it produces, and reports the aqua log output back to the
 * server as status updates. StartExecutionPoller must run first, because it creates the static web
 * service proxy that every other method uses, and then starts the thread. StopExecution clears
 * _KeepExecuting and waits until the thread clears _StillWorking. For each task, missing script
 * files are loaded through a disk cache. Compile returns failure updates, or null on success, and
 * only on null does Execute start the process and read the log once per second through
 * ProcessLogsReturnAbort. _executedProcessIds holds the running task's execution ids, so the
 * process exit handler can report the task as failed and start a new agent through restart.
 */
using aqua.Dto.Attachments;
using aqua.Dto.Utils;
using aqua.ProcessEngine;
using aqua.ProcessEngine.CommonLib;
using aqua.ProcessEngine.Ranorex.AgentLogic.RanorexExecution;
using aqua.ProcessEngine.RanorexLogging;
using aqua.ProcessEngine.WebServiceProxy;
using aqua.Utils;
using log4net;
using NetAgentsCommonLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Serialization;
using ProcessElementExecutionStatus = aqua.ProcessEngine.WebServiceProxy.ProcessElementExecutionStatus;

namespace aqua.ProcessEngine.Ranorex.AgentLogic
{
    /// <summary>
    /// All state and members are static, so one process runs a single shared poller, web service
    /// proxy and task state.
    /// </summary>
    public class RanorexExecutionWorker
    {
        private static readonly ILog _Log = LogManager.GetLogger(typeof(RanorexExecutionWorker));
        /// <summary>
        /// One serializer for arrays of RanorexScriptFileWeb is shared by LoadScriptFileFromDisk
        /// and SaveScriptFileToDisk, so the cache files are always read and written in the same XML
        /// shape.
        /// </summary>
        private static readonly XmlSerializer _xmlSerializer =
            new XmlSerializer(typeof(RanorexScriptFileWeb[]));

        /// <summary>
        /// Set to true just before the poller thread starts, and cleared by StopExecution or before
        /// a restart after execution. OnProcessExit treats true as a sign that the process is
        /// ending without either of those paths.
        /// </summary>
        private static volatile bool _KeepExecuting;
        /// <summary>
        /// The execution thread sets this on entry and clears it after its loop ends. StopExecution
        /// spins on it.
        /// </summary>
        private static volatile bool _StillWorking;
        private static Thread _ExecutionPollerThread;
        private static aquaAgentWebservice _WebService;
        /// <summary>
        /// Non-null only from the moment a RanorexTask is built until its task finishes or fails.
        /// SendExecutionErrorMessage reads it to learn which executions to mark as failed.
        /// </summary>
        private static List<int> _executedProcessIds = null;
        /// <summary>
        /// If the configuration check fails, this returns before creating the proxy or the thread,
        /// so _WebService stays null and nothing is polled.
        /// </summary>
        public static void StartExecutionPoller()
        {
            if (!AgentConfiguration.CheckConfigurationIsOK())
            {
                _Log.Error("Error in Configuration, check log for details.");
                return;
            }

            _WebService = new aquaAgentWebservice();
            _WebService.Url = AgentConfiguration.AquaServiceUrl;
            
            // Start the execution Thread
            _ExecutionPollerThread = new Thread(ExecutionThread);
            // The flag is set before Start so the thread's first loop check already sees true.
            _KeepExecuting = true;
            _ExecutionPollerThread.Start();

            // Both handlers are registered only after the thread is running, so a configuration
            // failure leaves the process without them.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            
            _Log.Info("Execution Thread started.");
        }

        /// <summary>
        /// Only logs the exception. Logging here does not stop the runtime from ending the process
        /// after an unhandled exception.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exception = (Exception)e.ExceptionObject;
            _Log.Fatal("An unhandled Exception occured: ", exception);
        }

        static void OnProcessExit(object sender, EventArgs e)
        {
            // While a task is running, the message is sent as a Failed update for that task's
            // executions. Either way, a new agent process is started.
            if (_KeepExecuting)
            {
                String message = "The Ranorex agent has been terminated unexpectedly. The Ranorex agent will be restarted automatically.\r\n"+
                    "Most probably, there was a problem with the Ranorex license. You might want to activate the Ranorex license precheck in the agent's config to prevent the agent from terminating because of licensing problems.";
                SendExecutionErrorMessage(message);
                _Log.Fatal(message);
                restart();
            }
        }
        public static void StopExecution()
        {
            // The flag is checked only at the top of the poll loop, so a task already in progress
            // runs to completion before the thread stops.
            _KeepExecuting = false;
            // Blocks the caller, checking every 100 ms.
            while (_StillWorking)
            {
                // Wait for execution-thread to finish
                Thread.Sleep(100);
            }
            _Log.Info("Execution Thread stopped.");
        }


        private static void ExecutionThread()
        {
            _StillWorking = true;
            // Created once per thread run. It supplies the cache directory for script files and
            // does the cleanup in TryMaintenance on idle passes.
            WorkDirManager workDirManager = new WorkDirManager(AgentConfiguration.TempDirectory, AgentConfiguration.MaxWorkDirAge);
            // Throttles the "No Task available" log line. The counter starts at 0, so the first
            // idle pass logs and resets it. After that it logs once every ten loop passes.
            int idleCounter = 0;

            while (_KeepExecuting)
            {
                RanorexTaskWeb taskWeb = null;

                try
                {
                    // A null result means no task is waiting. An exception is logged and handled
                    // the same way as no task, so the loop keeps running.
                    taskWeb = _WebService.GetRanorexTask(AgentConfiguration.AgentCode);
                    //another sleep if ranorex agent spam server with requests if no tasks are available - not a good solution but ok.
                    Thread.Sleep(1000);
                }
                catch (Exception e)
                {
                    _Log.Error("Exception during getting of task.", e);
                }

                if (taskWeb != null)
                {
                    try
                    {
                        _Log.Info("Received Task.");
                        // Both status indicators switch to executing before scripts are fetched,
                        // so keepalives already report a busy agent during downloads.
                        AquaAgentExecutionStatusIndicator.UpdateExecutionStatus(AgentExecutionStatus.Executing);
                        RanorexKeepaliveWorker.AgentStatus = AgentServerExecutionStatus.executing;
                        // Scripts are filled in before RanorexTask is constructed, so the task is
                        // built from complete elements. ProcessElements is iterated without a null
                        // check, unlike UtilityProcessElements below.
                        foreach (RanorexProcessElementWeb processElement in taskWeb.ProcessElements)
                        {
                            if (processElement.Scripts == null)
                            {
                                _Log.Debug("Received ProcessElement contains no Scripts, need to fetch them separatelly...");
                                // The cache key is id, version and revision guid, so a changed
                                // element revision causes a new download.
                                processElement.Scripts = LoadScriptFilesWithCaching(
                                   workDirManager, processElement.Id, processElement.Version, processElement.RevisionGuid);
                            }
                        }

                        #region Utility Process Elements

                        #region Getting the Process elements used in utility methods

                        if (taskWeb.UtilityProcessElements != null)
                        {
                            foreach (RanorexProcessElementWeb utilityProcessElement in taskWeb.UtilityProcessElements)
                            {
                                if (utilityProcessElement.Scripts == null)
                                {
                                    _Log.Debug("Received utility ProcessElement contains no Scripts, " +
                                        "need to fetch them separatelly...");
                                    utilityProcessElement.Scripts = LoadScriptFilesWithCaching(workDirManager, utilityProcessElement.Id,
                                        utilityProcessElement.Version, utilityProcessElement.RevisionGuid);
                                }
                            }
                        }
                        #endregion

                        #endregion


                        // Index 0 of ProcessElementExecutionIds serves as the primary execution id
                        // for logging, the temp directory, the first status update and
                        // PrepareForExecution.
                        RanorexTask task = new RanorexTask(taskWeb);
                        _Log.Info("Executing task with ProcessElementExecutionId " + task.ProcessElementExecutionIds[0]);
                        // Published from here on, so a process exit during compile or execution
                        // can still report these executions as failed.
                        _executedProcessIds = task.ProcessElementExecutionIds;
                        RanorexProcessElementStatusUpdateWeb statusUpdate =
                            PrepareStatusUpdate(task.ProcessElementExecutionIds[0],
                                ProcessElementExecutionStatus.Executing);

                        // Reports Executing for the first execution. This is true only when the
                        // server answers with an Abort for that same id. A failed send counts as
                        // not aborted.
                        if (SendStatusUpdateAndCheckForAbort(statusUpdate))
                        {
                            // Execution was aborted, jump to the end of the try-catch-block
                            // to reset the temporary directory. There is no need to compile
                            // the task and no need to execute it. 
                        }
                        else
                        {
                            AutomationSettings _autSettings = new AutomationSettings();
                            _autSettings.RanorexVersion = AgentConfiguration._RanorexVersion.Value;
                            // Each task gets its own folder. For example, first execution id 42
                            // gives TempDirectory followed by the separator and "PEE42".
                            _autSettings.TempDirectory = AgentConfiguration.TempDirectory + Path.DirectorySeparatorChar + "PEE" + task.ProcessElementExecutionIds[0];
                            // create inteface to ranorex for execution
                            using (RanorexInterface ranorexInterface = new RanorexInterface(_autSettings))
                            {
                                ranorexInterface.RanorexLicensePrecheck = AgentConfiguration.RanorexLicensePrecheck;
                                ranorexInterface.RanorexLicensePollingIntervalMs = AgentConfiguration.RanorexLicensePollingIntervalMs;
                                ranorexInterface.RanorexLicenseTimeoutMs = AgentConfiguration.RanorexLicenseTimeoutMs;
                                ranorexInterface.RanorexCompileAndRunAs32bit = AgentConfiguration.RanorexCompileAndRunAs32bit;

                                #region Compile
                                _Log.Info("Compiling Ranorex project...");

                                // Null means success. Otherwise the list holds one Failed update
                                // per execution id, and the updates are sent without checking the
                                // replies for abort requests.
                                List<RanorexProcessElementStatusUpdateWeb> statusUpdateCompilation =
                                Compile(task, ranorexInterface, _autSettings.TempDirectory);
                                if (statusUpdateCompilation != null)
                                {
                                    foreach (RanorexProcessElementStatusUpdateWeb statusUpdateCompilation_i in statusUpdateCompilation)
                                    {
                                        _WebService.SendUpdateRanorex(AgentConfiguration.AgentCode, statusUpdateCompilation_i);
                                    }
                                }
                                else
                                {
                                    _Log.Info("Compile succeeded, commencing execution");
                                    // With the precheck enabled, a license that cannot be acquired
                                    // within the configured timeout marks every execution of the
                                    // task as Failed, and the project is never started.
                                    if (ranorexInterface.RanorexLicensePrecheck && !PrecheckRanorexLicense())
                                        SendExecutionErrorMessage("No Ranorex license could be acquired, the task is not executed.");
                                    else
                                        Execute(ranorexInterface, task);

                                }
                                #endregion
                            }
                        }

                        // Reached only when no exception occurred. The catch block resets just the
                        // keepalive status.
                        RanorexKeepaliveWorker.AgentStatus = AgentServerExecutionStatus.Idle;
                        AquaAgentExecutionStatusIndicator.UpdateExecutionStatus(AgentExecutionStatus.Idle);
                        _executedProcessIds = null;
                        _Log.Info("Finished Task.");
                    }
                    catch (Exception e)
                    {
                        // Any exception from script loading, compilation, execution or an
                        // unguarded SendUpdateRanorex call ends up here, and the agent reports a
                        // Failed status with the exception text.
                        RanorexKeepaliveWorker.AgentStatus = AgentServerExecutionStatus.Idle;
                        ExecutionLogMessage executionLogMessage = new ExecutionLogMessage();
                        executionLogMessage.Type = ExecutionLogMessageType.Failure;
                        executionLogMessage.Category = "Ranorex Agent";
                        executionLogMessage.OccurrenceTime = DateTime.Now;
                        executionLogMessage.Message = "An error occured. Execution aborted.";
                        executionLogMessage.DetailedMessage = e.ToString();
                        // taskWeb is used instead of task because the exception may occur before
                        // the RanorexTask is built.
                        executionLogMessage.ProcessElementExecutionId = taskWeb.ProcessElementExecutionIds[0];
                        RanorexProcessElementStatusUpdateWeb statusUpdate = PrepareStatusUpdate(taskWeb.ProcessElementExecutionIds[0]
                            , ProcessElementExecutionStatus.Failed);
                        statusUpdate.ExecutionLogMessages = new ExecutionLogMessage[1];
                        statusUpdate.ExecutionLogMessages[0] = executionLogMessage;
                        // Only the first execution id is reported as Failed. The helper swallows
                        // its own send errors, so this line cannot throw out of the catch block.
                        SendStatusUpdateAndCheckForAbort(statusUpdate);
                        _executedProcessIds = null;
                        _Log.Error("An error occured. Execution aborted.", e);
                    }

                    //Restart system after execution to start in a clean environment
                    if (AgentConfiguration.RestartAgentAfterExecution)
                    {
                        // Cleared before restart so the loop ends after this pass and
                        // OnProcessExit does not start a second agent when this process exits.
                        _KeepExecuting = false;
                        restart();
                        // Asks the current process's main window to close once the replacement
                        // process has been started.
                        Process.GetCurrentProcess().CloseMainWindow();
                    }
                }
                else
                {
                    // Example: idle passes with counter values 0, 10, 20 and so on log the
                    // message. Each logging pass resets the counter to 0, and it is then
                    // incremented at the end of the pass.
                    if (idleCounter % 10 == 0)
                    {
                        _Log.Info("No Task available.");
                        idleCounter = 0;
                    }

                    // Work directory maintenance runs only on passes that received no task, so it
                    // never competes with a running execution.
                    workDirManager.TryMaintenance();
                    Thread.Sleep(1000);
                }
                // Also incremented after a task, so a task pass shifts when the next idle message
                // appears.
                idleCounter++;
            }
            // Set only when the loop ends normally. An exception escaping the loop body would
            // leave it set and keep StopExecution waiting.
            _StillWorking = false;
        }

        private static RanorexProcessElementStatusUpdateWeb PrepareStatusUpdate(int _processElementExecutionId,
            ProcessElementExecutionStatus _status)
        {
            // Builds on the base overload and adds only the status.
            var toReturn = PrepareStatusUpdate(_processElementExecutionId);
            toReturn.ExecutionStatus = _status;
            return toReturn;
        }

        private static RanorexProcessElementStatusUpdateWeb PrepareStatusUpdate(int _processElementExecutionId)
        {
            // Sets only the execution id and agent code. The status keeps its default and no log
            // messages are attached.
            var toReturn = new RanorexProcessElementStatusUpdateWeb();
            toReturn.ProcessElementExecutionId = _processElementExecutionId;
            toReturn.Agent = AgentConfiguration.AgentCode;
            return toReturn;
        }

        private static bool SendStatusUpdateAndCheckForAbort(RanorexProcessElementStatusUpdateWeb _statusUpdate)
        {
            try
            {
                ExecutionRequest request = _WebService.SendUpdateRanorex(
                                    AgentConfiguration.AgentCode, _statusUpdate);
                // A non-null request of any other type, or an Abort for a different execution id,
                // is only logged, and the method returns false.
                if (request != null)
                {
                    _Log.Info("Received execution request");
                    if (request.Type == ExecutionRequestType.Abort &&
                        request.ProcessElementExecutionId ==
                        _statusUpdate.ProcessElementExecutionId)
                    {
                        // Execution was aborted, jump to the end of the try-catch-block
                        // to reset the temporary directory. There is no need to compile
                        // the task and no need to execute it. 
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _Log.Error("Error during sending of status update "
                    + "for process element execution id :"
                    + _statusUpdate.ProcessElementExecutionId, e);
            }

            return false;
        }

        /// <summary>
        /// Returns null when compilation succeeds. Otherwise it returns one Failed update per
        /// execution id, and only the first update carries the compile log message.
        /// </summary>
        private static List<RanorexProcessElementStatusUpdateWeb> Compile(RanorexTask task,
            RanorexInterface _ranorexInterface, string _tempDir)
        {
            List<RanorexProcessElementStatusUpdateWeb> toReturn = null;

            // Needed to resolve ranorex project location. 
            _ranorexInterface.SetData(task, _tempDir, false);

            String loggerAssemblyPath = System.Reflection.Assembly.
                   GetAssembly(typeof(RanorexAquaLogger)).Location;
            // Receives the first execution id and the file location of the assembly that contains
            // RanorexAquaLogger, together with the 32-bit setting from the configuration.
            _ranorexInterface.GetProject().PrepareForExecution(task.ProcessElementExecutionIds[0], loggerAssemblyPath,
                AgentConfiguration.RanorexCompileAndRunAs32bit);

            List<IExternalEditorPreparationIssue> prepareForExternalEditorResult = _ranorexInterface.PrepareForExternalEditor();

            string compileErrors = null, compileOutput = null;
            bool compileResult = false;

            // Severity is tested with a bitwise AND, so any issue whose flags include Failure
            // skips compilation. compileResult then stays false, and the joined issue messages
            // become compileOutput.
            if (prepareForExternalEditorResult != null && prepareForExternalEditorResult.Any(a => (a.Severity & IssueSeverity.Failure) != 0))
            {
                // Using the Preparation-issues from prepareForExternalEditor as these are the "relevant" ones. 
                // The same output will be written with the compileErrors from within the Compile-Method.
                compileOutput = String.Join("\n",
                   ExternalEditorPreparationIssueMessageHelper.CreateIssueMessages(prepareForExternalEditorResult));
            }
            else
            {
                // Regular compile
                compileResult = _ranorexInterface.Compile(AgentConfiguration.GetPathToBuild(),
                    AgentConfiguration.CompilerTimeoutMs, out compileErrors, out compileOutput);
            }

            if (!compileResult)
            {
                _Log.Error("Compile failed.");
                _Log.Error(compileErrors);

                ExecutionLogMessage executionLogMessage = new ExecutionLogMessage();
                executionLogMessage.Message = "Error during compilation.";
                executionLogMessage.OccurrenceTime = DateTime.Now;
                // Errors and output are each appended on a new line after the heading when
                // present. The two replacements normalize to CRLF: "a\r\nb\nc" becomes "a\nb\nc"
                // and then "a\r\nb\r\nc", so existing CRLF pairs are not doubled.
                if (compileErrors != null)
                {
                    executionLogMessage.Message += Environment.NewLine +
                        compileErrors.Replace("\r\n", "\n").Replace("\n", "\r\n");
                }
                if (compileOutput != null)
                {
                    executionLogMessage.Message += Environment.NewLine +
                        compileOutput.Replace("\r\n", "\n").Replace("\n", "\r\n");
                }
                // The combined message is typed Fatal, while the execution status of every update
                // is Failed.
                executionLogMessage.Type = ExecutionLogMessageType.Fatal;

                // A flag ensures the log message is attached only to the first update, so the
                // server receives it once for the whole task.
                bool addLogMessage = true;
                toReturn = new List<RanorexProcessElementStatusUpdateWeb>(task.ProcessElementExecutionIds.Count);
                foreach (int peId in task.ProcessElementExecutionIds)
                {
                    RanorexProcessElementStatusUpdateWeb statusUpdate =
                        PrepareStatusUpdate(peId,
                            ProcessElementExecutionStatus.Failed);

                    // Send the log message only during the first of the process-element-message-updates
                    if (addLogMessage)
                    {
                        statusUpdate.ExecutionLogMessages =
                            statusUpdate.ExecutionLogMessages.AddToArray(executionLogMessage);
                        addLogMessage = false;
                    }
                    toReturn.Add(statusUpdate);
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Starts the compiled project, turns its aqua log into status updates for each execution,
        /// and finally reports aborted, failed or unreached executions. A server Abort kills the
        /// process.
        /// </summary>
        public static void Execute(RanorexInterface _ranorexInterface, RanorexTask _task)
        {
            // The maps are filled by position, so ProcessElements[i] must belong to
            // ProcessElementExecutionIds[i]. If an element id appears twice, the later position
            // overwrites the earlier one in both maps.
            Dictionary<int, int> _peIdToPeeId = new Dictionary<int, int>();
            Dictionary<int, String> _peIdToName = new Dictionary<int, String>();
            // Starts with every execution id. ProcessLogsReturnAbort removes an id when a
            // TestStepEnd entry arrives for it, so the ids left at the end were never finished.
            List<int> unfinishedPeeIds = new List<int>(_task.ProcessElementExecutionIds);

            for (int i = 0; i < _task.ProcessElementExecutionIds.Count; i++)
            {
                _peIdToPeeId[_task.ProcessElements[i].ProcessElement.Id] =
                    _task.ProcessElementExecutionIds[i];
                _peIdToName[_task.ProcessElements[i].ProcessElement.Id] =
                    _task.ProcessElements[i].ProcessElement.Name;

            }
            using (Process ranorexProcess = new Process())
            {
                // The executable path comes from the project after compilation, and its own folder
                // serves as the working directory.
                ranorexProcess.StartInfo = new ProcessStartInfo(
                    _ranorexInterface.GetProject().GetExecutablePath());
                ranorexProcess.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(
                    _ranorexInterface.GetProject().GetExecutablePath());
                ranorexProcess.Start();
                _Log.Info("Executing project...");
                bool abort = false;
                // Tracks the execution that current log entries belong to. It starts at the first
                // id and changes whenever a log entry names a known element.
                int currentPeeId = _task.ProcessElementExecutionIds[0];
                Dictionary<int, RanorexProcessElementStatusUpdateWeb> updatesPerPeeId = new Dictionary<int, RanorexProcessElementStatusUpdateWeb>();

                // Reads the log and sends updates once per second until the process exits or the
                // server asks for an abort.
                while (!ranorexProcess.HasExited && !abort)
                {
                    Thread.Sleep(1000);
                    var logs = RanorexAquaLogger.GetLogs(_ranorexInterface.GetAquaLogPath());

                    abort = ProcessLogsReturnAbort(logs, _peIdToPeeId, _peIdToName, unfinishedPeeIds, ref currentPeeId, updatesPerPeeId);
                    if (abort)
                    {
                        _Log.InfoFormat("Aborting execution of ProcessElement {0}.", currentPeeId);
                        ranorexProcess.Kill();
                    }
                }

                // A final read after the loop picks up entries written between the last poll and
                // the exit. Its abort result is ignored because the process has already ended.
                var remainingLogs = RanorexAquaLogger.GetLogs(_ranorexInterface.GetAquaLogPath());

                ProcessLogsReturnAbort(remainingLogs, _peIdToPeeId, _peIdToName, unfinishedPeeIds, ref currentPeeId, updatesPerPeeId);

                _Log.Info("Ranorex-Process terminated with ExitCode: " + ranorexProcess.ExitCode);
                _ranorexInterface.GetLog();

                // From the position of currentPeeId onward, every execution is reported as
                // Aborted, while earlier ones keep the statuses they already sent. For example,
                // with ids [10, 11, 12] and current 11, ids 11 and 12 are aborted. The early
                // return skips the unreached handling.
                if (abort)
                {
                    bool statusUpdate = false;
                    for (int i = 0; i < _task.ProcessElementExecutionIds.Count; i++)
                    {
                        if (_task.ProcessElementExecutionIds[i] == currentPeeId)
                            statusUpdate = true;
                        if (statusUpdate)
                        {
                            RanorexProcessElementStatusUpdateWeb statusUpdateElement =
                                PrepareStatusUpdate(_task.ProcessElementExecutionIds[i],
                                ProcessElementExecutionStatus.Aborted);

                            // Not adding any detailed information whether process was
                            // aborted by the user or by a time constraint.

                            _WebService.SendUpdateRanorex(AgentConfiguration.AgentCode, statusUpdateElement);
                        }
                    }
                    return;
                }
                else if (ranorexProcess.ExitCode != 0)
                {
                    RanorexProcessElementStatusUpdateWeb statusUpdateElement =
                        PrepareStatusUpdate(currentPeeId, ProcessElementExecutionStatus.Failed);

                    ExecutionLogMessage executionLogMessage = new ExecutionLogMessage();
                    executionLogMessage.Message = "Ranorex terminated with an unexpected ExitCode: " + ranorexProcess.ExitCode;
                    executionLogMessage.OccurrenceTime = DateTime.Now;

                    executionLogMessage.Type = ExecutionLogMessageType.Failure;

                    statusUpdateElement.ExecutionLogMessages =
                       statusUpdateElement.ExecutionLogMessages.AddToArray(executionLogMessage);

                    _WebService.SendUpdateRanorex(AgentConfiguration.AgentCode, statusUpdateElement);
                }
                // Every id without a TestStepEnd entry is reported as Unreached. This includes the
                // current id when no end entry arrived for it, even if it was just reported Failed
                // above.
                if (unfinishedPeeIds.Count > 0)
                {
                    _Log.Warn("Unreached ProcessElements found.");
                    foreach (int peid in unfinishedPeeIds)
                    {
                        RanorexProcessElementStatusUpdateWeb statusUpdateElement =
                            PrepareStatusUpdate(peid, ProcessElementExecutionStatus.Unreached);

                        _WebService.SendUpdateRanorex(AgentConfiguration.AgentCode, statusUpdateElement);
                    }

                }
            }


        }



        /// <summary>
        /// Turns a batch of log entries into status updates grouped by execution, uploads any
        /// screenshots, and then sends the updates. Returns true when any reply is an Abort for one
        /// of this task's executions, not only the current one.
        /// </summary>
        private static bool ProcessLogsReturnAbort(List<RanorexAquaLog> newLogs, Dictionary<int, int> peIdToPeeId,
           Dictionary<int, String> peIdToStepName, List<int> unfinishedPeeIds, ref int currentPeeId, Dictionary<int, RanorexProcessElementStatusUpdateWeb> _existingUpdates)
        {
            List<RanorexProcessElementStatusUpdateWeb> updates = new List<RanorexProcessElementStatusUpdateWeb>();
            RanorexProcessElementStatusUpdateWeb currentUpdate = null;
            List<ScreenShot> screenshots = new List<ScreenShot>();

            foreach (RanorexAquaLog log in newLogs)
            {
                int peeId;
                // An entry for an element id that is not in the task is attached to the current
                // execution. A known id switches the current execution, and because the parameter
                // is passed by ref, the caller sees that switch.
                if (!peIdToPeeId.TryGetValue(log.ProcessElementId, out peeId))
                {
                    peeId = currentPeeId;
                }
                else
                {
                    currentPeeId = peeId;
                }

                // A new update starts each time the execution changes between consecutive entries.
                // For example, entries for A, A, B and A produce three updates, for A, B and A,
                // each starting as Executing.
                if (currentUpdate == null || currentUpdate.ProcessElementExecutionId != currentPeeId)
                {
                    currentUpdate = PrepareStatusUpdate(currentPeeId, ProcessElementExecutionStatus.Executing);
                    updates.Add(currentUpdate);
                }

                ExecutionLogMessage logMessage = null;
                switch (log.LogType)
                {
                    case RanorexAquaLog.AquaLogType.Message:
                        RanorexAquaLogMessage msgLog = (RanorexAquaLogMessage)log;
                        // The Ranorex level string is mapped to a log type, and the entry keeps
                        // its own time and category.
                        logMessage = GetLogMessage(msgLog.Text, msgLog.Time,
                            MapExecutionStatusToExecutionLogStatus(msgLog.Level), msgLog.Category);
                        break;

                    case RanorexAquaLog.AquaLogType.ScreenShot:
                        RanorexAquaLogScreenShot screenShotLog = (RanorexAquaLogScreenShot)log;
                        logMessage = GetLogMessage(screenShotLog.FileName, screenShotLog.Time,
                            MapExecutionStatusToExecutionLogStatus(screenShotLog.Level), screenShotLog.Category);

                        ScreenShot screenShot = new ScreenShot();
                        // The screenshot is read from the path given in the log entry. A read
                        // failure propagates out of Execute into the task's catch block.
                        screenShot.Image = File.ReadAllBytes(screenShotLog.FileName);
                        screenShot.FileName = screenShotLog.FileName;
                        // The checksum links the log message to the uploaded image. It is computed
                        // with HashUtil.GetIncorrectMD5Hash, as used here.
                        screenShot.CheckSum = HashUtil.GetIncorrectMD5Hash(screenShot.Image);
                        screenshots.Add(screenShot);
                        logMessage.ScreenShotCheckSum = screenShot.CheckSum;
                        break;

                    case RanorexAquaLog.AquaLogType.TestStepStart:
                        RanorexAquaLogTestStepStart startLog = (RanorexAquaLogTestStepStart)log;
                        // The name lookup uses the Dictionary indexer, so a start entry for an
                        // element id outside the task throws KeyNotFoundException.
                        logMessage = GetLogMessage("Starting Execution of '" + peIdToStepName[startLog.ProcessElementId] + "'", startLog.Time,
                            ExecutionLogMessageType.Info, "aqua");
                        break;

                    case RanorexAquaLog.AquaLogType.TestStepEnd:
                        RanorexAquaLogTestStepEnd endlog = (RanorexAquaLogTestStepEnd)log;
                        // Passed and PassedBypassed map to Finished, Failed maps to Failed, and
                        // NotExecuted maps to Unreached. Any other value leaves both the status
                        // and logMessage unchanged, so nothing is appended.
                        switch (endlog.ExecutionSuccess)
                        {
                            case LoggerScriptExecutionStatus.Passed:
                            case LoggerScriptExecutionStatus.PassedBypassed:
                                currentUpdate.ExecutionStatus = ProcessElementExecutionStatus.Finished;
                                logMessage = GetLogMessage("Finishing Execution of '" + peIdToStepName[endlog.ProcessElementId] + "'", endlog.Time,
                                    ExecutionLogMessageType.Info, "aqua");
                                break;
                            case LoggerScriptExecutionStatus.Failed:
                                currentUpdate.ExecutionStatus = ProcessElementExecutionStatus.Failed;
                                logMessage = GetLogMessage("Finishing Failed Execution of '" + peIdToStepName[endlog.ProcessElementId] + "'", endlog.Time,
                                    ExecutionLogMessageType.Error, "aqua");
                                break;
                            case LoggerScriptExecutionStatus.NotExecuted:
                                currentUpdate.ExecutionStatus = ProcessElementExecutionStatus.Unreached;
                                logMessage = GetLogMessage("Finishing Failed Execution of '" + peIdToStepName[endlog.ProcessElementId] + "'", endlog.Time,
                                    ExecutionLogMessageType.Error, "aqua");
                                break;
                        }
                        // Removes the id whatever the result, so Execute does not later report it
                        // as Unreached. List.Remove drops only the first match.
                        unfinishedPeeIds.Remove(currentPeeId);
                        break;
                }

                if (logMessage != null)
                    currentUpdate.ExecutionLogMessages =
                        currentUpdate.ExecutionLogMessages.AddToArray(logMessage);
            }

            // Screenshots are uploaded before the status updates are sent, so the images named by
            // the checksums are already on the server.
            foreach (ScreenShot screenshot in screenshots)
            {
                _Log.Info("Uploading ScreenShot " + screenshot.FileName);
                _WebService.UploadScreenShot(AgentConfiguration.AgentCode, screenshot.FileName, screenshot.Image);
            }

            bool abort = false;
            // Every update is sent even after an abort has been seen, so no log messages from this
            // batch are lost.
            foreach (RanorexProcessElementStatusUpdateWeb update in updates)
            {
                ExecutionRequest request = null;
                _Log.Info("Sending Statusupdate for ProcessElementExecution " +
                    update.ProcessElementExecutionId + " with status " + update.ExecutionStatus);
                request = _WebService.SendUpdateRanorex(AgentConfiguration.AgentCode, update);
                if (request != null && request.Type == ExecutionRequestType.Abort &&
                    new List<int>(peIdToPeeId.Values).Contains(request.ProcessElementExecutionId))
                {
                    abort = true;
                }
            }
            return abort;
        }

        /// <summary>
        /// Loads Ranorex.Core by name, finds the non-public static ElementEngine.CheckLicense(bool)
        /// through reflection, and calls it with false. A missing type or method surfaces as an
        /// exception that the task's catch block handles.
        /// </summary>
        private static bool PrecheckRanorexLicense()
        {
            _Log.Info("Going to precheck for valid Ranorex license...");

            // Available only in Ranorex >= 5.4

            var ranorexAssembly = System.Reflection.Assembly.Load("Ranorex.Core");
            var elementEngineType = ranorexAssembly.GetType("Ranorex.Core.ElementEngine");
            var method = elementEngineType.GetMethod("CheckLicense", BindingFlags.Static | BindingFlags.NonPublic,
                null, new Type[] { typeof(bool) }, null);

            bool licensePrecheckResult = (bool)method.Invoke(null, new object[] { false });

            // Retries happen only when the first check fails and a positive timeout is configured.
            // With a zero or negative timeout, the first result is final.
            if (!licensePrecheckResult && AgentConfiguration.RanorexLicenseTimeoutMs > 0)
            {
                var start = DateTime.Now;

                // Elapsed time is checked before each wait. For example, a timeout of 60000 ms
                // with a 10000 ms interval allows retries at elapsed times of about 0, 10, 20, 30,
                // 40 and 50 seconds, which is six retries.
                while (!licensePrecheckResult && DateTime.Now.Subtract(start).TotalMilliseconds < AgentConfiguration.RanorexLicenseTimeoutMs)
                {
                    // The integer division truncates, so an interval of 1500 ms is logged as 1
                    // second.
                    _Log.InfoFormat("Waiting {0} seconds before trying again to acquire a Ranorex license...",
                        AgentConfiguration.RanorexLicensePollingIntervalMs / 1000);

                    Thread.Sleep(AgentConfiguration.RanorexLicensePollingIntervalMs);
                    licensePrecheckResult = (bool)method.Invoke(null, new object[] { false });
                }
            }

            return licensePrecheckResult;
        }

        /// <summary>
        /// In case of a serious error (i.e. the agent crashes unexpectedly), this method will try to send
        /// an execution-error message to the server as reply for the current task assignment (if any)
        /// </summary>
        /// <param name="_message">The error message</param>
        private static void SendExecutionErrorMessage(string _message)
        {
            // Does nothing when no task is running or the task has no execution ids.
            if (_executedProcessIds != null && _executedProcessIds.Count > 0)
            {
                var executionLogMessage = new ExecutionLogMessage();
                executionLogMessage.Type = ExecutionLogMessageType.Failure;
                executionLogMessage.Category = "Ranorex Agent";
                executionLogMessage.OccurrenceTime = DateTime.Now;
                executionLogMessage.Message = _message;

                // Only the first execution gets the message. For example, ids [5, 6, 7] send
                // Failed with the message for 5 and plain Failed for 6 and 7.
                var statusUpdate = PrepareStatusUpdate(_executedProcessIds[0], ProcessElementExecutionStatus.Failed);

                executionLogMessage.ProcessElementExecutionId = _executedProcessIds[0];
                statusUpdate.ExecutionLogMessages = new ExecutionLogMessage[] { executionLogMessage };

                _WebService.SendUpdateRanorex(AgentConfiguration.AgentCode, statusUpdate);

                for (int i = 1; i < _executedProcessIds.Count; i++)
                {
                    var statusUpdateElement = PrepareStatusUpdate(_executedProcessIds[i],
                        ProcessElementExecutionStatus.Failed);
                    _WebService.SendUpdateRanorex(AgentConfiguration.AgentCode, statusUpdateElement);
                }
            }
        }




        /// <summary>
        /// Matching uses string.Equals, which is case-sensitive, so "warn" or "INFO" fall through
        /// to Debug, as do null and unknown levels.
        /// </summary>
        private static ExecutionLogMessageType MapExecutionStatusToExecutionLogStatus(String _ranorexLevel)
        {
            if(_ranorexLevel != null){
                if ("Info".Equals(_ranorexLevel) || "Inherit".Equals(_ranorexLevel) || "Always".Equals(_ranorexLevel)  || "Success".Equals(_ranorexLevel))
                {
                    return ExecutionLogMessageType.Info;
                }
                else if ("Debug".Equals(_ranorexLevel) || "None".Equals(_ranorexLevel))
                {
                    return ExecutionLogMessageType.Debug;
                }
                else if ("Failure".Equals(_ranorexLevel))
                {
                    return ExecutionLogMessageType.Failure;
                }
                else if ("Error".Equals(_ranorexLevel))
                {
                    return ExecutionLogMessageType.Error;
                }
                else if ("Warn".Equals(_ranorexLevel))
                {
                    return ExecutionLogMessageType.Warning;
                }
            }
            return ExecutionLogMessageType.Debug;
        }

        /// <summary>
        /// Line endings are normalized to CRLF in the same two steps as in Compile. A null text
        /// would throw at Replace.
        /// </summary>
        private static ExecutionLogMessage GetLogMessage(String _text, DateTime _time, 
            ExecutionLogMessageType _type, String _category)
        {
            ExecutionLogMessage toReturn = new ExecutionLogMessage
            {
                Category = _category,
                Message = _text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                OccurrenceTime = _time,
                Type = _type
            };
            return toReturn;
        }

        private static void restart()
        {
            // restart()
            // This method will take care of restarting the agent under the specific conditions

            // first, get the directory location of the original process
            string processExePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Now, setup the restarting process to use up the same directory as the actual process
            // but, make sure we restart the gui!
            string restartPath = Path.Combine(processExePath, "aquaAgentRanorexGui.exe");


            // Obviously, that it is possible that the process was called with a different folder name
            // than the default, thus, the automatic restart would fail...
            // -> In this case we make sure that the name is always equal to the actual process - so in case someoane
            //    wanted to rename the agent's folders for whatsoever reason, this will still work!
            //    .. at least, what file was "CheckConfigurationIsOK" reading it's settings from?
            if (!File.Exists(restartPath))
            {
                // Falls back to the running executable's own file whenever the GUI executable is
                // not in the assembly's directory.
                restartPath = Process.GetCurrentProcess().MainModule.FileName;

            }

            //Prepare the process PID argument
            string pidArgument = "PID=" + Process.GetCurrentProcess().Id;

            _Log.Info("Restarting agent: " + restartPath + " (" + pidArgument + ")");

            // Now create a new process to take over, started in the directory of the current process
            ProcessStartInfo startInfo = new ProcessStartInfo(restartPath, pidArgument);
            startInfo.WorkingDirectory = processExePath;
            try
            {
                // And start it
                Process.Start(startInfo);
            }
            catch (System.Exception ex)
            {
                // A failed start is only logged, so the agent may end without a replacement
                // running.
                _Log.Error("Restart failed with the following message: " + ex.Message);
            }

        }

         private static RanorexScriptFileWeb[] LoadScriptFilesWithCaching(WorkDirManager workDirManager, int _peId, int _peVersion, string _peRevisionGuid)
        {
            // Example: id 17, version 3 and guid g give the cache file "17-3-g.bin" in the cache
            // directory of the WorkDirManager.
            var fileName = string.Format("{0}-{1}-{2}.bin", _peId, _peVersion, _peRevisionGuid);
            var fullCacheFileName = workDirManager.CacheDir + Path.DirectorySeparatorChar + fileName;

            if (File.Exists(fullCacheFileName))
            {
                try
                {
                    // If deserialization fails, the exception is logged, and the code falls
                    // through to the server fetch, whose result overwrites the unreadable file.
                    return LoadScriptFileFromDisk(fullCacheFileName);
                }
                catch (Exception ex)
                {
                    _Log.Error("Cannot deserialize cached content, will refetch...", ex);
                }
            }
            else
            {
                // Attempt to delete any old Cache files for that process element (if any) - fail silently.

                var cacheDirectory = new DirectoryInfo(workDirManager.CacheDir);
                if (cacheDirectory.Exists)
                {
                    // On a cache miss, every cached file for this element is removed. For id 17,
                    // the pattern "17-*.bin" matches "17-2-x.bin" but not "170-1-y.bin", because
                    // the hyphen must follow the id directly.
                    var oldCacheFiles =
                        cacheDirectory.EnumerateFiles(String.Format("{0}-*.bin", _peId), SearchOption.TopDirectoryOnly);
                    foreach (var file in oldCacheFiles)
                    {
                        try
                        {
                            var filename = file.FullName;
                            file.Delete();
                            _Log.WarnFormat("Successfully deleted the outdated cached file: {0}", filename);
                        }
                        catch (Exception ex)
                        {
                            _Log.Warn("Cannot delete the old cached file: " + file.FullName, ex);
                        }
                    }
                }
            }
            _Log.DebugFormat("Cannot find proper Scripts in cache, need to refetch from server (expected cached file was: {0})", fileName);
            // The server is queried by revision guid only, while the version forms just part of
            // the cache file name.
            var serverResults = _WebService.GetRanorexScriptFilesContent(AgentConfiguration.AgentCode, _peRevisionGuid);

            SaveScriptFileToDisk(workDirManager.CacheDir, fileName, serverResults);
            _Log.DebugFormat("Scripts were loaded from server and stored in cache (file: {0})", fileName);

            return serverResults;
        }

        private static RanorexScriptFileWeb[] LoadScriptFileFromDisk(String fileName)
        {
            using (var fs = File.OpenRead(fileName))
            {
                // If the file deserializes to something other than a script array, an empty array
                // is returned and used as the scripts, without going back to the server.
                if (_xmlSerializer.Deserialize(fs) is RanorexScriptFileWeb[] files)
                {
                    _Log.DebugFormat("Scripts were successfully loaded from cached file: {0}", fileName);
                    return files;
                }
                return new RanorexScriptFileWeb[0];
            }
        }

        private static void SaveScriptFileToDisk(String directory, String fileName, RanorexScriptFileWeb[] scripts)
        {
            if (!Directory.Exists(directory))
            {
                // Creates the cache directory on first use, because the deletion step above only
                // runs when the directory already exists.
                Directory.CreateDirectory(directory);
            }

            // File.Create truncates an existing file, so a refetched result replaces the old cache
            // content.
            using (var fs = File.Create(Path.Combine(directory, fileName)))
            {
                _xmlSerializer.Serialize(fs, scripts);
            }
        }
    }
}
