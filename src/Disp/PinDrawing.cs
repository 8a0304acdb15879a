using System;
using System.Runtime.InteropServices;
using System.Threading;
using Hi.Geom;
using Hi.Native;

namespace Hi.Disp;

/// <summary>
/// 2D pin / label drawn at a 3D point through the native PinDraw_* functions.
/// </summary>
public sealed class PinDrawing : IDisplayee, Geom.IExpandToBox3d, IDisposable
{
    private IntPtr handle;
    private int displayCount; // Number of Display() calls in progress; disposal waits until it drops to zero.
    private readonly string name;

    /// <summary>Pin text.</summary>
    public string Name => name;

    /// <summary>
    /// Passed to the native drawing as the always-on-top flag. Defaults to false.
    /// </summary>
    public bool IsAlwaysOnTop { get; set; } = false;

    /// <summary>Probe bias in pixels passed to the native drawing.</summary>
    public double ProbeBiasPx { get; set; } = 4.0;

    [DllImport("core.dll")]
    static extern IntPtr PinDraw_Ctor([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport("core.dll")]
    static extern void PinDraw_Dtor(IntPtr This);

    [DllImport("core.dll")]
    static unsafe extern void PinDraw_Display(IntPtr This, bind_t* bind, double x, double y, double z, int alwaysOnTop, double probeBiasPx);

    /// <param name="name">String displayed on the pin (UTF-8).</param>
    public PinDrawing(string name)
    {
        // A null name becomes empty so the native constructor always gets a string.
        this.name = name ?? string.Empty;
        handle = PinDraw_Ctor(Name);
    }

    public void Display(Bind bind)
    {
        Display(bind, vec3d_t.Zero);
    }

    public unsafe void Display(Bind bind, vec3d_t p)
    {
        // Counted before reading the handle so disposal sees this call and waits for it.
        Interlocked.Increment(ref displayCount);
        try
        {
            var This = handle;
            if (This == IntPtr.Zero)
                return;
            PinDraw_Display(This, bind.bind, p.x, p.y, p.z, IsAlwaysOnTop ? 1 : 0, ProbeBiasPx);
        }
        finally
        {
            Interlocked.Decrement(ref displayCount);
        }
    }

    public void ExpandToBox3d(ref box3d_t dst)
    {
    }

    private void Dispose(bool disposing)
    {
        if (disposed)
            return;
        // Clearing the handle first makes new Display calls return early before the native object
        // is freed.
        var d = Interlocked.Exchange(ref handle, IntPtr.Zero);
        if (d != IntPtr.Zero)
        {
            var w = new SpinWait();
            // Wait for Display calls already inside the native call; freeing while one runs would
            // leave it using a destroyed object.
            while (Volatile.Read(in displayCount) != 0)
                w.SpinOnce();
            PinDraw_Dtor(d);
        }

        // Set even when the handle was already zero, so later calls return at once.
        disposed = true;
    }

    private bool disposed = false;
    /// <summary>
    /// The finalizer path also frees the native handle when Dispose was never called.
    /// </summary>
    ~PinDrawing() { Dispose(false); }
    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
}
