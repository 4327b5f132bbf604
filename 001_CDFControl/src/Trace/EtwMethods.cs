using System;
using System.Collections.Generic;

namespace CDFControl.Trace
{
    /// <summary>
    /// Placeholder until the trace-session issue (#5) lands.
    /// </summary>
    public static class EtwMethods
    {
        public static List<string> ListETWSession()
        {
            throw new NotImplementedException("issue #5: trace sessions");
        }
    }
}
