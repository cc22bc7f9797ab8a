using System;
using System.IO;

namespace NetAgentsCommonLib
{
    public enum AgentExecutionStatus { Idle, Executing }

    /// <summary>
    /// Hands the agent's execution status on to whoever shows it (the agent window).
    /// </summary>
    public static class AquaAgentExecutionStatusIndicator
    {
        /// <summary>
        /// Raised synchronously on the thread that calls UpdateExecutionStatus, so a window handler
        /// must marshal to its own UI thread.
        /// </summary>
        public static event Action<AgentExecutionStatus> ExecutionStatusChanged;

        public static void UpdateExecutionStatus(AgentExecutionStatus _status)
        {
            // With no subscriber this does nothing.
            ExecutionStatusChanged?.Invoke(_status);
        }
    }

    /// <summary>
    /// Keeps the work directories below the temporary directory: the script cache and one directory per execution.
    /// </summary>
    public class WorkDirManager
    {
        private readonly DirectoryInfo _tempDir;
        private readonly TimeSpan _maxAge;

        public string CacheDir { get; }

        public WorkDirManager(string _tempDirectory, TimeSpan _maxWorkDirAge)
        {
            _tempDir = new DirectoryInfo(_tempDirectory);
            _maxAge = _maxWorkDirAge;
            // The cache sits inside the temporary directory, so maintenance must recognise it by
            // its full path and skip it.
            CacheDir = Path.Combine(_tempDir.FullName, "cache");
        }

        /// <summary>
        /// Deletes the work directories older than the maximum age, never the cache; what cannot be deleted stays.
        /// </summary>
        public void TryMaintenance()
        {
            // Precondition: the temporary directory exists, otherwise GetDirectories throws to the
            // caller.
            foreach (var dir in _tempDir.GetDirectories())
            {
                // Age is measured from the directory's own LastWriteTime. For example, with a
                // maximum age of 2 days, a directory last written 3 days ago is deleted.
                if (dir.FullName == CacheDir || DateTime.Now - dir.LastWriteTime < _maxAge)
                    continue;
                try
                {
                    // Recursive delete. Failures such as files still in use are swallowed, so the
                    // directory is simply tried again on the next call.
                    dir.Delete(true);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
