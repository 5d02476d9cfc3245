/*
 * Connects to the modem whose name is the first argument and prints each port change message. If a
 * device is found, it sends AT+CSQ for signal strength and AT+COPS? for the operator, then prints
 * the value parsed from each reply. The manager is closed whether or not a device was found.
 */
using System;
using System.Threading.Tasks;
using Dalvirex.Communications;

namespace Dalvirex.Example
{
    /// <summary>
    /// Finds the named modem, asks it for its signal strength and network, and closes.
    /// </summary>
    class Program
    {
        // - interface methods
        static async Task Main(string[] args)
        {
            // With no arguments, args[0] throws before anything is printed.
            var communicationsManager = new CommunicationsManager(args[0]);
            // The handler is attached before CheckSerialPort, because that first check raises its
            // change message at once.
            communicationsManager.SerialPortChangeEvent += (object sender, SerialPortChangeEventArgs eventArgs) => { Console.WriteLine(eventArgs.Message); };
            communicationsManager.CheckSerialPort();

            if (communicationsManager.IsDeviceConnected)
            {
                var messageManager = communicationsManager.SerialMessageManager;
                var rssi = await messageManager.SendCommand("AT+CSQ\r");
                // The response holds the echoed command and the reply lines, each ended by a
                // single \r. For example, "AT+CSQ\r+CSQ: 17,99\rOK\r" prints "17".
                Console.WriteLine("RSSI: " + messageManager.GetRssi(rssi.response));
                var network = await messageManager.SendCommand("AT+COPS?\r");
                Console.WriteLine("Network: " + messageManager.GetNetwork(network.response));
            }
            communicationsManager.Close();
        }
    }
}
