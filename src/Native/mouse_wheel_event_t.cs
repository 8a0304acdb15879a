/*
 * Wheel event: type tag, then horizontal and vertical integer wheel offsets.
 */
namespace Hi.Native;

public struct mouse_wheel_event_t
{
    public ui_event_type type;
    public int wheel_offset_x;
    public int wheel_offset_y;
}
