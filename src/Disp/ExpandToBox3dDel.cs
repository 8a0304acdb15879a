/*
 * Declares a callback that updates a box3d_t in place through a ref parameter.
 */
using Hi.Geom;

namespace Hi.Disp
{
    public delegate void ExpandToBox3dDel(ref box3d_t dst);

}
