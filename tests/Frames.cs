using System;
using Hi.Disp;
using Hi.Geom;

namespace Hi.Tests;

/// <summary>
/// A displayee that hands each frame's bind to the test and reports box as its extent.
/// </summary>
sealed class ActionDisplayee(Action<Bind> display, box3d_t box) : IDisplayee
{
    public void Display(Bind bind) => display(bind);
    public void ExpandToBox3d(ref box3d_t dst) => box.ExpandToBox3d(ref dst);
}

static class Frames
{
    /// <summary>
    /// Draws the displayee into a w x h snapshot of a new engine and returns the frame's BGRA
    /// pixels, row by row from the top.
    /// </summary>
    public static unsafe byte[] Snapshot(IDisplayee displayee, int w = 32, int h = 32)
    {
        DispEngine.Init();
        using var engine = new DispEngine(displayee);
        byte[] pixels = null;
        engine.Snapshot((f, _) => pixels = new Span<byte>(f->Data, f->Width * f->Height * 4).ToArray(), null, w, h);
        return pixels;
    }
}
