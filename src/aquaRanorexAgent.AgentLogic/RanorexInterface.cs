/*
 * Turns a task received from the server into a C# project in a work directory and builds it.
 * SetData writes every script and creates a RanorexProject; PrepareForExecution then fixes the
 * assembly name, logger path and platform. Write, called through PrepareForExternalEditor,
 * generates AquaRunner.cs and the project file, and Compile runs the given build tool and reports
 * whether the executable appeared. Problems found while preparing are returned as issues, not
 * thrown. The order matters: the project exists only after SetData, and its names only after
 * PrepareForExecution.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using aqua.ProcessEngine.CommonLib;
using aqua.ProcessEngine.WebServiceProxy;

namespace aqua.ProcessEngine.CommonLib
{
    [Flags]
    public enum IssueSeverity { Failure = 1 }

    public interface IExternalEditorPreparationIssue
    {
        IssueSeverity Severity { get; }
        string Message { get; }
    }

    public class ExternalEditorPreparationIssue : IExternalEditorPreparationIssue
    {
        public ExternalEditorPreparationIssue(IssueSeverity _severity, string _message)
        {
            Severity = _severity;
            Message = _message;
        }

        public IssueSeverity Severity { get; }
        public string Message { get; }
    }

    public static class ExternalEditorPreparationIssueMessageHelper
    {
        public static IEnumerable<string> CreateIssueMessages(IEnumerable<IExternalEditorPreparationIssue> _issues)
        {
            // Each message starts with the severity's name, e.g. Failure: The main class 'Missing'
            // of process element 'Element 12' was not found.
            return _issues.Select(issue => issue.Severity + ": " + issue.Message);
        }
    }
}

namespace aqua.ProcessEngine.Ranorex.AgentLogic.RanorexExecution
{
    public class RanorexProcessElementExecution
    {
        public RanorexProcessElementWeb ProcessElement { get; set; }
    }

    public class RanorexTask
    {
        public RanorexTask(RanorexTaskWeb _taskWeb)
        {
            ProcessElementExecutionIds = _taskWeb.ProcessElementExecutionIds.ToList();
            ProcessElements = _taskWeb.ProcessElements
                .Select(pe => new RanorexProcessElementExecution { ProcessElement = pe }).ToList();
            // UtilityProcessElements may be null in the received task; it becomes an empty array
            // so later loops need no check.
            UtilityProcessElements = _taskWeb.UtilityProcessElements ?? new RanorexProcessElementWeb[0];
        }

        public List<int> ProcessElementExecutionIds { get; }
        public List<RanorexProcessElementExecution> ProcessElements { get; }
        public RanorexProcessElementWeb[] UtilityProcessElements { get; }
    }

    /// <summary>
    /// The project that runs a task: the scripts in the work directory, a generated runner and a project file.
    /// </summary>
    public class RanorexProject
    {
        /// <summary>
        /// Format template for the generated runner: {0} is the log path, {1} the Run calls, and
        /// doubled braces become literal braces. Run opens one test step per element and finishes
        /// it as Undefined on success, or with the exception's message and stack trace on failure;
        /// the next element runs either way.
        /// </summary>
        private const string RunnerTemplate = @"using aqua.ProcessEngine.RanorexLogging;

public static class AquaRunner
{{
    public static RanorexAquaLogger Logger;

    public static void Main()
    {{
        Logger = new RanorexAquaLogger(@""{0}"");
{1}    }}

    private static void Run(int processElementId, System.Action run)
    {{
        Logger.StartTestStep(processElementId);
        try
        {{
            run();
            Logger.FinishCurrentTestStep(LoggerScriptExecutionStatus.Undefined);
        }}
        catch (System.Exception e)
        {{
            Logger.FinishCurrentTestStep(e.Message, e.StackTrace);
        }}
    }}
}}
";

        /// <summary>
        /// Format template for the MSBuild project: {0} is the assembly name, {1} the platform
        /// target, {2} the hint path of the logging assembly and {3} the Compile items.
        /// </summary>
        private const string ProjectTemplate = @"<Project ToolsVersion=""4.0"" DefaultTargets=""Build"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup>
    <OutputType>Exe</OutputType>
    <AssemblyName>{0}</AssemblyName>
    <TargetFrameworkVersion>v4.7.2</TargetFrameworkVersion>
    <PlatformTarget>{1}</PlatformTarget>
    <OutputPath>bin</OutputPath>
  </PropertyGroup>
  <ItemGroup>
    <Reference Include=""System"" />
    <Reference Include=""System.Core"" />
    <Reference Include=""System.Drawing"" />
    <Reference Include=""aquaAgentRanorexLogging"">
      <HintPath>{2}</HintPath>
    </Reference>
{3}  </ItemGroup>
  <Import Project=""$(MSBuildToolsPath)\Microsoft.CSharp.targets"" />
</Project>
";

        private readonly RanorexTask _task;
        private readonly string _directory;
        private readonly string _logPath;
        /// <summary>
        /// These are set only by PrepareForExecution, which must come before Write and
        /// GetExecutablePath.
        /// </summary>
        private string _assemblyName;
        private string _loggerAssemblyPath;
        private bool _as32bit;

        public RanorexProject(RanorexTask _task, string _directory, string _logPath)
        {
            this._task = _task;
            this._directory = _directory;
            this._logPath = _logPath;
        }

        public string ProjectFile
        {
            get { return Path.Combine(_directory, "AquaRanorexTest.csproj"); }
        }

        public void PrepareForExecution(int _processElementExecutionId, string _loggerAssemblyPath, bool _as32bit)
        {
            // For example, execution 1001 gives assembly Execution1001, built to
            // bin/Execution1001.exe.
            _assemblyName = "Execution" + _processElementExecutionId;
            this._loggerAssemblyPath = _loggerAssemblyPath;
            this._as32bit = _as32bit;
        }

        public string GetExecutablePath()
        {
            return Path.Combine(_directory, "bin", _assemblyName + ".exe");
        }

        /// <summary>
        /// Writes the runner and the project file; a process element whose main class is missing is a Failure.
        /// </summary>
        public List<IExternalEditorPreparationIssue> Write()
        {
            var issues = new List<IExternalEditorPreparationIssue>();
            var calls = new StringBuilder();
            foreach (var processElement in _task.ProcessElements.Select(e => e.ProcessElement))
            {
                var scripts = processElement.Scripts ?? new RanorexScriptFileWeb[0];
                // The main class is the first script's file name without extension, e.g. Found.cs
                // gives Found; with no scripts it is empty and no script can match.
                var mainClass = Path.GetFileNameWithoutExtension(scripts.Select(s => s.FileName).FirstOrDefault() ?? "");
                // The main script is the first one whose content declares class followed by that
                // name as a whole word, so class FoundOther does not count.
                var mainScript = scripts.FirstOrDefault(s => mainClass != "" &&
                    Regex.IsMatch(s.Content, @"\bclass\s+" + Regex.Escape(mainClass) + @"\b"));
                if (mainScript == null)
                {
                    issues.Add(new ExternalEditorPreparationIssue(IssueSeverity.Failure, string.Format(
                        "The main class '{0}' of process element '{1}' was not found.", mainClass, processElement.Name)));
                    // An element without a main class gets no Run call, but the other elements are
                    // still written.
                    continue;
                }
                // The namespace is trimmed; an empty one gives global::Found, otherwise e.g.
                // global::Sample.Found.
                var nameSpace = new ProjectHelper().FindNamespaceForClass(mainClass, mainScript.Content).Trim();
                calls.AppendFormat("        Run({0}, () => new global::{1}{2}().Run());\n",
                    processElement.Id, nameSpace == "" ? "" : nameSpace + ".", mainClass);
            }
            // Quotes in the log path are doubled because the path is placed inside a verbatim
            // string literal in the runner.
            ProjectHelper.WriteToFile(_directory, "AquaRunner.cs",
                string.Format(RunnerTemplate, _logPath.Replace("\"", "\"\""), calls));

            var compileItems = new StringBuilder();
            // Every .cs file in the directory is compiled, including the runner just written and
            // the scripts of utility elements; file names are XML-escaped.
            foreach (var sourceFile in Directory.GetFiles(_directory, "*.cs"))
                compileItems.AppendFormat("    <Compile Include=\"{0}\" />\n", SecurityElement.Escape(Path.GetFileName(sourceFile)));
            ProjectHelper.WriteToFile(_directory, Path.GetFileName(ProjectFile), string.Format(ProjectTemplate,
                _assemblyName, _as32bit ? "x86" : "AnyCPU", SecurityElement.Escape(_loggerAssemblyPath), compileItems));
            return issues;
        }
    }

    /// <summary>
    /// Prepares, compiles and locates the Ranorex project of a task in its work directory.
    /// </summary>
    public class RanorexInterface : IDisposable
    {
        private readonly AutomationSettings _settings;
        private RanorexProject _project;
        private string _buildLog;

        public RanorexInterface(AutomationSettings _settings)
        {
            this._settings = _settings;
        }

        public bool RanorexLicensePrecheck { get; set; }
        public int RanorexLicensePollingIntervalMs { get; set; }
        public int RanorexLicenseTimeoutMs { get; set; }
        public bool RanorexCompileAndRunAs32bit { get; set; }

        /// <summary>
        /// Writes the scripts of all process elements into the work directory.
        /// </summary>
        /// <param name="_keepExistingFiles">false: the work directory is emptied first</param>
        public void SetData(RanorexTask _task, string _tempDir, bool _keepExistingFiles)
        {
            // With _keepExistingFiles false, the whole directory and its contents are deleted
            // before the scripts are written.
            if (!_keepExistingFiles && Directory.Exists(_tempDir))
                Directory.Delete(_tempDir, true);
            Directory.CreateDirectory(_tempDir);
            // Scripts of utility elements are written too, but only ProcessElements get Run calls
            // in Write.
            foreach (var processElement in _task.ProcessElements.Select(e => e.ProcessElement).Concat(_task.UtilityProcessElements))
            {
                foreach (var script in processElement.Scripts ?? new RanorexScriptFileWeb[0])
                    ProjectHelper.WriteToFile(_tempDir, script.FileName, script.Content);
            }
            // The project logs to the aqualog path under the settings' temp directory, not inside
            // _tempDir.
            _project = new RanorexProject(_task, _tempDir, GetAquaLogPath());
        }

        public RanorexProject GetProject()
        {
            return _project;
        }

        public List<IExternalEditorPreparationIssue> PrepareForExternalEditor()
        {
            return _project.Write();
        }

        /// <summary>
        /// Runs the build tool on the project; it is stopped at the timeout.
        /// </summary>
        /// <returns>Whether the executable was built.</returns>
        public bool Compile(string _buildTool, int _timeoutMs, out string _errors, out string _output)
        {
            var log = new StringBuilder();
            var errors = new List<string>();
            using (var build = new Process())
            {
                // The project path is quoted so that spaces in the work directory survive; the
                // tool runs in the settings' temp directory.
                build.StartInfo = new ProcessStartInfo(_buildTool, "/nologo \"" + _project.ProjectFile + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = _settings.TempDirectory
                };
                // Output and error lines arrive on separate threads, so both are appended to one
                // log under a lock.
                DataReceivedEventHandler append = (sender, e) =>
                {
                    lock (log)
                        log.AppendLine(e.Data);
                };
                build.OutputDataReceived += append;
                build.ErrorDataReceived += append;
                build.Start();
                build.BeginOutputReadLine();
                build.BeginErrorReadLine();
                // After a successful timed wait, the parameterless WaitForExit also waits for the
                // asynchronous output handlers to finish, so the log is complete.
                if (build.WaitForExit(_timeoutMs))
                    build.WaitForExit();
                else
                {
                    // On timeout the tool is killed and a message is added to the errors.
                    build.Kill();
                    errors.Add(string.Format("The build tool was stopped after {0} ms.", _timeoutMs));
                }
            }
            lock (log)
                _buildLog = _output = log.ToString();
            // Error lines are those containing ': error ', trimmed and de-duplicated, e.g.
            // Foo.cs(3,5): error CS1002: ; expected.
            errors.AddRange(_output.Split('\n').Select(l => l.Trim()).Where(l => l.Contains(": error ")).Distinct());
            _errors = string.Join(Environment.NewLine, errors);
            // Success is judged by whether the executable exists, not by the tool's exit code.
            return File.Exists(_project.GetExecutablePath());
        }

        public string GetAquaLogPath()
        {
            return Path.Combine(_settings.TempDirectory, "aqualog");
        }

        /// <summary>
        /// Output of the latest Compile; null before any call.
        /// </summary>
        public string GetLog()
        {
            return _buildLog;
        }

        public void Dispose()
        {
        }
    }
}
