using System;

namespace Hi.Disp.Treat;

/// <summary>
/// Draws lines lineWidth wide for the scope of a using block: the width is pushed on construction
/// and popped on Dispose.
/// </summary>
public sealed class LineWidthSwap : IDisposable
{
    readonly Bind bind;

    public LineWidthSwap(Bind bind, double lineWidth)
    {
        this.bind = bind;
        bind.PushLineWidth(lineWidth);
    }

    public void Dispose() => bind.PopLineWidth();
}
