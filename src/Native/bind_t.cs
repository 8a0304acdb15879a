/*
 * Mirrors the native bind structure field for field and imports the core.dll functions that
 * allocate, free and query it. bind__new builds a bind from four matrices and three ints and
 * returns a pointer, and that pointer is what every other import takes, with bind__delete as the
 * matching release. Matrix queries hand their results back through out parameters. Color, point
 * size and line width each come in push, push_load and pop forms, where push_load takes the new
 * value in the same call.
 */
using Hi.Geom;
using System.Runtime.InteropServices;

namespace Hi.Native;

/// <summary>
/// Without a StructLayout attribute a C# struct is laid out sequentially, so field order and sizes
/// here must match the native struct exactly.
/// </summary>
public unsafe struct bind_t
{
    /// <summary>
    /// The model matrices live in a native matrix stack whose push, pop, load and top-copy
    /// operations are the mat_stack_t imports.
    /// </summary>
    public mat_stack_t models;
    public mat4d_t view;
    public mat4d_t scaleProj;
    public mat4d_t pixelProj;
    public mat4d_t projMat;
    public mat4d_t vpMat;
    public int width;
    public int height;
    public double pixel_width_on_model;
    public int is_picking_mode;
    public vec3f_t rgb;
    public int picking_id;
    public float sparkle_rate;

    /// <summary>
    /// Reserved slots keep the struct size equal to the native one; do not remove or reorder them.
    /// Bind reads the model, inverse model and model-view matrices from reservedMat0 to 2, and the
    /// model-view scale and its reciprocal from reservedDouble0 and 1.
    /// </summary>
    internal int reservedInt;
    internal mat4d_t reservedMat0;
    internal mat4d_t reservedMat1;
    internal mat4d_t reservedMat2;
    /// <summary>
    /// Fixed-size buffers hold 16 floats inline in the struct, and they require the unsafe modifier
    /// on the struct.
    /// </summary>
    internal fixed float reservedBuf0[16];
    internal fixed float reservedBuf1[16];
    internal fixed float reservedBuf2[16];
    internal double reservedDouble0;
    internal double reservedDouble1;
    internal vec3d_t reservedVec;
    internal nint reservedPtr0;
    internal nint reservedPtr1;
    internal nint reservedPtr2;
    internal nint reservedPtr3;

    [DllImport("core.dll")]
    internal static unsafe extern bind_t* bind__new(mat4d_t* p0, mat4d_t* p1, mat4d_t* p2, mat4d_t* p3, int p4, int p5, int p6);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__delete(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__mv_mat4d(bind_t* p0, out mat4d_t p1);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__mvs_mat4d(bind_t* p0, out mat4d_t p1);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__mvp_mat4d(bind_t* p0, out mat4d_t p1);

    [DllImport("core.dll")]
    internal static unsafe extern double bind__reciprocal_vs_scale(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern double bind__getMvScale(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern Disp.MvpBoxRelation bind__getMvpBoxRelation(bind_t* p0, ref vec3d_t p1, double p2);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__push_pixel_mode(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__push_no_rotation_pixel_mode(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__push_covering_pixel_mode(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern double bind__get_proj_depth(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__push_color(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__push_load_color(bind_t* p0, ref vec3d_t p1);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__pop_color(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__push_point_size(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__push_load_point_size(bind_t* p0, float p1);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__pop_point_size(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__push_line_width(bind_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__push_load_line_width(bind_t* p0, float p1);

    [DllImport("core.dll")]
    internal static unsafe extern void bind__pop_line_width(bind_t* p0);
}
