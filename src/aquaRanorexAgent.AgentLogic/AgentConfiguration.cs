/*
 * Reads the agent's settings from the application's appSettings into static properties once, when
 * the class is first used. Missing or unparsable numbers and flags get defaults. Other classes
 * read these properties directly. GetPathToBuild resolves and caches the msbuild path.
 * CheckConfigurationIsOK validates the required values, logs each problem and returns a combined
 * result, which ConfigurationOK keeps exposing afterwards. The check can also rewrite
 * TempDirectory to an absolute path, so callers should read it after validation.
 */
using System;
using System.Configuration;
using System.IO;
using log4net;
using aqua.ProcessEngine;

namespace aqua.ProcessEngine.Ranorex.AgentLogic
{
    public class AgentConfiguration
    {
        private static readonly ILog _Log = LogManager.GetLogger(typeof (AgentConfiguration));
        /// <summary>
        /// Cache for GetPathToBuild, where null means not resolved yet. Once set it is never
        /// recomputed, so later changes to CompilerPath or CompilerFramework do not change the
        /// returned path.
        /// </summary>
        private static string _pathToBuild = null;
        /// <summary>
        /// Starts true and is only ever set to false, by CheckConfigurationIsOK. A failed check
        /// therefore stays failed for the rest of the process, even if a later call would find
        /// everything in place.
        /// </summary>
        private static bool _ConfigurationOK = true;

        public static string AgentCode { get; set; }
        public static string AquaServiceUrl { get; set; }
        public static int KeepAliveSendingFrequencyMs { get; set; }
        public static string CompilerPath { get; set; }
        public static string CompilerFramework { get; set; }
        public static int CompilerTimeoutMs { get; set; }
        public static string TempDirectory { get; set; }
        public static string ProxyHost { get; set; }
        public static int ProxyPort { get; set; }
        public static string ProxyUsername { get; set; }
        public static string ProxyPassword { get; set; }

        public static int MaxGUILogEntries { get; set; }

        /// <summary>
        /// Built from the clearWorkDirMinutes setting, which is given in minutes.
        /// </summary>
        public static TimeSpan MaxWorkDirAge { get; set; }

        public static bool RanorexLicensePrecheck { get; set; }
        public static int RanorexLicensePollingIntervalMs { get; set; }
        public static int RanorexLicenseTimeoutMs { get; set; }

        /// <summary>
        /// Whether to compile and run the Ranorex project as 32bit or not.
        /// </summary>
        public static bool RanorexCompileAndRunAs32bit { get; set; }

        /// <summary>
        /// Determines whether the agent should restart itself after each execution or not.
        /// </summary>
        public static bool RestartAgentAfterExecution { get; set; }

        public static bool AgentDebugMode  { get; set; }
        public static string WindowTitle { get; set; }
        /// <summary>
        /// Null when the ranorexVersion setting holds none of the strings SetRanorexVersion
        /// recognises. CheckRanorexVersion treats null as an unsupported version.
        /// </summary>
        public static RanorexVersion?  _RanorexVersion { get; set; }

        /// <summary>
        /// Runs once, before the first use of any member, so every property already holds its
        /// configured or default value when it is read.
        /// </summary>
        static AgentConfiguration()
        {
            InitConfiguration();
        }

