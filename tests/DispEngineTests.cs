/*
 * Drives DispEngine through small displayees and checks what it produces. Each test starts an
 * engine with Start, Resize or Snapshot, then reads the sizes, pixels and pins handed to
 * FrameReady, or the bytes of the BMP files it writes. The constructor calls DispEngine.Init
 * before every test. RedPixelAt gives a displayee whose single lit pixel can be found in a frame.
 * Further facts cover the static display-thread queue (EnqueueTask, EnqueueDispose and the GL
 * context lock) and run the example program end to end in a child process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hi.Disp;
using Hi.Geom;
using Xunit;

namespace Hi.Tests;

public class DispEngineTests
{
    /// <summary>
    /// Extent reported by the test displayees: a cube spanning -1 to 1 on each axis.
    /// </summary>
    static readonly box3d_t UnitBox = new(new vec3d_t(-1, -1, -1), new vec3d_t(1, 1, 1));

    public DispEngineTests() => DispEngine.Init();

    /// <summary>Draws one red pixel at panel pixel (x, y).</summary>
    static ActionDisplayee RedPixelAt(int x, int y) => new(b =>
    {
        b.PushColorByRgb(1, 0, 0);
        // Pixel mode makes the x and y given to Display count as panel pixels, which the snapshot
        // tests rely on to find the lit pixel.
        b.PushPixelMode();
        Drawing.Display(b, [x, y, 0], Stamp.V, 0);
        b.PopColor();
    }, UnitBox);

    [Fact]
    public unsafe void EngineLivesFromStartToDisposeAndThenIgnoresCalls()
    {
        DispEngine.Init("ignored, as Init runs once");
        Assert.Contains("stand-in", DispEngine.GlVendor);
        var engine = new DispEngine(RedPixelAt(0, 0));
        var frames = new List<(int, int)>();
        // Only width and height are recorded, so the list shows which calls produced a frame.
        engine.FrameReady += (p, w, h, pins) => frames.Add((w, h));
        // Start gives the frame (40, 30) and Resize the frame (50, 20). None of the property sets
        // or ClearCache below adds a frame, which is why exactly those two are expected.
        engine.Start(40, 30);
        engine.Resize(50, 20);
        engine.IsVisible = true;
        Assert.True(engine.IsVisible);
        engine.BackgroundColor = new vec3d_t(0.25, 0.5, 1);
        engine.BackgroundOpacity = 0.5;
        engine.RefreshingPeriod = TimeSpan.FromMilliseconds(40);
        engine.ClearCache();
        Assert.Equal([(40, 30), (50, 20)], frames);
        Assert.Equal("(0.25, 0.5, 1)", engine.BackgroundColor.ToString());
        Assert.Equal(0.5, engine.BackgroundOpacity);
        Assert.Equal(TimeSpan.FromMilliseconds(40), engine.RefreshingPeriod);

        // Once disposed, Start, Resize and Snapshot return without producing a frame (the count
        // stays 2), and a second Dispose does not throw. IsVisible and RefreshingPeriod then read
        // false and zero, whatever was set before.
        engine.Dispose();
        engine.Start(10, 10);
        engine.Resize(10, 10);
        engine.Snapshot(Path.Combine(Path.GetTempPath(), "never-written.bmp"), 1, 1);
        engine.Dispose();
        Assert.True(engine.IsDisposed);
        Assert.Equal(2, frames.Count);
        Assert.False(engine.IsVisible);
        Assert.Equal(TimeSpan.Zero, engine.RefreshingPeriod);
    }

    /// <summary>
    /// inner.Start runs from inside outer's FrameReady, and inner's own FrameReady then starts
    /// Dispose on another thread and waits at most 200 ms. Join returns false only if Dispose is
    /// still blocked, so the assert shows that Dispose waits for the frame call in progress.
    /// </summary>
    [Fact]
    public unsafe void DisposeWaitsForACallMadeFromAnotherEnginesFrame()
    {
        using var outer = new DispEngine(RedPixelAt(0, 0));
        var inner = new DispEngine(RedPixelAt(0, 0));
        var dispose = new Thread(() => inner.Dispose());
        // Starts as true so the assert fails if inner's handler never runs.
        var disposedMidCall = true;
        inner.FrameReady += (p, w, h, pins) =>
        {
            dispose.Start();
            disposedMidCall = dispose.Join(200);
        };
        outer.FrameReady += (p, w, h, pins) => inner.Start(4, 4);
        outer.Start(4, 4);
        // Waits without a limit, once the frame call has returned and Dispose can finish.
        dispose.Join();
        Assert.False(disposedMidCall);
        Assert.True(inner.IsDisposed);
    }

    [Fact]
    public void SnapshotsWriteBmpsOfThePanelOrGivenSize()
    {
        var file = Path.GetTempFileName();
        using var engine = new DispEngine(RedPixelAt(3, 2));
        engine.BackgroundColor = new vec3d_t(0, 0, 1);
        engine.Start(8, 6);

        // With no size given, the snapshot uses the panel size 8 x 6. The BMP has a 54-byte header
        // with width at offset 18 and height at 22, followed by 8 * 6 * 4 = 192 pixel bytes, 246
        // in all.
        engine.Snapshot(file);
        var bmp = File.ReadAllBytes(file);
        Assert.Equal((8, 6), (BitConverter.ToInt32(bmp, 18), BitConverter.ToInt32(bmp, 22)));
        Assert.Equal(54 + 8 * 6 * 4, bmp.Length);
        // Rows are stored bottom-up, four bytes B, G, R, A per pixel.
        byte[] Pixel(int x, int y) => bmp.AsSpan(54 + ((5 - y) * 8 + x) * 4, 4).ToArray();
        // Pixel(3, 2) reads offset 54 + ((5 - 2) * 8 + 3) * 4 = 162. B=0, G=0, R=255 is the red
        // stamp, and the neighbour at (4, 2) is the blue background.
        Assert.Equal([0, 0, 255, 255], Pixel(3, 2));
        Assert.Equal([255, 0, 0, 255], Pixel(4, 2));
        // Counts pixels whose blue byte is 255: 47, every pixel except the red one.
        Assert.Equal(8 * 6 - 1, Enumerable.Range(0, 48).Count(i => Pixel(i % 8, i / 8)[0] == 255));

        // An explicit size overrides the panel size.
        engine.Snapshot(file, 5, 4);
        bmp = File.ReadAllBytes(file);
        Assert.Equal((5, 4), (BitConverter.ToInt32(bmp, 18), BitConverter.ToInt32(bmp, 22)));
        File.Delete(file);
    }

    [Fact]
    public unsafe void FramesCarryPixelsAndThePinsDrawnInThem()
    {
        // The far pin is drawn 100 units along x, well outside the 20 x 10 panel, so it is listed
        // but not visible.
        using var near = new PinDrawing("near");
        using var far = new PinDrawing("far, outside the panel");
        using var engine = new DispEngine(new ActionDisplayee(b =>
        {
            near.Display(b);
            far.Display(b, new vec3d_t(100, 0, 0));
        }, UnitBox));
        engine.BackgroundColor = new vec3d_t(0, 1, 0);
        var frames = new List<FramePins>();
        byte green = 0;
        engine.FrameReady += (p, w, h, pins) =>
        {
            // Frames are BGRA, so p[1] is the green byte of the first pixel, 255 on the green
            // background.
            green = p[1];
            frames.Add(pins);
        };
        engine.Start(20, 10);
        // Resizing to the same size still renders a frame, and since nothing about the pins
        // changed, its PinsChanged is false. Setting IsAlwaysOnTop before the third frame makes
        // PinsChanged true again, giving [true, false, true].
        engine.Resize(20, 10);
        near.IsAlwaysOnTop = true;
        engine.Resize(20, 10);

        Assert.Equal(255, green);
        Assert.True(frames[0].FrameSerial < frames[1].FrameSerial);
        Assert.Equal((20, 10), (frames[0].Width, frames[0].Height));
        Assert.Equal([true, false, true], frames.Select(f => f.PinsChanged));
        var pins = frames[2];
        // Pins keep the order in which they were displayed. Only the on-canvas pin appears in
        // Visible.
        Assert.Equal(["near", "far, outside the panel"], pins.Pins.Select(p => p.Name));
        Assert.Equal("near", Assert.Single(pins.Visible).Name);
        Assert.True(pins.ByName["near"].AlwaysOnTop);
        Assert.False(pins.ByName["far, outside the panel"].OnCanvas);
        Assert.InRange(pins.ByName["near"].X, 0, 20);
    }

    [Fact]
    public async Task DisplayThreadRunsTasksOnOneLoopThreadUnderTheContextLock()
    {
        // The outer task returns its thread id, the IsOnDispThread flag and the inner task, so the
        // assertions after the await can compare them.
        var outer = DispEngine.EnqueueTask(new Task<(int, bool, Task<int>)>(() =>
        {
            // Scheduled from the display thread, this runs inline at once.
            var inner = DispEngine.EnqueueTask(new Task<int>(() => Environment.CurrentManagedThreadId));
            return (Environment.CurrentManagedThreadId, DispEngine.IsOnDispThread, inner);
        }));
        var (loopThread, onDispThread, inner) = await outer;
        Assert.True(onDispThread);
        Assert.True(inner.IsCompleted);
        Assert.Equal(loopThread, inner.Result);
        // After the await, the test continues off the display thread.
        Assert.False(DispEngine.IsOnDispThread);

        var disposedOn = 0;
        // EnqueueDispose calls Dispose on the same loop thread that ran the tasks.
        await DispEngine.EnqueueDispose(new Disposable(() => disposedOn = Environment.CurrentManagedThreadId));
        Assert.Equal(loopThread, disposedOn);

        // While a batch runs, its thread holds the context lock.
        using var started = new ManualResetEventSlim();
        var running = 0;
        // running is 1 only during the 200 ms sleep. Volatile reads and writes make the flag
        // visible across threads.
        var slow = DispEngine.EnqueueTask(new Task(() =>
        {
            Volatile.Write(ref running, 1);
            started.Set();
            Thread.Sleep(200);
            Volatile.Write(ref running, 0);
        }));
        started.Wait();
        // Blocks until the batch holding the lock ends, so running is already back to 0. The
        // returned token must be passed to UnlockGlContext.
        var torch = DispEngine.LockGlContext();
        Assert.Equal(0, Volatile.Read(ref running));
        DispEngine.UnlockGlContext(torch);
        await slow;
    }

    [Fact]
    public void TasksBeyondOneBatchAllRun()
    {
        using var gate = new ManualResetEventSlim();
        // The blocker holds the loop, so all 2500 tasks queue up behind it before any of them
        // runs.
        var blocker = DispEngine.EnqueueTask(new Task(() => gate.Wait()));
        var count = 0;
        var tasks = Enumerable.Range(0, 2500).Select(_ => DispEngine.EnqueueTask(new Task(() => Interlocked.Increment(ref count)))).ToArray();
        gate.Set();
        // Every queued task must finish within 20 seconds, and each one adds exactly 1 to count.
        Assert.True(Task.WaitAll(tasks, TimeSpan.FromSeconds(20)));
        Assert.Equal(2500, count);
        blocker.Wait();
    }

    [Fact]
    public void ExampleRunsToFinishDisp()
    {
        var file = Path.GetTempFileName();
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Example.dll"), file]) { RedirectStandardOutput = true };
        using var process = Process.Start(start);
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child.
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        Assert.Equal(0, process.ExitCode);
        Assert.Contains("triangles: 4", output);
        Assert.Contains("seamless: True", output);
        Assert.Contains("pin origin at", output);
        Assert.Contains("engine disposed: True", output);
        // The example's snapshot is a 320 x 240 BMP: 54 + 307200 = 307254 bytes.
        Assert.Equal(54 + 320 * 240 * 4, new FileInfo(file).Length);
        File.Delete(file);
    }

    /// <summary>
    /// Wraps a lambda as an IDisposable so EnqueueDispose can be handed an action.
    /// </summary>
    sealed class Disposable(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
