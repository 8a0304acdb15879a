/*
 * Produces displayable geometry for axis-aligned 3D boxes. It either draws each box's 12 edges as
 * line segments or draws its faces as triangles. Line output packs 72 doubles per box into one
 * flat buffer through a shared write offset. Face output gathers triangles from every box into one
 * list. The single-box helpers wrap the box in a one-element array and reuse the collection paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hi.Geom;

namespace Hi.Disp;

public static class Box3dDispUtil
{
    public delegate void BoxableExpandToBox3dDel( nint boxablePtr, ref box3d_t box );

    public static box3d_t GetBox( nint boxablePtr, BoxableExpandToBox3dDel boxableExpandToBox3dDel )
    {
        // Starting from the reversed pole box means the delegate's expansion alone sets the
        // bounds; if the delegate adds nothing, that starting box is returned.
        box3d_t box=new( box3d_t.ReversedPoleBox );
        boxableExpandToBox3dDel( boxablePtr, ref box );
        return new( box );
    }

    public static void ExpandToBox3d( nint boxablePtr, BoxableExpandToBox3dDel boxableExpandToBox3dDel, ref box3d_t dst )
    {
        box3d_t box=new( box3d_t.ReversedPoleBox );
        boxableExpandToBox3dDel( boxablePtr, ref box );
        box.ExpandToBox3d( ref dst );
    }

    public static Drawing ToFaceDraw( this IEnumerable<box3d_t> boxs )
    {
        // The capacity reserves 12 triangles per box, which is two per face.
        List<tri3d_t> tris=new(boxs.Count()*12);
        foreach (var box in boxs) { box.GetTris(tris); }
        return Tri3dDispUtil.GetFaceDrawing(tris.ToArray());
    }

    public static int ToLineBuf( this box3d_t src, double[] dst, ref int p )
    {
        var min=src.Min;
        var max=src.Max;

        // The 72 doubles are 12 edges times two endpoints times xyz. The first four segments run
        // along x, the next four along y and the last four along z. dst must hold at least p + 72
        // values.
        Array.Copy( new double[] { min.x, min.y, min.z, max.x, min.y, min.z,
                      min.x, max.y, min.z, max.x, max.y, min.z,

                      min.x, min.y, max.z, max.x, min.y, max.z,
                      min.x, max.y, max.z, max.x, max.y, max.z,

                      min.x, min.y, min.z, min.x, max.y, min.z,
                      min.x, min.y, max.z, min.x, max.y, max.z,

                      max.x, min.y, min.z, max.x, max.y, min.z,
                      max.x, min.y, max.z, max.x, max.y, max.z,

                      min.x, min.y, min.z, min.x, min.y, max.z,
                      min.x, max.y, min.z, min.x, max.y, max.z,

                      max.x, min.y, min.z, max.x, min.y, max.z,
                      max.x, max.y, min.z, max.x, max.y, max.z }, 0, dst, p, 72 );

        // Advancing p lets consecutive calls append boxes back to back in the same buffer.
        p+=72;
        return 72;
    }

    public static Drawing ToLineDraw( this IEnumerable<box3d_t> boxs )
    {
        return ToLineDraw( boxs, false );
    }

    public static Drawing ToLineDraw( this IEnumerable<box3d_t> boxs, bool rebuildable )
    {
        // Count() and the foreach loop each enumerate boxs, so the sequence must yield the same
        // boxes both times.
        double[] buf=new double[boxs.Count()*72];
        int p=0;
        foreach (var box in boxs) { ToLineBuf(box, buf, ref p ); }
        return new( buf, Stamp.V, 1, rebuildable );
    }

    public static void Display( this box3d_t src, Bind bind )
    {
        src.DisplayLine(bind);
    }

    public static void DisplayLine( this box3d_t src, Bind bind )
    {
        // The drawing is disposed as soon as Display returns.
        using var dr=src.ToDraw_Line();
        dr.Display(bind);
    }

    public static void DisplayFace( this box3d_t src, Bind bind )
    {
        using var dr=src.ToDraw_Face();
        dr.Display(bind);
    }

    public static Drawing ToDraw_Line( this box3d_t src )
    {
        return new box3d_t[] { src }.ToLineDraw();
    }

    public static Drawing ToDraw_Face( this box3d_t src )
    {
        return new box3d_t[] { src }.ToFaceDraw();
    }

    public static Drawing ToDraw( this box3d_t src )
    {
        return src.ToDraw_Face();
    }
}
