/*
 * Checks, without a server, how a task's project is prepared, how old work directories are cleaned
 * up and how checksums are written.
 */
using System;
using System.IO;
using aqua.Dto.Utils;
using aqua.ProcessEngine;
using aqua.ProcessEngine.CommonLib;
using aqua.ProcessEngine.Ranorex.AgentLogic.RanorexExecution;
using aqua.ProcessEngine.RanorexLogging;
using aqua.ProcessEngine.WebServiceProxy;
using NetAgentsCommonLib;
using Xunit;

namespace aquaAgentRanorex.Tests
{
    public class ExecutionPreparationTests
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aquaPreparationTests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Builds a process element with one script; the script's file name decides which main
        /// class the runner looks for.
        /// </summary>
        private static RanorexProcessElementWeb Element(int _id, string _fileName, string _content)
        {
            return new RanorexProcessElementWeb
            {
                Id = _id,
                Name = "Element " + _id,
                Scripts = new[] { new RanorexScriptFileWeb { FileName = _fileName, Content = _content } }
            };
        }

        [Fact]
        public void ProcessElementWithoutMainClassIsAFailure()
        {
            // Found.cs declares class Found in namespace Sample, while Missing.cs declares only
            // Other, so element 12's main class Missing is not found.
            var task = new RanorexTask(new RanorexTaskWeb
            {
                ProcessElementExecutionIds = new[] { 1, 2 },
                ProcessElements = new[]
                {
                    Element(11, "Found.cs", "namespace Sample\n{\n    public class Found { public void Run() { } }\n}\n"),
                    Element(12, "Missing.cs", "public class Other { }")
                }
            });
            using (var ranorex = new RanorexInterface(new AutomationSettings { TempDirectory = _dir }))
            {
                ranorex.SetData(task, _dir, false);
                // PrepareForExecution sets the assembly name and logger path that the written
                // project file needs, so it must come before PrepareForExternalEditor.
                ranorex.GetProject().PrepareForExecution(1, typeof(RanorexAquaLogger).Assembly.Location, false);

                // Element 12 yields the single Failure issue and is left out of the runner, while
                // element 11 still gets its Run call.
                var issue = Assert.Single(ranorex.PrepareForExternalEditor());
                Assert.Equal(IssueSeverity.Failure, issue.Severity);
                Assert.Contains("'Element 12'", issue.Message);
                Assert.Contains("Run(11, () => new global::Sample.Found().Run());", File.ReadAllText(Path.Combine(_dir, "AquaRunner.cs")));
            }
        }

        [Fact]
        public void MaintenanceDeletesOnlyOldWorkDirs()
        {
            var old = Directory.CreateDirectory(Path.Combine(_dir, "PEE1"));
            var recent = Directory.CreateDirectory(Path.Combine(_dir, "PEE2"));
            var manager = new WorkDirManager(_dir, TimeSpan.FromHours(1));
            var cache = Directory.CreateDirectory(manager.CacheDir);
            // With a maximum age of one hour, PEE1 and the cache are two hours old and PEE2 is
            // new; only PEE1 is deleted, because the cache is always kept.
            old.LastWriteTime = cache.LastWriteTime = DateTime.Now.AddHours(-2);

            manager.TryMaintenance();

            Assert.False(Directory.Exists(old.FullName));
            Assert.True(Directory.Exists(recent.FullName));
            Assert.True(Directory.Exists(cache.FullName));
        }

        [Fact]
        public void CheckSumLeavesOutLeadingZeros()
        {
            // Each hash byte is written with format x, so a byte 0x0f becomes f instead of 0f, and
            // the expected result is shorter than 32 digits.
            Assert.Equal("d41d8cd98f0b24e980998ecf8427e", HashUtil.GetIncorrectMD5Hash(new byte[0]));
        }
    }
}
