using System;

namespace CDFControl
{
    /// <summary>
    /// Writes the process-monitor file of a capture. Placeholder until the CDFWMIQuery issue (#4)
    /// lands.
    /// </summary>
    public class CDFWMIQuery
    {
        public CDFWMIQuery(ControllerOption option)
        {
        }

        public bool isRunning { get; private set; }

        public void start() { throw new NotImplementedException("issue #4: CDFWMIQuery"); }
        public void stop() { throw new NotImplementedException("issue #4: CDFWMIQuery"); }
    }
}
