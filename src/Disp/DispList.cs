/*
 * Lets a list of displayees act as one displayee by passing Display and bounding-box expansion on
 * to each item in order.
 */
using Hi.Common.Collections;
using Hi.Geom;
using System.Collections.Generic;

namespace Hi.Disp
{
    public class DispList: SynList<IDisplayee>,IDisplayee,IExpandToBox3d
    {
        public DispList(int cap=8)
        : base(cap)
        { }
        public DispList(IEnumerable<IDisplayee> src)
        : base(src)
        { }
        public DispList(params IDisplayee[] displayees)
        : base((IEnumerable<IDisplayee>)displayees)
        { }
        public DispList(DispList src)
        : base(src)
        { }

        public void Display(Bind bind)
        {
            // The cast selects the IEnumerable constructor over the DispList one; each call builds
            // a new DispList from the current items before looping.
            foreach(var item in new DispList((IEnumerable<IDisplayee>)this))
            {
                item.Display(bind);
            }
        }
        public void ExpandToBox3d(ref box3d_t dst)
        {
            foreach(var item in new DispList((IEnumerable<IDisplayee>)this))
            {
                item.ExpandToBox3d(ref dst);
            }
        }
    }
}
