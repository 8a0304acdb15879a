/*
 * Mouse button event: type tag first, then a 64-bit button code.
 */
namespace Hi.Native;

public struct mouse_button_event_t
{
    public ui_event_type type;
    public long mouse_button;
}
