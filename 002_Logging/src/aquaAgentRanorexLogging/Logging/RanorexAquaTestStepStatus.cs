namespace aqua.ProcessEngine.RanorexLogging {
	public enum LoggerScriptExecutionStatus { Undefined, Successful, Failed, Blocked }
}
