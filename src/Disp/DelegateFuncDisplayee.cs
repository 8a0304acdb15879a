/*
 * Forwards display and bounding-box expansion to whatever displayee the stored function returns at
 * each call, doing nothing when it returns null.
 */
using System;
using Hi.Geom;

namespace Hi.Disp;

public class DelegateFuncDisplayee(Func<IDisplayee> func) : IDisplayee, IExpandToBox3d
{
    readonly Func<IDisplayee> _func = func;
    
    public void Display(Bind bind)
    {
        _func?.Invoke()?.Display(bind);
    }

    public void ExpandToBox3d(ref box3d_t dst)
    {
        _func()?.ExpandToBox3d(ref dst);
    }
}
