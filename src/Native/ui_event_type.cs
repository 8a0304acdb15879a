/*
 * Event kinds with explicit values 0 to 9; No_Event is zero and Not_Defined is nine.
 */
namespace Hi.Native;

public enum ui_event_type
{
    No_Event = 0,
    Key_Pressed = 1,
    Key_Released = 2,
    Mouse_Pressed = 3,
    Mouse_Released = 4,
    Mouse_Entered = 5,
    Mouse_Exited = 6,
    Mouse_Moved = 7,
    Mouse_Wheel_Moved = 8,
    Not_Defined = 9
}
