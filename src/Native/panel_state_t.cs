using System.Runtime.InteropServices;

namespace Hi.Native;

/// <summary>
/// The native panel's state, embedded by value in the engine, so the layout must match. Held mouse
/// buttons are one bit each, bit n for button code n; held keys stay on the native side.
/// </summary>
public struct panel_state_t
{
    public int is_visible;
    public int cursor_x;
    public int cursor_y;
    public int cursor_pre_x;
    public int cursor_pre_y;
    internal long mouse_buttons;

    public bool IsKeyPressed(string key) => panel_state__is_key_pressed(ref this, key) != 0;

    public readonly bool IsMouseButtonPressed(long mouseButton) => (mouse_buttons >> (int)mouseButton & 1) != 0;

    [DllImport("core.dll")]
    static extern int panel_state__is_key_pressed(ref panel_state_t state, [MarshalAs(UnmanagedType.LPStr)] string key);
}
