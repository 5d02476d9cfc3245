using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Plays the device on the far end of a socat pseudo-terminal, linked under a COM port name in
    /// the working directory as the modem stand-in does.
    /// </summary>
    sealed class PtyDevice : IDisposable
    {
        public PtyDevice(string portName)
        {
            this.portName = portName;
            socat = Process.Start(new ProcessStartInfo("socat", $"PTY,link={portName},raw,echo=0 STDIO") { RedirectStandardInput = true, RedirectStandardOutput = true });
            while (!File.Exists(portName))
            {
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Reads what the host sent, through the end character.
        /// </summary>
        public string ReadUntil(char end)
        {
            var text = new StringBuilder();
            int received;
            do
            {
                received = socat.StandardOutput.BaseStream.ReadByte();
                text.Append((char)received);
            }
            while (received != end && received != -1);
            return text.ToString();
        }

        public void Write(string text)
        {
            socat.StandardInput.BaseStream.Write(Encoding.ASCII.GetBytes(text));
            socat.StandardInput.BaseStream.Flush();
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(portName);
        }

        // - data members
        private Process socat;
        private string portName;
    }
}
