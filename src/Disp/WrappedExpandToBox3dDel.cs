/*
 * Managed callback that updates dst, by reference, from the given displayee.
 */
using Hi.Geom;

namespace Hi.Disp;

public delegate void WrappedExpandToBox3dDel(IDisplayee displayee, ref box3d_t dst);
