using System;

namespace aqua.ProcessEngine.Ranorex.AgentLogic
{
    public delegate void LogText(String _text, Boolean _highlight);
}
