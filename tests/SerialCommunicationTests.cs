/*
 * Tests SerialCommunication on its own: port settings, frame writing, line splitting and Stop
 * against a FakeDevice on /dev/rfcomm90, a Start on a port that does not exist, and the two text
 * helpers.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CylinderConfTool.Device;
using Xunit;

namespace CylinderConfTool.Tests
{
    /// <summary>
    /// Shared with SerialManagerTests so xUnit never runs them in parallel over the same
    /// /dev/rfcomm links.
    /// </summary>
    [Collection("rfcomm")]
    public class SerialCommunicationTests
    {
        const string PORT = "/dev/rfcomm90";

        [Fact]
        public void LinkSendsFramesAndRaisesLines()
        {
            using (FakeDevice device = new FakeDevice(PORT))
            {
                SerialCommunication serial = new SerialCommunication();
                serial.SetSerialPort(PORT);
                // A name as GetStopBits gives it.
                serial.SetStopBits("Two");
                List<string> incoming = new List<string>();
                List<byte[]> outgoing = new List<byte[]>();
                Thread reader = null;
                serial.EventIncomingFrame += delegate (string frame) { lock (incoming) { incoming.Add(frame); reader = Thread.CurrentThread; } };
                serial.EventOutcomingFrame += delegate (byte[] frame) { outgoing.Add(frame); };
                Assert.True(serial.Start());
                ProcessStartInfo stty = new ProcessStartInfo("stty", "-F " + PORT + " -a");
                stty.RedirectStandardOutput = true;
                // stty -a lists " cstopb" only when two stop bits are set; the leading space keeps
                // "-cstopb" from matching.
                Assert.Contains(" cstopb", Process.Start(stty).StandardOutput.ReadToEnd());

                // The string frame goes out with a trailing 0 byte and the byte array as given, so
                // 3 + 2 = 5 bytes.
                serial.InsertFrameToSend("AB");
                serial.InsertFrameToSend(new byte[] { 1, 2 });
                Assert.True(FakeDevice.WaitFor(delegate { return device.Received.Length == 5; }, 5));
                Assert.Equal(new byte[] { 65, 66, 0, 1, 2 }, device.Received);
                Assert.Equal(new byte[][] { new byte[] { 65, 66, 0 }, new byte[] { 1, 2 } }, outgoing);

                // Four lines go out, and the test expects only three of them raised, with the
                // one-letter "C" line left out.
                device.Send("R,1\n\rAB\n\rC\n\rD,2\n\r");
                Assert.True(FakeDevice.WaitFor(delegate { lock (incoming) { return incoming.Count == 3; } }, 5));
                Assert.Equal(new string[] { "R,1\n\r", "AB\n\r", "D,2\n\r" }, incoming);

                serial.Stop();
                // The thread that raised the events must have ended by the time Stop returns.
                Assert.False(reader.IsAlive);
                Assert.False(serial.Running);
                Assert.False(serial.Connected);
            }
        }

        [Fact]
        public void StartFailsOnMissingPort()
        {
            SerialCommunication serial = new SerialCommunication();
            serial.SetSerialPort(PORT);
            // No FakeDevice here, so nothing exists at the path and Start must fail.
            Assert.False(serial.Start());
            Assert.False(serial.Running);
        }

        [Fact]
        public void FramesAsText()
        {
            // Each byte is written as three decimal digits and a space; ReadableString drops the
            // 10 13 terminators.
            Assert.Equal("001 065 ", SerialCommunication.ByteTabToString(new byte[] { 1, 65 }));
            Assert.Equal("R,1", SerialCommunication.ReadableString(new byte[] { 82, 44, 49, 10, 13 }));
        }
    }
}
