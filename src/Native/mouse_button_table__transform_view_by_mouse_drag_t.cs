/*
 * Holds 64-bit codes for the left and right buttons as plain fields.
 */
namespace Hi.Native;

public struct mouse_button_table__transform_view_by_mouse_drag_t
{
    public long LEFT_BUTTON;
    public long RIGHT_BUTTON;
}
