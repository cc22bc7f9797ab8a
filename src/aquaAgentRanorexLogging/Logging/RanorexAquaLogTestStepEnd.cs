/*
 * Log entry that closes a test step with its final status and, when the step threw, the exception
 * message and stack trace.
 */
using System;

namespace aqua.ProcessEngine.RanorexLogging {
	[Serializable]
	public class RanorexAquaLogTestStepEnd : RanorexAquaLog {


		
		public RanorexAquaLogTestStepEnd() : base() {
		}

		public RanorexAquaLogTestStepEnd(int _processElementId, int _logNumber) : base(_processElementId, _logNumber, AquaLogType.TestStepEnd) {
		}

		public String ExecutionExceptionMessage { get; set; }
		public String ExecutionExceptionStackTrace { get; set; }
		public LoggerScriptExecutionStatus ExecutionSuccess { get; set; }

		public RanorexAquaLogTestStepEnd(int _processElementId, int _logNumber, LoggerScriptExecutionStatus success) : base(_processElementId, _logNumber, AquaLogType.TestStepEnd) {
			ExecutionSuccess = success;
		}
		/// <summary>
		/// This exception overload always sets Failed; the other constructors leave both exception
		/// strings null.
		/// </summary>
		public RanorexAquaLogTestStepEnd(int _processElementId, int _logNumber, String exMessage, String exStacktrace) : base(_processElementId, _logNumber, AquaLogType.TestStepEnd) {
			ExecutionSuccess = LoggerScriptExecutionStatus.Failed;
			ExecutionExceptionMessage = exMessage;
			ExecutionExceptionStackTrace = exStacktrace;
		}
		
	}
}
