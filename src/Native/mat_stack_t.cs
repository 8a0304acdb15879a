/*
 * Native matrix stack made of a count and a pointer to native storage, manipulated through the
 * core.dll imports that reset it, push, pop, load a matrix and copy out the last one.
 */
using Hi.Geom;
using System.Runtime.InteropServices;

namespace Hi.Native;

public struct mat_stack_t
{
    internal int count;
    /// <summary>
    /// buffer is a native pointer, so copying this struct copies the pointer and not the matrices
    /// behind it.
    /// </summary>
    internal nint buffer;

    [DllImport("core.dll")]
    internal static unsafe extern void mat_stack__reset(mat_stack_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void mat_stack__lastc(mat_stack_t* p0, out mat4d_t p1);

    [DllImport("core.dll")]
    internal static unsafe extern void mat_stack__push(mat_stack_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void mat_stack__pop(mat_stack_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern void mat_stack__load(mat_stack_t* p0, ref mat4d_t p1);
}
