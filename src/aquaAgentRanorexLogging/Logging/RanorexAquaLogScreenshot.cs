/*
 * Log entry that points to a saved screenshot image by file path and carries a level and category.
 * The full constructor marks it as a ScreenShot entry.
 */
using System;

namespace aqua.ProcessEngine.RanorexLogging {
	[Serializable]
	public class RanorexAquaLogScreenShot : RanorexAquaLog {
		public String Level { get; set; }

		public String Category { get; set; }

        public String FileName { get; set; }

		public RanorexAquaLogScreenShot()
			: base() {
		}

		public RanorexAquaLogScreenShot(int _processElementId, int _logNumber, string level, string category, string fileName) : base(_processElementId, _logNumber, AquaLogType.ScreenShot) {
			Level = level;
			Category = category;
			FileName = fileName;
		}
	}
}
