/*
 * xUnit builds this class afresh for each test, so every test gets its own COM41 pty and a manager
 * opened on it, and both are disposed afterwards. The tests cover matched and ERROR replies,
 * timeouts, lines split across reads, a prompt followed by a binary payload, and partial data
 * being dropped.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Dalvirex.Communications;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Commands and replies through SerialMessageManager.Open on a pty whose far end the test plays.
    /// </summary>
    [Collection("serial port")]
    public class SerialMessageManagerTests : IDisposable
    {
        public SerialMessageManagerTests()
        {
            // The pty link must exist before Open can find the port.
            device = new PtyDevice("COM41");
            manager.Open("COM41");
        }

        public void Dispose()
        {
            // The manager closes the port before the far end is killed.
            manager.Close();
            device.Dispose();
        }

        [Fact]
        public async Task EachCommandGetsItsOwnReply()
        {
            var ok = await Exchange("AT\r", "AT\r\nOK\r\n");
            Assert.True(ok.match);
            Assert.Equal("AT\rOK\r", ok.response);

            var csq = await Exchange("AT+CSQ\r", "AT+CSQ\r\n+CSQ: 17,99\r\nOK\r\n");
            Assert.True(csq.match);
            Assert.Equal("AT+CSQ\r+CSQ: 17,99\rOK\r", csq.response);

            // An ERROR reply sets error and leaves match false, without throwing.
            var error = await Exchange("AT+X\r", "AT+X\r\nERROR\r\n");
            Assert.True(error.error);
            Assert.False(error.match);
        }

        [Fact]
        public async Task NoReplyThrowsTheTimeoutAfterTheTimeout()
        {
            var watch = Stopwatch.StartNew();
            // The exception type is checked by name only.
            var exception = await Assert.ThrowsAnyAsync<Exception>(() => manager.SendCommand("AT\r", "OK", 500));
            Assert.Equal("CommunicationTimeoutException", exception.GetType().Name);
            Assert.True(watch.ElapsedMilliseconds >= 500);

            // The reply that comes late is not handed to the next command.
            device.ReadUntil('\r');
            device.Write("AT\r\nOK\r\n");
            // The 300 ms wait lets the late OK arrive first, and the next command must still get
            // only its own reply.
            Thread.Sleep(300);
            Assert.Equal("AT+CSQ\r+CSQ: 17,99\rOK\r", (await Exchange("AT+CSQ\r", "AT+CSQ\r\n+CSQ: 17,99\r\nOK\r\n")).response);
        }

        [Fact]
        public async Task LineSplitAcrossReadsIsPutTogether()
        {
            var reply = manager.SendCommand("AT+CSQ\r");
            device.ReadUntil('\r');
            // The line breaks inside the number, and the 300 ms pause keeps the two writes as
            // separate reads. The joined reply reads 25, and the blank line is left out.
            device.Write("AT+CSQ\r\n+CSQ: 2");
            Thread.Sleep(300);
            device.Write("5,99\r\n\r\nOK\r\n");

            Assert.Equal("AT+CSQ\r+CSQ: 25,99\rOK\r", (await reply).response);
        }

        [Fact]
        public async Task PromptThenDataGetsItsOk()
        {
            // ">" is used as the token, because the prompt arrives as "> " with no line end.
            var prompt = await Exchange("AT+CMGS=\"5550100\"\r", "AT+CMGS=\"5550100\"\r\n> ", ">");
            Assert.True(prompt.match);

            // The byte overload sends the text followed by 0x1a, and ReadUntil waits for that
            // byte.
            var sent = manager.SendCommand(new byte[] { (byte)'H', (byte)'i', 0x1a });
            device.ReadUntil('\x1a');
            device.Write("\r\n+CMGS: 7\r\n\r\nOK\r\n");
            Assert.True((await sent).match);
        }

        [Fact]
        public async Task IncompleteReplyIsDroppedAfterThreeSeconds()
        {
            var dropped = manager.SendCommand("AT\r", "OK", 500);
            device.ReadUntil('\r');
            // "+CS" has no line end, so it stays pending after the 500 ms timeout until the 3500
            // ms wait has passed.
            device.Write("+CS");
            await Assert.ThrowsAnyAsync<Exception>(() => dropped);
            Thread.Sleep(3500);

            Assert.Equal("AT\rOK\r", (await Exchange("AT\r", "AT\r\nOK\r\n")).response);
        }

        // - helpers
        private Task<Dalvirex.AtCommandManager.CommandResponse> Exchange(string command, string reply, string token = "OK")
        {
            // The command is started first, because ReadUntil blocks until the command's \r has
            // been written to the pty.
            var response = manager.SendCommand(command, token);
            device.ReadUntil('\r');
            device.Write(reply);
            return response;
        }

        // - data members
        private PtyDevice device;
        /// <summary>
        /// A new manager is created for each test, along with the fresh pty.
        /// </summary>
        private SerialMessageManager manager = new SerialMessageManager();
    }
}
