using System;
using System.IO.Ports;
using System.Management;
using System.Windows;
using Dalvirex.AtCommandManager;
using NLog;

namespace Dalvirex.Communications
{
    /// <summary>
    /// Finds the device through WMI by caption and opens its serial port. It rechecks whenever a
    /// device arrives or is removed.
    /// </summary>
    public class CommunicationsManager
    {
        // - logger
        private static Logger logger = LogManager.GetCurrentClassLogger();

        // - interface methods
        public CommunicationsManager(string deviceName)
        {
            this.deviceName = deviceName;
            // The constructor only starts watching. A device that is already plugged in is found
            // once CheckSerialPort runs or a change event arrives.
            MonitorDeviceChanges();
        }

        // - events
        public event EventHandler<SerialPortChangeEventArgs> SerialPortChangeEvent;
        public event EventHandler<ResponseEventArgs> ResponseReceivedEvent;

        // - properties
        public bool IsDeviceConnected { get; set; }
        public SerialMessageManager SerialMessageManager
        {
            get
            {
                if (serialMessageManager == null)
                {
                    serialMessageManager = new SerialMessageManager();
                }
                return serialMessageManager;
            }
        }
        public ManagementEventWatcher EventWatcher
        {
            get
            {
                if (eventWatcher == null)
                {
                    // EventType 2 is device arrival and 3 is removal. WITHIN 1 polls once a
                    // second.
                    eventWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WITHIN 1 WHERE EventType = 2 OR EventType = 3"));
                }
                return eventWatcher;
            }
        }

        // - Methods
        public void CheckSerialPort()
        {
            IsDeviceConnected = false;
            string comPort = "";

            // Look to see if the CDC/Serial Device is present
            string safeDeviceName = (deviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            string message = "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0 AND Caption like '%" + safeDeviceName + "%'";
            ManagementObjectSearcher mgmtObjSearcher = new ManagementObjectSearcher(@"root\CIMV2", message);
            ManagementObjectCollection mgmtObjCollection = mgmtObjSearcher.Get();

            // comPort is overwritten for each match, so with several matching devices the last
            // one's port is used.
            foreach (ManagementObject mgmtObject in mgmtObjCollection)
            {
                // A matching device without a COM port, such as a USB composite parent, is passed
                // over.
                if (!mgmtObject["Caption"].ToString().Contains("(COM"))
                    continue;

                IsDeviceConnected = true;
                comPort = mgmtObject["Caption"].ToString();
                // "Some Device (COM5)" gives "COM5".
                comPort = comPort.Substring(comPort.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);

            }

            // if the CDC/Serial device is connected, open it
            if (IsDeviceConnected == true)
            {
                try
                {
                    // A check while the port is open, after a change to another device, subscribes
                    // the handler once and closes the port before opening it again.
                    SerialMessageManager.ResponseReceivedEvent -= HandleResponseReceivedEvent;
                    SerialMessageManager.ResponseReceivedEvent += HandleResponseReceivedEvent;
                    SerialMessageManager.Close();
                    SerialMessageManager.Open(comPort);
                    OnSerialPortChangeEvent(new SerialPortChangeEventArgs("CONNECTED"));
                }
                // wait for OS to release ownership of serial port if a device has been attached
                catch (UnauthorizedAccessException uae)
                {
                    IsDeviceConnected = false;
                    OnSerialPortChangeEvent(new SerialPortChangeEventArgs("DISCONNECTED"));
                    logger.Error(uae.ToString());
                }
                catch(Exception e)
                {
                    IsDeviceConnected = false;
                    logger.Error(e.ToString());
                }
            }
            else
            {
                SerialMessageManager.ResponseReceivedEvent -= HandleResponseReceivedEvent;
                SerialMessageManager.Close();
                OnSerialPortChangeEvent(new SerialPortChangeEventArgs("DISCONNECTED"));
            }
        }

        public void Close()
        {
            if (EventWatcher != null)
            {
                EventWatcher.Stop();
            }
            if (SerialMessageManager != null)
            {
                SerialMessageManager.Close();
            }
        }

        // - private methods
        private void HandleResponseReceivedEvent(object sender, ResponseEventArgs eventArgs)
        {
            var args = new ResponseEventArgs(eventArgs.Response);

            EventHandler<ResponseEventArgs> handler = ResponseReceivedEvent;
            handler?.Invoke(this, args);
        }

        private void OnSerialPortChangeEvent(SerialPortChangeEventArgs eventArgs)
        {
            EventHandler<SerialPortChangeEventArgs> handler = SerialPortChangeEvent;
            handler?.Invoke(this, eventArgs);
        }

        private void HandleDeviceChangeEvent(EventArrivedEventArgs eventArgs)
        {
            // The watcher is stopped during the check so further change events cannot run a second
            // check at the same time. It is started again even when the check throws.
            EventWatcher.Stop();
            try
            {
                CheckSerialPort();
            }
            finally
            {
                EventWatcher.Start();
            }
        }

        private void MonitorDeviceChanges()
        {
            this.EventWatcher.EventArrived += (object sender, EventArrivedEventArgs eventArgs) => { HandleDeviceChangeEvent(eventArgs); };
            EventWatcher.Start();
        }

        // - data members
        private string deviceName;
        /// <summary>
        /// These are static, so every CommunicationsManager instance shares one message manager and
        /// one watcher.
        /// </summary>
        private static SerialMessageManager serialMessageManager;
        private static ManagementEventWatcher eventWatcher;
    }
}
