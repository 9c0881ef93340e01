/*
 * Starts the serial manager and prints each monitor frame that DeviceManager raises as one console
 * line, then stops the manager once standard input gives a line or ends.
 */
using System;
namespace CylinderConfTool.Device
{
    class Program
    {
        static void Main(string[] args)
        {
            DeviceManager deviceManager = new DeviceManager();
            deviceManager.EventMonitorFrame += new EventIncomingFrameHandler(deviceManager_EventMonitorFrame);
            deviceManager.SerialManager.Start();
            // Runs until Enter is pressed or the input ends.
            Console.ReadLine();
            deviceManager.SerialManager.Stop();
        }

        static void deviceManager_EventMonitorFrame(string frame)
        {
            // TrimEnd drops the frame's closing line terminators.
            Console.WriteLine("Monitor frame: " + frame.TrimEnd());
        }
    }
}
