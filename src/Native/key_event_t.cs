namespace Hi.Native;

/// <summary>
/// Key event; type comes first to share the union header.
/// </summary>
public struct key_event_t
{
    public ui_event_type type;
}
