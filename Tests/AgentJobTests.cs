/*
 * Runs the agent's keepalive, version checks and task execution against an HTTP SOAP server that
 * each test starts on a free loopback port, using its own copy of the stubs data folder. The
 * constructor copies the data and points the static AgentConfiguration at the new server and work
 * directory. Tests then drive the agent's static workers and read back what the server stored in
 * its received folder through Calls, Updates and FinalUpdate. Edits to the data folder must come
 * before RunTasks, since the worker fetches tasks from the server while it polls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using aqua.ProcessEngine.Ranorex.AgentLogic;
using aqua.ProcessEngine.WebServiceProxy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace aquaAgentRanorex.Tests
{
    /// <summary>
    /// The agent's jobs, each against a stand-in server of its own with a copy of the shipped data folder.
    /// </summary>
    public class AgentJobTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh GUID-named folder
        /// with unchanged task and agent data and an empty record of received calls.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "aquaAgentTests", Guid.NewGuid().ToString("N"));
        private readonly HttpListener _server;

        public AgentJobTests()
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries until a directory containing stubs is found, so the
            // tests run from any depth of build output.
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
                root = root.Parent;
            var shipped = Path.Combine(root.FullName, "stubs", "aquaServer", "data");
            foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                // The substring keeps the separator and the relative path: a shipped file
                // data/tasks/001-sample.xml is copied to _data/tasks/001-sample.xml.
                var copy = _data + file.Substring(shipped.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Registers one more agent code with version 0.9, which
            // CheckVersionAcceptsOnlyTheServersVersionOfAKnownAgent expects the server to report.
            File.AppendAllText(Path.Combine(_data, "agents.txt"), "OLD-AGENT 0.9\n");

            // Port 0 lets the system pick a free loopback port; the listener is stopped again at
            // once so the server can bind to that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            // AgentConfiguration is static and every test sets it again here; tests running in
            // parallel would overwrite each other's settings, which the assembly-level
            // CollectionBehavior turns off.
            AgentConfiguration.AquaServiceUrl = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/aquaAgentWebservice.asmx";
            port.Stop();
            _server = aquaServer.Program.Start(AgentConfiguration.AquaServiceUrl, _data);
            AgentConfiguration.AgentCode = "RANOREX-AGENT-1";
            // The work directory lies inside the per-test folder, so its cache and execution
            // directories start empty in every test.
            AgentConfiguration.TempDirectory = Directory.CreateDirectory(Path.Combine(_data, "work")).FullName;
            // The license precheck stays off unless a test such as RefusedLicenseFailsTheTaskUnrun
            // turns it back on.
            AgentConfiguration.RanorexLicensePrecheck = false;
        }

        public void Dispose()
        {
            // Closing the listener stops the server and frees its port before the next test's
            // constructor starts another.
            _server.Close();
        }

        /// <summary>
        /// Returns the bodies of the requests the server stored for one web method, found by
        /// file-name suffix and sorted by file name; tests take this as arrival order, e.g. Last in
        /// FinalUpdate and [0] for the first upload.
        /// </summary>
        private string[] Calls(string _method)
        {
            return Directory.GetFiles(Path.Combine(_data, "received"), "*-" + _method + ".xml").OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        private List<RanorexProcessElementStatusUpdateWeb> Updates()
        {
            // Each stored request holds exactly one update element in the service namespace; it is
            // deserialized with that element as root, and Single throws if a request has none or
            // several.
            var serializer = new XmlSerializer(typeof(RanorexProcessElementStatusUpdateWeb), null, new Type[0],
                new XmlRootAttribute("update"), aquaAgentWebservice.Namespace);
            return Calls("SendUpdateRanorex")
                .Select(xml => XDocument.Parse(xml).Descendants(XName.Get("update", aquaAgentWebservice.Namespace)).Single())
                .Select(update => (RanorexProcessElementStatusUpdateWeb)serializer.Deserialize(update.CreateReader())).ToList();
        }

        private RanorexProcessElementStatusUpdateWeb FinalUpdate(int _processElementExecutionId)
        {
            // Last throws when no update for that execution id arrived, which fails the test.
            return Updates().Last(u => u.ProcessElementExecutionId == _processElementExecutionId);
        }

        /// <summary>
        /// Lets the execution worker take the tasks of the data folder and waits until it asks for the next one.
        /// </summary>
        private void RunTasks(int _count = 1)
        {
            RanorexExecutionWorker.StartExecutionPoller();
            try
            {
                var until = DateTime.Now.AddMinutes(2);
                // The worker asks for a task only after finishing the previous one, so more than
                // _count task requests means all _count tasks are done; with _count 2 the loop
                // waits for the third request, for at most two minutes.
                while (Calls("GetRanorexTask").Length <= _count && DateTime.Now < until)
                    Thread.Sleep(200);
            }
            finally
            {
                // Stopped in finally so the static poller does not keep running into the next
                // test, even when the wait throws.
                RanorexExecutionWorker.StopExecution();
            }
        }

        private void EditSampleTask(Action<RanorexTaskWeb> _edit)
        {
            var file = Path.Combine(_data, "tasks", "001-sample.xml");
            var serializer = new XmlSerializer(typeof(RanorexTaskWeb));
            RanorexTaskWeb task;
            using (var stream = File.OpenRead(file))
                task = (RanorexTaskWeb)serializer.Deserialize(stream);
            // The task file is read, changed by the caller and written back before RunTasks, so
            // the server hands out the edited task.
            _edit(task);
            using (var stream = File.Create(file))
                serializer.Serialize(stream, task);
        }

        [Fact]
        public void KeepaliveReportsIdle()
        {
            // Started and stopped at once: exactly one keepalive must have reached the server, and
            // it reports Idle because no task runs.
            RanorexKeepaliveWorker.StartKeepingAlive();
            RanorexKeepaliveWorker.StopKeepAlive();

            Assert.Contains("<Status>Idle</Status>", Calls("SendKeepAlive").Single());
        }

        [Fact]
        public void CheckVersionAcceptsOnlyTheServersVersionOfAKnownAgent()
        {
            string explanation;
            // The code set in the constructor is known to the server with the agent's own version;
            // explanation is shown only if the check fails.
            Assert.True(AgentLogicController.CheckVersion(out explanation), explanation);

            // The constructor registered OLD-AGENT with version 0.9, so the check fails and the
            // explanation names that version.
            AgentConfiguration.AgentCode = "OLD-AGENT";
            Assert.False(AgentLogicController.CheckVersion(out explanation));
            Assert.Contains("Expected version: 0.9", explanation);

            AgentConfiguration.AgentCode = "UNKNOWN-AGENT";
            Assert.False(AgentLogicController.CheckVersion(out explanation));
            Assert.Contains("Incorrect agent code", explanation);
        }

        [Fact]
        public void CheckRanorexVersionFindsTheConfiguredVersion()
        {
            // Under Mono, after a SOAP call an AppDomain other than the first reads machine.config only:
            // the agent runs in the first one; the check runs in a new one that has made no call yet.
            var domain = AppDomain.CreateDomain("CheckRanorexVersion", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The callback runs inside the new domain, so its result and explanation come back
                // only through that domain's data slots.
                domain.DoCallBack(CheckRanorexVersionInThisDomain);
                Assert.True((bool)domain.GetData("result"), (string)domain.GetData("explanation"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Static, so the callback carries no test instance into the other domain.
        /// </summary>
        private static void CheckRanorexVersionInThisDomain()
        {
            string explanation;
            AppDomain.CurrentDomain.SetData("result", AgentLogicController.CheckRanorexVersion(out explanation));
            AppDomain.CurrentDomain.SetData("explanation", explanation);
        }

        [Fact]
        public void TaskIsExecutedAndEachElementReported()
        {
            // A second copy of the sample task makes the worker run the same scripts twice.
            File.Copy(Path.Combine(_data, "tasks", "001-sample.xml"), Path.Combine(_data, "tasks", "002-again.xml"));
            RunTasks(2);

            // One script download and one cache file: the second run takes its scripts from the
            // cache.
            Assert.Single(Calls("GetRanorexScriptFilesContent"));
            Assert.Single(Directory.GetFiles(Path.Combine(AgentConfiguration.TempDirectory, "cache")));
            var passed = Updates().Where(u => u.ProcessElementExecutionId == 1001 && u.ExecutionStatus == ProcessElementExecutionStatus.Finished).ToList();
            Assert.Equal(2, passed.Count);
            Assert.Contains(passed[0].ExecutionLogMessages, m => m.Message == "Hello aqua");
            // Exactly one log message of the first run carries a screenshot checksum; its Message
            // is the file name that the first upload request must contain.
            var screenShot = passed[0].ExecutionLogMessages.Single(m => m.ScreenShotCheckSum != null);
            Assert.Contains("<fileName>" + screenShot.Message + "</fileName>", Calls("UploadScreenShot")[0]);
            Assert.Equal(ProcessElementExecutionStatus.Failed, FinalUpdate(1002).ExecutionStatus);
        }

        [Fact]
        public void CompileErrorFailsEveryElement()
        {
            // Breaking the throw statement in the second element's first script makes the whole
            // project fail to compile.
            EditSampleTask(task => task.ProcessElements[1].Scripts[0].Content =
                task.ProcessElements[1].Scripts[0].Content.Replace("throw new", "throw neww"));
            RunTasks();

            // The single log message is the compiler output, which names the file and a C# error
            // code.
            Assert.Contains("ThrowException.cs", FinalUpdate(1001).ExecutionLogMessages.Single().Message);
            Assert.Contains("error CS", FinalUpdate(1001).ExecutionLogMessages.Single().Message);
            Assert.Equal(ProcessElementExecutionStatus.Failed, FinalUpdate(1001).ExecutionStatus);
            // Element 1001's own script is unchanged, yet it fails too, because all elements share
            // one compiled project.
            Assert.Equal(ProcessElementExecutionStatus.Failed, FinalUpdate(1002).ExecutionStatus);
        }

        [Fact]
        public void AbortedTaskIsNotRun()
        {
            // The empty marker file abort-1001 in the server's data folder is expected to stop
            // execution 1001 before it runs.
            File.WriteAllText(Path.Combine(_data, "abort-1001"), "");
            RunTasks();

            // Only the initial Executing update is sent and no PEE1001 work directory is created,
            // so nothing was run.
            Assert.Equal(ProcessElementExecutionStatus.Executing, Updates().Single().ExecutionStatus);
            Assert.False(Directory.Exists(Path.Combine(AgentConfiguration.TempDirectory, "PEE1001")));
        }

        [Fact]
        public void RefusedLicenseFailsTheTaskUnrun()
        {
            AgentConfiguration.RanorexLicensePrecheck = true;
            // With a zero timeout the precheck cannot wait for a license, and the task is expected
            // to fail with a No Ranorex license message.
            AgentConfiguration.RanorexLicenseTimeoutMs = 0;
            RunTasks();

            Assert.Contains("No Ranorex license", FinalUpdate(1001).ExecutionLogMessages.Single().Message);
            Assert.Equal(ProcessElementExecutionStatus.Failed, FinalUpdate(1001).ExecutionStatus);
            Assert.Equal(ProcessElementExecutionStatus.Failed, FinalUpdate(1002).ExecutionStatus);
            // No screenshot upload shows that no script ran.
            Assert.Empty(Calls("UploadScreenShot"));
        }
    }
}
