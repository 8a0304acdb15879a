/*
 * Display pops the bind's model matrix stack, and the bounding box is left unchanged.
 */
namespace Hi.Disp
{
    public class PopModelMat : Geom.IExpandToBox3d, IDisplayee
    {
        public PopModelMat() { }
        public void Display(Bind bind)
        {
            bind.ModelMatStack.Pop();
        }
        public void ExpandToBox3d(ref Geom.box3d_t dst)
        {

        }
    }
}
