/*
 * Runs CommunicationsManager through a whole device lifetime. A temporary file named by
 * WMI_PNP_ENTITIES acts as the device table, and a socat pty linked as COM42 plays the modem.
 * Adding and then removing a caption that carries the port drives the connect and disconnect
 * events. An exchange in between checks the reply and ResponseReceivedEvent. The "serial port"
 * collection keeps this test from running at the same time as the other pty tests.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Dalvirex.Communications;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Find, connect, exchange and lose the device, with the WMI stand-in's table driving it.
    /// </summary>
    [Collection("serial port")]
    public class CommunicationsManagerTests
    {
        [Fact]
        public async Task FindsExchangesWithAndLosesTheDevice()
        {
            string table = Path.GetTempFileName();
            // A USB composite parent: it matches the name but has no COM port.
            File.WriteAllText(table, "Test's Modem\n");
            // The table is read on every query, so the variable must be set before the first
            // check.
            Environment.SetEnvironmentVariable("WMI_PNP_ENTITIES", table);
            using var device = new PtyDevice("COM42");
            var changes = new BlockingCollection<string>();
            var responses = new BlockingCollection<string>();
            // The apostrophe in the name tests that it survives quoting inside the WQL like
            // pattern.
            var manager = new CommunicationsManager("Test's Modem");
            manager.SerialPortChangeEvent += (object sender, SerialPortChangeEventArgs eventArgs) => { changes.Add(eventArgs.Message); };
            manager.ResponseReceivedEvent += (object sender, Dalvirex.AtCommandManager.ResponseEventArgs eventArgs) => { responses.Add(eventArgs.Response.response); };
            try
            {
                manager.CheckSerialPort();
                Assert.False(manager.IsDeviceConnected);
                // With only the portless parent present, the check still raises a message right
                // away, so a timeout of 0 is enough.
                Assert.True(changes.TryTake(out _, 0));

                File.AppendAllText(table, "Test's Modem (COM42)\n");
                // The watcher only sees the new line on its next poll, so up to 5000 ms is
                // allowed.
                Assert.True(changes.TryTake(out string connected, 5000));
                Assert.Equal("CONNECTED", connected);
                // A change to another device checks again while the port is open.
                manager.CheckSerialPort();
                Assert.True(changes.TryTake(out _, 0));

                // The command is started before the device reads, since ReadUntil blocks until the
                // command's \r arrives.
                var reply = manager.SerialMessageManager.SendCommand("AT\r");
                device.ReadUntil('\r');
                device.Write("AT\r\nOK\r\n");
                var response = await reply;
                Assert.True(response.match);
                Assert.Equal("AT\rOK\r", response.response);
                Assert.True(responses.TryTake(out string raised, 1000));
                Assert.Equal("AT\rOK\r", raised);
                // The event fires once for each reply, so a second one within 200 ms would fail
                // here.
                Assert.False(responses.TryTake(out raised, 200));

                File.WriteAllText(table, "Test's Modem\n");
                // Rewriting the table without the COM42 line is one removal, and it raises
                // DISCONNECTED.
                Assert.True(changes.TryTake(out string disconnected, 5000));
                Assert.Equal("DISCONNECTED", disconnected);
            }
            finally
            {
                // Close runs even when an assert fails, so the watcher and port are released
                // before the table file is deleted.
                manager.Close();
                File.Delete(table);
            }
        }
    }
}
