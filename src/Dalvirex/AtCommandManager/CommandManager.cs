using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Timers;
using System.Management;
using Timer = System.Timers.Timer;
using NLog;

namespace Dalvirex.AtCommandManager
{
    /// <summary>
    /// Abstract base that turns raw serial chunks into command responses. Subclasses push bytes in
    /// through EnqueueRxPacket and set ResponseToken, then listen on ResponseReceivedEvent, which
    /// is raised on the receive thread.
    /// </summary>
    public abstract class CommandManager
    {
        // - logger
        private static Logger logger = LogManager.GetCurrentClassLogger();

        // - constructors
        public CommandManager()
        {
        }

        // - Events
        public event EventHandler<ResponseEventArgs> ResponseReceivedEvent;

        // - properties
        protected string ResponseToken { get; set; }

        // - interface methods
        public void StopRxThread()
        {
            int tries;
            bool isJoined = false;

            if (rxThread != null)
            {
                // This makes up to ten 100 ms joins, about one second in all, before falling back
                // to Abort. Each try sets dataReady as well as the stop event, because a thread
                // blocked in dataReady.WaitOne never looks at the stop event.
                for (tries = 0; tries < 10; tries++)
                {
                    if (isJoined) break;

                    if (rxStopEvt != null)
                        rxStopEvt.Set();

                    if (dataReady != null)
                        dataReady.Set();

                    isJoined = rxThread.Join(100);
                }

                if (!isJoined)
                    rxThread.Abort();
            }
        }

        /// <summary>
        /// The timer is created here but not started. The parser starts it while it waits for a CR
        /// or a prompt, and if it elapses after 3000 ms the receive thread is restarted.
        /// </summary>
        public void Start()
        {
            rxStopEvt = new ManualResetEvent(false);
            incompleteResponseTimer = new Timer();
            incompleteResponseTimer.Interval = 3000;
            incompleteResponseTimer.Elapsed += HandleIncompleteResponseEvent;
            CreateAndStartRxThread();
        }

        public void Stop()
        {
            // The thread is stopped before the timer is disposed, since the parser starts the timer.
            // The lock keeps an elapsed tick from starting a new receive thread after Stop returns.
            lock (rxThreadLock)
            {
                StopRxThread();

                if (incompleteResponseTimer != null)
                {
                    incompleteResponseTimer.Stop();
                    incompleteResponseTimer.Elapsed -= HandleIncompleteResponseEvent;
                    incompleteResponseTimer.Close();
                    incompleteResponseTimer.Dispose();
                }
            }
        }

        protected void EnqueueRxPacket(byte[] data)
        {
            // Enqueue comes before Set so the parser finds the chunk when it wakes. The other way
            // round, it could wake to an empty queue and wait again with the signal already used.
            rxQue.Enqueue(data);
            dataReady.Set();
        }

        protected void OnResponseEvent(CommandResponse rsp)
        {
            // Handlers run synchronously on the receive thread, so a slow handler holds up
            // parsing.
            var eventArgs = new ResponseEventArgs(rsp);

            EventHandler<ResponseEventArgs> handler = ResponseReceivedEvent;
            handler?.Invoke(this, eventArgs);
        }

        // - Response Helpers
        public string GetRssi(string response)
        {
            // This takes the first comma-separated field after the colon and skips two characters,
            // assuming one space follows the colon. For "xx: 17,99" the result is "17". With no
            // colon, or nothing after it, the result stays "N/A".
            int index;
            string rssi = "N/A";

            index = response.IndexOf(":");
            if (index > -1 && response.Length > index + 1)
            {
                rssi = response.Remove(0, index + 2);
                var list = rssi.Split(',');
                if (list.Length > 0)
                    rssi = list[0];
            }
            // A reading of exactly 99 is reported as text rather than as a number.
            if (rssi == "99")
                rssi = "NOT KNOWN or NOT DETECTABLE";
            return rssi;
        }

        public string GetNetwork(string response)
        {
            // This takes the third comma-separated field after the colon and strips its quotes.
            // For "xx: 0,0,"Net",7" the result is Net. With fewer than three fields the result is
            // "N/A".
            int index;
            string network = "N/A";

            index = response.IndexOf(":");
            if (index > -1 && response.Length > index + 1)
            {
                response = response.Remove(0, index + 2);
                var list = response.Split(',');
                if (list.Length > 2)
                {
                    network = list[2];
                    network = network.Trim('"');
                }
            }
            return network;
        }

