/*
 * Tests a bind's colour stack, RGB and HSL offsets, pixel modes, view-box relation and swap
 * scopes, and ColorUtil's HSL conversions directly. Each bind test passes a lambda to Px.InFrame
 * or Px.Draw and checks the result against worked expected numbers.
 */
using System;
using System.Collections.Generic;
using Hi.Coloring;
using Hi.Disp;
using Hi.Disp.Treat;
using Hi.Geom;
using Xunit;

namespace Hi.Tests;

/// <summary>Drawing state of a frame's bind.</summary>
public class BindTests
{
    /// <summary>
    /// Compares within 0.001, so rounded expectations such as 0.667 pass.
    /// </summary>
    static void Near(double x, double y, double z, vec3d_t v)
    {
        Assert.Equal(x, v.x, 1e-3);
        Assert.Equal(y, v.y, 1e-3);
        Assert.Equal(z, v.z, 1e-3);
    }

    [Fact]
    public void ColourPushesAreUndoneByPopsInTurn()
    {
        var seen = Px.InFrame(b =>
        {
            var r = new List<vec3d_t>();
            void Add() => r.Add(b.Rgb);
            b.Rgb = new vec3d_t(0.1, 0.2, 0.3);
            Add();
            b.PushColorByRgb(new vec3d_t(1, 0, 0));
            // The expected values show that a null push repeats the current colour, red, so red is
            // still on top after one pop.
            b.PushColorByRgb((vec3d_t?)null);
            Add();
            b.PushColorByHsl(new vec3d_t(0.75, 1, 0.5));
            Add();
            b.PushColorByHslOffset(0.5, 0, 0);
            // The pop runs in the loop's step, so each Add reads before its pop. The reads are hue
            // 0.25 as (0.5, 1, 0), then hue 0.75, red, red, and finally the colour (0.1, 0.2, 0.3)
            // set first.
            for (var i = 0; i < 4; i++, b.PopColor()) Add();
            Add();
            return r;
        });
        double[] e = [0.1, 0.2, 0.3, 1, 0, 0, 0.5, 0, 1, 0.5, 1, 0, 0.5, 0, 1, 1, 0, 0, 1, 0, 0, 0.1, 0.2, 0.3];
        Assert.Equal(e.Length / 3, seen.Count);
        for (var i = 0; i < seen.Count; i++) Near(e[i * 3], e[i * 3 + 1], e[i * 3 + 2], seen[i]);
    }

    [Theory]
    [InlineData(0.1, 0, -0.1, 0.6, 0.5, 0.4)]
    [InlineData(-0.6, 0, 0, 0, 0.6, 0.6)]
    [InlineData(0.5, 0.5, 0, 0.667, 0.667, 0.333)]
    [InlineData(-0.7, 0.3, 0, 0, 0.819, 0.573)]
    public void RgbOffsetShiftsUpToZeroThenNormalisesPastOne(double dr, double dg, double db, double r, double g, double b)
    {
        // The expected values fit a shift that lifts the lowest channel to 0, then a division by
        // the vector's length when it passes 1. For example, -0.7 and 0.3 make (-0.2, 0.8, 0.5),
        // which lifts to (0, 1, 0.7) of length 1.221 and gives (0, 0.819, 0.573).
        Near(r, g, b, Px.InFrame(bind => { bind.PushColorByRgb(0.5, 0.5, 0.5); bind.PushColorByRgbOffset(dr, dg, db); return bind.Rgb; }));
    }

    [Theory]
    [InlineData(0, 1, 0.5, 1, 0, 0)]
    [InlineData(0.25, 1, 0.5, 0.5, 1, 0)]
    [InlineData(0.4, 1, 0.5, 0, 1, 0.4)]
    [InlineData(0.6, 1, 0.5, 0, 0.4, 1)]
    [InlineData(0.75, 1, 0.5, 0.5, 0, 1)]
    [InlineData(0.9, 1, 0.5, 1, 0, 0.6)]
    [InlineData(-0.25, 1, 0.5, 0.5, 0, 1)]
    [InlineData(0, 0.5, 0.25, 0.375, 0.125, 0.125)]
    public void HslToRgbCoversEachSextantAndWrapsTheHue(double h, double s, double l, double r, double g, double b)
    {
        // With s 0.5 and l 0.25, chroma is 0.25 and m is 0.125, so hue 0 gives (0.375, 0.125,
        // 0.125). Hue -0.25 wraps to 0.75.
        Near(r, g, b, ColorUtil.HslToRgb(h, s, l));
    }

    [Theory]
    [InlineData(0.9, 0.3, 0.1, 0, 0, 0, 0.9, 0.3, 0.1)]
    [InlineData(0, 0.25, 1, 0, 0, 0, 0, 0.25, 1)]
    [InlineData(0.4, 0.4, 0.4, 0.3, 0, 0, 0.4, 0.4, 0.4)]
    [InlineData(1, 0, 0, 0.5, 0, 0, 0, 1, 1)]
    [InlineData(0.2, 0.8, 0.5, 0, 1, 1, 1, 1, 1)]
    [InlineData(0.2, 0.6, 0.4, 0, 1, 0, 0, 0.8, 0.4)]
    public void HslOffsetMovesHueAndClampsSaturationAndLight(double r0, double g0, double b0, double dh, double ds, double dl, double r, double g, double b)
    {
        // (0.2, 0.6, 0.4) has light 0.4, saturation 0.5 and hue 0.4167. Adding 1 to the saturation
        // clamps it to 1, giving (0, 0.8, 0.4).
        Near(r, g, b, ColorUtil.GetRgbByHslOffset(new vec3d_t(r0, g0, b0), new vec3d_t(dh, ds, dl)));
    }

    [Theory]
    [InlineData(0, 5, 7)]
    [InlineData(1, 5, 7)]
    [InlineData(2, 21, 23)]
    public void PixelModesTakeVerticesAsPanelPixels(int mode, int x, int y)
    {
        var f = Px.Draw(b =>
        {
            ((Action)(mode == 0 ? b.PushPixelMode : mode == 1 ? b.PushCoveringPixelMode : b.PushNoRotationPixelMode))();
            new vec3d_t(5, 7, 0).Display(b);
        });
        // The third mode places the same vertex 16 pixels further along each axis.
        Assert.Equal([$"{x},{y}:ffffff"], Px.Lit(f));
    }

    [Theory]
    [InlineData(0, 0.1, MvpBoxRelation.INSIDE)]
    [InlineData(0, 100, MvpBoxRelation.PARTIAL_OVERLAPPED)]
    [InlineData(100, 0.1, MvpBoxRelation.NO_OVERLAPPED)]
    public void MvpBoxRelationPlacesASphereAgainstTheView(double x, double r, MvpBoxRelation expected)
    {
        Assert.Equal(expected, Px.InFrame(b => b.GetMvpBoxRelation(new vec3d_t(x, 0, 0), r)));
    }

    [Fact]
    public void SwapsRestoreTheColourWhenDisposed()
    {
        var seen = Px.InFrame(b =>
        {
            b.PushColorByRgb(1, 0, 0);
            vec3d_t inner;
            using (new LineWidthSwap(b, 3))
            using (new RgbSwap(b, new vec3d_t(0, 1, 0)))
                inner = b.Rgb;
            return (inner, after: b.Rgb);
        });
        // The swaps are disposed innermost first, so the colour pop runs before the line-width
        // pop.
        Near(0, 1, 0, seen.inner);
        Near(1, 0, 0, seen.after);
    }
}
