/*
 * Writes a diagnostic snapshot of the running process to the given log at Debug level. It attaches
 * ClrMD to its own process and lists the app domains. For each managed thread it then lists the
 * state flags, what the thread is blocked on, which threads own those objects, and its managed
 * stack. Any exception raised while dumping is caught and logged at Debug instead of reaching the
 * caller.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using log4net;
using Microsoft.Diagnostics.Runtime;

namespace aqua.ProcessEngine.Ranorex.AgentLogic
{
    public class LoggingHelper
    {
        public static void DumpThreadsToLog(ILog _log)
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    // Passive attach reads the process without suspending it, with a 5000 ms
                    // attach timeout. Thread states and stacks can therefore change while they are
                    // being read.
                    using (DataTarget dataTarget = DataTarget.AttachToProcess(process.Id, 5000, AttachFlag.Passive))
                    {
                        // Only the first CLR loaded into the process is inspected. If none is
                        // found, First throws and the catch logs the failure.
                        ClrRuntime runtime = dataTarget.ClrVersions.First().CreateRuntime();
                        var appDomains = runtime.AppDomains.ToList();
                        var sb = new StringBuilder();
                        foreach (var appDomain in appDomains)
                        {
                            sb.AppendFormat("{0} - {1} - {2}\r\n", appDomain.Id, appDomain.Name, appDomain.Address);
                        }

                        _log.DebugFormat("The following AppDomains are currently running:\r\n{0}", sb.ToString());

                        sb = new StringBuilder();
                        foreach (var thread in runtime.Threads.ToList())
                        {
                            sb.AppendFormat("{0},{1} - {2} - IsAborted={3};AbortRequested={4};Alive={5};UserSuspended={6}\r\n", 
                                thread.ManagedThreadId, thread.OSThreadId, thread.AppDomain, thread.IsAborted, thread.IsAbortRequested, 
                                thread.IsAlive, thread.IsUserSuspended);
                            // Each blocker is written as its reason and object, followed by the
                            // owning thread ids in parentheses. The Owners list is used when it
                            // has entries; otherwise the single Owner is used.
                            if (thread.BlockingObjects != null && thread.BlockingObjects.Count > 0)
                            {
                                sb.Append("Thread is blocked by: ");
                                foreach (var blocker in thread.BlockingObjects)
                                {
                                    sb.AppendFormat("{0}-{1}(", blocker.Reason, blocker.Object);
                                    if (blocker.Owners != null && blocker.Owners.Count > 0)
                                    {
                                        foreach (var owner in blocker.Owners)
                                        {
                                            if (owner != null)
                                                sb.Append(owner.ManagedThreadId);
                                        }
                                    }
                                    else
                                    {
                                        if (blocker.Owner != null)
                                            sb.Append(blocker.Owner.ManagedThreadId);
                                    }
                                    sb.Append(")\r\n");
                                }
                            }
                            // Frames are tab-indented under their thread's line. Threads without a
                            // stack trace get only the state line.
                            if (thread.StackTrace != null)
                            {
                                foreach (var stackFrame in thread.StackTrace)
                                {
                                    sb.Append("\t");
                                    sb.AppendLine(stackFrame.DisplayString);
                                }
                            }
                        }
                        _log.DebugFormat("The following threads are currently running:\r\n{0}", sb.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Debug("Thread dump failed", ex);
            }
        }
    }
}
