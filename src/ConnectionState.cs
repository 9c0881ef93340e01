/*
 * Connection states that DeviceManager records, logging each change of state.
 */
namespace CylinderConfTool.Model
{
    public enum ConnectionState
    {
        STATE_DISCONNECTED,
        STATE_SCANNING,
        STATE_CONNECTED,
        STATE_DISCONNECTING
    }
}
