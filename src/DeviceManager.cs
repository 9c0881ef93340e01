using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CylinderConfTool.Model;
namespace CylinderConfTool.Device
{
    /// <summary>
    /// Owns the SerialManager, follows its connection state and reads the device's values
    /// through it.
    /// </summary>
    public class DeviceManager
    {
        // Milliseconds to wait for the device's response to a read.
        const long RESPONSE_TIMEOUT = 1000;

        //events
        public event EventIncomingFrameHandler EventMonitorFrame;
        public void OnMonitorFrameReceived(string frame)
        {
            if (EventMonitorFrame != null)
                EventMonitorFrame(frame);
        }

        //members
        SerialManager m_serialManager;
        ConnectionState m_connectionState = ConnectionState.STATE_DISCONNECTED;

        public DeviceManager()
        {
            m_serialManager = new SerialManager(this);
        }

        public SerialManager SerialManager
        {
            get { return m_serialManager; }
        }
        public ConnectionState ConnectionState
        {
            get { return m_connectionState; }
            set
            {
                if (m_connectionState != value)
                    Tracer.GetInstance().LogDebug("Connection state: " + value);
                m_connectionState = value;
            }
        }

        /// <summary>
        /// The firmware revision, or null when no valid response came.
        /// </summary>
        public string ReadRevision()
        {
            return ReadValue(DeviceProtocol.READ_REVISION);
        }
        /// <summary>
        /// The battery voltage, or 0xFFFF when no valid response came or it does not parse.
        /// </summary>
        public float ReadVBatt()
        {
            float volts;
            string value = ReadValue(DeviceProtocol.READ_VBATT);
            if (value != null && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out volts))
                return volts;
            return 0xFFFF;
        }

        // Sends the request and returns the text between the response's "<type>," and its
        // closing "\n\r".
        string ReadValue(byte type)
        {
            List<byte[]> responses = m_serialManager.SendWithResponses(type, null, 1, RESPONSE_TIMEOUT);
            if (responses == null)
                return null;
            string response = Encoding.ASCII.GetString(responses[0]);
            return response.Substring(2, response.Length - 4);
        }
    }
}
