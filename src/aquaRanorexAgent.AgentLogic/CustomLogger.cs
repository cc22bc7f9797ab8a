using System.Web;
using log4net.Appender;
using log4net.Core;

namespace aqua.ProcessEngine.Ranorex.AgentLogic
{
    //Used to specify a logtext method
    public delegate void LogText(string message, bool isInternal);
    
    /// <summary>
    /// A log4net appender that forwards messages to a delegate. It drops every message until
    /// LogTextMethod is set.
    /// </summary>
    public class CustomLogger : AppenderSkeleton
    {
        private LogText logText;
        public LogText LogTextMethod
        {
            get { return logText; }
            set { logText = value; }
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (logText != null)
            {
                // Info is flagged as internal and Warn or Error are not. Debug events and events
                // with a null message are never forwarded.
                bool isInternalMessage = (loggingEvent.Level == Level.Info);

                //only for debugging we could log more then Error and Info(not sign), so avoid too much in the textbox!
                if (loggingEvent.MessageObject != null && loggingEvent.Level != Level.Debug)
                {
                    logText(loggingEvent.MessageObject.ToString(), isInternalMessage);
                }
            }
        }
    }
}