        private static void InitConfiguration()
        {
            AgentCode = ConfigurationManager.AppSettings["agentCode"];
            AquaServiceUrl = ConfigurationManager.AppSettings["aquaServiceUrl"];

            int temp;

            // A missing key yields null, which TryParse rejects just like non-numeric text, so
            // both cases fall back to the default of 30000 ms.
            if (int.TryParse(ConfigurationManager.AppSettings["keepAliveSendingFrequencyMs"], out temp))
                KeepAliveSendingFrequencyMs = temp;
            else
                KeepAliveSendingFrequencyMs = 30000;

            if (int.TryParse(ConfigurationManager.AppSettings["compilerTimeoutMs"], out temp))
                CompilerTimeoutMs = temp;
            else
                CompilerTimeoutMs = 60000;

            // Only a missing key gets "4.0". An empty value stays empty, matches no framework in
            // GetPathToBuild and so ends in that method's own 4.0 fallback.
            CompilerFramework = ConfigurationManager.AppSettings["compilerFramework"] ?? "4.0";

            CompilerPath = ConfigurationManager.AppSettings["compilerPath"];

            TempDirectory = ConfigurationManager.AppSettings["tempDirectory"];

            ProxyHost = ConfigurationManager.AppSettings["proxyHost"];

            if (int.TryParse(ConfigurationManager.AppSettings["proxyPort"], out temp))
                ProxyPort = temp;
            else
                ProxyPort = 80;

            ProxyUsername = ConfigurationManager.AppSettings["proxyUsername"];
            ProxyPassword = ConfigurationManager.AppSettings["proxyPassword"];

            if (int.TryParse(ConfigurationManager.AppSettings["maxGUILogEntries"], out temp))
                MaxGUILogEntries = temp;
            else
                MaxGUILogEntries = 30;

            // The TimeSpan constructor normalises the minutes, e.g. 90 becomes 1 hour 30 minutes.
            // The default is 60 minutes.
            if (int.TryParse(ConfigurationManager.AppSettings["clearWorkDirMinutes"], out temp))
                MaxWorkDirAge = new TimeSpan(0, temp, 0);
            else
                MaxWorkDirAge = new TimeSpan(0, 60, 0);

            if (int.TryParse(ConfigurationManager.AppSettings["RanorexLicenseTimeoutMs"], out temp))
                RanorexLicenseTimeoutMs = temp;
            else
                RanorexLicenseTimeoutMs = 3000;

            // Any value below 200 ms, whether configured or the result of a parse, is raised to
            // 200 by the clamp that follows, e.g. 50 becomes 200.
            if (int.TryParse(ConfigurationManager.AppSettings["RanorexLicensePollingIntervalMs"], out temp))
                RanorexLicensePollingIntervalMs = temp;
            else
                RanorexLicensePollingIntervalMs = 200;

                        // check if it is reasonably possible to create and remove a file from this polling interval
            if (RanorexLicensePollingIntervalMs < 200)
                RanorexLicensePollingIntervalMs = 200;

            bool tempBool;
            // Unlike the other flags, the license precheck defaults to true when the setting is
            // missing or is not "true" or "false" (compared case-insensitively).
            if (bool.TryParse(ConfigurationManager.AppSettings["RanorexLicensePrecheck"], out tempBool))
                RanorexLicensePrecheck = tempBool;
            else
                RanorexLicensePrecheck = true;

            if (bool.TryParse(ConfigurationManager.AppSettings["RanorexCompileAndRunAs32bit"], out tempBool))
                RanorexCompileAndRunAs32bit = tempBool;
            else
                RanorexCompileAndRunAs32bit = false;

            if (bool.TryParse(ConfigurationManager.AppSettings["RestartAgentAfterExecution"], out tempBool))
                RestartAgentAfterExecution = tempBool;
            else
                RestartAgentAfterExecution = false;

            if(bool.TryParse(ConfigurationManager.AppSettings["AgentDebugMode"], out tempBool))
                AgentDebugMode = tempBool;
            else
                AgentDebugMode = false;

            SetRanorexVersion();

            WindowTitle = ConfigurationManager.AppSettings["windowTitle"] ?? "aqua Ranorex agent";
            // The agent code is always appended, even when it is empty, e.g. the default title
            // with code A1 becomes "aqua Ranorex agent (AgentCode: A1)".
            WindowTitle += string.Format(" (AgentCode: {0})", AgentCode);
        }

        private static void SetRanorexVersion()
        {
            // Compares the raw setting string exactly, so values such as "9.0" or " 9" fall to the
            // default case and leave the version null.
            switch (ConfigurationManager.AppSettings["ranorexVersion"])
            {
                case "11": _RanorexVersion = RanorexVersion.Ranorex_11; break;
                case "10": _RanorexVersion = RanorexVersion.Ranorex_10; break;
                case "9": _RanorexVersion = RanorexVersion.Ranorex_8; break;
                case "8": _RanorexVersion = RanorexVersion.Ranorex_6_2; break;
                case "7": _RanorexVersion = RanorexVersion.Ranorex_6_1; break;
                case "6": _RanorexVersion = RanorexVersion.Ranorex_5_0; break;
                case "5": _RanorexVersion = RanorexVersion.Ranorex_4_0; break;
                case "4": _RanorexVersion = RanorexVersion.Ranorex_3_4; break;
                case "3": _RanorexVersion = RanorexVersion.Ranorex_3_1; break;
                case "2": _RanorexVersion = RanorexVersion.Ranorex_2_13; break;
                default: _RanorexVersion = null; break;
            }
        }

