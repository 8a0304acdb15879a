using System;
using Hi.Geom;

namespace Hi.Disp.Treat;

/// <summary>
/// Draws with rgb for the scope of a using block: the colour is pushed on construction and popped
/// on Dispose.
/// </summary>
public sealed class RgbSwap : IDisposable
{
    readonly Bind bind;

    public RgbSwap(Bind bind, vec3d_t rgb)
    {
        this.bind = bind;
        bind.PushColorByRgb(rgb);
    }

    public void Dispose() => bind.PopColor();
}
