namespace CylinderConfTool.Device
{
    public static class DeviceProtocol
    {
        // Request types: the first byte of a request and of its response.
        public const byte READ_REVISION = (byte)'R';
        public const byte READ_VBATT = (byte)'B';

        /// <summary>
        /// A device response starts with an upper-case letter A to Z.
        /// </summary>
        public static bool IsResponseStart(byte address)
        {
            return address >= 'A' && address <= 'Z';
        }
    }
}
