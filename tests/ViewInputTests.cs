/*
 * Tests check how a display engine turns preset views, matrices and input events into its view,
 * model and projection matrices. Each test builds an engine over a unit box that draws one point,
 * on a 40 by 40 surface. Matrices are compared element by element through M and Same. Lit renders
 * a snapshot and finds the single bright pixel, so a test can see where the point lands on screen.
 * The class is unsafe because it reads the engine's this_ fields and the raw frame data.
 */
using System;
using System.Linq;
using Hi.Disp;
using Hi.Geom;
using Hi.Native;
using Xunit;

namespace Hi.Tests;

public unsafe class ViewInputTests : IDisposable
{
    static readonly box3d_t UnitBox = new(new vec3d_t(-1, -1, -1), new vec3d_t(1, 1, 1));
    /// <summary>
    /// Maps the left drag to button 0 and the right drag to button 2 for MouseDragTransform.
    /// </summary>
    static readonly mouse_button_table__transform_view_by_mouse_drag_t Buttons = new() { LEFT_BUTTON = 0, RIGHT_BUTTON = 2 };
    /// <summary>
    /// Names that KeyDownTransform matches; the arrow keys use the short names the tests send.
    /// </summary>
    static readonly key_table__transform_view_by_key_pressing_t Keys = new()
    {
        HOME = "HOME", PAGE_UP = "PAGE_UP", PAGE_DOWN = "PAGE_DOWN", F1 = "F1", F2 = "F2", F3 = "F3", F4 = "F4",
        SHIFT = "SHIFT", ARROW_LEFT = "LEFT", ARROW_RIGHT = "RIGHT", ARROW_DOWN = "DOWN", ARROW_UP = "UP",
    };

    readonly DispEngine engine;

    public ViewInputTests()
    {
        // Init runs before any engine is built.
        DispEngine.Init();
        // Draws the point (0, 0, 1) of the unit box.
        engine = new DispEngine(new ActionDisplayee(b => Drawing.Display(b, [0, 0, 1], Stamp.V, 0), UnitBox));
        // The 40 by 40 size gives the 1600 pixels that Lit scans.
        engine.Start(40, 40);
    }

    public void Dispose() => engine.Dispose();

    /// <summary>
    /// Copies the 16 matrix entries to a managed array; entries 12 to 14 hold the translation, as
    /// the Translate assert shows.
    /// </summary>
    static double[] M(mat4d_t m)
    {
        var res = new double[16];
        for (var i = 0; i < 16; i++) res[i] = m.a[i];
        return res;
    }

    static void Same(mat4d_t expected, mat4d_t actual)
    {
        var (e, a) = (M(expected), M(actual));
        for (var i = 0; i < 16; i++) Assert.Equal(e[i], a[i], 1e-9);
    }

    /// <summary>Where the drawn point lands in a snapshot.</summary>
    (int, int) Lit()
    {
        var pixels = new byte[0];
        engine.Snapshot((f, _) => pixels = new Span<byte>(f->Data, f->Width * f->Height * 4).ToArray(), null);
        // Each pixel takes 4 bytes, and the pixel whose first byte is 255 is the drawn point.
        // Single fails if no pixel, or more than one, matches. Index 820, for example, gives (20,
        // 20).
        var i = Enumerable.Range(0, 1600).Single(p => pixels[p * 4] == 255);
        return (i % 40, i / 40);
    }

    [Fact]
    public void PresetViewsAndViewChangesReachTheEngineAndItsSnapshots()
    {
        engine.SetViewToTopView();
        // Each preset copies the engine's stored matrix into SketchView.
        Same(engine.this_->TopView, engine.SketchView);
        var fromTop = Lit();
        engine.SetViewToFrontView();
        Same(engine.this_->FrontView, engine.SketchView);
        // The front view puts the point on a different pixel than the top view does.
        Assert.NotEqual(fromTop, Lit());
        engine.SetViewToRightView();
        Same(engine.this_->SideView, engine.SketchView);
        engine.SetViewToIsometricView();
        Same(engine.this_->IsometricView, engine.SketchView);
        engine.SetViewToHomeView();
        Same(engine.this_->HomeView, engine.SketchView);

        engine.SketchView = mat4d_t.Identity;
        engine.Translate(1, 2);
        // Translate(1, 2) writes 1 and 2 into the translation entries.
        Assert.Equal([1, 2, 0], M(engine.SketchView)[12..15]);
        engine.SketchView = mat4d_t.Identity;
        engine.Rotate(0.3, 0);
        // Rotate(0.3, 0) turns 0.3 rad about the y axis.
        Same(new mat4d_t(new vec3d_t(0, 1, 0), 0.3), engine.SketchView);
        engine.SketchView = engine.this_->FrontView;
        engine.RotateWithoutHeightAdjustment(0.3, 0);
        // This turn is applied after the front view, about the z axis.
        Same(engine.this_->FrontView * new mat4d_t(new vec3d_t(0, 0, 1), 0.3), engine.SketchView);
        engine.TurnBackView();
        // TurnBackView adds π to that same turn.
        Same(engine.this_->FrontView * new mat4d_t(new vec3d_t(0, 0, 1), 0.3 + Math.PI), engine.SketchView);
    }

