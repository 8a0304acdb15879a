/*
 * Twelve key names handed to native code, each marshaled as a pointer to a null-terminated ANSI C
 * string because of UnmanagedType.LPStr.
 */
using System.Runtime.InteropServices;

namespace Hi.Native;

/// <summary>
/// Field order defines the native layout, so reordering or inserting fields shifts every later key
/// relative to the native table.
/// </summary>
public struct key_table__transform_view_by_key_pressing_t
{
    [MarshalAs(UnmanagedType.LPStr)] public string HOME;
    [MarshalAs(UnmanagedType.LPStr)] public string PAGE_UP;
    [MarshalAs(UnmanagedType.LPStr)] public string PAGE_DOWN;
    [MarshalAs(UnmanagedType.LPStr)] public string F1;
    [MarshalAs(UnmanagedType.LPStr)] public string F2;
    [MarshalAs(UnmanagedType.LPStr)] public string F3;
    [MarshalAs(UnmanagedType.LPStr)] public string F4;
    [MarshalAs(UnmanagedType.LPStr)] public string SHIFT;
    [MarshalAs(UnmanagedType.LPStr)] public string ARROW_LEFT;
    [MarshalAs(UnmanagedType.LPStr)] public string ARROW_RIGHT;
    [MarshalAs(UnmanagedType.LPStr)] public string ARROW_DOWN;
    [MarshalAs(UnmanagedType.LPStr)] public string ARROW_UP;
}
