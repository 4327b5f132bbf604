// Stand-in for System.Management's ManagementEventWatcher on hosts other than Windows: raises WMI's
// process creation and deletion events by polling /proc.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Handles an event a ManagementEventWatcher delivers.
    /// </summary>
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// The event a ManagementEventWatcher delivers.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        /// <summary>
        /// The event object; its "TargetInstance" property is the instance created or deleted.
        /// </summary>
        public ManagementBaseObject NewEvent { get; private set; }
    }

    /// <summary>
    /// Watches for the events a WQL event query selects. Only the form
    /// "SELECT * FROM __InstanceCreationEvent (or __InstanceDeletionEvent) WITHIN n WHERE
    /// TargetInstance ISA 'Win32_Process'" is known: every n seconds a thread compares the running
    /// processes with the ones seen before and raises EventArrived for each process that appeared
    /// (creation) or is gone (deletion, with the process as last seen).
    /// </summary>
    public class ManagementEventWatcher : Component
    {
        private static readonly Regex InstanceEvent = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(__InstanceCreationEvent|__InstanceDeletionEvent)\s+WITHIN\s+([\d.]+)\s+WHERE\s+TargetInstance\s+ISA\s+'(\w+)'\s*$",
            RegexOptions.IgnoreCase);

        private readonly string query;
        private Thread poller;
        private ManualResetEvent stopped;

        public ManagementEventWatcher(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// Raised on the watcher's thread for each event.
        /// </summary>
        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// Starts watching: processes running now are the ones seen; later changes raise events.
        /// ManagementException for a query this stand-in does not know.
        /// </summary>
        public void Start()
        {
            Match match = InstanceEvent.Match(query);
            if (!match.Success || !match.Groups[3].Value.Equals(Win32Process.ClassName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid query: " + query);
            }
            string eventClass = match.Groups[1].Value;
            bool creation = eventClass.Equals("__InstanceCreationEvent", StringComparison.OrdinalIgnoreCase);
            TimeSpan interval = TimeSpan.FromSeconds(double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));

            Dictionary<string, ManagementBaseObject> seen = Running();
            ManualResetEvent stop = new ManualResetEvent(false);
            stopped = stop;
            poller = new Thread(() =>
            {
                while (!stop.WaitOne(interval))
                {
                    Dictionary<string, ManagementBaseObject> now = Running();
                    // A creation is a process in now but not in seen; a deletion the other way round.
                    Dictionary<string, ManagementBaseObject> from = creation ? now : seen;
                    Dictionary<string, ManagementBaseObject> notIn = creation ? seen : now;
                    foreach (KeyValuePair<string, ManagementBaseObject> process in from)
                    {
                        if (!notIn.ContainsKey(process.Key))
                        {
                            Raise(eventClass, process.Value);
                        }
                    }
                    seen = now;
                }
            });
            poller.IsBackground = true;
            poller.Name = "ManagementEventWatcher";
            poller.Start();
        }

        /// <summary>
        /// Stops watching; no event is raised after it returns (unless called from an event handler).
        /// </summary>
        public void Stop()
        {
            if (poller != null)
            {
                stopped.Set();
                if (Thread.CurrentThread != poller)
                {
                    poller.Join();
                }
                poller = null;
            }
        }

        /// <summary>
        /// The running processes by "pid@CreationDate", which tells a reused pid from the first.
        /// </summary>
        private static Dictionary<string, ManagementBaseObject> Running()
        {
            Dictionary<string, ManagementBaseObject> running = new Dictionary<string, ManagementBaseObject>();
            foreach (ManagementBaseObject process in Win32Process.GetAll())
            {
                running[process["ProcessId"] + "@" + process["CreationDate"]] = process;
            }
            return running;
        }

        private void Raise(string eventClass, ManagementBaseObject targetInstance)
        {
            ManagementBaseObject newEvent = new ManagementBaseObject(eventClass);
            newEvent.Properties.Add("TargetInstance", targetInstance);
            newEvent.Properties.Add("TIME_CREATED", (ulong)DateTime.UtcNow.ToFileTimeUtc());
            EventArrivedEventHandler handler = EventArrived;
            if (handler != null)
            {
                handler(this, new EventArrivedEventArgs(newEvent));
            }
        }
    }
}
