namespace Hi.Geom;

/// <summary>
/// Grows dst by the extent of the implementer; dst is never shrunk.
/// </summary>
public interface IExpandToBox3d
{
    void ExpandToBox3d(ref box3d_t dst);
}
