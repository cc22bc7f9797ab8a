/*
 * Writes a test step through RanorexAquaLogger into a log folder and reads it back with GetLogs,
 * checking the entries' order and kinds and the step's final status.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using aqua.ProcessEngine.RanorexLogging;
using Xunit;

namespace aquaAgentRanorex.Tests
{
    public class LoggingTests
    {
        private readonly string _logDir = Path.Combine(Path.GetTempPath(), "aquaLoggingTests", Guid.NewGuid().ToString("N"));

        [Fact]
        public void StepIsWrittenAndReadBack()
        {
            var logger = new RanorexAquaLogger(_logDir);
            logger.StartTestStep(7);
            logger.LogText(RanorexAquaLogger.LEVEL_INFO, "Test", "hello", false);
            using (var image = new Bitmap(4, 4))
                logger.LogData(RanorexAquaLogger.LEVEL_INFO, "Test", image);
            logger.FinishCurrentTestStep(LoggerScriptExecutionStatus.Undefined);

            // GetLogs returns the entries in the order they were written, each tagged with the
            // step's id 7.
            var logs = RanorexAquaLogger.GetLogs(_logDir);
            Assert.Equal("TestStepStart Message ScreenShot TestStepEnd", string.Join(" ", logs.Select(l => l.LogType)));
            Assert.All(logs, l => Assert.Equal(7, l.ProcessElementId));
            Assert.Equal("hello", ((RanorexAquaLogMessage)logs[1]).Text);
            Assert.True(File.Exists(((RanorexAquaLogScreenShot)logs[2]).FileName));
            // A step finished as Undefined without any error message is reported as Passed.
            Assert.Equal(LoggerScriptExecutionStatus.Passed, ((RanorexAquaLogTestStepEnd)logs[3]).ExecutionSuccess);
            // A second read is empty, so GetLogs consumes what it returns.
            Assert.Empty(RanorexAquaLogger.GetLogs(_logDir));
        }

        [Fact]
        public void ErrorMessageFailsTheStep()
        {
            var logger = new RanorexAquaLogger(_logDir);
            logger.StartTestStep(7);
            // An error-level message turns the Undefined finish into Failed.
            logger.LogText(RanorexAquaLogger.LEVEL_ERROR, "Test", "broken", false);
            logger.FinishCurrentTestStep(LoggerScriptExecutionStatus.Undefined);

            var end = (RanorexAquaLogTestStepEnd)RanorexAquaLogger.GetLogs(_logDir).Last();
            Assert.Equal(LoggerScriptExecutionStatus.Failed, end.ExecutionSuccess);
        }
    }
}
