using System;
using System.Runtime.InteropServices;
using Hi.Native;

namespace Hi.Disp;

/// <summary>
/// A vertex buffer handed to the native renderer, which keeps its own copy until Dispose. The buffer
/// holds one record per vertex in the order its Stamp names (V: position; NV: normal, then
/// position), drawn as the given GL primitive. A rebuildable drawing may be rebuilt by the renderer
/// from its copy.
/// </summary>
public unsafe class Drawing : IDisposable
{
    nint handle;

    public Drawing(double[] buf, Stamp stamp, int glPrimitive, bool rebuildable = false)
    {
        handle = drawing__new(buf, buf.Length, (int)stamp, glPrimitive, rebuildable ? 1 : 0);
    }

    /// <summary>
    /// Does nothing once disposed.
    /// </summary>
    public void Display(Bind bind)
    {
        var h = handle;
        if (h != 0) drawing__display(h, bind.bind);
    }

    /// <summary>
    /// Draws a buffer once, without keeping it.
    /// </summary>
    public static void Display(Bind bind, double[] buf, Stamp stamp, int glPrimitive)
    {
        using var drawing = new Drawing(buf, stamp, glPrimitive);
        drawing.Display(bind);
    }

    protected virtual void Dispose(bool disposing)
    {
        var h = System.Threading.Interlocked.Exchange(ref handle, 0);
        if (h != 0) drawing__delete(h);
    }

    ~Drawing()
    {
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    [DllImport("core.dll")]
    static extern nint drawing__new(double[] buf, int count, int stamp, int glPrimitive, int rebuildable);

    [DllImport("core.dll")]
    static extern void drawing__display(nint drawing, bind_t* bind);

    [DllImport("core.dll")]
    static extern void drawing__delete(nint drawing);
}
