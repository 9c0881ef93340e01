/*
 * Plays the device in tests. socat joins a pseudo-terminal linked at the tested port path to a
 * second one linked in a temporary directory, and a background thread reads that second end byte
 * by byte. Each byte is kept for Received, and the bytes up to a 10 make a request that the Answer
 * callback may reply to through Send. Dispose kills socat, deletes the port link, closes both
 * streams and removes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace CylinderConfTool.Tests
{
    /// <summary>
    /// Plays the device on the far end of a socat pseudo-terminal pair whose near end is the port
    /// under test.
    /// </summary>
    sealed class FakeDevice : IDisposable
    {
        // Answers a request (its type and content, without terminators) with the text to send
        // back, or null for no answer.
        public Func<string, string> Answer;

        string m_port;
        string m_dir;
        Process m_socat;
        FileStream m_reader;
        FileStream m_writer;
        List<byte> m_received = new List<byte>();

        public FakeDevice(string port)
        {
            m_port = port;
            m_dir = Directory.CreateTempSubdirectory().FullName;
            string device = Path.Combine(m_dir, "device");
            // raw and echo=0 pass bytes unchanged and send none back; ignoreeof keeps socat
            // running when the port side is closed and opened again.
            m_socat = Process.Start("socat", "PTY,link=" + port + ",raw,echo=0,ignoreeof PTY,link=" + device + ",raw,echo=0");
            if (!WaitFor(delegate { return File.Exists(port) && File.Exists(device); }, 5))
                throw new InvalidOperationException("socat made no link " + port);
            // A one-byte buffer lets each ReadByte return as soon as a byte arrives; reading and
            // writing use two streams on the same pseudo-terminal end.
            m_reader = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            m_writer = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            Thread thread = new Thread(Read);
            // Background, so a read still blocked when a test ends does not keep the process
            // alive.
            thread.IsBackground = true;
            thread.Start();
        }

        // Every byte the device got, in order.
        public byte[] Received
        {
            get
            {
                lock (m_received)
                {
                    // A copy, so callers can index it while the thread goes on appending.
                    return m_received.ToArray();
                }
            }
        }

        public void Send(string text)
        {
            m_writer.Write(Encoding.ASCII.GetBytes(text));
            m_writer.Flush();
        }

        void Read()
        {
            string request = "";
            try
            {
                int b;
                while ((b = m_reader.ReadByte()) >= 0)
                {
                    lock (m_received)
                    {
                        m_received.Add((byte)b);
                    }
                    // A request ends with 10 then 13, so the 13 is passed over.
                    if (b == 13)
                        continue;
                    if (b != 10)
                    {
                        request += (char)b;
                        continue;
                    }
                    // Read once into a local, so the test can swap Answer at any time; for example
                    // "B\n\r" calls it with "B".
                    Func<string, string> answer = Answer;
                    string response = answer == null ? null : answer(request);
                    if (response != null)
                        Send(response);
                    request = "";
                }
            }
            catch (IOException)
            {
            }
        }

        public void Dispose()
        {
            m_socat.Kill();
            m_socat.WaitForExit();
            // Removed so this link is not left among the /dev/rfcomm* ports for a later scan to
            // find.
            File.Delete(m_port);
            m_reader.Dispose();
            m_writer.Dispose();
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Polls every 50 ms and returns false once more than the given seconds pass without the
        /// condition; 5 s allows about 100 polls.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