    [Fact]
    public void ModelAndScaleProjectionAreTheEnginesOwn()
    {
        // The pixel projection maps 40 pixels to 2 units: 2 / 40 = 0.05.
        Assert.Equal(2.0 / 40, M(engine.PixelProj)[0]);
        Same(mat4d_t.Identity, engine.Model);
        Same(mat4d_t.Identity, engine.ScaleProj);
        engine.SetViewToTopView();
        Assert.Equal((20, 20), Lit());
        engine.Model = new mat4d_t(new vec3d_t(1, 0, 0), Math.PI / 2);
        var (x, y) = Lit();
        // Turning the model π/2 about x moves the point straight below the centre.
        Assert.True(x == 20 && y > 20);
        engine.ScaleProj = new mat4d_t(new vec3d_t(0, 0, 1), Math.PI / 2);
        // Turning the scale projection π/2 about z moves that downward offset onto x.
        Assert.Equal((y, 20), Lit());
    }

    [Fact]
    public void KeysButtonsAndCursorAreTracked()
    {
        engine.KeyDown("A");
        // A null key is ignored, both pressed and queried.
        engine.KeyDown(null);
        Assert.True(engine.IsKeyPressed("A"));
        Assert.False(engine.IsKeyPressed("B"));
        Assert.False(engine.IsKeyPressed(null));
        engine.KeyUp("A");
        engine.KeyUp(null);
        Assert.False(engine.IsKeyPressed("A"));

        engine.MouseButtonDown(2);
        Assert.True(engine.IsMouseButtonPressed(2));
        Assert.False(engine.IsMouseButtonPressed(0));
        engine.MouseButtonUp(2);
        Assert.False(engine.IsMouseButtonPressed(2));

        engine.MouseMove(10, 20);
        engine.MouseMove(13, 16);
        // The offsets are the last move: 13 − 10 = 3 and 16 − 20 = −4.
        Assert.Equal((13, 16, 10, 20, 3, -4), (engine.CursorX, engine.CursorY, engine.PreCursorX, engine.PreCursorY, engine.CursorOffsetX, engine.CursorOffsetY));
        engine.MouseButtonDown(0);
        // MouseLeave releases held buttons and zeroes the cursor offset.
        engine.MouseLeave();
        Assert.False(engine.IsMouseButtonPressed(0));
        Assert.Equal((0, 0), (engine.CursorOffsetX, engine.CursorOffsetY));
    }

    [Fact]
    public void MouseDragsTurnWithTheLeftButtonAndShiftWithTheRight()
    {
        engine.SketchView = mat4d_t.Identity;
        engine.MouseButtonDown(0);
        engine.MouseMove(0, 0);
        engine.MouseMove(10, 0);
        engine.MouseDragTransform(10, 0, Buttons);
        // A 10 pixel left drag turns the view 0.1 rad about y.
        Same(new mat4d_t(new vec3d_t(0, 1, 0), 0.1), engine.SketchView);

        engine.SketchView = mat4d_t.Identity;
        engine.MouseButtonUp(0);
        engine.MouseButtonDown(2);
        engine.MouseMove(20, 0);
        engine.MouseDragTransform(20, 0, Buttons);
        var view = M(engine.SketchView);
        Assert.True(view[12] > 0);
        // The right drag only shifts: x translation grows and the first 12 entries stay as in the
        // identity.
        Assert.Equal(M(mat4d_t.Identity)[..12], view[..12]);
    }