        public Dictionary<string, string> GetVersion(string response)
        {
            // This parses "key = value" lines between the leading '<' characters and the last
            // "OK". For "<A = 1\rB = 2\r\rOK" the result is {A: 1, B: 2}. Lines without '=' are
            // skipped, text after a second '=' is dropped, and a repeated key makes Add throw.
            // Without "OK" the result is empty.
            var d = new Dictionary<string, string>();

            var s = response.TrimStart('<');
            var i = s.LastIndexOf("OK");
            if (i > -1)
            {
                s = s.Remove(i);
                s = s.TrimEnd('\r');
                foreach (string line in s.Split('\r'))
                {
                    string[] keyValue = line.Split('=');
                    if (keyValue.Length > 1)
                    {
                        keyValue[0] = keyValue[0].Trim();
                        keyValue[1] = keyValue[1].Trim();
                        d.Add(keyValue[0], keyValue[1]);
                    }
                }
            }
            return d;
        }

        public Dictionary<string, string> GetFiles(string response)
        {
            var resp = response.TrimStart('<');
            // The response must contain "OK". Otherwise index is -1 and Remove throws
            // ArgumentOutOfRangeException.
            var index = resp.LastIndexOf("OK");
            var s = resp.Remove(index).Trim('\r').Split('\r');
            // The last line before OK is left out. With lines A, B and C, only A and B are parsed.
            int last = s.GetLength(0);
            string[] n = new string[last - 1];
            Array.Copy(s, n, last - 1);
            var d = new Dictionary<string, string>();
            foreach (var val in n)
            {
                // Each line must have at least ten characters of prefix, then name and value split
                // by a comma. After the prefix, "a.txt, 120" gives a.txt mapped to 120.
                var piece = val.Remove(0, 10).Split(',');
                piece[0] = piece[0].Trim();
                piece[1] = piece[1].Trim();
                d.Add(piece[0], piece[1]);
            }
            return d;
        }

        // <summary>
        // Handling the incoming serial stream.
        // This is best if it is done in a separate thread or callback
        // </summary>
        private void ParseStream()
        {
            int index = 0;
            byte[] item;
            // rsp and rxBytes are local to this run. A restart by the incomplete-response timer
            // therefore drops a half-built response and unparsed bytes, while chunks still in
            // rxQue are kept.
            CommandResponse rsp = new CommandResponse();

            List<byte> rxBytes = new List<byte>();
            ParseStreamState streamState = ParseStreamState.kCheckStreamStatus;


            // Stop is checked between state steps. While the thread is blocked in
            // dataReady.WaitOne it only notices stop after dataReady is set.
            while (!rxStopEvt.WaitOne(1))
            {
                switch (streamState)
                {
                    // check to see if there is data read for processing
                    case ParseStreamState.kCheckStreamStatus:
                        if (rxBytes.Count > 0)
                            streamState = ParseStreamState.kSearchForCr;
                        else
                            streamState = ParseStreamState.kGetSerialData;
                        break;
                    // Check queue, if emphty wait for response then signal
                    // the awaiting threads with a response event.
                    // If queue not empty, dequeue and combine the data in the local queue for processing.
                    case ParseStreamState.kGetSerialData:
                        if (rxQue.Count == 0)
                        {
                            // A response is reported only once the queue runs dry, so text that
                            // follows the token in the same burst is still appended first. Text
                            // without a token yet is kept for the chunks still to come. The
                            // same rsp object is reset right after the event, so handlers must
                            // copy its fields rather than keep the reference.
                            if (rsp.match || rsp.error)
                            {
                                OnResponseEvent(rsp);

                                rsp.match = false;
                                rsp.error = false;
                                rsp.response = null;
                            }
                            dataReady.WaitOne();
                        }
                        // If the dequeue fails, the state stays kGetSerialData and the next pass
                        // waits again.
                        if (rxQue.TryDequeue(out item))
                        {
                            rxBytes.AddRange(item);
                            streamState = ParseStreamState.kSearchForCr;
                        }
                        break;
                    // search for either an echo CR or a prompt
                    // if echo CR found, get string and process if complete
                    // if prompt found, get string and and process if complete
                    // any other data is just remove with the index check on the remove range
                    case ParseStreamState.kSearchForCr:
                        // While the timer runs, bytes are waiting for a CR or a prompt. If neither
                        // arrives within 3000 ms, the thread is restarted and those bytes are
                        // dropped.
                        if (incompleteResponseTimer != null)
                            incompleteResponseTimer.Start();

                        index = rxBytes.IndexOf(0x0d);
                        if (index > -1)
                        {
                            // response terminator found
                            if (incompleteResponseTimer != null)
                                incompleteResponseTimer.Stop();

                            var line = Encoding.ASCII.GetString(rxBytes.ToArray());
                            // The string index equals the byte index because ASCII decoding gives
                            // one char per byte. A CR at position 0, an empty line, is consumed
                            // without appending. Example: "AT\r\nOK\r\n" appends "AT\r" and then
                            // "OK\r", and each LF right after a CR is removed.
                            index = line.IndexOf('\r');
                            if (index > 0)
                            {
                                rsp.response += line.Substring(0, index + 1);
                                streamState = ParseStreamState.kSearchForToken;
                            }
                            else
                            {
                                streamState = ParseStreamState.kCheckStreamStatus;
                            }

                            // NOTE There are extra line feeds coming from teh serial port for some reason
                            //      Make sure to clean them up or handle them as edge cases
                            rxBytes.RemoveRange(0, index + 1);
                            if (rxBytes.Count > 0 && rxBytes[0] == 0x0A)
                            {
                                rxBytes.RemoveAt(0);
                            }

                        }
                        else
                        {
                            // look for a prompt
                            index = rxBytes.IndexOf(0x3e);
                            if (index > -1)
                            {
                                // prompt found
                                if (incompleteResponseTimer != null)
                                    incompleteResponseTimer.Stop();

                                // The prompt branch is only reached when no CR is buffered. Unlike
                                // the CR branch it replaces rsp.response with the whole buffer,
                                // and it removes bytes only through the last '>', so later bytes
                                // stay.
                                rsp.response = Encoding.ASCII.GetString(rxBytes.ToArray());
                                streamState = ParseStreamState.kSearchForToken;
                                // Note: Special condition, that remove to the prompt char
                                index = rxBytes.LastIndexOf(0x3e);
                                rxBytes.RemoveRange(0, index + 1);
                            }
                            else
                            {
                                streamState = ParseStreamState.kGetSerialData;
                            }
                        }
                        break;
                    // search for the passed in response token, could be: OK, CONNECT, ERROR:103 for examples
                    case ParseStreamState.kSearchForToken:
                        // The token is tested before "ERROR", so text holding both counts as a
                        // match. Contains searches all text gathered so far, including echoed
                        // lines, and needs ResponseToken to be non-null.
                        if (rsp.response.Contains(ResponseToken))
                        {
                            streamState = ParseStreamState.kResponseGood;
                            rsp.match = true;
                        }
                        else if (rsp.response.Contains("ERROR"))
                        {
                            streamState = ParseStreamState.kResponseError;
                            rsp.error = true;
                        }
                        else
                            streamState = ParseStreamState.kCheckStreamStatus;
                        break;
                    // process a good or an error response
                    case ParseStreamState.kResponseGood:
                    // These states only loop back. The match or error flag is reported later, when
                    // the queue is empty.
                    case ParseStreamState.kResponseError:
                        streamState = ParseStreamState.kCheckStreamStatus;
                        break;
                    default:
                        rxBytes.Clear();
                        streamState = ParseStreamState.kCheckStreamStatus;
                        break;
                }
            }
        }

