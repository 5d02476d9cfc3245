/*
 * Checks the parsing helpers of SerialMessageManager on reply strings shaped as SendCommand
 * returns them, with each line ending in a single \r. No port is opened, because the helpers only
 * read the text they are given.
 */
using System.Collections.Generic;
using Dalvirex.Communications;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The response helpers, on replies as SendCommand hands them back.
    /// </summary>
    public class CommandManagerTests
    {
        [Fact]
        public void GetRssiReadsTheFirstField()
        {
            // A first field of 99 means the signal is unknown, and a reply with no +CSQ line gives
            // "N/A".
            Assert.Equal("17", manager.GetRssi("AT+CSQ\r+CSQ: 17,99\rOK\r"));
            Assert.Equal("NOT KNOWN or NOT DETECTABLE", manager.GetRssi("AT+CSQ\r+CSQ: 99,99\rOK\r"));
            Assert.Equal("N/A", manager.GetRssi("AT+CSQ\rOK\r"));
        }

        [Fact]
        public void GetNetworkReadsTheOperatorWithoutQuotes()
        {
            // The third field is returned without its quotes, and a reply with only the mode field
            // gives "N/A".
            Assert.Equal("Stand-in Telecom", manager.GetNetwork("AT+COPS?\r+COPS: 0,0,\"Stand-in Telecom\",7\rOK\r"));
            Assert.Equal("N/A", manager.GetNetwork("AT+COPS?\r+COPS: 0\rOK\r"));
        }

        [Fact]
        public void GetVersionReadsKeyValueLinesUpToOk()
        {
            // The leading '<' is dropped and the "key = value" lines are read up to OK. Without a
            // final OK the result is empty.
            Assert.Equal(new Dictionary<string, string> { ["A"] = "1", ["B"] = "2" }, manager.GetVersion("<A = 1\rB = 2\r\rOK"));
            Assert.Empty(manager.GetVersion("<A = 1\rB = 2\r"));
        }

        [Fact]
        public void GetFilesReadsNameAndSizeAndLeavesOutTheLastLine()
        {
            // The last #LSCRIPT line, which holds the free bytes count, is not taken as a file.
            var files = manager.GetFiles("#LSCRIPT: a.txt, 120\r#LSCRIPT: b.txt, 30\r#LSCRIPT: free bytes: 2000\r\rOK\r");
            Assert.Equal(new Dictionary<string, string> { ["a.txt"] = "120", ["b.txt"] = "30" }, files);
        }

        // - data members
        private SerialMessageManager manager = new SerialMessageManager();
    }
}
