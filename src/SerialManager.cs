/*
 * Finds a device over the ports listed by Ports, holds the link to it, and carries
 * request/response exchanges over that link. Start launches ThreadScan, which tries each port in
 * turn with the Globals settings and treats a non-null ReadRevision result from the device manager
 * as a connection. It then checks the link every 3 s with ReadVBatt until the check fails or
 * scanning stops. SendWithResponses and SendWithoutResponse build frames with CreateFrame and send
 * them under m_locker. Responses arrive on the serial reader thread through
 * m_serial_EventIncomingFrame, which fills m_lResponseFrames up to m_numRequestedFrames while the
 * sender polls that list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CylinderConfTool.Device
{
    public class SerialManager
    {
        /// <summary>
        /// ThreadScan replaces this on each port attempt and sets it to null between attempts; the
        /// send methods use whichever instance is current.
        /// </summary>
        SerialCommunication m_serial;
        List<string> m_lResponseFrames = new List<string>();
        /// <summary>
        /// Number of responses the current request expects. It is kept after the request returns,
        /// so it still decides which later frames are collected as responses.
        /// </summary>
        int m_numRequestedFrames;
        bool m_running;
        bool m_connected;
        /// <summary>
        /// Pauses or resumes port scanning; ThreadScan forces it to true when it starts.
        /// </summary>
        bool m_scanning;
        DeviceManager m_deviceManager;
        object m_locker = new object();
        /// <summary>
        /// True while ThreadScan is inside a scan pass; the Scanning setter waits for it to clear.
        /// </summary>
        bool m_inLoopScan;
        bool m_enableKeepalive = true;
        Thread m_scanThread;

        public SerialManager(DeviceManager deviceMgr)
        {
            m_deviceManager = deviceMgr;
        }
        /// <summary>
        /// Always returns false, whether or not the new thread starts.
        /// </summary>
        public bool Start()
        {
            // A scan thread that still runs, stopped or not, ends before the new one starts, so
            // only one scan uses the link.
            m_running = false;
            if (m_scanThread != null)
                m_scanThread.Join();
            m_running = true;
            if (m_serial != null)
            {
                // Any link left by the previous thread is closed before the new scan opens ports.
                m_serial.Stop();
                m_serial = null;
            }

            m_scanThread = new Thread(ThreadScan);
            m_scanThread.Start();

            return false;
        }
        /// <summary>
        /// Only clears the flag and does not wait. ThreadScan sees it at its next check, closes the
        /// port and reports STATE_DISCONNECTED on its way out.
        /// </summary>
        public void Stop()
        {
            m_running = false;
        }
        /// <summary>
        /// Returns null when ComPortInfo.GetBTComPorts returns null, and an empty array for an
        /// empty list.
        /// </summary>
        public string[] Ports
        {
            get
            {
                List<string> lstPorts=ComPortInfo.GetBTComPorts();
                if(lstPorts!=null)
                {
                    string[] ports = new String[lstPorts.Count];
                    String strSerialPorts = "";
                    int index=0;
                    foreach(string strPort in lstPorts)
                    {
                        strSerialPorts += strPort + ", ";
                        ports[index]=strPort;
                        index++;
                    }
                    Tracer.GetInstance().LogDebug("BT serial ports founds = " + strSerialPorts);
                    return ports;
                }
                else
                {
                    Tracer.GetInstance().LogDebug("No BT serial ports founds");
                    return null;
                }
            }
        }
        public bool Scanning
        {
            get { return m_scanning; }
            // Blocks the caller, polling every 100 ms, until the scan pass in progress ends. After
            // setting false, no port is being tried when the setter returns. Setting false also
            // ends the connected keepalive loop after its current 3 s sleep.
            set 
            { 
                m_scanning = value;
                while (m_inLoopScan)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
        public bool Connected
        {
            get { return m_connected; }
        }
        public string Port
        {
            get 
            {
                if (m_serial != null)
                    return m_serial.Port;
                return ""; }
        }
        /// <summary>
        /// When off, the scan thread keeps a connection without reading the battery; ThreadScan
        /// turns it back on each time it starts.
        /// </summary>
        public void EnableKeepAlive(bool enable)
        {
            m_enableKeepalive = enable;
        }

        /// <summary>
        /// Runs on the thread that sent the frame and logs its bytes in ByteTabToString form.
        /// </summary>
        void m_serial_EventOutcomingFrame(byte[] frame)
        {
            Tracer.GetInstance().LogDebug(DateTime.Now.ToString() + " => : " + SerialCommunication.ByteTabToString(frame));
        }
        /// <summary>
        /// Runs on the serial reader thread, and SerialCommunication has already appended "\n\r" to
        /// each frame. Frames starting with "IMEAS" or "MX" go to the device manager and never
        /// count as responses.
        /// </summary>
        void m_serial_EventIncomingFrame(string strFrame)
        {
            if (strFrame.StartsWith("IMEAS") || strFrame.StartsWith("MX"))
            {
                Tracer.GetInstance().LogDebug(DateTime.Now.ToString() + " <= MONITOR : " + strFrame);
                m_deviceManager.OnMonitorFrameReceived(strFrame);
            }
            else
            {
                // Frames are collected only while a request is still short of its expected count.
                // The sender holds m_locker while it waits, so the reader thread takes the list's
                // own lock instead.
                lock (m_lResponseFrames)
                {
                    if (m_lResponseFrames.Count < m_numRequestedFrames)
                    {
                        Tracer.GetInstance().LogDebug(DateTime.Now.ToString() + " <= RESPONSE : " + strFrame);
                        m_lResponseFrames.Add(strFrame);
                    }
                    else
                    {
                        //check si c'est une trame qui correspond a une trame non sollicitee.
                        byte address = (byte)strFrame[0];
                        byte typeFrame = (byte)strFrame[1];
                        byte terminator1 = (byte)strFrame[strFrame.Length - 2];
                        byte terminator2 = (byte)strFrame[strFrame.Length - 1];
                        Byte ACTION_SENSOR_FRAME = (byte)',';
                        Byte UN_SOLICITED_ACTION_SENSOR_FRAME = (byte)':';
                        // A frame beyond the expected count is logged as unsolicited when its
                        // second character is ',' or ':', its first byte passes
                        // DeviceProtocol.IsResponseStart and it ends in "\n\r". Example:
                        // "A,12\n\r" (6 characters) gives the 2-byte payload "12", the characters
                        // between the first two and the last two.
                        if ((typeFrame == ACTION_SENSOR_FRAME) || (typeFrame == UN_SOLICITED_ACTION_SENSOR_FRAME)) 
                        {
                            if (DeviceProtocol.IsResponseStart(address) &&  terminator1 == '\n' && terminator2 == '\r') 
                            {
                                byte[] unsolicitedFrame = new byte[strFrame.Length-4];
                                for (int i = 0; i < unsolicitedFrame.Length; i++)
                                {
                                    unsolicitedFrame[i] = (byte)strFrame[i + 2];
                                }
                                Tracer.GetInstance().LogDebug(DateTime.Now.ToString() + " <= UNSOLICITED : " + strFrame);
                                return;
                            }
                        }
                   
                        // Any other frame beyond the expected count is discarded with an error
                        // log.
                        Tracer.GetInstance().LogError("Unsolicited incomming frame: Invalid frame received");
                    }                    
                }
            }
        }

        /// <summary>
        /// Builds the type byte, then the content, then 10 and 13 ("\n\r"). Example: type 'R' with
        /// content {1, 2} gives {'R', 1, 2, 10, 13}; null or empty content gives the three bytes
        /// {type, 10, 13}.
        /// </summary>
        byte[] CreateFrame(byte type, byte[] content)
        {
            byte[] frame;
            if (content == null || content.Length==0) {
                frame = new byte[3];
                frame[0] = type;
                frame[frame.Length-2] = 10;
                frame[frame.Length-1] = 13;
            }
            else {
                frame = new byte[content.Length+3];
            }
            frame[0] = type;
            frame[frame.Length - 2] = 10;
            frame[frame.Length - 1] = 13;
            if (content != null)
            {
                for (int i = 0; i < content.Length; i++)
                {
                    frame[i+1] = content[i];
                }
            }
            return frame;
        }


        /// <summary>
        /// Returns each response as its characters cast to bytes, the "\n\r" ending included.
        /// Returns null on too few responses, any invalid frame or an exception. The total wait is
        /// numResponses × timeout ms, so 3 responses with a timeout of 500 allow 1500 ms. With
        /// numResponses 0 it sends and returns an empty list at once.
        /// </summary>
        public List<byte[]> SendWithResponses(byte type, byte[] content, int numResponses, long timeout)
        {
            List<byte[]> receivedFrames = new List<byte[]>();
            try
            {
                // m_locker stops requests from overlapping, so the shared list and count belong to
                // one request at a time; SendWithoutResponse takes it too.
                lock(m_locker)
                {

                    lock (m_lResponseFrames)
                    {
                        // Clearing the list and setting the count under the list's lock keeps the
                        // reader from adding a frame, judged against the old count, between the
                        // two steps.
                        m_lResponseFrames.Clear();
                        m_numRequestedFrames = numResponses;
                    }
                    byte[] frame = CreateFrame(type,content);
                    // With no current link, nothing is sent; the loop then waits out the full
                    // timeout and returns null, unless no responses were asked for.
                    if (m_serial != null)
                        m_serial.InsertFrameToSend(frame);
                    DateTime startWaiting = DateTime.Now;
                    // Polls in steps of Globals.DELAY_STEP_WAIT while the reader thread fills the
                    // list.
                    while ((m_lResponseFrames.Count < m_numRequestedFrames) && (DateTime.Now.Subtract(startWaiting).TotalMilliseconds < (numResponses * timeout)))
                    {
                        Thread.Sleep(Globals.DELAY_STEP_WAIT);
                    }

                    if (m_lResponseFrames.Count < m_numRequestedFrames)
                    {
                        Tracer.GetInstance().LogError("SendWithResponse() : Did not get enough responses");
                        return null;
                    }

                    //on a le bon nombre de trames, on verifie la validite.
                    lock (m_lResponseFrames)
                    {
                        // Frames are taken from the front, so on an invalid frame the ones after
                        // it stay in the list until the next request clears it.
                        while (m_lResponseFrames.Count > 0)
                        {
                            String respFrame = m_lResponseFrames[0];
                            byte address = (byte)respFrame[0];
                            byte typeFrame = (byte)respFrame[1];
                            byte type2 = (byte)respFrame[2];
                            byte terminator1 = (byte)respFrame[respFrame.Length - 2];
                            byte terminator2 = (byte)respFrame[respFrame.Length - 1];
                            // A response is accepted if its second character is ',' or ':' or its third
                            // is ':', its first byte is a response start and it ends with "\n\r"; one
                            // bad frame rejects the whole set.
                            if ((typeFrame==',' || typeFrame==':' || type2==':')
                                && DeviceProtocol.IsResponseStart(address) && terminator1=='\n' && terminator2 =='\r') 
                            {
                                byte[] receivedFrame = new byte[respFrame.Length];
                                for (int i = 0; i < respFrame.Length; i++)
                                {
                                    receivedFrame[i] = (byte)respFrame[i];
                                }                               
                                receivedFrames.Add(receivedFrame);
                            }
                            else{
                                Tracer.GetInstance().LogError("SendWithResponses() : Invalid frame received");
                                return null;
                            }
                            m_lResponseFrames.RemoveAt(0);
                        }
                    }
                    return receivedFrames;
                }
            }
            catch (Exception e)
            {
                Tracer.GetInstance().LogError("SendWithResponses() : " + e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Sends under m_locker, so it never interleaves with a request that is waiting for
        /// responses. With no current link, the null reference exception is caught and logged.
        /// </summary>
        public void SendWithoutResponse(byte type, byte[] content) 
        {
            try
            {
                lock (m_locker)
                {
                    byte[] frame = CreateFrame(type, content);
                    m_serial.InsertFrameToSend(frame);
                }
            }
            catch (Exception e)
            {
                Tracer.GetInstance().LogError("SendWithoutResponse() : " + e.ToString());
            }
        }
        
        /// <summary>
        /// scanNumber counts passes in a row without a connection and is reset to 0 on every
        /// keepalive round. The thread therefore gives up only after Globals.MAX_NUM_SCANS
        /// unconnected passes, then reports STATE_DISCONNECTED and clears m_running.
        /// </summary>
        void ThreadScan()
        {
            
            
            int scanNumber=0;
            m_scanning = true;
            m_enableKeepalive = true;
            while (m_running && scanNumber < Globals.MAX_NUM_SCANS)
            {
                m_deviceManager.ConnectionState = CylinderConfTool.Model.ConnectionState.STATE_SCANNING;
                try
                {
                    // While scanning is paused the pass is skipped, but scanNumber still grows
                    // once a second, so the thread ends after about Globals.MAX_NUM_SCANS seconds
                    // of pause.
                    if (m_scanning)
                    {
                        m_inLoopScan = true;
                        if (m_serial != null)
                        {
                            m_serial.Stop();
                            m_serial = null;
                        }

                        // A null result throws at ports.Length below; the catch logs it and the
                        // pass counts as unconnected.
                        string[] ports = this.Ports;
                        int iteratePorts=0;
                        while (iteratePorts < ports.Length && (m_scanning && m_running))
                        {
                            string port=ports[iteratePorts];
                            SerialCommunication serial = new SerialCommunication();
                            serial.SetBaudRate(Globals.PORT_BPS);
                            serial.SetParity(Globals.PORT_PARITY);
                            serial.SetDataBits(Globals.PORT_DATABITS);
                            serial.SetStopBits(Globals.PORT_STOPBITS);
                            serial.SetSerialPort(port);                            
                            Console.WriteLine("Trying to connect on port " + port);
                            serial.EventIncomingFrame += new EventIncomingFrameHandler(m_serial_EventIncomingFrame);
                            serial.EventOutcomingFrame += new EventOutcomingFrameHandler(m_serial_EventOutcomingFrame);
                            m_serial = serial;
                            // A port that fails to open goes straight to cleanup and then to the
                            // next port.
                            if (m_serial.Start())
                            {                                
                                string firmwareRevision = m_deviceManager.ReadRevision();
                                // A null revision means the device did not answer on this port.
                                bool connected = (firmwareRevision != null);
                                while (m_running && (m_serial!=null) && connected && m_scanning)
                                {
                                    m_deviceManager.ConnectionState = CylinderConfTool.Model.ConnectionState.STATE_CONNECTED;
                                    scanNumber = 0;
                                    m_connected = true;
                                    System.Threading.Thread.Sleep(3000);
                                    if (m_enableKeepalive)
                                    {
                                        float battery = m_deviceManager.ReadVBatt();
                                        // A reading of 0xFFFF (65535) is taken as a lost link and
                                        // ends the connected loop.
                                        if (battery == 0xFFFF)
                                            connected = false;
                                    }
                                    else
                                    {
                                        // With keepalive off nothing is sent, and the link is
                                        // assumed to stay up.
                                        connected = true;
                                    }
                                }
                                if (m_running)
                                    m_deviceManager.ConnectionState = CylinderConfTool.Model.ConnectionState.STATE_SCANNING;
                                else
                                    m_deviceManager.ConnectionState = CylinderConfTool.Model.ConnectionState.STATE_DISCONNECTING;
                            }
                            m_connected = false;
                            // Every port that was tried is closed here, whether it connected or
                            // not.
                            m_serial.Stop();
                            m_serial = null;
                            // When stopping, the index is left as it is and the loop condition
                            // ends the pass.
                            if (m_running)
                            {
                                iteratePorts++;
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Tracer.GetInstance().LogError("SerialManager.ThreadScan():" + e.ToString());
                }
                finally
                {
                    // Cleared on every path, so a waiting Scanning setter is released even after
                    // an exception.
                    m_inLoopScan = false;
                }
                if (m_running)
                {
                    System.Threading.Thread.Sleep(1000);
                    scanNumber++;
                }
            }
            m_deviceManager.ConnectionState = CylinderConfTool.Model.ConnectionState.STATE_DISCONNECTED;
            m_running = false;
        }
    }
}
