/*
 * Writes each log entry as its own binary-serialized file in a directory, and lets a reader
 * collect those entries later. StartTestStep opens a step and a FinishCurrentTestStep overload
 * closes it; LogText and LogData add entries tagged with the current process element id. The
 * static GetLogs reads pending .uaql files in name order and renames each one to .aql after
 * reading it.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Collections.Generic;

namespace aqua.ProcessEngine.RanorexLogging {
	public class RanorexAquaLogger {
		public const string LEVEL_ALWAYS = "Always";
		public const string LEVEL_DEBUG = "Debug";
		public const string LEVEL_ERROR = "Error";
		public const string LEVEL_FAILURE = "Failure";
		public const string LEVEL_INFO = "Info";
		public const string LEVEL_INHERIT = "Inherit";
		public const string LEVEL_NONE = "None";
		public const string LEVEL_SUCCESS = "Success";
		public const string LEVEL_WARN = "Warn";



		/// <summary>
		/// Static, so writes from all logger instances are serialized against each other, not only
		/// calls on one instance.
		/// </summary>
		private static object _loggingLock = new object();

		/// <summary>
		/// True while a writer holds the lock; GetLogs takes no lock and instead polls this flag
		/// every 100 ms.
		/// </summary>
		private static volatile bool _loggerWorking = false;


		private string _logDirectoryPath;

		private int _currentProcessElementId;

		private int _logCounter;

		/// <summary>
		/// StartTestStep resets this to Passed, and error or failure messages set it to Failed; its
		/// value goes into the step-end entry.
		/// </summary>
		private LoggerScriptExecutionStatus _currentTestStepSuccess;

		public RanorexAquaLogger(string logDir) {
			_logDirectoryPath = logDir;
			System.IO.Directory.CreateDirectory(logDir);
			_logCounter = 0;
		}

		public void StartTestStep(int _processElementId) {
			lock (_loggingLock) {
				try {
					_loggerWorking = true;
					_currentProcessElementId = _processElementId;
					_currentTestStepSuccess = LoggerScriptExecutionStatus.Passed;
					RanorexAquaLog newEntry = new RanorexAquaLogTestStepStart(_currentProcessElementId, _logCounter++);
					SerializeLogToFile(newEntry);
				} finally {
					_loggerWorking = false;
				}
			}
		}


		public void FinishCurrentTestStep(LoggerScriptExecutionStatus _statusFromScript) {
			lock (_loggingLock) {
				try {
					_loggerWorking = true;
					// Undefined means the script gave no verdict, so the status gathered from
					// messages stays; any other value replaces it, even a Failed one.
					if (_statusFromScript != LoggerScriptExecutionStatus.Undefined) {
						_currentTestStepSuccess = _statusFromScript;
					}
					RanorexAquaLog newEntry = new RanorexAquaLogTestStepEnd(_currentProcessElementId, _logCounter++, _currentTestStepSuccess);
					SerializeLogToFile(newEntry);
				} finally {
					_loggerWorking = false;
				}
			}
		}

		public void FinishCurrentTestStep(String exMessage, String exStacktrace) {
			lock (_loggingLock) {
				try {
					_loggerWorking = true;
					_currentTestStepSuccess = LoggerScriptExecutionStatus.Failed;
					RanorexAquaLog newEntry = new RanorexAquaLogTestStepEnd(_currentProcessElementId, _logCounter++, exMessage, exStacktrace);
					SerializeLogToFile(newEntry);
				} finally {
					_loggerWorking = false;
				}
			}
		}

		public void End() {
		}
		public void LogData(string level, string category, object data) {
			lock (_loggingLock) {
				try {
					_loggerWorking = true;
					// A string becomes a message entry, a bitmap becomes a PNG file plus a
					// screenshot entry, and any other object adds no entry. The nested LogText
					// call re-enters the same lock, which Monitor allows.
					if (data is string) {
						LogText(level, category, (string)data, true);
					} else if (data is System.Drawing.Bitmap) {
						System.Drawing.Bitmap image = (System.Drawing.Bitmap)data;
						string filePath = FindFreeScreenshotName();
						image.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
						RanorexAquaLog newEntry = new RanorexAquaLogScreenShot(_currentProcessElementId, _logCounter++, level, category, filePath);
						SerializeLogToFile(newEntry);
					}
				} finally {
					_loggerWorking = false;
				}
			}
		}

		public void LogText(string level, string category, string message, bool escape) {
			lock (_loggingLock) {
				try {
					_loggerWorking = true;
					RanorexAquaLogMessage newEntry = new RanorexAquaLogMessage(_currentProcessElementId, _logCounter++, level, category, message);
					SerializeLogToFile(newEntry);
					// The match is case-sensitive: "Error" or "Failure" fails the step, but
					// "error" or "Warn" does not.
					if (LEVEL_ERROR.Equals(level) || LEVEL_FAILURE.Equals(level)) {
						_currentTestStepSuccess = LoggerScriptExecutionStatus.Failed;
					}
				} finally {
					_loggerWorking = false;
				}
			}
		}

		public void Start() {
		}





		private string FindFreeScreenshotName() {
			int i = 0;
			// For example, element 42 tries scr00000042.png, then scr00000042-001.png, then -002,
			// and so on.
			string path = _logDirectoryPath + Path.DirectorySeparatorChar + "scr" + _currentProcessElementId.ToString("D8") + ".png";
			while (File.Exists(path)) {
				i++;
				path = _logDirectoryPath + Path.DirectorySeparatorChar + "scr" + _currentProcessElementId.ToString("D8") + "-" + i.ToString("D3") + ".png";
			}
			return path;
		}


		private void SerializeLogToFile(RanorexAquaLog _log) {
			// This runs after the caller's _logCounter++, so the entry with LogNumber 0 is written
			// to log00000001.uaql; the zero padding keeps name order equal to write order.
			Stream stream = File.Open(_logDirectoryPath + Path.DirectorySeparatorChar + "log" + _logCounter.ToString("D8") + ".uaql", FileMode.Create);
			BinaryFormatter bformatter = new BinaryFormatter();
			bformatter.Serialize(stream, _log);
			stream.Close();
		}

		private static object DeserializeObjectFromFile(string _filePath) {
			object result = null;
			if (File.Exists(_filePath)) {
				Exception e = null;
				// On IOException, such as a file still held open, this retries up to ten times
				// with no pause and then rethrows the last error. Other exceptions propagate at
				// once.
				for (int i = 0; i < 10; i++) {
					try {
						Stream stream = File.Open(_filePath, FileMode.Open);
						BinaryFormatter bformatter = new BinaryFormatter();
						bformatter.Binder = new RanorexAquaLogSerializationBinder();
						result = bformatter.Deserialize(stream);
						stream.Close();
						return result;
					} catch (IOException x) {
						e = x;
					}
				}
				throw e;
			} else {
				return null;
			}
		}

		public static List<RanorexAquaLog> GetLogs(string logPath) {
			while (_loggerWorking) {
				Thread.Sleep(100);
			}
			List<RanorexAquaLog> logList = new List<RanorexAquaLog>();
			if (Directory.Exists(logPath)) {
				List<string> filenames = new List<string>(Directory.GetFiles(logPath, "*.uaql", SearchOption.TopDirectoryOnly));
				filenames.Sort();
				foreach (string filename in filenames) {
					// Stops at the first file that cannot be opened and leaves it and all later
					// files for the next call, so entries still come back in order.
					if (!FileIsReadable(filename)) {
						break;
					}
					logList.Add((RanorexAquaLog)DeserializeObjectFromFile(filename));
					// Renaming keeps the file but hides it from the *.uaql scan, so each entry is
					// returned only once.
					File.Move(filename, filename.Substring(0, filename.LastIndexOf('.')) + ".aql");
				}
			}
			return logList;
		}

		private static bool FileIsReadable(string filename) {
			try {
				File.Open(filename, FileMode.Open).Close();
			} catch (IOException) {
				return false;
			}
			return true;
		}
	}
}
