/*
 * Wraps a SerialPort with DTR enabled and forwards each received chunk to the callback given to
 * Open. Send writes only while the port is open and otherwise does nothing. Close disposes the
 * port, and a later Open creates a fresh SerialPort.
 */
using System;
using System.IO.Ports;

namespace Dalvirex.Communications
{
    public class SerialPortManager
    {
        // - Delegates
        public delegate void EnqueueRxPacketDelegate( byte[] data );

        // - constructors
        public SerialPortManager()
        {
        }
        public SerialPortManager(string comPortName, EnqueueRxPacketDelegate callback)
        {
            Open(comPortName, callback);
        }

        // - methods
        public void Send(byte[] data)
        {
            if (cdcSerialPort != null && cdcSerialPort.IsOpen)
            {
                cdcSerialPort.Write(data, 0, data.Length);
            }
        }

        public void Open(string comPortName, EnqueueRxPacketDelegate callback)
        {
            enqueueRxPacketCallback = callback;
            cdcSerialPort = new SerialPort(comPortName);
            cdcSerialPort.DataReceived += new SerialDataReceivedEventHandler(HandleCdcSerialPortDataReceived);
            // Set before Open, so DTR is asserted as soon as the port opens.
            cdcSerialPort.DtrEnable = true;
            cdcSerialPort.Open();
            cdcDeviceIsAvailable = true;
        }

        public void Close()
        {
            try
            {
                if (cdcSerialPort != null)
                {
                    // The flag makes a second Close skip the close and unsubscribe steps and only
                    // dispose.
                    if (cdcDeviceIsAvailable)
                    {
                        cdcDeviceIsAvailable = false;

                        if (cdcSerialPort.IsOpen)
                        {
                            cdcSerialPort.Close();
                            cdcSerialPort.DataReceived -= new SerialDataReceivedEventHandler(HandleCdcSerialPortDataReceived);
                        }
                    }
                    cdcSerialPort.Dispose();
                }
            }
            catch (Exception)
            {
                // If closing throws, the port is still disposed here.
                cdcSerialPort.Dispose();
            }
        }

        // - Helper Methods
        private void HandleCdcSerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data;



            int bytesToRead = 0;
            SerialPort s = (SerialPort)sender;
            // The handler runs on the SerialPort's event thread, not on the parser thread.
            bytesToRead = s.BytesToRead;
            data = new byte[bytesToRead];
            // Read may return fewer bytes than BytesToRead reported, so the array is trimmed to
            // the count actually read. For example, 12 reported and 8 read gives an 8-byte array.
            Array.Resize(ref data, s.Read(data, 0, bytesToRead));
            enqueueRxPacketCallback?.Invoke(data);
        }

        // - data members
        private EnqueueRxPacketDelegate enqueueRxPacketCallback;
        private SerialPort cdcSerialPort;
        private bool cdcDeviceIsAvailable;
    }
}
