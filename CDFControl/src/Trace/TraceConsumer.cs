using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CDFControl.Trace
{
    /// <summary>
    /// Reads .etl files on a worker thread: opens each, delivers the events of all of them merged
    /// by time, decodes each with the TMF cache and raises MessageReceived for it.
    /// </summary>
    public class TraceConsumer
    {
        public delegate void WorkerCompleteCallback();

        /// <summary>
        /// Called on the worker thread when it ends, after mEtlParseWorkerSignalEvent is set.
        /// </summary>
        public WorkerCompleteCallback TraceWorkerComplete;

        /// <summary>
        /// Set when the worker ends.
        /// </summary>
        public ManualResetEvent mEtlParseWorkerSignalEvent;

        /// <summary>
        /// Raised on the worker thread for each decoded event.
        /// </summary>
        public event EventHandler<LogMessageEventArg> MessageReceived;

        /// <summary>
        /// The event Windows writes first in each log, holding the log header.
        /// </summary>
        private static readonly Guid LogHeaderGuid = new Guid("68fdd900-4a3e-11d1-84f4-0000f80464e3");

        private static readonly object sStartLock = new object();

        /// <summary>
        /// Workers running in the process; only the first of those running at once flushes the
        /// TMF cache (so none flushes it while another decodes) and starts the index download.
        /// </summary>
        private static int sRunningWorkers;

        private string[] mFiles;
        private long mEventCount;
        private volatile bool mStopping;
        private EtwNativeMethods.TRACE_LOGFILE_HEADER mLogHeader;

        // Kept in fields so the delegates live while native code can call them.
        private EtwNativeMethods.EventTraceBufferCallback mBufferCallback;
        private EtwNativeMethods.EventTraceEventCallback mEventCallback;

        /// <summary>
        /// Reads the first fileCount files (all when 0); null slots are skipped.
        /// </summary>
        public TraceConsumer(string[] files, uint fileCount)
        {
            mFiles = files.Take(fileCount == 0 ? files.Length : (int)fileCount).Where(f => f != null).ToArray();
            mEtlParseWorkerSignalEvent = new ManualResetEvent(false);
            mBufferCallback = new EtwNativeMethods.EventTraceBufferCallback(OnBuffer);
            mEventCallback = new EtwNativeMethods.EventTraceEventCallback(OnEvent);
        }

        /// <summary>
        /// The events delivered so far.
        /// </summary>
        public long EventCount
        {
            get { return Interlocked.Read(ref mEventCount); }
        }

        /// <summary>
        /// Starts the worker thread.
        /// </summary>
        public void Start()
        {
            Thread worker = new Thread(Worker);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Ends the reading after the buffer being delivered.
        /// </summary>
        public void Stop()
        {
            mStopping = true;
        }

        /// <summary>
        /// Raises MessageReceived.
        /// </summary>
        protected virtual void OnMessage(LogMessageEventArg e)
        {
            EventHandler<LogMessageEventArg> handler = MessageReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Called on the worker thread when the reading has ended, before the worker signals.
        /// </summary>
        protected virtual void OnComplete()
        {
        }

        private void Worker()
        {
            List<ulong> handles = new List<ulong>();
            try
            {
                ConsumerOption option = OptionUtil.Instance.GetConsumerOption();
                lock (sStartLock)
                {
                    if (sRunningWorkers++ == 0)
                    {
                        if (option.FlushSessionCache)
                        {
                            TMFCache.Instance.Reset();
                        }
                        if (option.UseDynamicTMF && !TMFCache.Instance.isTmfIndexDownoadInitiated())
                        {
                            ThreadPool.QueueUserWorkItem(TMFCache.Instance.downloadOnlineServerGuidIndex);
                        }
                    }
                }

                foreach (string file in mFiles)
                {
                    EtwNativeMethods.EVENT_TRACE_LOGFILE logfile = new EtwNativeMethods.EVENT_TRACE_LOGFILE();
                    logfile.LogFileName = file;
                    logfile.BufferCallback = mBufferCallback;
                    logfile.EventCallback = mEventCallback;
                    ulong handle = EtwNativeMethods.OpenTrace(ref logfile);
                    if (handle == EtwNativeMethods.EtwConstants.INVALID_PROCESSTRACE_HANDLE)
                    {
                        Logger.Instance.ErrorFormat("TraceConsumer: cannot open {0}", file);
                        continue;
                    }
                    // The events do not tell which log they come from; the first log's pointer
                    // size and time zone serve for all.
                    if (handles.Count == 0)
                    {
                        mLogHeader = logfile.LogfileHeader;
                    }
                    handles.Add(handle);
                }

                if (handles.Count > 0)
                {
                    uint status = EtwNativeMethods.ProcessTrace(handles.ToArray(), (uint)handles.Count, IntPtr.Zero, IntPtr.Zero);
                    Logger.Instance.InfoFormat("TraceConsumer: ProcessTrace returned {0} after {1} events", status, EventCount);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("TraceConsumer: reading failed", ex);
            }
            finally
            {
                foreach (ulong handle in handles)
                {
                    EtwNativeMethods.CloseTrace(handle);
                }
                lock (sStartLock)
                {
                    sRunningWorkers--;
                }
                try
                {
                    OnComplete();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("TraceConsumer: completing failed", ex);
                }
                mEtlParseWorkerSignalEvent.Set();
                if (TraceWorkerComplete != null)
                {
                    TraceWorkerComplete();
                }
            }
        }

        /// <summary>
        /// Answers 0 (stop) once Stop was called.
        /// </summary>
        private uint OnBuffer(IntPtr logfile)
        {
            return mStopping ? 0u : 1u;
        }

        /// <summary>
        /// Decodes one event and passes it to OnMessage. An exception must not cross the native
        /// ProcessTrace, so it is logged and ends the reading.
        /// </summary>
        private void OnEvent(ref EtwNativeMethods.EVENT_TRACE eventTrace)
        {
            if (eventTrace.Header.Guid == LogHeaderGuid)
            {
                return;
            }
            try
            {
                DecodedEvent decoded = new DecodedEvent();
                TMFCache.Instance.SearchAndParse(eventTrace.Header.Guid, eventTrace.Header.Type, eventTrace.MofData,
                                                 eventTrace.MofLength, ref decoded, (int)mLogHeader.PointerSize);
                decoded.Index = Interlocked.Increment(ref mEventCount);
                decoded.CPU = eventTrace.BufferContext.ProcessorNumber;
                decoded.ThreadId = eventTrace.Header.ThreadId;
                decoded.ProcessId = eventTrace.Header.ProcessId;

                // The local time of the capture machine: its standard time decides whether its
                // daylight bias applies.
                DateTime utc = new DateTime(DateTime.FromFileTimeUtc(eventTrace.Header.TimeStamp).Ticks);
                DateTime standard = utc.AddMinutes(-mLogHeader.TimeZone.Bias);
                int bias = TimeZoneUtil.GetTimeZoneMinutesBias(mLogHeader.TimeZone.Bias, mLogHeader.TimeZone.DaylightBias, ref standard,
                                                               ref mLogHeader.TimeZone.DaylightDate, ref mLogHeader.TimeZone.StandardDate);
                decoded.Time = utc.AddMinutes(bias);

                OnMessage(new LogMessageEventArg(decoded));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("TraceConsumer: event failed, reading ends", ex);
                mStopping = true;
            }
        }
    }
}
