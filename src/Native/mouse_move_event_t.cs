/*
 * Mouse move event: type tag followed by integer cursor x and y.
 */
namespace Hi.Native;

public struct mouse_move_event_t
{
    public ui_event_type type;
    public int cursor_x;
    public int cursor_y;
}
