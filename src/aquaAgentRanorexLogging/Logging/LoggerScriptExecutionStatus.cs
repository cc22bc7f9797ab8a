/*
 * Outcome of a test step, stored in step-end log entries.
 */
namespace aqua.ProcessEngine.RanorexLogging {
	public enum LoggerScriptExecutionStatus { Undefined, Passed, PassedBypassed, Failed, NotExecuted }
}
