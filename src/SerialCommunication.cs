/*
 * Wraps one SerialPort for line-based exchange with a device. Settings are applied through setters
 * that take strings; Start opens the port and launches a background reader, and Stop closes the
 * port and waits for that reader to finish. The reader thread calls DeviceFrameCheck over and
 * over; each call reads one line, normalises it and raises EventIncomingFrame on that thread.
 * Writes go through InsertFrameToSend, which m_sendLock serialises, and each successful write
 * raises EventOutcomingFrame on the caller's thread. Start suppresses finalization of the port's
 * base stream and Stop re-registers it before closing, so the two calls must be paired.
 */
using System;
using System.IO.Ports;
using System.Threading;
namespace CylinderConfTool.Device
{
    public class SerialCommunication
    {
        public const int MAX_FRAME_SIZE = 1024;
        //events
        public event EventIncomingFrameHandler EventIncomingFrame;
        /// <summary>
        /// Raised from the reader thread, so handlers run there and not on the thread that called
        /// Start.
        /// </summary>
        protected void OnIncomingFrame(string frame)
        {
            if (EventIncomingFrame != null)
                EventIncomingFrame(frame);
        }

        public event EventOutcomingFrameHandler EventOutcomingFrame;
        /// <summary>
        /// Raised from SendFrame on the thread that called InsertFrameToSend, and only after Write
        /// returned without throwing.
        /// </summary>
        protected void OnOutcomingFrame(byte[] frame)
        {
            if (EventOutcomingFrame != null)
                EventOutcomingFrame(frame);
        }
        
        //members
        SerialPort m_serialPort;
        byte[] m_tempFrame = new byte[MAX_FRAME_SIZE];
        
        /// <summary>
        /// ReadThread uses this as its loop condition; only Stop clears it.
        /// </summary>
        bool m_running;
        /// <summary>
        /// ReadThread sets this as its last step; Stop polls it to learn that the reader has left
        /// its loop.
        /// </summary>
        bool m_stopped;
        string m_portName="";
        /// <summary>
        /// Serialises writes from both InsertFrameToSend overloads, so two callers never interleave
        /// bytes on the port.
        /// </summary>
        object m_sendLock = new object();

