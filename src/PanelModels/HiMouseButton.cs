namespace Hi.PanelModels;

/// <summary>
/// Mouse buttons with implicit values 0 to 4; these are not bit flags.
/// </summary>
public enum HiMouseButton
{
    Left,
    Middle,
    Right,
    XButton1,
    XButton2
}
