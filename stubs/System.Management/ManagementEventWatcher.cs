// Stands in for Windows' WMI off Windows (see README): device change events come from polling the
// Win32_PnPEntity table that ManagementObjectSearcher reads.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// An event query; only its WITHIN polling interval is used.
    /// </summary>
    public class WqlEventQuery
    {
        // - constructors
        public WqlEventQuery(string queryOrEventClassName)
        {
            var within = Regex.Match(queryOrEventClassName, @"WITHIN\s+([\d.]+)", RegexOptions.IgnoreCase);
            WithinInterval = TimeSpan.FromSeconds(double.Parse(within.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        // - properties
        internal TimeSpan WithinInterval { get; }
    }

    /// <summary>
    /// Once started, polls the table every WITHIN interval on its own thread and raises EventArrived
    /// once for each line added (arrival) or gone (removal). Stop and Start may be called from the
    /// handler: the poll thread then carries on from the table it saw last, so no later change is lost.
    /// </summary>
    public class ManagementEventWatcher
    {
        // - constructors
        public ManagementEventWatcher(WqlEventQuery query)
        {
            interval = query.WithinInterval;
        }

        // - events
        public event EventArrivedEventHandler EventArrived;

        // - methods
        public void Start()
        {
            lock (sync)
            {
                running = true;
                if (poller == null)
                {
                    devices = PnpEntities.Read().ToArray();
                    poller = new Thread(Poll) { IsBackground = true, Name = "WMI poll" };
                    poller.Start();
                }
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                running = false;
            }
        }

        // - private methods
        private void Poll()
        {
            while (true)
            {
                Thread.Sleep(interval);
                var now = PnpEntities.Read().ToArray();
                int changes;
                lock (sync)
                {
                    if (!running)
                    {
                        poller = null;
                        return;
                    }
                    changes = now.Except(devices).Count() + devices.Except(now).Count();
                    devices = now;
                }
                for (int i = 0; i < changes; i++)
                {
                    EventArrived?.Invoke(this, new EventArrivedEventArgs());
                }
            }
        }

        // - data members
        private readonly object sync = new object();
        private TimeSpan interval;
        private bool running;
        private Thread poller;
        private string[] devices;
    }
}
