using System;

namespace CDFControl.Trace
{
    /// <summary>
    /// Starts, enables and stops a trace session. Placeholder until the trace-session issue (#5)
    /// lands.
    /// </summary>
    public class EtwController
    {
        public EtwController(ControllerOption option, string sessionName)
        {
        }

        public void Start() { throw new NotImplementedException("issue #5: trace sessions"); }
        public bool EnableModule(Guid guid) { throw new NotImplementedException("issue #5: trace sessions"); }
        public void EnableDefaultModule() { throw new NotImplementedException("issue #5: trace sessions"); }

        public static void StopExistingSession(string name, string path, ControllerOption option)
        {
            throw new NotImplementedException("issue #5: trace sessions");
        }
    }
}
