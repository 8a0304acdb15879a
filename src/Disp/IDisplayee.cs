/*
 * A displayable object that draws itself through a Bind and also extends IExpandToBox3d.
 */
using Hi.Geom;

namespace Hi.Disp;

public interface IDisplayee : IExpandToBox3d
{
    void Display(Bind bind);
}
