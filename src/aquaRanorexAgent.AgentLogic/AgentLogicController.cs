/*
 * Runs the agent's start-up checks and wires up logging and the background workers. CheckVersion
 * asks the aqua web service whether this agent's assembly version is accepted. CheckRanorexVersion
 * compares the configured Ranorex major version with the one found locally. Both return false with
 * a user-readable explanation instead of throwing. InitializeLogging loads log4net from a file and
 * hands a text callback to each CustomLogger appender, while the worker methods start and stop the
 * keep-alive and execution workers as a pair.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Services.Protocols;
using aqua.ProcessEngine.Ranorex.AgentLogic.RanorexExecution;
using aqua.ProcessEngine.WebServiceProxy;
using log4net;
using aqua.Utils;
using log4net.Appender;
using log4net.Config;

namespace aqua.ProcessEngine.Ranorex.AgentLogic
{
    public class AgentLogicController
    {
        private static readonly ILog _Log = LogManager.GetLogger(typeof(AgentLogicController));
        
        /// <summary>
        /// Checks whether the server accepts the version of this agent.
        /// </summary>
        /// <param name="_explanation">A user readable explanation why the check failed</param>
        /// <returns></returns>
        public static bool CheckVersion(out string _explanation)
        {
            _explanation = null;
            AgentVersionCheckResult checkResult = null;
            try
            {
                // A new proxy is built on each call and pointed at the configured service URL.
                aquaAgentWebservice proxy = new aquaAgentWebservice();
                proxy.Url = AgentConfiguration.AquaServiceUrl;
                string agentVersion = GetExecutingAssemblyVersion(); 
                checkResult = proxy.CheckAgentVersion(AgentConfiguration.AgentCode, agentVersion);

                // Only a false result builds an explanation. When CheckResult is true, the
                // server's Explanation is not read.
                if (checkResult.CheckResult == false)
                {
                    StringBuilder ex = new StringBuilder();
                    ex.AppendFormat("Agent version not compatible with server.\nExpected version: {0}, agent version: {1}",
                                    checkResult.ServerVersion, GetExecutingAssemblyVersion());
                    ex.AppendLine();
                    ex.AppendFormat("Please download proper agent package.");
                    ex.AppendLine();
                    ex.AppendLine();
                    ex.AppendFormat("Additional details: {0}", checkResult.Explanation);

                    _explanation = ex.ToString();
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                StringBuilder ex = new StringBuilder();
                // Recognises the server's unknown-agent error by searching the full exception
                // text, which includes inner exceptions. Any other failure, including a null
                // result from the service, is reported as a communication problem with the whole
                // exception appended.
                if (e.ToString().Contains("Agent not recognized"))
                {
                    ex.AppendFormat(
                       "Incorrect agent code. Please check whether agent code is correct in config file and ensure agent definition exists in aqua.");
                }
                else
                {
                    ex.AppendFormat(
                   "Not possible to communicate with server. Please check server url in configuration file.\n\n{0}",
                   e.ToString());
                }

                _explanation = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Passes only when the configured ranorexVersion string equals the installed major version
        /// written as a plain number, e.g. configured "9" with Ranorex.Core 9.x. An unrecognised
        /// setting fails before any lookup is made.
        /// </summary>
        public static bool CheckRanorexVersion(out string _explanation)
        {
            var configuredVersionString = ConfigurationManager.AppSettings["ranorexVersion"];
            _explanation = null;
            string actuallyInstalledVersionString;

            // Null means SetRanorexVersion did not recognise the setting, so there is no supported
            // version to compare against.
            if (!AgentConfiguration._RanorexVersion.HasValue)
            {
                _explanation = string.Format(
                    "The Ranorex version '{0}' is not supported. Please configure a supported Ranorex version in the agent's config file.", 
                    configuredVersionString);
                
                return false;
            }

            try
            {
                // Loads the assembly by its simple name. Any failure here, or while reading the
                // version, falls into the catch and triggers the ProgramDetector lookup.
                var assembly = Assembly.Load("Ranorex.Core");
                var versionInfo = assembly.GetName();
                var actualMajorVersion = versionInfo.Version.Major;
                actuallyInstalledVersionString = actualMajorVersion.ToString();

                if (configuredVersionString == actuallyInstalledVersionString)
                {
                    //eveything is fine.
                    return true;
                }

                _explanation =
                    string.Format(
                        "Ranorex {0} is installed, but the agent expects Ranorex {1}. " +
                        "Please install the correct version of Ranorex or change the ranorexVersion in the agent configuration.",
                        actuallyInstalledVersionString, configuredVersionString);
                
                return false;
            }
            catch
            {
                //ranorex is not in the GAC, let's check whether we find a Ranorex installation in the program files folder
                if (ProgramDetector.CheckRanorexInstalled(out actuallyInstalledVersionString) &&
                    Version.TryParse(actuallyInstalledVersionString, out var version))
                {
                    // The string from ProgramDetector is parsed as a Version first, so e.g.
                    // "9.4.2" reduces to "9". If it cannot be parsed, Ranorex is reported as not
                    // found even when ProgramDetector returned true.
                    var actualMajorVersion = version.Major;
                    actuallyInstalledVersionString = actualMajorVersion.ToString();

                    if (configuredVersionString == actuallyInstalledVersionString)
                    {
                        //everything is fine.
                        return true;
                    }

                    _explanation =
                        string.Format(
                            "Ranorex {0} is installed, but the agent expects Ranorex {1}. " +
                            "Please install the correct version of Ranorex or change the ranorexVersion in the agent configuration.",
                            actuallyInstalledVersionString, configuredVersionString);
                    
                    return false;
                }
                else
                {
                    _explanation =
                        "Ranorex has not been found. Please install at least the Ranorex Runtime and make sure that the Ranorex dlls are installed in the GAC.";
                    
                    return false;
                }
            }
        }

        public static string GetExecutingAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static void InitializeWorkerThreads()
        {
            RanorexKeepaliveWorker.StartKeepingAlive();
            RanorexExecutionWorker.StartExecutionPoller();
        }

        public static void InitializeLogging()
        {
            // The relative file name is resolved against the process's current working directory,
            // not the executable's folder.
            XmlConfigurator.Configure(new FileInfo(@"aquaAgentLog.config"));
        }

        public static void InitializeLogging(LogText loggingMethod)
        {
            // Configuration must run first because it creates the appenders that the loop below
            // searches.
            InitializeLogging();

            //store the log4net logging method to a local var in each appender(all aquaLoggers) if found
            foreach (IAppender appender in _Log.Logger.Repository.GetAppenders())
            {
                // The exact type is compared, so an appender that derives from CustomLogger does
                // not receive the callback.
                if (appender.GetType() == typeof(CustomLogger))
                {
                    ((CustomLogger)appender).LogTextMethod = loggingMethod;
                }
            }
        }

        public static void ShutDownWorkerThreads()
        {
            _Log.Info("Shutting down worker threads.");
            // Stops the workers in the same order that InitializeWorkerThreads started them.
            RanorexKeepaliveWorker.StopKeepAlive();
            RanorexExecutionWorker.StopExecution();
        }
    }
}