        public SerialCommunication()
        {
            try{
                m_serialPort = new SerialPort();
                // A write that does not finish within 100 ms throws, and SendFrame logs it.
                m_serialPort.WriteTimeout = 100;
                // Int32.MaxValue milliseconds is about 24.8 days, so ReadLine effectively blocks
                // until a line arrives or the port fails, and the TimeoutException branch in
                // DeviceFrameCheck is practically never taken.
                m_serialPort.ReadTimeout = Int32.MaxValue;
            }
            catch (Exception e)
            {
                // If construction fails, the error is only logged and m_serialPort stays null.
                Tracer.GetInstance().LogError("SerialCommunication():" + e.ToString());
            }
        }
        /// <summary>
        /// Returns false if already running or if opening fails. On failure the exception is logged
        /// and m_running stays false, so Start can be called again.
        /// </summary>
        public bool Start()
        {
            try
            {
                if (m_running) return false;

                m_serialPort.Open();
                // Finalization of the base stream stays suppressed while the port is open; Stop
                // re-registers it before Close.
                GC.SuppressFinalize(m_serialPort.BaseStream);
                // Set before the thread starts so ReadThread does not exit its loop on the first
                // check, and Stop waits for this reader.
                m_running = true;
                m_stopped = false;
                new Thread(ReadThread).Start();
                return true;
            }
            catch (Exception e)
            {
                Tracer.GetInstance().LogError("SerialCommunication.Start():" + e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Does nothing when not running. Every exception is swallowed; if re-registering or Close
        /// throws, the wait for the reader is skipped.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (!m_running) return;
                // Cleared first, so the reader leaves its loop once its current DeviceFrameCheck
                // returns.
                m_running = false;
                // BaseStream is only there while the port is open, so it is re-registered first.
                GC.ReRegisterForFinalize(m_serialPort.BaseStream);
                m_serialPort.Close();
                // Waits for ReadThread to set m_stopped.
                while (!m_stopped)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (Exception)
            {
            }
        }

        public bool Running
        {
            get { return m_running; }
        }
        /// <summary>
        /// Reports the port's own open state, which can differ from Running; any exception reads as
        /// not connected.
        /// </summary>
        public bool Connected
        {
            get
            {
                try
                {
                    return m_serialPort.IsOpen;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        public string Port
        {
            get { return m_portName; }
        }
        public string[] GetSerialPortsNames()
        {
            return SerialPort.GetPortNames();
        }
        /// <summary>
        /// Not guarded: an exception from the PortName setter reaches the caller, and Port already
        /// holds the new name by then.
        /// </summary>
        public void SetSerialPort(string name)
        {
            m_portName = name;
            m_serialPort.PortName = name;
        }
        
        /// <summary>
        /// Returns a new array on every call, so callers may change it freely.
        /// </summary>
        public string[] GetBaudRates()
        {
            String[] baudRates = { "2400", "4800", "9600", "19200", "38400", "57600" };
            return baudRates;
        }
        /// <summary>
        /// A value that does not parse, or that the port rejects, is logged and the previous rate
        /// is kept.
        /// </summary>
        public void SetBaudRate(string baud)
        {
            try
            {
                m_serialPort.BaudRate = int.Parse(baud);
            }
            catch (Exception)
            {
                Tracer.GetInstance().LogError("SetBaudRate() : error with baud " + baud);
            }
        }
        /// <summary>
        /// Works like SetBaudRate, but failures are ignored without logging.
        /// </summary>
        public void SetDataBits(string dataBits)
        {
            try
            {
                m_serialPort.DataBits = short.Parse(dataBits);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Gives the StopBits names in value order (None, One, Two, OnePointFive); once lowercased,
        /// SetStopBits accepts all of them but None.
        /// </summary>
        public string[] GetStopBits()
        {
            int index=0;
            string[] stopBits = new string[System.Enum.GetNames(typeof(StopBits)).Length];
            foreach (string sb in System.Enum.GetNames(typeof(StopBits)))
            {
                stopBits[index] = sb;
                index++;
            }
            return stopBits;
        }
        public void SetStopBits(string stopBits)
        {
            // Takes a number or a name as GetStopBits gives it, in any case. The input is
            // lowercased before matching, so the "None" case can never match and an unmatched
            // value leaves the stop bits unchanged.
            switch (stopBits.ToLower())
            {
                case ("1"):
                case ("one"):
                    m_serialPort.StopBits = StopBits.One;
                    break;
                case ("None"):
                    m_serialPort.StopBits = StopBits.None;
                    break;
                case ("2"):
                case ("two"):
                    m_serialPort.StopBits = StopBits.Two;
                    break;
                case ("1.5"):
                case ("onepointfive"):
                    m_serialPort.StopBits = StopBits.OnePointFive;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Gives the Parity names (None, Odd, Even, Mark, Space), and SetParity accepts each of
        /// them in any case.
        /// </summary>
        public string[] GetParities()
        {
            int index = 0;
            string[] parities = new string[System.Enum.GetNames(typeof(Parity)).Length];
            foreach (string p in System.Enum.GetNames(typeof(Parity)))
            {
                parities[index] = p;
                index++;
            }
            return parities;
        }
        public void SetParity(string parity)
        {
            switch (parity.ToLower())
            {
                case ("none"):
                    m_serialPort.Parity = Parity.None;
                    break;
                case ("even"):
                    m_serialPort.Parity = Parity.Even;
                    break;
                case ("odd"):
                    m_serialPort.Parity = Parity.Odd;
                    break;
                case ("space"):
                    m_serialPort.Parity = Parity.Space;
                    break;
                case ("mark"):
                    m_serialPort.Parity = Parity.Mark;
                    break;
                default:
                    break;
            }
        }
        
        /// <summary>
        /// Each character is cast to byte, which keeps only its low 8 bits. The array is one longer
        /// than the string, so a trailing zero byte is also sent: "AB" becomes {65, 66, 0}.
        /// </summary>
        public void InsertFrameToSend(String frame)
        {
            byte[] newFrame=new byte[frame.Length+1];
            for (int i = 0; i < frame.Length; i++)
                newFrame[i] = (byte)frame[i];
            lock (m_sendLock)
            {
                SendFrame(newFrame);
            }
        }

        public void InsertFrameToSend(byte[] frame)
        {
            lock (m_sendLock)
            {
                SendFrame(frame);
            }
        }

        /// <summary>
        /// Callers hold m_sendLock around this call. A failed write is logged by its message only,
        /// and no outgoing event is raised.
        /// </summary>
        void SendFrame(byte[] frame)
        {
            try
            {
                m_serialPort.Write(frame, 0, frame.Length);
                OnOutcomingFrame(frame);
            }
            catch (Exception e)
            {
                Tracer.GetInstance().LogError("SerialCommunication.SendFrame():" + e.Message);
            }
        }

        /// <summary>
        /// Reads one line per call; with the port's default "\n" newline, ReadLine returns the line
        /// without it. When a sender ends lines with "\n\r", the "\r" starts the next line and is
        /// stripped here. Example: "A,12\n\rB,34\n\r" reads as "A,12" and then "\rB,34", and the
        /// two are raised as "A,12\n\r" and "B,34\n\r".
        /// </summary>
        void DeviceFrameCheck()
        {
            try
            {
                // Stays empty when the port is closed, so nothing is raised on that pass.
                String readed = "";
                if (m_serialPort.IsOpen)
                {
                    readed = m_serialPort.ReadLine();
                }
                // The length test runs before the leading "\r" is removed, so "\rAB" (3
                // characters) passes and is raised as "AB\n\r", while a bare "AB" is dropped.
                if (readed!="" && (readed!=null) && readed.Length>2)
                {
                    if (readed.StartsWith("\r"))
                    {
                        readed = readed.Substring(1);
                    }
                    OnIncomingFrame(readed+"\n\r");
                }
            }
            catch (TimeoutException) //no exception, serial port read is used in blocking mode
            {
                System.Threading.Thread.Sleep(10);
            }
            catch (Exception e)
            {
                Tracer.GetInstance().LogError("SerialCommunication.DeviceFrameCheck():" + e.Message);
                // The 10 ms pause keeps a port that fails on every read from spinning the reader.
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs on the thread created by Start until Stop clears m_running; setting m_stopped at
        /// the end releases Stop's wait.
        /// </summary>
        public void ReadThread()
        {
            while (m_running)
            {
                DeviceFrameCheck();
            }
            m_stopped = true;
        }
        /// <summary>
        /// Renders each byte as three digits followed by a space, so {7, 65} gives "007 065 ". A
        /// null array is logged and yields an empty string.
        /// </summary>
        public static string ByteTabToString(byte[] frame)
        {
            try
            {
                string resp = "";
                for (int i = 0; i < frame.Length; i++)
                {
                    resp += frame[i].ToString("000") + " ";
                }
                return resp;
            }
            catch (Exception e)
            {
                Tracer.GetInstance().LogError("ByteTabToString ERROR : " + e.Message);
            }
            return "";
        }
        /// <summary>
        /// Keeps bytes whose value is 20 or more as characters and drops the rest, so {65, 10, 66}
        /// gives "AB".
        /// </summary>
        public static string ReadableString(byte[] frame)
        {
            try
            {
                string resp = "";
                for (int i = 0; i < frame.Length; i++)
                {
                    char character = (char)frame[i];
                    if (character >= 20)
                        resp += character;
                }
                return resp;
            }
            catch (Exception e)
            {
                Tracer.GetInstance().LogError("ByteTabToString ERROR : " + e.Message);
            }
            return "";
        }

    }
}