    [Fact]
    public void WheelsZoomOrScroll()
    {
        engine.MouseWheelTransform(0, 1);
        // One wheel step scales the projection by 1.2.
        Assert.Equal(1.2, M(engine.ScaleProj)[0], 1e-12);
        engine.SketchView = mat4d_t.Identity;
        engine.MouseWheel(1, 0);
        // MouseWheel scrolls the view along x rather than zooming.
        Assert.True(M(engine.SketchView)[12] > 0);
    }

    [Fact]
    public void TableKeysChangeTheView()
    {
        (string key, Func<mat4d_t> view)[] presets = [("F1", () => engine.this_->FrontView), ("F2", () => engine.this_->SideView), ("F3", () => engine.this_->TopView), ("F4", () => engine.this_->IsometricView), ("HOME", () => engine.this_->HomeView)];
        foreach (var (key, view) in presets)
        {
            engine.KeyDownTransform(key, Keys);
            Same(view(), engine.SketchView);
        }
        engine.KeyDownTransform(null, Keys);
        // A null key leaves the view as it was, here the home view from the last preset.
        Same(engine.this_->HomeView, engine.SketchView);

        engine.KeyDownTransform("PAGE_UP", Keys);
        Assert.Equal(1.2, M(engine.ScaleProj)[0], 1e-12);
        engine.KeyDownTransform("PAGE_DOWN", Keys);
        // PAGE_DOWN undoes the 1.2 zoom of PAGE_UP.
        Assert.Equal(1, M(engine.ScaleProj)[0], 1e-12);

        engine.SketchView = mat4d_t.Identity;
        engine.KeyDownTransform("RIGHT", Keys);
        // An arrow key alone turns by π/12.
        Same(new mat4d_t(new vec3d_t(0, 1, 0), Math.PI / 12), engine.SketchView);
        engine.SketchView = mat4d_t.Identity;
        engine.KeyDown("SHIFT");
        engine.KeyDownTransform("UP", Keys);
        var shifted = M(engine.SketchView);
        // With SHIFT held, UP shifts the view up instead of turning it.
        Assert.True(shifted[13] > 0);
        Assert.Equal(M(mat4d_t.Identity)[..12], shifted[..12]);
    }

    [Fact]
    public void TouchesDragPinchTurnAndZoom()
    {
        engine.SketchView = mat4d_t.Identity;
        engine.TouchDown(1, 0, 0);
        // One touch acts as the left button: a 10 pixel move turns 0.1 rad, as a mouse drag does.
        Assert.True(engine.IsMouseButtonPressed(0));
        engine.TouchMove(1, 10, 0);
        Same(new mat4d_t(new vec3d_t(0, 1, 0), 0.1), engine.SketchView);
        engine.TouchUp(1);
        Assert.False(engine.IsMouseButtonPressed(0));

        engine.SketchView = mat4d_t.Identity;
        engine.TouchDown(1, 10, 0);
        engine.TouchDown(2, 30, 0);
        engine.TouchMove(2, 50, 0);
        // Moving the second touch from 30 to 50 zooms by 1.001^200 and leaves the view unturned.
        Assert.Equal(Math.Pow(1.001, 200), M(engine.ScaleProj)[0], 1e-9);
        Same(mat4d_t.Identity, engine.SketchView);
        engine.TouchMove(2, 50, 1);
        // A 1 pixel vertical move of the second touch turns 1 rad about x.
        Same(new mat4d_t(new vec3d_t(1, 0, 0), 1), engine.SketchView);

        engine.TouchDown(3, 0, 40);
        engine.TouchMove(3, 0, 30);
        // A third touch moved 10 pixels up scales by a further 1.01^−10.
        Assert.Equal(Math.Pow(1.001, 200) * Math.Pow(1.01, -10), M(engine.ScaleProj)[0], 1e-9);

        engine.TouchUp(3);
        engine.TouchUp(1);
        // With touches 3 and 1 lifted, the cursor sits at touch 2's last point and the button
        // stays held until the last touch lifts.
        Assert.Equal((50, 1), (engine.CursorX, engine.CursorY));
        Assert.True(engine.IsMouseButtonPressed(0));
        engine.TouchUp(2);
        Assert.False(engine.IsMouseButtonPressed(0));
    }
}
