/*
 * Sends periodic keep-alive messages carrying the agent's current status to the server, driven by
 * a thread-pool timer. StartKeepingAlive checks the configuration, resets the shared state, sends
 * one keep-alive right away on the caller's thread, then starts the timer. Other code updates the
 * status through AgentStatus, and each tick reads it. The volatile _StillWorking flag makes a tick
 * skip while a previous send is still running, and lets StopKeepAlive wait for a running send
 * after disposing the timer.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

using aqua.ProcessEngine.WebServiceProxy;

using log4net;

namespace aqua.ProcessEngine.Ranorex.AgentLogic
{
    /// <summary>
    /// Background worker thread to send keep-alive messages to the aquaPlanWeb server.
    /// </summary>
    public class RanorexKeepaliveWorker
    {
        #region Public Properties

        /// <summary>
        /// Sets the status which should be sent to server with next keepalive.
        /// </summary>
        public static AgentServerExecutionStatus AgentStatus
        {
            // There is no getter; the value only takes effect when the next tick builds its
            // message.
            set { _AgentServerExecutionStatus = value; }
        }

        #endregion

        #region Members

        private static readonly ILog _Log = LogManager.GetLogger(typeof(RanorexKeepaliveWorker));
        private static Timer _Timer;
        /// <summary>
        /// True only while a send is in progress; cleared before the diagnostics logging that
        /// follows the send.
        /// </summary>
        private static volatile Boolean _StillWorking = false;

        /// <summary>
        /// Volatile so the timer thread sees a status written from another thread.
        /// </summary>
        private static volatile AgentServerExecutionStatus _AgentServerExecutionStatus = AgentServerExecutionStatus.Idle;
        /// <summary>
        /// Milliseconds, used as both the timer's first delay and its repeat interval.
        /// </summary>
        private static int _KeepalivePeriod;

        #endregion
        
        #region start / stop

        /// <summary>
        /// Starts the background timer and the last received status is notified with a keepalive message.
        /// </summary>
        public static void StartKeepingAlive()
        {
            // On failure no timer is created, so nothing is sent until a later successful start.
            if (AgentConfiguration.CheckConfigurationIsOK() == false)
            {
                _Log.Error("Error in Configuration.");
                return;
            }

            _KeepalivePeriod = AgentConfiguration.KeepAliveSendingFrequencyMs;
            TimerCallback kick = PeriodicalKeepAlive;
            // Cleared so the immediate call below cannot be skipped because of a flag left set
            // earlier.
            _StillWorking = false;
            _AgentServerExecutionStatus = AgentServerExecutionStatus.Idle;
            // With a period of 30000 ms, sends go out at start, then at 30 s, 60 s and so on,
            // because the timer's first tick waits one full period.
            PeriodicalKeepAlive(null);
            _Timer = new Timer(kick, null, _KeepalivePeriod, _KeepalivePeriod);
            _Log.Info("Keepalive Thread started.");
        }

        /// <summary>
        /// Stops the background thread.
        /// </summary>
        public static void StopKeepAlive()
        {
            _Log.Info("Stopping keep alives.");
            if (_Timer != null)
            {
                _Timer.Dispose();
                // Disposing the timer does not wait for a callback that is already running, so
                // this polls every 100 ms until the send finishes; diagnostics logging may still
                // run after this returns.
                while (_StillWorking)
                    Thread.Sleep(100);
            }
        }

        #endregion
        #region KeepAlive        

        /// <summary>
        /// Method which is executed by background worker.
        /// </summary>
        /// <param name="obj">Unused.</param>
        private static void PeriodicalKeepAlive(object obj)
        {
            if (!_StillWorking)
            {
                _StillWorking = true;
                try
                {
                    aquaAgentWebservice aquaLib = new aquaAgentWebservice();
                    var keepalive = new KeepAlive();
                    keepalive.AgentCode = AgentConfiguration.AgentCode;
                    keepalive.AgentVersion = AgentLogicController.GetExecutingAssemblyVersion();
                    keepalive.Capability = AquaAgentJobTypes.RanorexAgent;
                    // The status is read once per tick; a change made after this line goes out
                    // with the next tick.
                    keepalive.Status = _AgentServerExecutionStatus;
                    aquaLib.Url = AgentConfiguration.AquaServiceUrl;
                    aquaLib.SendKeepAlive(keepalive.AgentCode, keepalive);
                    _Log.Info("Sent keepalive with status:" + keepalive.Status.ToString());
                }
                catch (Exception ex)
                {
                    _Log.Error("Exception during keepalive sent.", ex);
                }
                finally
                {
                    // Runs even when the send throws, so a failure does not make every later tick
                    // skip.
                    _StillWorking = false;
                }

                // Any failure while reading process figures is swallowed so it cannot disturb the
                // keep-alive cycle.
                try
                {
                    using (Process p = Process.GetCurrentProcess())
                    {
                        _Log.DebugFormat(CultureInfo.InvariantCulture, "PrivateMemorySize: {4:#,#}; WorkingSet: {0:#,#} (peak: {1:#,#}); VirtualMemorySize {2:#,#} (peak: {3:#,#}); Number of threads: {5}; Time since start: {6}; Running mode: {7}; Name: {8}",
                            p.WorkingSet64, p.PeakWorkingSet64, p.VirtualMemorySize64, p.PeakVirtualMemorySize64, p.PrivateMemorySize64, p.Threads.Count, DateTime.Now - p.StartTime, (IntPtr.Size == 8) ? "64bit" : "32bit", p.ProcessName);
                    }
                }
                catch (Exception)
                {
                }

                // In debug mode every tick also writes a thread dump to the log.
                if (AgentConfiguration.AgentDebugMode)
                    LoggingHelper.DumpThreadsToLog(_Log);
            }
            else
                _Log.Info("Keepalive from last time not done yet, skipping...");
        }        
        #endregion
    }
}
