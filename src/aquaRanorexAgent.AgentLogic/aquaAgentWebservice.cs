/*
 * SOAP client for the agent web service, together with the data types it exchanges. Each method
 * calls Invoke with the web method's name and its arguments in order, and takes any return value
 * from element 0 of the result array. The namespace constant serves both the binding and every
 * SOAP action. The data types are plain property classes that the XML serializer maps to elements
 * of the same names.
 */
using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;
using aqua.ProcessEngine.Ranorex.AgentLogic;

namespace aqua.ProcessEngine.WebServiceProxy
{
    /// <summary>
    /// SOAP client of the aqua agent web service.
    /// </summary>
    [WebServiceBinding(Name = "aquaAgentWebserviceSoap", Namespace = Namespace)]
    public class aquaAgentWebservice : SoapHttpClientProtocol
    {
        /// <summary>
        /// The tests also use this namespace to find and deserialize update elements in stored
        /// requests.
        /// </summary>
        public const string Namespace = "urn:aquaAgentWebservice";

        public aquaAgentWebservice()
        {
            // A proxy with credentials is set only when a proxy host is configured; otherwise the
            // default proxy handling is kept.
            if (!string.IsNullOrEmpty(AgentConfiguration.ProxyHost))
            {
                Proxy = new WebProxy(AgentConfiguration.ProxyHost, AgentConfiguration.ProxyPort)
                {
                    Credentials = new NetworkCredential(AgentConfiguration.ProxyUsername, AgentConfiguration.ProxyPassword)
                };
            }
        }

        [SoapDocumentMethod(Namespace + "/SendKeepAlive")]
        public void SendKeepAlive(string agentCode, KeepAlive keepAlive)
        {
            Invoke("SendKeepAlive", new object[] { agentCode, keepAlive });
        }

        [SoapDocumentMethod(Namespace + "/CheckAgentVersion")]
        public AgentVersionCheckResult CheckAgentVersion(string agentCode, string version)
        {
            // Element 0 of Invoke's result is the web method's return value.
            return (AgentVersionCheckResult)Invoke("CheckAgentVersion", new object[] { agentCode, version })[0];
        }

        [SoapDocumentMethod(Namespace + "/GetRanorexTask")]
        public RanorexTaskWeb GetRanorexTask(string agentCode)
        {
            return (RanorexTaskWeb)Invoke("GetRanorexTask", new object[] { agentCode })[0];
        }

        [SoapDocumentMethod(Namespace + "/GetRanorexScriptFilesContent")]
        public RanorexScriptFileWeb[] GetRanorexScriptFilesContent(string agentCode, string revisionGuid)
        {
            return (RanorexScriptFileWeb[])Invoke("GetRanorexScriptFilesContent", new object[] { agentCode, revisionGuid })[0];
        }

        [SoapDocumentMethod(Namespace + "/SendUpdateRanorex")]
        public ExecutionRequest SendUpdateRanorex(string agentCode, RanorexProcessElementStatusUpdateWeb update)
        {
            // The server's answer can carry a request, such as Abort, for one process element
            // execution.
            return (ExecutionRequest)Invoke("SendUpdateRanorex", new object[] { agentCode, update })[0];
        }

        [SoapDocumentMethod(Namespace + "/UploadScreenShot")]
        public void UploadScreenShot(string agentCode, string fileName, byte[] image)
        {
            Invoke("UploadScreenShot", new object[] { agentCode, fileName, image });
        }
    }

    public enum AquaAgentJobTypes { RanorexAgent }

    /// <summary>
    /// Values are serialized by name, so the wire values are Idle and executing, spelled exactly as
    /// here.
    /// </summary>
    public enum AgentServerExecutionStatus { Idle, executing }

    public class KeepAlive
    {
        public string AgentCode { get; set; }
        public string AgentVersion { get; set; }
        public AquaAgentJobTypes Capability { get; set; }
        public AgentServerExecutionStatus Status { get; set; }
    }

    public class AgentVersionCheckResult
    {
        public bool CheckResult { get; set; }
        public string ServerVersion { get; set; }
        public string Explanation { get; set; }
    }

    public class RanorexTaskWeb
    {
        public int[] ProcessElementExecutionIds { get; set; }
        public RanorexProcessElementWeb[] ProcessElements { get; set; }
        public RanorexProcessElementWeb[] UtilityProcessElements { get; set; }
    }

    public class RanorexProcessElementWeb
    {
        public int Id { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// RevisionGuid is what GetRanorexScriptFilesContent takes to fetch that revision's
        /// scripts.
        /// </summary>
        public string RevisionGuid { get; set; }
        public string Name { get; set; }
        public RanorexScriptFileWeb[] Scripts { get; set; }
    }

    public class RanorexScriptFileWeb
    {
        public string FileName { get; set; }
        public string Content { get; set; }
    }

    public enum ProcessElementExecutionStatus { Executing, Finished, Failed, Unreached, Aborted }

    public class RanorexProcessElementStatusUpdateWeb
    {
        public int ProcessElementExecutionId { get; set; }
        public string Agent { get; set; }
        public ProcessElementExecutionStatus ExecutionStatus { get; set; }
        public ExecutionLogMessage[] ExecutionLogMessages { get; set; }
    }

    public enum ExecutionLogMessageType { Debug, Info, Warning, Error, Failure, Fatal }

    public class ExecutionLogMessage
    {
        public int ProcessElementExecutionId { get; set; }
        public ExecutionLogMessageType Type { get; set; }
        public string Category { get; set; }
        public DateTime OccurrenceTime { get; set; }
        public string Message { get; set; }
        public string DetailedMessage { get; set; }
        /// <summary>
        /// Set when the message refers to a screenshot; its Message is the file name passed to
        /// UploadScreenShot.
        /// </summary>
        public string ScreenShotCheckSum { get; set; }
    }

    public enum ExecutionRequestType { Abort }

    public class ExecutionRequest
    {
        public ExecutionRequestType Type { get; set; }
        public int ProcessElementExecutionId { get; set; }
    }
}
