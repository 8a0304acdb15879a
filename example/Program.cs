using System;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.Topo;

// Shows a closed tetrahedron with a pin on one corner, prints what the frame holds and saves a
// snapshot. The first argument names the BMP file (default: example.bmp).
var file = args.Length > 0 ? args[0] : "example.bmp";
DispEngine.Init();

Vec3Hfr P(double x, double y, double z) => new(new vec3d_t(x, y, z), 0.001m);
var o = P(0, 0, 0);
var x = P(1, 0, 0);
var y = P(0, 1, 0);
var z = P(0, 0, 1);
using var mesh = new TopoStl3Hfr(new[] { new[] { o, y, x }, new[] { o, x, z }, new[] { o, z, y }, new[] { x, y, z } });
Console.WriteLine($"triangles: {mesh.Count}");
Console.WriteLine($"seamless: {mesh.IsSeamless()}");

using var pin = new PinDrawing("origin");
using var engine = new DispEngine(new DispList(mesh, pin));
unsafe
{
    engine.FrameReady += (pixels, w, h, pins) =>
    {
        Console.WriteLine($"frame {pins.FrameSerial}: {w}x{h}");
        foreach (var p in pins.Pins)
            Console.WriteLine($"pin {p.Name} at ({p.X:0.#}, {p.Y:0.#}), visible: {p.IsVisible}");
    };
}
engine.BackgroundColor = new vec3d_t(0.2, 0.2, 0.3);
engine.Start(320, 240);
engine.Snapshot(file, 320, 240);
Console.WriteLine($"snapshot: {file}");
DispEngine.FinishDisp();
Console.WriteLine($"engine disposed: {engine.IsDisposed}");
