/*
 * Overlays the event structs at offset zero as a union; the shared type field, which each mouse
 * variant also begins with, tells which view holds valid data.
 */
using System.Runtime.InteropServices;

namespace Hi.Native;

[StructLayout(LayoutKind.Explicit)]
public struct picking_event_t
{
    [FieldOffset(0)] internal ui_event_type type;
    [FieldOffset(0)] internal key_event_t key;
    [FieldOffset(0)] internal mouse_button_event_t mouseButton;
    [FieldOffset(0)] internal mouse_move_event_t mouseMove;
    [FieldOffset(0)] internal mouse_wheel_event_t mouseWheel;
}
