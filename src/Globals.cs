namespace CylinderConfTool.Device
{
    public static class Globals
    {
        // Milliseconds between two checks for responses.
        public const int DELAY_STEP_WAIT = 10;
        // Scan passes without a connection before the scan gives up.
        public const int MAX_NUM_SCANS = 5;
        // Link settings, as strings because SerialCommunication's setters take strings.
        public const string PORT_BPS = "9600";
        public const string PORT_PARITY = "none";
        public const string PORT_DATABITS = "8";
        public const string PORT_STOPBITS = "1";
    }
}
