using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace CDFControl
{
    /// <summary>
    /// Starts and stops a trace on another machine. Placeholder until the remote-trace issue (#7)
    /// lands.
    /// </summary>
    public class RemoteTracingService
    {
        public delegate void UpdateStatusDelegate(string server, string status);

        public UpdateStatusDelegate UpdateStatus;
        public bool CollectFiles;

        public RemoteTracingService(string machine, Dictionary<string, Guid> modules, ControllerOption option, IWin32Window owner)
        {
        }

        public void Setup(BackgroundWorker worker) { throw new NotImplementedException("issue #7: remote trace"); }
        public void TearDown(BackgroundWorker worker) { throw new NotImplementedException("issue #7: remote trace"); }
    }
}