        /// <summary>
        /// Resolution order: an existing file at CompilerPath wins. Otherwise the framework setting
        /// picks an msbuild under %WINDIR%\Microsoft.NET\Framework. If nothing matched, the .NET
        /// 4.0 msbuild is used. The first result is cached and returned on every later call.
        /// </summary>
        public static string GetPathToBuild()
        {
            if (_pathToBuild == null)
            {
                if (CompilerPath != null && File.Exists(CompilerPath))
                {
                    _pathToBuild = CompilerPath;
                }
                else if (CompilerFramework != null)
                {
                    // The 4.0 path set here survives the following checks because "4.0" contains
                    // neither "3.5" nor "2.0". A value containing both versions, such as
                    // "4.0;3.5", ends with the 3.5 path.
                    if (CompilerFramework.Contains("4.0"))
                        _pathToBuild = Environment.GetEnvironmentVariable("WINDIR") +
                                       "\\Microsoft.NET\\Framework\\v4.0.30319\\msbuild.exe";
                    if(CompilerFramework.Contains("3.5"))
                        _pathToBuild = Environment.GetEnvironmentVariable("WINDIR") +
                                       "\\Microsoft.NET\\Framework\\v3.5\\msbuild.exe";
                    else if(CompilerFramework.Contains("2.0"))
                        _pathToBuild = Environment.GetEnvironmentVariable("WINDIR") +
                                       "\\Microsoft.NET\\Framework\\v2.0.50727\\msbuild.exe";
                }
                
                // Also reached when CompilerFramework matches none of the three versions, e.g.
                // "4.5".
                if (_pathToBuild == null)
                    _pathToBuild = Environment.GetEnvironmentVariable("WINDIR") +
                                   "\\Microsoft.NET\\Framework\\v4.0.30319\\msbuild.exe";
            }
            return _pathToBuild;
        }

        public static bool ConfigurationOK
        {
            get { return _ConfigurationOK; }
        }

        public static bool CheckConfigurationIsOK()
        {
            // Called for its side effect of filling _pathToBuild, which the checks below read
            // directly.
            GetPathToBuild(); // Ugly, but to make sure the config is right

            if (AgentCode == null || AgentCode.Length == 0)
            {
                _Log.Error("AgentCode in Configuration not set!");
                _ConfigurationOK = false;
            }

            if (AquaServiceUrl == null || AquaServiceUrl.Length == 0)
            {
                _Log.Error("Agent Service URL in Configuration not set!");
                _ConfigurationOK = false;
            }

            // A fallback path is produced without checking the disk, so this existence test is
            // what catches a framework folder that has no msbuild.
            if (_pathToBuild == null || _pathToBuild.Length == 0)
            {
                _Log.Error("Compiler Path could not be determined , set compilerpath or compilerframework!");
                _ConfigurationOK = false;
            }
            else if (!File.Exists(_pathToBuild))
            {
                _Log.Error("Compiler not found at configured path!");
                _ConfigurationOK = false;
            }

            if (TempDirectory == null || TempDirectory.Length == 0)
            {
                _Log.Error("Temporary directory in Configuration not set!");
                _ConfigurationOK = false;
            }
            else
            {
                // Only relative paths are created and resolved here. A rooted path that does not
                // exist is not created and fails the existence check below.
                if (!Path.IsPathRooted(TempDirectory))
                {
                    if (!Directory.Exists(TempDirectory))
                    {
                        try
                        {
                            Directory.CreateDirectory(TempDirectory);
                        }
                        catch (Exception e)
                        {
                            // A failed creation is only logged. The existence check below is what
                            // marks the configuration as failed.
                            _Log.Error("Could not create Temporary directory.", e);
                        }
                    }

                    var tempDirectoryInfo = new DirectoryInfo(TempDirectory);
                    // FullName resolves the relative path against the current directory at this
                    // moment, so later users get an absolute path that does not depend on later
                    // directory changes.
                    TempDirectory = tempDirectoryInfo.FullName;
                }


                if (!Directory.Exists(TempDirectory))
                {
                    _Log.Error("Temporary directory not found at configured path!");
                    _ConfigurationOK = false;
                }
            }
            
            return _ConfigurationOK;
        }
    }
}
