/*
 * Native picking mark holding a picked pointer, a function pointer and an id; it is created by
 * picking_mark__new or picking_mark__new_with_id, released with picking_mark__delete, and queried
 * through picking_mark__call_id.
 */
using System.Runtime.InteropServices;

namespace Hi.Native;

public unsafe struct picking_mark_t
{
    public void* picked;
    public nint picking_func;
    internal int id;

    [DllImport("core.dll")]
    internal static unsafe extern picking_mark_t* picking_mark__new(void* p0, nint p1);

    [DllImport("core.dll")]
    internal static unsafe extern picking_mark_t* picking_mark__new_with_id(nint p0);

    [DllImport("core.dll")]
    internal static unsafe extern void picking_mark__delete(picking_mark_t* p0);

    [DllImport("core.dll")]
    internal static unsafe extern int picking_mark__call_id(picking_mark_t* p0);
}
