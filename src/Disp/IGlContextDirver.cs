/*
 * A disposable context driver with make-current, free-current, buffer swap and resize calls.
 */
using System;

namespace Hi.Disp;

public interface IGlContextDirver : IDisposable
{
    void MakeCurrent();

    void FreeCurrent();

    void SwapBuffers();

    void Resize(double width, double height);
}
