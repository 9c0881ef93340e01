/*
 * Callback types for frames: incoming as text, outgoing as bytes.
 */
namespace CylinderConfTool.Device
{
    public delegate void EventIncomingFrameHandler(string frame);
    public delegate void EventOutcomingFrameHandler(byte[] frame);
}