        // - Helper Methods
        private void CreateAndStartRxThread()
        {
            // Stopping first keeps a single parser reading rxQue. Reset is needed because
            // StopRxThread leaves the manual-reset stop event set, which would end the new loop at
            // once.
            StopRxThread();
            rxStopEvt.Reset();
            rxThread = new Thread(ParseStream);
            rxThread.Name = "Rx Thread";
            rxThread.Start();
        }

        private void HandleIncompleteResponseEvent(object sender, ElapsedEventArgs eventArgs)
        {
            // This runs on a timer thread. The timer auto-resets by default, so it is stopped to
            // avoid restarting every 3000 ms. A tick still under way when the parser or Stop
            // stopped the timer does nothing.
            lock (rxThreadLock)
            {
                if (!((Timer)sender).Enabled)
                    return;

                incompleteResponseTimer.Stop();
                CreateAndStartRxThread();
            }
        }

        // - data members
        private Timer incompleteResponseTimer;
        private Thread rxThread;
        private readonly object rxThreadLock = new object();
        /// <summary>
        /// dataReady is auto-reset, so each Set releases one wait. rxQue is concurrent because the
        /// serial event thread enqueues while the receive thread dequeues.
        /// </summary>
        private AutoResetEvent dataReady = new AutoResetEvent(false);
        private ManualResetEvent rxStopEvt = new ManualResetEvent(false);
        private ConcurrentQueue<byte[]> rxQue = new ConcurrentQueue<byte[]>();
        private enum ParseStreamState
        {
            kCheckStreamStatus = 1,
            kGetSerialData,
            kSearchForCr,
            kSearchForToken,
            kResponseGood,
            kResponseError,
            kHandleError
        }
    }

    // - Objects
    public class ResponseEventArgs : EventArgs
    {
        public ResponseEventArgs(CommandResponse cmdRsp)
        {
            Response = cmdRsp;
        }
        public CommandResponse Response { get; private set; }
    }

    public class CommandResponse
    {
        /// <summary>
        /// match is set when the token is found, and error when "ERROR" is found without the token.
        /// response holds the accumulated text.
        /// </summary>
        public bool match;
        public bool error;
        public string response;
    }
}
