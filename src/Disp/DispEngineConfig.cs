namespace Hi.Disp;

/// <summary>
/// What a display frame shows; DispFrameUtil keeps one per key and changes its Displayee in place.
/// </summary>
public class DispEngineConfig(IDisplayee displayee)
{
    public IDisplayee Displayee { get; set; } = displayee;
}
