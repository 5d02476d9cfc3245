/*
 * Sends AT commands over a serial port and pairs each command with its reply. Open passes the base
 * CommandManager's queue method to the port as the receive callback and starts its parser thread.
 * When a reply is raised, the handler copies it and releases a one-slot semaphore. SendCommand
 * sets the token the parser looks for, clears any stale release, starts a waiting task, writes the
 * bytes and awaits that task. Open must be called before sending, and Close stops the parser
 * before releasing the port.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dalvirex.AtCommandManager;

namespace Dalvirex.Communications
{
    internal class CommunicationTimeoutException : Exception
    {
    }

    public class SerialPortChangeEventArgs : EventArgs
    {
        private string msg;

        public SerialPortChangeEventArgs(string s)
        {
            msg = s;
        }

        public string Message => msg;
    }

    public class SerialMessageManager : CommandManager
    {
        // - data members
        private CommandResponse rsp;
        private SerialPortManager serialPortManager;
        private readonly object modemLock = new object();
        /// <summary>
        /// Starts unsignalled with a maximum count of one, so a second Release would throw. This is
        /// why the handler checks CurrentCount first.
        /// </summary>
        private SemaphoreSlim signal = new SemaphoreSlim(0, 1);

        public SerialMessageManager()
        {
            ResponseReceivedEvent += (object sender, ResponseEventArgs eventArgs ) => { HandleReceivedResponseEvent(eventArgs); };
        }

        public SerialPortManager SerialPortManager
        {
            get
            {
                if (serialPortManager == null)
                {
                    serialPortManager = new SerialPortManager();
                }
                return serialPortManager;
            }
        }

        // - interface methods
        public void Open(string comPortName)
        {
            // The port is opened before the parser starts. If opening throws, Start is never
            // reached.
            SerialPortManager.Open(comPortName, EnqueueRxPacket);
            Start();
        }

        public void Close()
        {
            Stop();
            SerialPortManager.Close();
        }

        public void SendStream(byte[] stream)
        {
            if (SerialPortManager != null)
            {
                lock (modemLock)
                {
                    SerialPortManager.Send(stream);
                }
            }
        }

        public async Task<CommandResponse> SendCommand(string cmdStr, string token = "OK", int timeout = 3000)
        {
            ResponseToken = token;
            // A reply that came after its command timed out, or unasked, is dropped here so that
            // it is not handed back for this command.
            signal.Wait(0);

            // The wait runs on a thread-pool thread. If no reply arrives within timeout
            // milliseconds, CommunicationTimeoutException surfaces from the await.
            var task = new Task<CommandResponse>(() => WaitForResponse(timeout));
            task.Start();

            var stream = System.Text.Encoding.ASCII.GetBytes(cmdStr);
            SendStream(stream);

            return await task;
        }

        public async Task<CommandResponse> SendCommand(byte[] stream, string token = "OK", int timeout = 3000)
        {
            ResponseToken = token;
            // As above, a late or unasked reply is dropped.
            signal.Wait(0);

            var task = new Task<CommandResponse>(() => WaitForResponse(timeout));
            task.Start();

            SendStream(stream);

            return await task;
        }

        // - private methods
        private CommandResponse WaitForResponse(int timeout)
        {
            if (!signal.Wait(timeout))
            {
                throw new CommunicationTimeoutException();
            }
            return rsp;
        }

        private void HandleReceivedResponseEvent(ResponseEventArgs eventArgs)
        {
            // Copies into a new object because the base parser resets its own response object
            // right after raising the event.
            rsp = new CommandResponse();
            rsp.match = eventArgs.Response.match;
            rsp.error = eventArgs.Response.error;
            rsp.response = eventArgs.Response.response;

            if (signal.CurrentCount < 1)
            {
                // Not in use, OK to release
                signal.Release();
            }
        }
    }
}
