using System;

namespace CDFControl
{
    /// <summary>
    /// Carries one decoded event from a consumer to the window.
    /// </summary>
    public class LogMessageEventArg : EventArgs
    {
    }
}
