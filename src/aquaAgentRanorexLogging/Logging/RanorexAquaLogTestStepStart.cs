/*
 * Log entry marking the start of a test step; it carries only the base fields.
 */
using System;

namespace aqua.ProcessEngine.RanorexLogging {
	[Serializable]
	public class RanorexAquaLogTestStepStart : RanorexAquaLog {

		public RanorexAquaLogTestStepStart() : base() {
		}

		public RanorexAquaLogTestStepStart(int _processElementId, int _logNumber) : base(_processElementId, _logNumber, AquaLogType.TestStepStart) {
		}
	}
}
