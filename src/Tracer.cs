using System;
namespace CylinderConfTool.Device
{
    /// <summary>
    /// The one log of the device layer: each message is written as one console line with its
    /// level in front.
    /// </summary>
    public class Tracer
    {
        static Tracer m_instance = new Tracer();

        public static Tracer GetInstance()
        {
            return m_instance;
        }
        public void LogError(string message)
        {
            Console.WriteLine("ERROR: " + message);
        }
        public void LogDebug(string message)
        {
            Console.WriteLine("DEBUG: " + message);
        }
    }
}
