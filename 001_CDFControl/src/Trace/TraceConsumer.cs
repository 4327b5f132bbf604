using System;
using System.Threading;

namespace CDFControl.Trace
{
    /// <summary>
    /// Reads .etl files on a worker thread. Placeholder until the decoding issue (#6) lands.
    /// </summary>
    public class TraceConsumer
    {
        public delegate void WorkerCompleteCallback();

        public WorkerCompleteCallback TraceWorkerComplete;
        public ManualResetEvent mEtlParseWorkerSignalEvent;

        public long EventCount { get { return 0; } }

        public void Start() { throw new NotImplementedException("issue #6: decoding"); }
        public void Stop() { throw new NotImplementedException("issue #6: decoding"); }
    }
}
