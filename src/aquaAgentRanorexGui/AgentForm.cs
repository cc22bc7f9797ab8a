/*
 * Windows Forms entry point and window of the agent. Main first waits for any process named by a
 * PID= argument, then shows the form. OnLoad wires up logging and the status display, runs the
 * version checks and starts the worker threads only if both checks pass. Log text from any thread
 * is marshalled to the UI thread and placed in one of two lists.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using aqua.ProcessEngine.Ranorex.AgentLogic;
using NetAgentsCommonLib;

namespace aqua.ProcessEngine.Ranorex.AgentGui
{
    /// <summary>
    /// The agent's window: its log, with warnings and errors set apart, and its execution status.
    /// </summary>
    public class AgentForm : Form
    {
        private readonly Label _status = new Label { Dock = DockStyle.Top, Text = AgentExecutionStatus.Idle.ToString() };
        private readonly ListBox _log = new ListBox { Dock = DockStyle.Fill };
        private readonly ListBox _warningsAndErrors = new ListBox { Dock = DockStyle.Bottom, Height = 150, ForeColor = Color.DarkRed };

        [STAThread]
        public static void Main(string[] args)
        {
            // Started by restart(): wait until the agent that it replaces has ended.
            foreach (var pidArgument in args.Where(a => a.StartsWith("PID=")))
            {
                try
                {
                    // GetProcessById throws ArgumentException when that process has already ended;
                    // that case is ignored.
                    using (var previous = Process.GetProcessById(int.Parse(pidArgument.Substring(4))))
                        previous.WaitForExit();
                }
                catch (ArgumentException)
                {
                }
            }
            Application.Run(new AgentForm());
        }

        public AgentForm()
        {
            Text = AgentConfiguration.WindowTitle;
            Size = new Size(900, 600);
            // Docked controls are laid out in their order in Controls: the fill list is added
            // first, so it is laid out last, and the bottom list and top label keep their space.
            Controls.Add(_log);
            Controls.Add(_warningsAndErrors);
            Controls.Add(_status);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            AgentLogicController.InitializeLogging(LogText);
            // The event is raised on worker threads, so the label is updated through BeginInvoke.
            AquaAgentExecutionStatusIndicator.ExecutionStatusChanged +=
                status => BeginInvoke((Action)(() => _status.Text = status.ToString()));

            string explanation;
            // The Ranorex check runs only if the agent version check passed; explanation then
            // holds the message of the check that failed and goes to the warnings list.
            if (AgentLogicController.CheckVersion(out explanation) && AgentLogicController.CheckRanorexVersion(out explanation))
                AgentLogicController.InitializeWorkerThreads();
            else
                LogText(explanation, false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Worker threads are shut down before the form closes.
            AgentLogicController.ShutDownWorkerThreads();
            base.OnFormClosing(e);
        }

        private void LogText(string _message, bool _isInternal)
        {
            BeginInvoke((Action)(() =>
            {
                // Internal messages go to the main log and all others to the warnings and errors
                // list; multi-line messages become one entry per line.
                var list = _isInternal ? _log : _warningsAndErrors;
                foreach (var line in _message.Split('\n'))
                    list.Items.Add(line.TrimEnd('\r'));
                // The oldest lines are dropped once the list holds more than MaxGUILogEntries, and
                // then the list scrolls to the newest line.
                while (list.Items.Count > AgentConfiguration.MaxGUILogEntries)
                    list.Items.RemoveAt(0);
                list.TopIndex = list.Items.Count - 1;
            }));
        }
    }
}
