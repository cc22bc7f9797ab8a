/*
 * Abstract base of every serializable log entry: entry kind, owning process element id, local
 * creation time and sequence number. The parameterless constructor leaves these unset so
 * deserialization can fill them.
 */
using System;

namespace aqua.ProcessEngine.RanorexLogging {
	[Serializable]
	public abstract class RanorexAquaLog	{
		public enum AquaLogType { Message, ScreenShot, TestStepStart, TestStepEnd }

		public AquaLogType LogType { get; set; }
		public int ProcessElementId { get; set; }

		public DateTime Time { get; set; }

		public int LogNumber { get; set; }

		public  RanorexAquaLog() { }

		public RanorexAquaLog(int processElementId, int logNumber, AquaLogType _logType) {
			LogType = _logType;
			ProcessElementId = processElementId;
			Time = DateTime.Now;
			LogNumber = logNumber;
		}
	}
}
