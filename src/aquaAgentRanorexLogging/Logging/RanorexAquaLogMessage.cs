/*
 * Log entry holding one text message with its level and category strings. The full constructor
 * marks it as a Message entry and stamps the current time.
 */
using System;
namespace aqua.ProcessEngine.RanorexLogging {
	[Serializable]
	public class RanorexAquaLogMessage : RanorexAquaLog {
        public String Level { get; set; }

        public String Category { get; set; }

		public String Text { get; set; }
		
		public RanorexAquaLogMessage() : base() {
		}

		public RanorexAquaLogMessage(int _processElementId, int _logNumber, string level, string category, string text) : base(_processElementId, _logNumber, AquaLogType.Message) {
			Level = level;
			Category = category;
			Text = text;
		}
	}
}
