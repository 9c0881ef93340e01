/*
 * Runs the program's stack end to end. xUnit builds a new instance for each test, so each gets a
 * fresh DeviceManager, starts its FakeDevices on /dev/rfcomm links, and leaves them to Dispose.
 * Dispose stops the manager, waits up to 10 s for STATE_DISCONNECTED and only then disposes every
 * device.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CylinderConfTool.Device;
using CylinderConfTool.Model;
using Xunit;

namespace CylinderConfTool.Tests
{
    /// <summary>
    /// The scan, the keepalive and the exchanges, through DeviceManager and its SerialManager as
    /// the program joins them, with FakeDevice on /dev/rfcomm links.
    /// </summary>
    [Collection("rfcomm")]
    public class SerialManagerTests : IDisposable
    {
        const string PORT = "/dev/rfcomm91";

        DeviceManager m_deviceManager = new DeviceManager();
        List<FakeDevice> m_devices = new List<FakeDevice>();

        SerialManager Manager
        {
            get { return m_deviceManager.SerialManager; }
        }

        FakeDevice StartDevice(string port)
        {
            FakeDevice device = new FakeDevice(port);
            device.Answer = delegate (string request)
            {
                // Fixed answers to "R" and "B"; any other request, such as "X", gets none.
                return request == "R" ? "R,1.0.3\n\r" : request == "B" ? "B,3.71\n\r" : null;
            };
            m_devices.Add(device);
            return device;
        }

        // Starts the scan and waits for the connection, with the keepalive off unless asked.
        FakeDevice Connect(bool keepalive)
        {
            FakeDevice device = StartDevice(PORT);
            Manager.Start();
            Assert.True(FakeDevice.WaitFor(delegate { return Manager.Connected; }, 10));
            Manager.EnableKeepAlive(keepalive);
            return device;
        }

        bool WaitForState(ConnectionState state, int seconds)
        {
            return FakeDevice.WaitFor(delegate { return m_deviceManager.ConnectionState == state; }, seconds);
        }

        public void Dispose()
        {
            Manager.Stop();
            // Waiting for STATE_DISCONNECTED first keeps the devices up until the manager has let
            // go of the port.
            Assert.True(WaitForState(ConnectionState.STATE_DISCONNECTED, 10));
            foreach (FakeDevice device in m_devices)
                device.Dispose();
        }

        [Fact]
        public void ScanPassesOverSilentPortAndConnects()
        {
            // In ordinal name order rfcomm90 comes first, so a scan in that order meets the silent
            // device first and must move on to PORT.
            StartDevice("/dev/rfcomm90").Answer = null;
            StartDevice(PORT);
            Manager.Start();
            Assert.True(WaitForState(ConnectionState.STATE_CONNECTED, 10));
            Assert.True(Manager.Connected);
            Assert.Equal(PORT, Manager.Port);

            Manager.Stop();
            Assert.True(WaitForState(ConnectionState.STATE_DISCONNECTED, 10));
            Assert.False(Manager.Connected);
        }

        [Fact]
        public void ScanGivesUpWithoutPorts()
        {
            Manager.Start();
            Assert.True(WaitForState(ConnectionState.STATE_SCANNING, 5));
            // With no ports, the scan should end by itself after Globals.MAX_NUM_SCANS passes; 5 +
            // 5 = 10 s is allowed.
            Assert.True(WaitForState(ConnectionState.STATE_DISCONNECTED, Globals.MAX_NUM_SCANS + 5));
        }

        [Fact]
        public void KeepaliveLosesLinkWhenBatteryIsNotAnswered()
        {
            FakeDevice device = Connect(true);
            device.Answer = null;
            Assert.True(FakeDevice.WaitFor(delegate { return !Manager.Connected; }, 10));
            // Losing the link sends the manager back to scanning, not to STATE_DISCONNECTED.
            Assert.Equal(ConnectionState.STATE_SCANNING, m_deviceManager.ConnectionState);
        }

        [Fact]
        public void StartAgainLeavesOneScan()
        {
            FakeDevice device = Connect(true);
            // A second Start while connected must keep the link and leave a single scan running.
            Manager.Start();
            Assert.True(FakeDevice.WaitFor(delegate { return Manager.Connected; }, 10));
            int before = device.Received.Length;
            // One scan thread sends one battery read in 3.5 s.
            Thread.Sleep(3500);
            // Among the bytes received after the second Start, exactly one must be 'B'.
            Assert.Single(device.Received[before..], (byte)'B');
        }

        [Fact]
        public void ReadsTheDeviceValues()
        {
            FakeDevice device = Connect(false);
            // "R,1.0.3\n\r" has length 9, and Substring(2, 9 - 4) gives "1.0.3".
            Assert.Equal("1.0.3", m_deviceManager.ReadRevision());
            Assert.Equal(3.71f, m_deviceManager.ReadVBatt());

            device.Answer = delegate (string request) { return "B,3,71\n\r"; };
            // "3,71" fails the invariant-culture parse, as NumberStyles.Float allows no group
            // separator, so 0xFFFF (65535) comes back.
            Assert.Equal(0xFFFF, m_deviceManager.ReadVBatt());

            device.Answer = null;
            // No answer within RESPONSE_TIMEOUT gives null for the revision and 0xFFFF for the
            // battery.
            Assert.Null(m_deviceManager.ReadRevision());
            Assert.Equal(0xFFFF, m_deviceManager.ReadVBatt());
        }

        [Fact]
        public void SendWithResponsesChecksEveryResponse()
        {
            FakeDevice device = Connect(false);
            device.Answer = delegate (string request) { return "X,1\n\rXY:2\n\r"; };
            // Both lines start with the request type, and the test expects both to count toward
            // the two responses asked for.
            List<byte[]> frames = Manager.SendWithResponses((byte)'X', null, 2, 500);
            Assert.Equal(2, frames.Count);
            Assert.Equal("X,1\n\r", Encoding.ASCII.GetString(frames[0]));
            Assert.Equal("XY:2\n\r", Encoding.ASCII.GetString(frames[1]));

            // Only two lines come back, so asking for three ends after 200 ms with null.
            Assert.Null(Manager.SendWithResponses((byte)'X', null, 3, 200));

            device.Answer = delegate (string request) { return "x,1\n\r"; };
            // A lower-case first letter is refused, and so is "X;1" below; both calls return null.
            Assert.Null(Manager.SendWithResponses((byte)'X', null, 1, 500));
            device.Answer = delegate (string request) { return "X;1\n\r"; };
            Assert.Null(Manager.SendWithResponses((byte)'X', null, 1, 500));
        }

        [Fact]
        public void SendWithoutResponseSendsTypeContentAndTerminators()
        {
            FakeDevice device = Connect(false);
            int before = device.Received.Length;
            Manager.SendWithoutResponse((byte)'S', new byte[] { 1, 2 });
            Assert.True(FakeDevice.WaitFor(delegate { return device.Received.Length == before + 5; }, 5));
            // The frame is the type byte, then the content, then 10 and 13.
            Assert.Equal(new byte[] { (byte)'S', 1, 2, 10, 13 }, device.Received[before..]);
        }

        [Fact]
        public void ExchangesWithoutLinkSendNothing()
        {
            Manager.SendWithoutResponse((byte)'S', null);
            // Without Start there is no link, so nothing is sent and the exchange gives null.
            Assert.Null(Manager.SendWithResponses((byte)'S', null, 1, 100));
        }

        [Fact]
        public void MonitorFramesNeverCountAsResponse()
        {
            FakeDevice device = Connect(false);
            List<string> monitor = new List<string>();
            m_deviceManager.EventMonitorFrame += delegate (string frame) { lock (monitor) { monitor.Add(frame); } };
            // A frame sent without a request goes to EventMonitorFrame.
            device.Send("IMEAS,5\n\r");
            Assert.True(FakeDevice.WaitFor(delegate { lock (monitor) { return monitor.Count == 1; } }, 5));

            // "MX,1" arrives before the answer and must go to the monitor, while "R,2.0" answers
            // ReadRevision.
            device.Answer = delegate (string request) { return "MX,1\n\rR,2.0\n\r"; };
            Assert.Equal("2.0", m_deviceManager.ReadRevision());
            Assert.Equal(new string[] { "IMEAS,5\n\r", "MX,1\n\r" }, monitor);
        }

        [Fact]
        public void PausingTheScanLetsGoOfThePort()
        {
            Connect(true);
            // Pausing the scan drops the link before the setter returns: Connected reads false and
            // Port reads empty right after.
            Manager.Scanning = false;
            Assert.False(Manager.Connected);
            Assert.Equal("", Manager.Port);
        }
    }
}
