using System;
using CDFControl.Trace;

namespace CDFControl
{
    /// <summary>
    /// Carries one decoded event from a consumer to the window.
    /// </summary>
    public class LogMessageEventArg : EventArgs
    {
        public LogMessageEventArg(DecodedEvent decodedEvent)
        {
            DecodedEvent = decodedEvent;
        }

        public DecodedEvent DecodedEvent { get; private set; }
    }
}
